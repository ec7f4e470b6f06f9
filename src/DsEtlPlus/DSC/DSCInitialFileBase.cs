using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DsEtlPlus.DSC
{
    /** 
     * Leitura do arquivo de configuração criptografado (DS_Config_2023.ds)
     */
    public class DSCInitialFileBase
    {
        /// <summary>
        /// Reads the settings file and returns its decrypted JSON text. The file holds Base64 text of
        /// AES-CBC (PKCS7) ciphertext whose first 16 bytes are the IV; the AES key is SHA-256 of key
        /// (UTF-8). Throws when the text cannot be decrypted.
        /// </summary>
        public static string Dsrestore(StreamReader reader, string key)
        {
            byte[] content = Convert.FromBase64String(reader.ReadToEnd().Trim());

            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                byte[] plain = aes.DecryptCbc(content.AsSpan(16), content.AsSpan(0, 16), PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
