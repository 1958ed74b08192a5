/*
 * Turns save data into Base64 text and back, using AES-CBC with a fresh IV for each call and an
 * HMAC-SHA256 tag over the IV and ciphertext. Both keys are derived once, when the class is first
 * used, by hashing the secret joined with a purpose label; this gives 32-byte keys, so the cipher
 * runs as AES-256. Decrypt checks the length and the tag before decrypting and returns null on any
 * failure. IsEncrypted and IsJsonFormat look only at the text's form, so a caller can decide how
 * to read it.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GalreMex.Utils
{
    /// <summary>
    /// 存档加密：AES-CBC（随机 IV 放在密文前）加 HMAC-SHA256 校验，结果为 Base64 文本。
    /// 文本格式：Base64( IV[16] + 密文 + HMAC[32] )，HMAC 覆盖 IV 和密文。
    /// </summary>
    public static class DataEncryption
    {
        private const string SECRET = "GalreMex.JadeGame.SaveData.2024"; // 固定密钥
        /// <summary>
        /// IV_SIZE and BLOCK_SIZE are the AES block size in bytes; MAC_SIZE is the length of an
        /// HMAC-SHA256 tag.
        /// </summary>
        private const int IV_SIZE = 16;
        private const int BLOCK_SIZE = 16;
        private const int MAC_SIZE = 32;

        // Separate keys for encryption and authentication, both derived from the secret
        private static readonly byte[] _aesKey = DeriveKey("aes");
        private static readonly byte[] _macKey = DeriveKey("mac");

        /// <summary>
        /// 加密字节数据，返回 Base64 文本
        /// </summary>
        public static string Encrypt(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = _aesKey;
                // A new random IV each call means the same data encrypts to different text each
                // time.
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                byte[] cipher;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    // PKCS7 always adds padding, so 20 bytes of data become 32 bytes of
                    // ciphertext, and the payload is 16 + 32 + 32 = 80 bytes.
                    cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                }

                byte[] payload = new byte[IV_SIZE + cipher.Length + MAC_SIZE];
                Buffer.BlockCopy(aes.IV, 0, payload, 0, IV_SIZE);
                Buffer.BlockCopy(cipher, 0, payload, IV_SIZE, cipher.Length);
                // The MAC covers only the first IV + ciphertext bytes and is then written into the
                // last 32 bytes.
                byte[] mac = ComputeMac(payload, IV_SIZE + cipher.Length);
                Buffer.BlockCopy(mac, 0, payload, IV_SIZE + cipher.Length, MAC_SIZE);
                return Convert.ToBase64String(payload);
            }
        }

        /// <summary>
        /// 解密 Base64 文本，校验失败或无法解密时返回 null
        /// </summary>
        public static byte[] Decrypt(string text)
        {
            try
            {
                byte[] payload = Convert.FromBase64String(text.Trim());
                // For the 80-byte payload above, the ciphertext length is 80 - 48 = 32; a length
                // under 16 or not a multiple of 16 cannot be CBC output.
                int cipherLength = payload.Length - IV_SIZE - MAC_SIZE;
                if (cipherLength < BLOCK_SIZE || cipherLength % BLOCK_SIZE != 0)
                    return null;

                // Tampered text fails the MAC check before anything is decrypted
                byte[] expectedMac = ComputeMac(payload, IV_SIZE + cipherLength);
                byte[] actualMac = new byte[MAC_SIZE];
                Buffer.BlockCopy(payload, IV_SIZE + cipherLength, actualMac, 0, MAC_SIZE);
                if (!CryptographicOperations.FixedTimeEquals(expectedMac, actualMac))
                    return null;

                byte[] iv = new byte[IV_SIZE];
                Buffer.BlockCopy(payload, 0, iv, 0, IV_SIZE);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = _aesKey;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // Only the ciphertext range is decrypted; bad padding throws and ends up
                        // as null below.
                        return decryptor.TransformFinalBlock(payload, IV_SIZE, cipherLength);
                    }
                }
            }
            catch (Exception)
            {
                // A null text, invalid Base64 or a decryption error all lead here.
                return null;
            }
        }

        /// <summary>
        /// 判断文本是否为加密格式（Base64 且长度足够容纳 IV、一个数据块和 HMAC）
        /// </summary>
        public static bool IsEncrypted(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            try
            {
                byte[] payload = Convert.FromBase64String(text.Trim());
                // At least 16 + 16 + 32 = 64 bytes are needed; the tag is not checked here, so
                // true does not mean Decrypt will succeed.
                return payload.Length >= IV_SIZE + BLOCK_SIZE + MAC_SIZE;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// 判断文本是否为明文 JSON 对象
        /// </summary>
        public static bool IsJsonFormat(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string trimmed = text.Trim();
            // Only the outer braces are checked; the text is not parsed.
            return trimmed.StartsWith("{") && trimmed.EndsWith("}");
        }

        private static byte[] DeriveKey(string purpose)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Each purpose label hashes to a different 32-byte key.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(SECRET + ":" + purpose));
            }
        }

        private static byte[] ComputeMac(byte[] buffer, int count)
        {
            using (HMACSHA256 hmac = new HMACSHA256(_macKey))
            {
                return hmac.ComputeHash(buffer, 0, count);
            }
        }
    }
}
