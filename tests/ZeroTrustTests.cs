using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using VerifyServer;
using Xunit;
using ZeroTrustLibrary;

namespace ZeroTrustLibrary.Tests
{
    //ZeroTrust holds static state: the tests stay in one class, so they never run in parallel
    public class ZeroTrustTests
    {
        //Starts the stand-in verify service on a free loopback port and inits ZeroTrust against it
        private static VerifyService StartService(out String address)
        {
            // Port 0 lets the OS pick a free port; the probe is stopped before the service binds
            // that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // logins.json is read from the test output directory.
            VerifyService service = new VerifyService(address, Path.Combine(AppContext.BaseDirectory, "logins.json"));
            // Run blocks in its accept loop, so it goes to a pool thread while the test goes on.
            Task.Run(service.Run);
            // The API key and encrypted public key only exist once the service has been
            // constructed, so init follows it.
            ZeroTrust.InitByKeyPair(address, service.APIKey, service.encryptedPublicKey);
            return service;
        }

        [Fact]
        public async Task VerifiesEachLogin()
        {
            VerifyService service = StartService(out _);
            // Console output is captured to check the debug trace. The finally block restores both
            // the console and the debug flag, even when an assert throws.
            TextWriter console = Console.Out;
            StringWriter trace = new StringWriter();
            Console.SetOut(trace);
            ZeroTrust.debugging = true;
            try
            {
                foreach (Login login in service.logins)
                {
                    ZeroTrust.UserInfo info = await ZeroTrust.DoVerify(login.nonce, login.verifier);
                    Assert.NotNull(info);
                    Assert.Equal(login.id, info.user.id);
                    Assert.Equal(login.authority, info.authority);
                    Assert.True(info.user.expire_time > info.user.login_time);
                    // A JWT is header.payload.signature, and the stub sets the token to the
                    // Base64Url signature, so the third part must match it.
                    String[] parts = info.jwt.Split('.');
                    Assert.Equal(3, parts.Length);
                    Assert.Equal(info.token, parts[2]);
                }
            }
            finally
            {
                ZeroTrust.debugging = false;
                Console.SetOut(console);
            }
            Assert.Contains("Verify result: True", trace.ToString());
        }

        [Fact]
        public async Task RefusedSignInsGiveNull()
        {
            VerifyService service = StartService(out String address);
            Login login = service.logins[0];
            // The stub answers a wrong verifier with 401, which DoVerify turns into null.
            Assert.Null(await ZeroTrust.DoVerify(login.nonce, "wrong-verifier"));

            // The second service has its own RSA key pair. ZeroTrust is then pointed back at the
            // first service with the second key, so the first service's signature fails to check.
            VerifyService other = StartService(out _);
            ZeroTrust.InitByKeyPair(address, service.APIKey, other.encryptedPublicKey);
            Assert.Null(await ZeroTrust.DoVerify(login.nonce, login.verifier));
        }

        [Fact]
        public async Task RestoresSavedSignIn()
        {
            VerifyService service = StartService(out _);
            // This test needs at least two entries in logins.json.
            Login login = service.logins[1];
            ZeroTrust.UserInfo info = await ZeroTrust.DoVerify(login.nonce, login.verifier);

            ZeroTrust.UserInfoOrig restored = ZeroTrust.UserInfoOrig.loadFromEntryptedData(info.encryptedData);
            Assert.Equal(login.id, restored.user.id);
            Assert.Equal(login.name, restored.user.name);
            Assert.Equal(info.jwt, restored.getJWTString());
            Assert.True(restored.verifyToken(service.rsa));
            // The restored signature no longer matches once a user field changes after restore.
            restored.user.authority = "admin";
            Assert.False(restored.verifyToken(service.rsa));

            // Swapping the first character between A and B alters the encrypted data, and loading
            // it is expected to give null.
            String altered = (info.encryptedData[0] == 'A' ? "B" : "A") + info.encryptedData.Substring(1);
            Assert.Null(ZeroTrust.UserInfoOrig.loadFromEntryptedData(altered));
        }
    }
}
