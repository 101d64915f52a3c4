/*
 * Verifies a user through a remote API and returns that user's details. InitByKeyPair must run
 * first: it stores the verify URL and API key, builds the RSA public key, and derives the AES key
 * from the API key. DoVerify then posts the nonce and verifier and decrypts the returned data with
 * that AES key into a UserInfoOrig. It rebuilds a JWT from the decrypted fields and checks its
 * RS256 signature with the RSA key. All of this state is held in static fields, so every caller
 * shares one configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Logging;
using System.Runtime.InteropServices;

namespace ZeroTrustLibrary
{
    public struct ZeroTrust
    {
        //SDK api to verify.
        private static String verifyURL;

        //API Key from portal
        private static String APIKey;
        /// <summary>
        /// Created by InitByKeyPair and used by every call to UserInfoOrig.loadFromEntryptedData,
        /// so decrypting before initialisation fails on a null reference.
        /// </summary>
        private static AesCryptoServiceProvider aes;
        /// <summary>
        /// Stays null if the PEM could not be parsed; verifyToken then fails and returns false
        /// rather than throwing.
        /// </summary>
        private static RSA rsa;
        /// <summary>
        /// One client is shared by all DoVerify calls, which reuse its handler and connections.
        /// </summary>
        private static HttpClient client;

        /// <summary>
        /// When true, writeLog prints to the console, including decrypted user data and the rebuilt
        /// JWT.
        /// </summary>
        public static bool debugging = false;
        
        static ZeroTrust()
        {
            var clientHandler = new HttpClientHandler();
            clientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
            // Accepts the server certificate only when the platform reported no chain, name or
            // availability errors.
            clientHandler.ServerCertificateCustomValidationCallback
                = (httpRequestMessage, cert, certChain, policyErrors) =>
                {
                    return policyErrors == SslPolicyErrors.None;
            };
            client = new HttpClient(clientHandler);
        }

        public static void InitByKeyPair(String verifyAPIURL, String APIKeyStr, String publicKeyStr)
        {
            verifyURL = verifyAPIURL;
            APIKey = APIKeyStr;


            writeLog("ZeroTruest verify: " + verifyURL);
            writeLog("ZeroTruest APIKey set");


            rsa = ReadPublicKeyDataFromInput(publicKeyStr);


            // The decoded key must hold at least 64 bytes. With fewer than 32 the part2 allocation
            // throws, and with 32 to 63 the XOR loop runs past part2.
            byte[] APIKeyData = Base64URLDecode(APIKey);

            byte[] part1 = new byte[32];
            byte[] part2 = new byte[APIKeyData.Length - 32];
            byte[] aesKey = new byte[32];

            Array.Copy(APIKeyData, part1, 32);
            // Everything after the first 32 bytes goes into part2, but only its first 32 bytes are
            // used. For a 64-byte key, aesKey[i] = data[i] ^ data[i+32].
            Array.Copy(APIKeyData, 32, part2, 0, (APIKeyData.Length-32));
            //The AES Key is xor of part1 and part2
            for(int i=0; i<32; i++)
            {
                aesKey[i] = (byte)(part1[i] ^ part2[i]);
            }

            aes = new AesCryptoServiceProvider();
            aes.Key = aesKey;
            aes.IV = new byte[16];
        }

        private static string Base64URLEncode(byte[] data)
        {
            string base64code = Convert.ToBase64String(data);
            base64code = base64code.TrimEnd('=');
            //Must be web safe
            return base64code.Replace('/', '_').Replace('+', '-');
        }

        /// <summary>
        /// Restores standard Base64 and its padding. A 22-character input (22 % 4 == 2) gets "=="
        /// and a 23-character one gets "=". A length with remainder 1 is left alone and
        /// Convert.FromBase64String throws on it.
        /// </summary>
        private static byte[] Base64URLDecode(String data)
        {
            //URL Safe Base64 decode
            string base64code = data.Replace('_', '/').Replace('-', '+');
            // Uses the length of the original string, which the character swaps do not change.
            switch(data.Length %4)
            {
                case (2):
                    {
                        base64code += "==";
                        break;
                    }
                case (3):
                    {
                        base64code += "=";
                        break;
                    }
                default:
                    break;
            }
            return Convert.FromBase64String(base64code);
        }

        private static void writeLog(String log)
        {
            if(debugging)
            {
                Console.Out.WriteLine(log);
            }
        }

        //RSA Public Key is encrypted, needs AES to decrypt
        private static RSA ReadPublicKeyDataFromInput(String encPublicKey) {

            byte[] aesKey = Base64URLDecode("REPLACE_WITH_PUBLIC_KEY_AES_KEY_PLACEHOLDER");
            AesCryptoServiceProvider localAes = new AesCryptoServiceProvider();
            localAes.Key = aesKey;
            localAes.IV = new byte[16];
            // Decrypts the encrypted key with a fixed AES key compiled into the method. The
            // plaintext is expected to be PEM text in UTF-8.
            byte[] publicKeyData = Base64URLDecode(encPublicKey);
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(
                   ms, localAes.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(publicKeyData, 0, publicKeyData.Length);
                    // Padding is removed here, so a wrong key or corrupt input throws from this
                    // call and out of InitByKeyPair, because the try below does not cover it.
                    cs.FlushFinalBlock();
                    byte[] decryptedBytes = ms.ToArray();
                    String decryptedBase64 = System.Text.Encoding.UTF8.GetString(decryptedBytes);
                    RSA rsaData = null;
                    // Only a parse failure is caught, and it yields a null RSA instead of an
                    // exception.
                    try
                    {
                        rsaData = parsePublicKey(decryptedBase64);
                    }
                    catch (Exception e)
                    {
                        writeLog("Parse fail: " + e.Message);
                    }
                    return rsaData;
                }
            }
        }

        private static RSA parsePublicKey(String pemContents)
        {
            PemReader reader = new PemReader(new StringReader(pemContents));
            // The cast throws if the PEM holds anything other than an RSA key, such as a private
            // key pair or a certificate. The caller catches and logs that failure.
            Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters rsaParams = (Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)
                reader.ReadObject();
            RSAParameters parameters = DotNetUtilities.ToRSAParameters(rsaParams);


            RSA rsa;
            // On non-Windows platforms the key is imported into RSACryptoServiceProvider, and on
            // Windows into RSACng.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                rsa = new RSACryptoServiceProvider();
            }
            else
            {
                rsa = new RSACng();
            }
            rsa.ImportParameters(parameters);
            return rsa;
        }
        /// <summary>
        /// Serialised as the body of the verify request. System.Text.Json keeps these property
        /// names exactly as written.
        /// </summary>
        private class VerifyParam
        {
            public String APIKey { get; set; }
            public String nonce { get; set; }
            public String verifier { get; set; }
        }

        /// <summary>
        /// The response JSON must contain a key named exactly "data", because default
        /// deserialisation is case-sensitive.
        /// </summary>
        private class VerifyResponse
        {
            public String data { get; set; }
        }

        public class User
        {
            public string id { get; set; }
            public long login_time { get; set; }
            public long expire_time { get; set; }

            public User(String id, long login_time, long expire_time)
            {
                this.id = id;
                this.login_time = login_time;
                this.expire_time = expire_time;

            }
        }

        /// <summary>
        /// The order of these properties fixes the order in which getJWTString serialises them.
        /// That matters because the signature covers those exact bytes.
        /// </summary>
        public class UserOrig
        {
            public string id { get; set; } //username
            public string name { get; set; } //Full name
            public long login_time { get; set; }
            public long expire_time { get; set; }

            public string authority { get; set; }

            public int iat { get; set; }
        }

        public class UserInfo
        {
            public string encryptedData;
            public string token { get; set; }
            public User user { get; set; }
            public string jwt { get; set; }
            public string authority { get; set; }

            /// <summary>
            /// Copies the fields and swaps the full user record for the reduced User. The authority
            /// moves up to the top level, and the JWT string is rebuilt once here.
            /// </summary>
            public UserInfo(UserInfoOrig orig)
            {
                encryptedData = orig.encryptedData;
                token = orig.token;
                user = orig.GetUserInformation();
                jwt = orig.getJWTString();
                authority = orig.user.authority;
            }
        }

        //Original encrypted data retrieved by API
        public class UserInfoOrig
        {
            /// <summary>
            /// A public field that System.Text.Json does not fill by default, so
            /// loadFromEntryptedData sets it from the input string after deserialising.
            /// </summary>
            public string encryptedData;
            public string token { get; set; }
            public UserOrig user { get; set; }
            public string kid { get; set; }

            public User GetUserInformation()
            { 
                return new User(user.id, user.login_time, user.expire_time);
            }

            public static UserInfoOrig loadFromEntryptedData(String entryptedData)
            {
                // A bad Base64 string, a decryption or padding error, or invalid JSON is each
                // logged and turned into a null result.
                try{
                    byte[] encryptedData = Base64URLDecode(entryptedData);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(
                           ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(encryptedData, 0, encryptedData.Length);
                            cs.FlushFinalBlock();
                            byte[] decryptedBytes = ms.ToArray();
                            String decryptedUser = System.Text.Encoding.UTF8.GetString(decryptedBytes);
                            writeLog("Decrypted for user: " + decryptedUser);
                            // Deserialises the token, user and kid properties from the decrypted
                            // JSON.
                            UserInfoOrig returnData = System.Text.Json.JsonSerializer.Deserialize<UserInfoOrig>(decryptedUser);
                            returnData.encryptedData = entryptedData;
                            return returnData;
                        }
                    }
                }catch(Exception e)
                {
                    writeLog("Load from encrypted data fail: " + e.Message);
                }
                return null;
            }

            public String getJWTString()
            {
                
                // The header is built by string concatenation, so kid is inserted without JSON
                // escaping.
                string jwtHeader = Base64URLEncode(System.Text.Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\",\"kid\":\"" + kid + "\"}"));
                
                // The body is the user re-serialised, not the original signed text. It only
                // validates if this serialisation matches, byte for byte, what the signer signed.
                string jwtBody = Base64URLEncode(
                    System.Text.Encoding.UTF8.GetBytes(
                    System.Text.Json.JsonSerializer.Serialize(user)
                    )
                );
                // The token from the payload is used directly as the signature segment.
                return jwtHeader + "." + jwtBody + "." + token;
            }

            public bool verifyToken(RSA rsa)
            {
                //if rsa is === null, later will throw exception and validation return false
                String jwtString = getJWTString();

                writeLog("Verify with jwt: " + jwtString);

                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                bool validation_result = false;

                IdentityModelEventSource.ShowPII = true;
                try
                {
                    // Only the RS256 signature against the given key is checked, because audience,
                    // lifetime and issuer checks are turned off. Any exception, including one from
                    // a null key, counts as failure.
                    tokenHandler.ValidateToken(jwtString, new TokenValidationParameters
                    {
                        ValidateAudience = false,
                        ValidateLifetime = false,
                        ValidateIssuer = false,

                        IssuerSigningKey = new RsaSecurityKey(rsa),
                    }, out _);
                    validation_result = true;
                }
                catch (Exception e)
                {
                    writeLog("Exception: " + e.Message);
                    validation_result = false;
                }

                return validation_result;
            }

            
        }

        /// <summary>
        /// Returns null when the HTTP status is not a success, data is missing, decryption fails or
        /// the signature does not verify. A UserInfo is returned only when all of these pass.
        /// </summary>
        public static async Task<UserInfo> DoVerify(String nonce, String verifier)
        {
            VerifyParam param = new VerifyParam();
            param.APIKey = APIKey;
            param.nonce = nonce;
            param.verifier = verifier;

            var paramString = System.Text.Json.JsonSerializer.Serialize(param);

            var content = new StringContent(paramString, Encoding.UTF8, "application/json");
            // Network errors are not caught and propagate to the caller.
            var response = await client.PostAsync(verifyURL, content);

            writeLog("Send verify: " + verifyURL);
            writeLog("Send to verify with nonce: " + param.nonce);

            var responseContent = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // Line breaks are stripped before the response text is logged and parsed.
                responseContent = responseContent.Replace("\n", "").Replace("\r", "");
                writeLog("Receive: " + responseContent);

                var opt = new System.Text.Json.JsonSerializerOptions();
                opt.AllowTrailingCommas = true;

                
                VerifyResponse result = System.Text.Json.JsonSerializer.Deserialize<VerifyResponse>(responseContent, opt);
                
                writeLog("Check with nonce: " + param.nonce);
                writeLog("Receiving: " + result.data);
                if(result.data == null)
                {
                    return null;
                }
                
                UserInfoOrig info = UserInfoOrig.loadFromEntryptedData(result.data);


                if(info == null)
                {
                    return null;
                }

                // Uses the key set by InitByKeyPair, which may be null if parsing failed, and in
                // that case verification returns false.
                bool verifyResult = info.verifyToken(rsa);
                writeLog("Verify result: " + verifyResult.ToString());

                if(!verifyResult)
                {
                    return null;
                }

                return new UserInfo(info);
            }
            else
            {
                writeLog("Error Status: " + response.StatusCode);
                writeLog("Error response: " + responseContent);
                return null;
            }
        }
    }
}
