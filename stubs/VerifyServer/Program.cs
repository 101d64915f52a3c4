// Stand-in for the sign-in service's verify API: not the real service, only enough of it for the
// library to run against. It knows the sign-ins listed in a logins file, signs each verified user as an
// RS256 JWT with a key pair made at start and answers with that user AES-encrypted under the API key.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZeroTrustLibrary;

namespace VerifyServer
{
    public class Login
    {
        public string nonce { get; set; }
        public string verifier { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string authority { get; set; }
    }

    public class VerifyService
    {
        public String APIKey;
        public String encryptedPublicKey;
        public RSA rsa;
        public List<Login> logins;

        private String kid = Guid.NewGuid().ToString("N");
        private byte[] aesKey = new byte[32];
        private HttpListener listener = new HttpListener();

        public VerifyService(String address, String loginsPath)
        {
            logins = JsonSerializer.Deserialize<List<Login>>(File.ReadAllText(loginsPath));
            rsa = RSA.Create(2048);

            byte[] APIKeyData = RandomNumberGenerator.GetBytes(64);
            APIKey = Base64Url.EncodeToString(APIKeyData);
            for(int i=0; i<32; i++)
            {
                aesKey[i] = (byte)(APIKeyData[i] ^ APIKeyData[32 + i]);
            }

            //The library decodes this key as Convert.FromBase64String does, which lets its last bits stand
            byte[] publicKeyAesKey = Convert.FromBase64String("REPLACE_WITH_PUBLIC_KEY_AES_KEY_PLACEHOLDER".Replace('_', '/') + "=");
            encryptedPublicKey = Encrypt(publicKeyAesKey, rsa.ExportSubjectPublicKeyInfoPem());

            listener.Prefixes.Add(address);
            listener.Start();
        }

        private static String Encrypt(byte[] key, String text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                return Base64Url.EncodeToString(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), new byte[16]));
            }
        }

        public void Run()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                String body = new StreamReader(context.Request.InputStream).ReadToEnd();
                Dictionary<String, String> param = JsonSerializer.Deserialize<Dictionary<String, String>>(body);
                Login login = logins.FirstOrDefault(l => l.nonce == param.GetValueOrDefault("nonce") && l.verifier == param.GetValueOrDefault("verifier"));
                if (param.GetValueOrDefault("APIKey") != APIKey || login == null)
                {
                    context.Response.StatusCode = 401;
                    context.Response.Close();
                    continue;
                }

                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                ZeroTrust.UserOrig user = new ZeroTrust.UserOrig
                {
                    id = login.id,
                    name = login.name,
                    login_time = now,
                    expire_time = now + 3600,
                    authority = login.authority,
                    iat = (int)now,
                };
                String signed = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\",\"kid\":\"" + kid + "\"}"))
                    + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(user));
                byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                ZeroTrust.UserInfoOrig info = new ZeroTrust.UserInfoOrig { token = Base64Url.EncodeToString(signature), user = user, kid = kid };

                byte[] answer = JsonSerializer.SerializeToUtf8Bytes(new { data = Encrypt(aesKey, JsonSerializer.Serialize(info)) });
                context.Response.ContentType = "application/json";
                context.Response.Close(answer, false);
            }
        }
    }

    public class Program
    {
        public static void Main(String[] args)
        {
            VerifyService service = new VerifyService(args[0], args[1]);
            Console.WriteLine("APIKey: " + service.APIKey);
            Console.WriteLine("PublicKey: " + service.encryptedPublicKey);
            Console.WriteLine("Listening on " + args[0]);
            service.Run();
        }
    }
}
