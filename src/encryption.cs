/*
 * Forwards an incoming request to a second endpoint after getting an API key for that call.
 * dropreq first posts a wrapped value to the key-generation URL and strips a status marker from
 * the reply. It then AES-CBC decrypts the reply's Enc_Data into JSON and reads response.Apikey
 * from it. That key goes with the serialized incoming request to the second URL, and the reply to
 * that call, minus any leading "200_", is the result. The static helpers turn a string into a
 * 16-byte key and exchange cipher text as Base64.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Configuration;
using System.Data.SqlClient;
using System.Data;
using System.Web.Script.Serialization;
using System.IO;
using System.Security.Cryptography;

namespace Provider_Search
{
    /// <summary>
    /// Carries Base64 cipher text, both for the key-service reply read in dropreq and, through
    /// leadstatusreq, for the body posted to /decryptReq.
    /// </summary>
    public class encryptreq
    {
        public string Enc_Data { get; set; }
    }
    public class leadstatusreq : encryptreq
    {
    }
    /// <summary>
    /// Wraps a payload under one request property, so serializing an api&lt;string&gt; gives JSON
    /// of the form {"request":"..."}.
    /// </summary>
    public class api<T>
    {
        public T request { get; set; }
        public api(T request)
        {
            this.request = request;
        }
    }
    public class Data
    {
        public Data()
        {

        }
    }
    /// <summary>
    /// Matches the response object in the decrypted key-service JSON; dropreq reads only Apikey.
    /// </summary>
    public class Response
    {
        public string status_code { get; set; }
        public string status_description { get; set; }
        public Data data { get; set; }
        public string appID { get; set; }
        public string Apikey { get; set; }
    }
    public class DecrptedRes
    {
        public Response response { get; set; }
    }
    public class Service1 :IService1
    {
        /// <summary>
        /// The key-generation call and its decryption must finish before the second call, because
        /// that call needs the Apikey from the decrypted reply; decryption and parsing failures
        /// propagate out of this method.
        /// </summary>
        public string dropreq(leadstatusreq request)
        {
            string content = string.Empty;
            string Enc_Data = string.Empty;
            string respstring = string.Empty;
            string appId = string.Empty;

            APIRequest apicall = new APIRequest();
            // AppSettings yields null for a missing key, so each URL falls back to its literal
            // default.
            string url = ConfigurationManager.AppSettings["decryptapikey"] ?? "https://api-uat.insurer.example/banca/decryptapikey";
            string auth = ConfigurationManager.AppSettings["apikeygeneration"] ?? "https://api-uat.insurer.example/banca/apikeygeneration";
            string key = "YOUR_ENCRYPTION_KEY";
            // Serialized before the key call; leadstatusreq adds no members, so this is a JSON
            // object holding only Enc_Data.
            content = new JavaScriptSerializer().Serialize(request);

            #region apikeygen
            string encrypt = string.Empty;

            api<string> authRequest = new api<string>("YOUR_API_KEY");
            var auth_json = JsonConvert.SerializeObject(authRequest);
            // The reply text comes back into encrypt through the ref parameter and is parsed
            // below.
            apicall.callApi2(auth, auth_json, ref encrypt);
            
            // Removes every "200_" occurrence, not only a leading one; for example "200_{...}"
            // becomes "{...}", which can then be deserialized.
            encrypt = encrypt.Replace("200_", "");
            encryptreq DecText = new JavaScriptSerializer().Deserialize<encryptreq>(encrypt);
            Enc_Data = DecText.Enc_Data;

            // Bad Base64 or a failed decryption throws, and DecryptText rethrows, so malformed
            // Enc_Data ends the request with an exception.
            string jsonstring = DecryptText(key, Enc_Data);

            DecrptedRes Decryptjs = new JavaScriptSerializer().Deserialize<DecrptedRes>(jsonstring);

            // If the decrypted JSON has no response object, Decryptjs.response is null and this
            // throws NullReferenceException.
            appId = Decryptjs.response.Apikey;

            //API Call
            apicall.callApi(url, content, ref respstring, appId);
            #endregion

            // Strips only a leading four-character "200_": "200_{\"ok\":1}" becomes "{\"ok\":1}",
            // while a reply without it is returned unchanged.
            respstring = respstring.StartsWith("200_") ? respstring.Substring(4) : respstring;

            return respstring;
        }
        static readonly string CharacterEncoding = "UTF-8";
        static readonly string AesEncryptionAlgorithm = "AES";
        /// <summary>
        /// 128 bits matches the 16-byte arrays that GetKeyBytes produces.
        /// </summary>
        static readonly int KeySize = 128;

        /// <summary>
        /// FlushFinalBlock must run before ToArray so the last PKCS7-padded block reaches the
        /// memory stream; otherwise the output would be one block short.
        /// </summary>
        private static byte[] Encrypt(byte[] plainText, byte[] key, byte[] iv)
        {
            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.KeySize = KeySize;
                    aesAlg.Key = key;
                    aesAlg.IV = iv;
                    aesAlg.Mode = CipherMode.CBC;
                    aesAlg.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
                    {
                        using (MemoryStream msEncrypt = new MemoryStream())
                        {
                            using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                            {
                                csEncrypt.Write(plainText, 0, plainText.Length);
                                csEncrypt.FlushFinalBlock();
                                return msEncrypt.ToArray();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Encryption failed: " + ex.Message);

                return Encoding.UTF8.GetBytes(ex.Message);
            }
        }
        /// <summary>
        /// Reads the decrypted stream as text and re-encodes it as UTF-8; a wrong key or corrupted
        /// input fails the padding check during the read, which is logged and rethrown.
        /// </summary>
        private static byte[] Decrypt(byte[] cipherText, byte[] key, byte[] iv)
        {
            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.KeySize = KeySize;
                    aesAlg.Key = key;
                    aesAlg.IV = iv;
                    aesAlg.Mode = CipherMode.CBC;
                    aesAlg.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
                    {
                        using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                        {
                            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                            {
                                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                                {
                                    return Encoding.UTF8.GetBytes(srDecrypt.ReadToEnd());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Decryption failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Fits any string to 16 bytes: a 20-byte UTF-8 key keeps its first 16 bytes, and a 10-byte
        /// key is followed by 6 zero bytes.
        /// </summary>
        private static byte[] GetKeyBytes(string key)
        {
            try
            {
                byte[] keyBytes = new byte[16];
                byte[] requestedKeyBytes = Encoding.UTF8.GetBytes(key);
                Array.Copy(requestedKeyBytes, keyBytes, Math.Min(requestedKeyBytes.Length, keyBytes.Length));
                return keyBytes;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Key generation failed: " + ex.Message);
                return Encoding.UTF8.GetBytes(ex.Message);
            }
        }

        /// <summary>
        /// UTF-8 encodes the text, encrypts it and returns Base64; the derived 16 bytes serve as
        /// both key and IV, so DecryptText with the same key string reverses it.
        /// </summary>
        public static string EncryptText(string key, string plainText)
        {
            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                byte[] keyBytes = GetKeyBytes(key);
                byte[] iv = keyBytes;

                byte[] cipherBytes = Encrypt(plainBytes, keyBytes, iv);
                return Convert.ToBase64String(cipherBytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Encryption failed: " + ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Does the inverse of EncryptText; Convert.FromBase64String throws FormatException on
        /// non-Base64 input, and that is logged and rethrown.
        /// </summary>
        public static string DecryptText(string key, string encryptedText)
        {
            try
            {
                byte[] cipherBytes = Convert.FromBase64String(encryptedText);
                byte[] keyBytes = GetKeyBytes(key);
                byte[] iv = keyBytes;

                byte[] plainBytes = Decrypt(cipherBytes, keyBytes, iv);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Decryption failed: " + ex.Message);
                throw;
            }
        }
        public Service1()
        {
        }
    }
}
