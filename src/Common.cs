/*
 * Static helpers for the tracker: XML file serialization, Base64 and SHA-256 conversions, list
 * joining, chunked RSA encryption of strings, RSA SHA-256 signing and verification, and Triple DES
 * password encryption. RSA keys come either from App.config (an XML public key for one encryption
 * overload, and CRT private key fields for signing) or from a Base64 modulus passed in by the
 * caller. Most methods catch exceptions, log the message through FileHandler.LogError, and return
 * a fallback such as an empty string, null, false or the unchanged input, so callers must check
 * results rather than exceptions. The two password methods share CreateDES, so their keys match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Veltefen.Cryptography;
namespace Veltefen.Tracker
{
    /// <summary>
    /// Holds no state of its own; the only shared state it touches is App.config, which it reads
    /// for keys and which SerializeObject may set to null.
    /// </summary>
    class Common
    {
        /// <summary>
        /// Writes objToSerialize as XML to fileName through a serializer built for objType,
        /// creating or overwriting the file; nothing is returned, so failures show only in the log
        /// or in App.config.
        /// </summary>
        public static void SerializeObject(Object objToSerialize, Type objType, string fileName)
        {
            TextWriter textWriter = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(objType);
                // The writer is opened after the serializer is built, so if the XmlSerializer
                // constructor throws for an unsupported type, textWriter is still null and the
                // finally block skips Close.
                textWriter = new StreamWriter(fileName);

                serializer.Serialize(textWriter, objToSerialize);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial is not logged; App.config is cleared instead, so later code that
                // reads App.config, including the key fields used by the encryption and signing
                // methods here, sees null.
                App.config = null;
            }
            catch (Exception ex)
            {
                FileHandler.LogError("SerializeObject", ex.Message);
            }
            finally
            {
                // Close also flushes the serialized text into the file, so it must run on success
                // as well as on failure.
                if (textWriter != null)
                {
                    textWriter.Close();
                }
            }
        }

        /// <summary>
        /// Reads fileName as XML into a new instance of objType, which the caller casts. A missing
        /// or locked file, or XML that does not fit the type, is logged and gives null.
        /// </summary>
        public static object DeserializeObject(Type objType, string fileName)
        {
            FileStream fileStream = null;
            XmlReader reader = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(objType);

                fileStream = new FileStream(fileName, FileMode.Open);
                reader = new XmlTextReader(fileStream);
                // Returning from inside try still runs finally, so the reader and the stream are
                // closed on success too.
                return serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                FileHandler.LogError("DeserializeObject", ex.Message);
            }
            finally
            {
                // The reader is closed before the stream it wraps.
                if (reader != null)
                    reader.Close();
                if (fileStream != null)
                    fileStream.Close();
            }
            return null;
        }

        /// <summary>
        /// Encodes the text as UTF-8 and then as Base64. Example: "hi" gives the bytes 68 69 hex
        /// and the result "aGk=". A null input throws inside GetBytes and yields an empty string.
        /// </summary>
        public static string EncodeBase64(string uncodedString)
        {
            try
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(uncodedString);
                return Convert.ToBase64String(byteArray);
            }
            catch (Exception ex)
            {
                FileHandler.LogError("EncodeBase64", ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Reverses EncodeBase64. Input that is not valid Base64, or null, throws inside
        /// FromBase64String, is logged, and yields an empty string.
        /// </summary>
        public static string DecodeBase64(string encodedString)
        {
            try
            {
                byte[] byteArray = Convert.FromBase64String(encodedString);
                return Encoding.UTF8.GetString(byteArray);
            }
            catch (Exception ex)
            {
                FileHandler.LogError("DecodeBase64", ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Returns the 32-byte SHA-256 digest of the UTF-8 text as 44 Base64 characters. On failure
        /// it returns the input unchanged, so the result is not always a hash.
        /// </summary>
        public static string HashSHA256(string toHash)
        {
            try
            {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] bytes = encoding.GetBytes(toHash);
                System.Security.Cryptography.SHA256 hasher = new System.Security.Cryptography.SHA256Managed();
                return Convert.ToBase64String(hasher.ComputeHash(bytes));
            }
            catch (Exception ex)
            {
                FileHandler.LogError("HashSHA512", ex.Message);
            }
            return toHash;
        }

        /// <summary>
        /// Gives the same digest as HashSHA256, but as the raw 32 bytes, or null on failure.
        /// </summary>
        public static byte[] HashSHA256ToByteArray(string toHash)
        {
            try
            {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] bytes = encoding.GetBytes(toHash);
                System.Security.Cryptography.SHA256 hasher = new System.Security.Cryptography.SHA256Managed();
                return hasher.ComputeHash(bytes);
            }
            catch (Exception ex)
            {
                FileHandler.LogError("HashSHA512", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Joins the items' string forms with "&amp;&amp;"; a null item contributes only its
        /// separator. Example: [1, 2] builds "1&amp;&amp;2&amp;&amp;", and dropping the last two
        /// characters gives "1&amp;&amp;2". An empty list returns "". A null list throws in
        /// foreach, is logged, and also returns "".
        /// </summary>
        public static string FormatListToString<T>(List<T> listObj)
        {
            StringBuilder resultStringBuilder = new StringBuilder();
            try
            {
                foreach (T item in listObj)
                {
                    resultStringBuilder.Append(item + "&&");
                }
                // Every appended item adds at least the two separator characters, so Length > 1
                // holds exactly when something was appended and a trailing "&&" exists to remove.
                if (resultStringBuilder.Length > 1)
                {
                    resultStringBuilder.Remove(resultStringBuilder.Length - 2, 2);
                }
            }
            catch (Exception ex)
            {
                FileHandler.LogError("FormatListToString", ex.Message);
            }

            return resultStringBuilder.ToString();
        }

        /// <summary>
        /// Encrypts with the RSA public key stored as XML in App.config.PUK, 50 characters at a
        /// time, and concatenates the Base64 of each ciphertext block with no separator. Each block
        /// is as long as the key's modulus, which lets a reader split the output back into blocks.
        /// </summary>
        public static string EncryptString(string stringToEncrypt)
        {
            string result = "";
            try
            {
                // FromXmlString replaces the key generated here, so the effective key size comes
                // from PUK, not from the 512 argument.
                System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider(512);
                rsa.FromXmlString(App.config.PUK);
                List<string> partitions = new List<string>();
                string str;
                bool isEndOfList = true;
                // Cuts the text into 50-character chunks, shortening stringToEncrypt as it goes.
                // Example: 120 characters give chunks of 50, 50 and 20. The loop always adds at
                // least one chunk, so an empty string still produces one encrypted block.
                while (isEndOfList)
                {
                    if (stringToEncrypt.Length > 50)
                    {
                        str = stringToEncrypt.Substring(0, 50);
                        stringToEncrypt = stringToEncrypt.Remove(0, 50);
                    }
                    else
                    {
                        str = stringToEncrypt;
                        isEndOfList = false;
                    }
                    partitions.Add(str);
                }

                foreach (string partition in partitions)
                {
                    byte[] byteStr = Encoding.UTF8.GetBytes(partition);
                    // false selects PKCS#1 v1.5 padding rather than OAEP. Each chunk is encrypted
                    // on its own, so Encrypt throws, and the error is logged, if a chunk's UTF-8
                    // bytes exceed what the key can hold.
                    byte[] encryptedData = rsa.Encrypt(byteStr, false);
                    result += Convert.ToBase64String(encryptedData);
                }
            }
            catch (Exception ex)
            {
                FileHandler.LogError("EncryptString(string stringToEncrypt)", ex.Message);
            }
            // After an exception the result holds only the blocks encrypted before it, possibly
            // none.
            return result;
        }

        /// <summary>
        /// Encrypts the UTF-8 text followed by the bytes of hashToEncrypt. The public key is a
        /// Base64 big-endian modulus. The data is cut into 100-byte pieces, each piece is padded by
        /// PKCSPad(1024) and passed through a raw RsaEngine, and the Base64 of every block is
        /// concatenated without separators.
        /// </summary>
        public static string EncryptString(string stringToEncrypt, byte[] hashToEncrypt, string publicKey)
        {
            string result = "";
            try
            {
                byte[] data = System.Convert.FromBase64String(publicKey);
                // Sign argument 1 reads the bytes as an unsigned big-endian magnitude, so a
                // leading byte of 0x80 or more is not taken as negative.
                BigInteger modulus = new BigInteger(1, data);
                // Builds the fixed public exponent from these three big-endian bytes; the other
                // Base64-modulus and signing methods here use the same one.
                byte[] exponentData = { 1, 0, 1 };
                BigInteger exponent = new BigInteger(1, exponentData);

                // false marks the parameters as a public key, and Init(true, ...) sets the engine
                // to encrypt.
                RsaKeyParameters key = new RsaKeyParameters(false, modulus, exponent);
                RsaEngine engine = new RsaEngine();
                engine.Init(true, key);
                byte[] dataBytes = Encoding.UTF8.GetBytes(stringToEncrypt);
                // The layout is message bytes first, then hash bytes. Example: a 150-byte message
                // with a 32-byte hash gives 182 bytes, which are split below into pieces of 100
                // and 82.
                byte[] dataToEncrypt = new byte[hashToEncrypt.Length + dataBytes.Length];
                for (int i = 0; i < dataBytes.Length; i++)
                {
                    dataToEncrypt[i] = dataBytes[i];
                }
                for (int i = 0; i < hashToEncrypt.Length; i++)
                {
                    dataToEncrypt[i + dataBytes.Length] = hashToEncrypt[i];
                }
                List<byte[]> partitions = new List<byte[]>();
                byte[] partition;
                bool isEndOfList = true;
                int start = 0;
                while (isEndOfList)
                {
                    // Only a remainder strictly above 100 takes a full piece, so exactly 200 bytes
                    // split into 100 and 100, and empty data still yields one empty piece.
                    if (dataToEncrypt.Length - start > 100)
                    {
                        partition = new byte[100];
                        for (int i = 0; i < 100; i++)
                        {
                            partition[i] = dataToEncrypt[start + i];
                        }
                        start += 100;
                    }
                    else
                    {
                        partition = new byte[dataToEncrypt.Length - start];
                        for (int i = start; i < dataToEncrypt.Length; i++)
                        {
                            partition[i - start] = dataToEncrypt[i];
                        }
                        isEndOfList = false;
                    }
                    partitions.Add(partition);
                }
                foreach (byte[] part in partitions)
                {
                    // RsaEngine adds no padding of its own, so every piece goes through a new
                    // PKCSPad(1024) first.
                    byte[] toEncrypt = new PKCSPad(1024).PadData(part);
                    byte[] encryptedData = engine.ProcessBlock(toEncrypt, 0, toEncrypt.Length);
                    result += Convert.ToBase64String(encryptedData);
                }
            }
            catch (Exception ex)
            {
                FileHandler.LogError("EncryptString(string stringToEncrypt, byte[] hashToEncrypt, string publicKey)", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Works like the overload above but appends no hash. It takes the key from a Base64
        /// modulus, cuts the data into 100-byte pieces, pads each with PKCSPad(1024), applies raw
        /// RSA, and concatenates the Base64 of the blocks.
        /// </summary>
        public static string EncryptString(string stringToEncrypt, string publicKey)
        {
            string result = "";
            try
            {
                byte[] data = System.Convert.FromBase64String(publicKey);
                BigInteger modulus = new BigInteger(1, data);
                byte[] exponentData = { 1, 0, 1 };
                BigInteger exponent = new BigInteger(1, exponentData);

                RsaKeyParameters key = new RsaKeyParameters(false, modulus, exponent);
                RsaEngine engine = new RsaEngine();
                engine.Init(true, key);
                byte[] dataToEncrypt = Encoding.UTF8.GetBytes(stringToEncrypt);
                List<byte[]> partitions = new List<byte[]>();
                byte[] partition;
                bool isEndOfList = true;
                int start = 0;
                while (isEndOfList)
                {
                    // Example: 250 UTF-8 bytes are split into pieces of 100, 100 and 50.
                    if (dataToEncrypt.Length - start > 100)
                    {
                        partition = new byte[100];
                        for (int i = 0; i < 100; i++)
                        {
                            partition[i] = dataToEncrypt[start + i];
                        }
                        start += 100;
                    }
                    else
                    {
                        partition = new byte[dataToEncrypt.Length - start];
                        for (int i = start; i < dataToEncrypt.Length; i++)
                        {
                            partition[i - start] = dataToEncrypt[i];
                        }
                        isEndOfList = false;
                    }
                    partitions.Add(partition);
                }

                foreach (byte[] part in partitions)
                {
                    byte[] toEncrypt = new PKCSPad(1024).PadData(part);
                    byte[] encryptedData = engine.ProcessBlock(toEncrypt, 0, toEncrypt.Length);
                    result += Convert.ToBase64String(encryptedData);
                }
            }
            catch (Exception ex)
            {
                FileHandler.LogError("EncryptString(string stringToEncrypt, string publicKey)", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Signs the UTF-8 bytes of s with SHA256withRSA. The private key is read from App.config
        /// as seven Base64 big-endian fields (modulus, private exponent, p, q, dP, dQ, qInv) plus
        /// the fixed public exponent. Returns the Base64 signature, or an empty string if a field
        /// is missing or malformed or signing fails.
        /// </summary>
        public static string CreateSignature(string s)
        {
            try
            {
                //generating the signature for API authentication
                string str = App.config.PRKModulus;
                byte[] data = System.Convert.FromBase64String(str);
                BigInteger modulus = new BigInteger(1, data);
                byte[] exponentData = { 1, 0, 1 };
                BigInteger exponent = new BigInteger(1, exponentData);

                str = App.config.PRKExponent;
                data = System.Convert.FromBase64String(str);
                BigInteger privateExp = new BigInteger(1, data);

                str = App.config.PRKp;
                data = System.Convert.FromBase64String(str);
                BigInteger privateP = new BigInteger(1, data);

                str = App.config.PRKq;
                data = System.Convert.FromBase64String(str);
                BigInteger privateQ = new BigInteger(1, data);

                str = App.config.PRKdP;
                data = System.Convert.FromBase64String(str);
                BigInteger privateDp = new BigInteger(1, data);

                str = App.config.PRKdQ;
                data = System.Convert.FromBase64String(str);
                BigInteger privateDQ = new BigInteger(1, data);

                str = App.config.PRKqInv;
                data = System.Convert.FromBase64String(str);
                BigInteger privateQInv = new BigInteger(1, data);

                //set keys
                RsaPrivateCrtKeyParameters privateKey = new RsaPrivateCrtKeyParameters(modulus, exponent, privateExp, privateP, privateQ, privateDp, privateDQ, privateQInv);

                //Create signature
                ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
                // true sets the signer to sign. BlockUpdate feeds the data to SHA-256, and
                // GenerateSignature signs the digest.
                signer.Init(true, privateKey);

                byte[] dataByte = Encoding.UTF8.GetBytes(s);
                signer.BlockUpdate(dataByte, 0, dataByte.Length);
                byte[] sign = signer.GenerateSignature();
                return Convert.ToBase64String(sign);
            }
            catch (Exception ex)
            {
                FileHandler.LogError("CreateSignature(string s)", ex.Message);
            }
            return String.Empty;
        }

        /// <summary>
        /// Loads the key as the string overload does, but signs the given bytes as they are, with
        /// no text encoding.
        /// </summary>
        public static string CreateSignature(byte[] s)
        {
            byte[] result = null;
            try
            {
                //generating the signature for API authentication
                string str = App.config.PRKModulus;
                byte[] data = System.Convert.FromBase64String(str);
                BigInteger modulus = new BigInteger(1, data);
                byte[] exponentData = { 1, 0, 1 };
                BigInteger exponent = new BigInteger(1, exponentData);

                str = App.config.PRKExponent;
                data = System.Convert.FromBase64String(str);
                BigInteger privateExp = new BigInteger(1, data);

                str = App.config.PRKp;
                data = System.Convert.FromBase64String(str);
                BigInteger privateP = new BigInteger(1, data);

                str = App.config.PRKq;
                data = System.Convert.FromBase64String(str);
                BigInteger privateQ = new BigInteger(1, data);

                str = App.config.PRKdP;
                data = System.Convert.FromBase64String(str);
                BigInteger privateDp = new BigInteger(1, data);

                str = App.config.PRKdQ;
                data = System.Convert.FromBase64String(str);
                BigInteger privateDQ = new BigInteger(1, data);

                str = App.config.PRKqInv;
                data = System.Convert.FromBase64String(str);
                BigInteger privateQInv = new BigInteger(1, data);

                //set keys
                RsaPrivateCrtKeyParameters privateKey = new RsaPrivateCrtKeyParameters(modulus, exponent, privateExp, privateP, privateQ, privateDp, privateDQ, privateQInv);

                //Create signature
                ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
                signer.Init(true, privateKey);

                // A null s throws here, is logged, and leads to the empty-string result.
                signer.BlockUpdate(s, 0, s.Length);
                result = signer.GenerateSignature();
            }
            catch (Exception ex)
            {
                FileHandler.LogError("CreateSignature(byte[] s)", ex.Message);
            }
            // result stays null when anything above throws, so the empty string marks failure.
            return result == null ? String.Empty : Convert.ToBase64String(result);
        }

        /// <summary>
        /// Checks that stringToVerify, a Base64 SHA256withRSA signature, matches the UTF-8 bytes of
        /// verifiedString under the public key built from the Base64 modulus in key and the fixed
        /// exponent. Returns false both for a mismatch and for any error, such as malformed Base64.
        /// </summary>
        public static bool VerifySignature(string stringToVerify, string verifiedString, string key)
        {
            try
            {
                byte[] data = System.Convert.FromBase64String(key);
                BigInteger modulus = new BigInteger(1, data);
                byte[] exponentData = { 1, 0, 1 };
                BigInteger exponent = new BigInteger(1, exponentData);

                RsaKeyParameters publicKey = new RsaKeyParameters(false, modulus, exponent);

                ISigner sign = SignerUtilities.GetSigner("SHA256withRSA");
                // false sets the signer to verify rather than sign.
                sign.Init(false, publicKey);
                byte[] signdata = Encoding.UTF8.GetBytes(verifiedString);
                sign.BlockUpdate(signdata, 0, signdata.Length);
                byte[] signVerifyData = System.Convert.FromBase64String(stringToVerify);
                return sign.VerifySignature(signVerifyData);
            }
            catch (Exception ex)
            {
                FileHandler.LogError("VerifySignature", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Encrypts the password's UTF-16 bytes with the Triple DES instance from CreateDES and
        /// returns the result as Base64. A null or empty password returns an empty string. There is
        /// no try/catch, so exceptions reach the caller.
        /// </summary>
        internal static string EncryptPassword(string password)
        {
            if (!String.IsNullOrEmpty(password))
            {
                const string secKey = "PLACEHOLDER-PASSWORD-ENCRYPTION-KEY";
                System.Security.Cryptography.TripleDES des = CreateDES(secKey);
                System.Security.Cryptography.ICryptoTransform ct = des.CreateEncryptor();
                byte[] input = Encoding.Unicode.GetBytes(password);
                return Convert.ToBase64String(ct.TransformFinalBlock(input, 0, input.Length));
            }

            return String.Empty;
        }

        /// <summary>
        /// Builds a TripleDES whose key is the 16-byte MD5 digest of the UTF-16 key text and whose
        /// IV is a new array of BlockSize / 8 = 64 / 8 = 8 bytes. Other settings are the provider
        /// defaults. Both password methods pass the same key text, so each call gives the same key
        /// and IV, and decryption reverses encryption.
        /// </summary>
        private static System.Security.Cryptography.TripleDES CreateDES(string key)
        {
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            System.Security.Cryptography.TripleDES des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
            des.Key = md5.ComputeHash(Encoding.Unicode.GetBytes(key));
            des.IV = new byte[des.BlockSize / 8];
            return des;
        }

        /// <summary>
        /// Reverses EncryptPassword: decodes the Base64, decrypts with the key from CreateDES, then
        /// decodes the UTF-16 text. Null or empty input returns an empty string. Malformed Base64
        /// throws FormatException to the caller.
        /// </summary>
        internal static String DecryptPassword(string password)
        {
            if (!String.IsNullOrEmpty(password))
            {
                const string secKey = "PLACEHOLDER-PASSWORD-ENCRYPTION-KEY";
                byte[] input = Convert.FromBase64String(password);
                System.Security.Cryptography.TripleDES des = CreateDES(secKey);
                System.Security.Cryptography.ICryptoTransform ct = des.CreateDecryptor();
                byte[] output = ct.TransformFinalBlock(input, 0, input.Length);

                return Encoding.Unicode.GetString(output);
            }

            return String.Empty;
        }

        public static string DecryptedString(string stringToDecrypt)
        {
            return String.Empty;
        }
    }
}
