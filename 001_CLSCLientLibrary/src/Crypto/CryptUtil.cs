using System;
using System.IO;
using System.Security.Cryptography;

namespace CLSCLientLibrary.Crypto
{
	public class CryptUtil
	{
		private byte[] Key = new byte[32];

		private byte[] IV = new byte[16];

		public byte[] EncryptData(byte[] data)
		{
			return EncryptData(data, Key, IV);
		}

		public byte[] DecryptData(byte[] cipherText)
		{
			return DecryptStringFromBytes(cipherText, Key, IV);
		}

		private byte[] DecryptStringFromBytes(byte[] cipherText, byte[] Key, byte[] IV)
		{
			// Check arguments. 
			if (cipherText == null || cipherText.Length <= 0)
			{
				throw new ArgumentNullException("cipherText");
			}
			if (Key == null || Key.Length <= 0)
			{
				throw new ArgumentNullException("Key");
			}
			if (IV == null || IV.Length <= 0)
			{
				throw new ArgumentNullException("IV");
			}

			byte[] decryptedBytes = new byte[1];
			
			// Create an AesCryptoServiceProvider object with the specified key and IV.
			using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
			{
				aesAlg.Key = Key;
				aesAlg.IV = IV;

				// Create a decrytor to perform the stream transform.
				ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for decryption.

				using (MemoryStream decryptedStream = new MemoryStream())
				{
					using (MemoryStream msDecrypt = new MemoryStream(cipherText))
					{
						using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
						{
							// Returns number of bytes actually read. 0 means end of Seream
							var buffer = new Byte[1024];
							var readBytesLength = csDecrypt.Read(buffer, 0, buffer.Length);
							while (readBytesLength > 0)
							{
								decryptedStream.Write(buffer, 0, readBytesLength);
								readBytesLength = csDecrypt.Read(buffer, 0, buffer.Length);
							}

							decryptedBytes = decryptedStream.ToArray();
						}
					}
				}
			}

			return decryptedBytes;
		}

		private byte[] EncryptData(byte[] data, byte[] Key, byte[] IV)
		{
			// Check arguments. 
			if (data == null || data.Length <= 0)
			{
				throw new ArgumentNullException("data is null or empty");
			}
			if (Key == null || Key.Length <= 0)
			{
				throw new ArgumentNullException("Key");
			}
			if (IV == null || IV.Length <= 0)
			{
				throw new ArgumentNullException("Key");
			}


			byte[] encryptedBytes;

			// Create an AesCryptoServiceProvider object with the specified key and IV.
			using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
			{
				aesAlg.Key = Key;
				aesAlg.IV = IV;

				// Create a encrytor to perform the stream transform.
				ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for encryption.

				using (MemoryStream encryptedStream = new MemoryStream())
				{
					using (CryptoStream csEncrypt = new CryptoStream(encryptedStream, encryptor, CryptoStreamMode.Write))
					{
						using (BinaryWriter swEncrypt = new BinaryWriter(csEncrypt))
						{
							//Write all data to the stream.
							swEncrypt.Write(data, 0, data.Length);

						}
						encryptedBytes = encryptedStream.ToArray();
					}
				}
			}

			return encryptedBytes;
		}
	}
}
