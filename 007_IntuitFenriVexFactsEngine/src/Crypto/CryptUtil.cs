/*
 * Encrypts and decrypts byte arrays with AES, using the key and IV held in the instance's fields
 * for every call. The public EncryptData and DecryptData each pass those fields to a private
 * routine that checks its inputs, builds an AES provider, and streams the data through a
 * CryptoStream in memory. Empty or null input throws ArgumentNullException in both directions.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Intuit.FenriVex.FactsEngine.Crypto
{
    public class CryptUtil
    {

        // Placeholder key material (256-bit key, 128-bit IV).
        private byte[] Key = new byte[32];

        /// <summary>
        /// The 16-byte IV matches the AES block size, and the same IV is reused for every call on
        /// this instance.
        /// </summary>
        private byte[] IV = new byte[16];



        public byte[] EncryptData(byte[] data)
        {
            return EncryptData(data, Key, IV);
        }


        public byte[] DecryptData(byte[] cipherText)
        {
            return DecryptStringFromBytes(cipherText, Key, IV);
        }

        /// <summary>
        /// Reads the decrypted stream in 1024-byte chunks until Read returns 0, then returns all
        /// the plaintext. The crypto stream strips the padding, so the result can be shorter than
        /// the ciphertext. A key or IV that does not match, or damaged input, shows up as a
        /// CryptographicException during the reads.
        /// </summary>
        private byte[] DecryptStringFromBytes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");

            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");

            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");

            // This placeholder is always replaced by the plaintext array before the method
            // returns.
            byte[] plainData = new byte[1];

            using (AesCryptoServiceProvider aesAlgo = new AesCryptoServiceProvider())
            {
                aesAlgo.Key = Key;
                aesAlgo.IV = IV;

                ICryptoTransform decryptor = aesAlgo.CreateDecryptor(aesAlgo.Key, aesAlgo.IV);

                using (MemoryStream outputMemoryStream = new MemoryStream())
                {
                    using (MemoryStream inputMemoryStream = new MemoryStream(cipherText))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(inputMemoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            byte[] buffer = new byte[1024];

                            int numberOfBytesRead = cryptoStream.Read(buffer, 0, buffer.Length);

                            while (numberOfBytesRead > 0)
                            {
                                outputMemoryStream.Write(buffer, 0, numberOfBytesRead);
                                numberOfBytesRead = cryptoStream.Read(buffer, 0, buffer.Length);
                            }

                            plainData = outputMemoryStream.ToArray();
                        }//cryptoStream disposing
                    }//inputMemoryStream disposing
                }//outputMemoryStream disposing
            }//AesCryptoServiceProvider disposing

            return plainData;
        }

        /// <summary>
        /// The ciphertext is read only after the BinaryWriter is disposed, because disposing it
        /// closes the CryptoStream and flushes the final padded block. Reading earlier would lose
        /// the last block. MemoryStream.ToArray still works after the stream is closed.
        /// </summary>
        private byte[] EncryptData(byte[] data, byte[] Key, byte[] IV)
        {
            if (data == null || data.Length <= 0)
                throw new ArgumentNullException("data is null or empty");

            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");

            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("Key");

            byte[] encryptedData;

            using (AesCryptoServiceProvider aesAlgo = new AesCryptoServiceProvider())
            {
                aesAlgo.Key = Key;
                aesAlgo.IV = IV;

                ICryptoTransform encryptor = aesAlgo.CreateEncryptor(aesAlgo.Key, aesAlgo.IV);

                using (MemoryStream outputMemoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(outputMemoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (BinaryWriter writer = new BinaryWriter(cryptoStream))
                        {
                            writer.Write(data, 0, data.Length);
                        }

                        encryptedData = outputMemoryStream.ToArray();
                    }//disposing CryptoSteam
                }//disposing memory stream
            }//disposing AesCryptoServiceProvider

            return encryptedData;
        }
    }
}
