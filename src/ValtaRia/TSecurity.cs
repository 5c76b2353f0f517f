using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ValtaRia
{
    public static class TSecurity
    {
        // The program's own AES-256 key for stored settings (Encrypt256Ex/Decrypt256Ex).
        private static readonly byte[] Key256 = Convert.FromBase64String("NZzQuRms2TtMFUm7mHKPTIsmRRiNMXEfrikrybWYuGE=");
        // The maker's licence public key (RSA 2048, exponent 65537). Its private key is kept by the maker only.
        private static readonly byte[] LicModulus = Convert.FromBase64String(
            "6CRjiXPbrizzHjpe4HivmkK+RNmpxzDyCmgJLcRDuyjWc/ILqvA08Jca6PHbmuyinb5fdE5gpTPDR6mbVMv36jA/0wBGR3gAyhmnjFo1fPKWN/bHiRN7JTtz+fmRnb9AHpyQhWh7e7H+aTqOZclpwY1cupNEdgC0AoBf1DazjmVBEXqrFPG69waZ0/xHkrKS6liLJGiPPj/WssKXLezu48FHuVjQVHSDxJbBxrt6lw/3bpy2XzzjjrU38y8Gl3nuuO89+IJUESAzRscrcfShAQKPQfcoJMRC2v3Vvr6dDN4IkAcgbiEq2/BsDEFvf6ro5mjtDR0BVdKu0HifLLUerw==");
        /// <summary>
        /// Changing either fixed key makes existing Xpr or Simple data unreadable.
        /// </summary>
        private const int XprKey = 0x5B, SimpleKey = 0x2D;

        /// <summary>AES-256-CBC with a random IV in front, as Base64.</summary>
        public static string Encrypt256Ex(string value)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key256;
                // A fresh IV each call, so equal texts encrypt to different values.
                aes.GenerateIV();
                using (var enc = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(value), cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                    // Layout: 16-byte IV, then the ciphertext. Padding makes a 5-byte text one
                    // 16-byte block, so 32 bytes in all, or 44 Base64 characters.
                    byte[] all = new byte[16 + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, all, 0, 16);
                    Buffer.BlockCopy(cipher, 0, all, 16, cipher.Length);
                    return Convert.ToBase64String(all);
                }
            }
        }

        /// <summary>Decrypts a value made by Encrypt256Ex; any other value (plain text) comes back as it is.</summary>
        public static string Decrypt256Ex(string value)
        {
            // 44 characters is the Base64 of 32 bytes, the least Encrypt256Ex produces. Shorter or
            // unaligned text cannot be its output and is treated as plain.
            if (string.IsNullOrEmpty(value) || value.Length < 44 || value.Length % 4 != 0)
                return value;
            try
            {
                byte[] all = Convert.FromBase64String(value);
                if (all.Length < 32 || all.Length % 16 != 0)
                    return value;
                using (var aes = Aes.Create())
                {
                    aes.Key = Key256;
                    aes.IV = TArray(all, 0, 16);
                    // The strict UTF-8 decoder throws DecoderFallbackException, which is an
                    // ArgumentException, so output that is not valid UTF-8 also falls back to the
                    // input.
                    using (var dec = aes.CreateDecryptor())
                        return new UTF8Encoding(false, true).GetString(dec.TransformFinalBlock(all, 16, all.Length - 16));
                }
            }
            catch (FormatException) { return value; }
            catch (CryptographicException) { return value; }
            catch (ArgumentException) { return value; }
        }

        private static byte[] TArray(byte[] data, int start, int length)
        {
            var r = new byte[length];
            Buffer.BlockCopy(data, start, r, 0, length);
            return r;
        }

        /// <summary>SHA-256 of the UTF-8 text as lower-case hex.</summary>
        public static string Hash256(string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty))).Replace("-", "").ToLowerInvariant();
        }

        // The rolling XOR behind the Xar, XOR, Xpr and Simple forms; applying it twice gives the data back.
        private static byte[] Xor(byte[] data, int key, int start = 0, int length = -1)
        {
            if (length < 0) length = data.Length - start;
            var r = new byte[length];
            for (int i = 0; i < length; i++)
                r[i] = (byte)(data[start + i] ^ (key + i * 31));
            return r;
        }

        public static byte[] EncryptXar(string value, int key) => Xor(Encoding.UTF8.GetBytes(value), key);

        /// <summary>
        /// Invalid bytes become U+FFFD, so a wrong key gives garbled text rather than an exception.
        /// </summary>
        public static string DecryptXar(byte[] data, int key) => Encoding.UTF8.GetString(Xor(data, key));

        public static string EncryptXOR(string value, int key) => Base64Encoder.UrlEncoding.ToBase(Xor(Encoding.UTF8.GetBytes(value), key));

        public static string DecryptXOR(string value, int key) => Encoding.UTF8.GetString(Xor(Base64Encoder.UrlEncoding.FromBase(value), key));

        /// <summary>Decrypts the SQL text a client sends; length -1 runs to the end.</summary>
        public static string DecryptXpr(byte[] data, int start = 0, int length = -1) => Encoding.UTF8.GetString(Xor(data, XprKey, start, length));

        public static string DecryptXpr(string data, int start = 0, int length = -1) => DecryptXpr(Base64Encoder.Default.FromBase(data), start, length);

        public static string EncryptSimple(string value) => Base64Encoder.Default.ToBase(Xor(Encoding.UTF8.GetBytes(value), SimpleKey));

        public static string DecryptSimple(string value) => Encoding.UTF8.GetString(Xor(Base64Encoder.Default.FromBase(value), SimpleKey));

        /// <summary>
        /// A key is "yyyyMMdd.signature": the expiry date and the maker's RSA SHA-256 signature (Base64) of
        /// "expiry|name" (name: altName, else database), with "|cpuInfo" added when perMachine is set.
        /// </summary>
        public static bool LicenseKey(string key, string altName, string database, string cpuInfo, bool perMachine, out string error)
        {
            error = string.Empty;
            key = (key ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                error = "No licence key is installed.";
                return false;
            }
            int dot = key.IndexOf('.');
            DateTime expiry;
            byte[] signature;
            try
            {
                // The dot must come right after the 8-digit date, and dates that do not exist fail
                // TryParseExact.
                if (dot != 8 || !DateTime.TryParseExact(key.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry))
                    throw new FormatException();
                signature = Convert.FromBase64String(key.Substring(9));
            }
            catch (FormatException)
            {
                error = "The licence key is not valid.";
                return false;
            }
            // This is built from the key's own date text, so an edited date fails the signature.
            // cpuInfo must match the signed text exactly.
            string signed = key.Substring(0, 8) + "|" + (string.IsNullOrEmpty(altName) ? database : altName) + (perMachine ? "|" + cpuInfo : string.Empty);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = LicModulus, Exponent = new byte[] { 1, 0, 1 } });
                // This is checked before expiry, so an edited date is reported as invalid, not
                // expired.
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed), CryptoConfig.MapNameToOID("SHA256"), signature))
                {
                    error = "The licence key is not valid.";
                    return false;
                }
            }
            // Both sides are at midnight, so a key still passes on its expiry day and fails from
            // the next day.
            if (expiry < DateTime.Today)
            {
                error = $"The licence expired on {expiry:yyyy-MM-dd}.";
                return false;
            }
            return true;
        }
    }
}
