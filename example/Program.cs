/*
 * Runs one sign-in check from the command line: it sets ZeroTrust's debug flag and key pair from
 * the arguments, verifies the nonce and verifier, and prints the verified user. It then restores
 * the same user from the sign-in's encrypted data. InitByKeyPair is called before DoVerify. The
 * program returns 1 when DoVerify gives null, otherwise 0.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZeroTrustLibrary;

namespace Example
{
    public class Program
    {
        //Usage: <verifyURL> <APIKey> <PublicKey> <nonce> <verifier> [--debug]
        public static async Task<int> Main(String[] args)
        {
            // The flag is matched at any position, but the five positional arguments still have to
            // come first, since they are read by index.
            ZeroTrust.debugging = args.Contains("--debug");
            ZeroTrust.InitByKeyPair(args[0], args[1], args[2]);

            ZeroTrust.UserInfo info = await ZeroTrust.DoVerify(args[3], args[4]);
            // A null result is the only sign of a refused sign-in here, and it turns into exit
            // code 1.
            if (info == null)
            {
                Console.WriteLine("Sign-in not verified");
                return 1;
            }
            Console.WriteLine("User: " + info.user.id);
            Console.WriteLine("Authority: " + info.authority);
            Console.WriteLine("Login time: " + info.user.login_time + ", expire time: " + info.user.expire_time);
            Console.WriteLine("JWT: " + info.jwt);

            //A verified sign-in can be kept as its encrypted data and restored later
            ZeroTrust.UserInfoOrig restored = ZeroTrust.UserInfoOrig.loadFromEntryptedData(info.encryptedData);
            Console.WriteLine("Restored: " + restored.user.id + " (" + restored.user.name + ")");
            return 0;
        }
    }
}
