/*
 * Turns a text into Base64 ciphertext with one stateless static call, deriving both key and IV
 * from the same key string.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WinForms_GettingStarted.Util
{
    /// <summary>
    /// 交易欄位加密：AES-CBC + PKCS7，key 為交易金鑰的 UTF-8 位元組（16/24/32 bytes），IV 取 key 前 16 bytes，輸出 Base64。
    /// </summary>
    public static class AESUtil
    {
        public static string AESEncrypt(string plainText, string key)
        {
            // Key length counts UTF-8 bytes, not characters: a 16-character ASCII key gives 16
            // bytes (AES-128), but each non-ASCII character takes two to four bytes, so a
            // 16-character key holding one such character becomes 17 or more bytes and the Key
            // setter throws.
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = keyBytes;
                aes.IV = keyBytes.Take(16).ToArray();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    // PKCS7 always adds padding, so a 5-byte text becomes 16 bytes (24 Base64
                    // characters) and an exact 16-byte text becomes 32 bytes (44 characters).
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
                }
            }
        }
    }
}
