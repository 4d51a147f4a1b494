/*
 * Encrypts and decrypts bytes with AES-256 in two formats, and also builds MD5 hex digests.
 * AESEncrypt and AESDecrypt derive both the key and the IV from a password and salt through
 * PBKDF2, so both sides need the same password and salt. The PrefixSalt methods use a 32-byte key
 * directly, write a random IV in front of the ciphertext, and read it back when decrypting.
 * Private helpers pad short salts, copy streams in chunks and read exact byte counts.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrisaTec.Util
{
	public class Crypto
	{
		/// <summary>
		/// PBKDF2 iteration count. Changing it changes every derived key and IV, so data encrypted
		/// before the change would no longer decrypt.
		/// </summary>
		private const int Rfc2898Iterations = 1000;
		public const int AesKeySize = 256;

		/// <summary>
		/// Returns null when XDebug.Verify rejects the arguments. Empty data is accepted and still
		/// produces one padded block.
		/// </summary>
		public static byte[] AESEncrypt(byte[] data, byte[] password, byte[] salt)
		{
			byte[] encryptedBytes = null;
			if (XDebug.Verify(data != null && password != null && password.Length != 0 && salt != null && salt.Length != 0))
			{
				// Rfc2898DeriveBytes rejects salts shorter than 8 bytes, so short salts are
				// zero-padded first.
				salt = extendSalt(salt);
				Rfc2898DeriveBytes rfcBytes = new Rfc2898DeriveBytes(password, salt, Rfc2898Iterations);
				using (Aes aes = new AesManaged())
				{
					aes.KeySize = AesKeySize;
					// The key (256 / 8 = 32 bytes) is drawn first and the IV (128-bit block / 8 =
					// 16 bytes) next from the same derived stream. AESDecrypt must draw them in
					// the same order and sizes.
					aes.Key = rfcBytes.GetBytes(aes.KeySize / 8); // divided by 8 to convert bits to bytes.
					aes.IV = rfcBytes.GetBytes(aes.BlockSize / 8);
					using (MemoryStream memStream = new MemoryStream())
					{
						using (CryptoStream crypStream = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
						{
							crypStream.Write(data, 0, data.Length);
							// Closing the CryptoStream writes the final padded block into
							// memStream, which is why the array is read only after this block.
							crypStream.Close();
						}
						encryptedBytes = memStream.ToArray();
					}
				}
			}
			return encryptedBytes;
		}

		public static byte[] AESDecrypt(byte[] bytes, byte[] password, byte[] salt)
		{
			using (MemoryStream memStream = new MemoryStream(bytes))
			{
				return AESDecrypt(memStream, password, salt);
			}
		}

		/// <summary>
		/// Decrypts output of AESEncrypt made with the same password and salt. A wrong password or
		/// corrupted input makes FlushFinalBlock throw a CryptographicException, which is not
		/// caught here.
		/// </summary>
		public static byte[] AESDecrypt(Stream bytes, byte[] password, byte[] salt)
		{
			byte[] decryptedBytes = null;
			if (XDebug.Verify(bytes != null && password != null && password.Length != 0 && salt != null && salt.Length != 0))
			{
				salt = extendSalt(salt);
				Rfc2898DeriveBytes rfcBytes = new Rfc2898DeriveBytes(password, salt, Rfc2898Iterations);
				using (Aes aes = new AesManaged())
				{
					aes.KeySize = AesKeySize;
					aes.Key = rfcBytes.GetBytes(aes.KeySize / 8); // divided by 8 to convert bits to bytes.
					aes.IV = rfcBytes.GetBytes(aes.BlockSize / 8);
					using (MemoryStream memStream = new MemoryStream())
					{
						using (CryptoStream crypStream = new CryptoStream(memStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
						{
							CopyTo(bytes, crypStream);
							crypStream.FlushFinalBlock();
							crypStream.Close();
						}
						decryptedBytes = memStream.ToArray();
					}
				}
			}
			return decryptedBytes;
		}

		public static byte[] AESEncryptPrefixSalt(string data, byte[] password)
		{
			return AESEncryptPrefixSalt(System.Text.Encoding.UTF8.GetBytes(data), password);
		}

		public static byte[] AESEncryptPrefixSalt(byte[] data, byte[] password)
		{
			using (var stream = new MemoryStream(data))
			{
				return AESEncryptPrefixSalt(stream, password);
			}
		}

		/// <summary>
		/// The output is the 16-byte IV followed by the ciphertext. The password bytes are used as
		/// the AES key without derivation.
		/// </summary>
		public static byte[] AESEncryptPrefixSalt(Stream data, byte[] password)
		{
			byte[] encryptedData = null;
			if (XDebug.Verify(data != null && password != null && password.Length == 32)) // if the password is not 32 bytes in length, the encryption / decryption methods will fail.
			{
				using (Aes aes = new AesManaged())
				{
					aes.KeySize = AesKeySize;
					aes.Key = password;
					aes.GenerateIV();
					using (MemoryStream outputStream = new MemoryStream())
					{
						// The IV is written before the CryptoStream is attached, so it stays
						// unencrypted at the start of the output.
						outputStream.Write(aes.IV, 0, aes.IV.Length);
						using (CryptoStream cryptoStream = new CryptoStream(outputStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
						{
							CopyTo(data, cryptoStream);
							cryptoStream.FlushFinalBlock();
							cryptoStream.Close();
						}
						encryptedData = outputStream.ToArray();
					}
				}
			}
			return encryptedData;
		}

		public static XResult<byte[]> AESDecryptPrefixSalt(byte[] data, byte[] password)
		{
			using (var stream = new MemoryStream(data))
			{
				return AESDecryptPrefixSalt(stream, password);
			}
		}

		/// <summary>
		/// Failures come back as XResult errors rather than null or exceptions. These cover null
		/// arguments, a key that is not 32 bytes, input shorter than 16 bytes, and decryption
		/// errors.
		/// </summary>
		public static XResult<byte[]> AESDecryptPrefixSalt(Stream encryptedData, byte[] password)
		{
			if (encryptedData == null)
			{
				return XResult<byte[]>.FromError(new XResultErrorArgumentNull("encryptedData"));
			}

			if (password == null)
			{
				return XResult<byte[]>.FromError(new XResultErrorArgumentNull("password"));
			}

			if (password.Length != 32)
			{
				return XResult<byte[]>.FromError(string.Format("Expected password to be {0} bytes. Got {1}", 32, password.Length));
			}

			byte[] decryptedData = null;
			using (Aes aes = new AesManaged())
			{
				aes.KeySize = AesKeySize;
				aes.Key = password;

				// first portion of encrypted binary data is the 16-byte IV
				var ivResult = ReadExpectedLength(encryptedData, 16);
				if (ivResult.IsFaulted)
				{
					return ivResult;
				}
				aes.IV = ivResult.Result;

				using (var outputStream = new MemoryStream())
				{
					// The try holds the using too: after a failed final block, Mono's and .NET
					// Framework's CryptoStream try that block again when disposed, and throw again.
					try
					{
						using (CryptoStream cryptoStream = new CryptoStream(outputStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
						{
							CopyTo(encryptedData, cryptoStream);
							cryptoStream.FlushFinalBlock();
							cryptoStream.Close();
						}
					}
					catch (CryptographicException ex)
					{
						return XResult<byte[]>.FromError(string.Format("Failed to decrypt: {0}", ex));
					}
					decryptedData = outputStream.ToArray();
				}
			}
			return XResult.FromResult(decryptedData);
		}

		private static XResult<byte[]> ReadExpectedLength(Stream stream, int length)
		{
			byte[] data = new byte[length];
			var result = ReadExpectedLength(stream, data, 0, length);
			if (result.IsFaulted)
			{
				return XResult<byte[]>.FromError(result.Error);
			}

			return XResult.FromResult(data);
		}

		private static XResult ReadExpectedLength(Stream stream, byte[] buffer, int offset, int length)
		{
			// Keep reading until we get the specified amount of data, or reach the stream's end.
			int totalRead = 0;
			while (totalRead < length)
			{
				// Stream.Read may return fewer bytes than requested. For 16 bytes, reads of 10 and
				// then 6 fill the buffer, while a read of 0 after 10 reports the end of the
				// stream.
				int read = stream.Read(buffer, offset + totalRead, length - totalRead);
				if (read == 0)
				{
					return XResult.FromError(string.Format("Read {0}. Expected to read {1}. Reached end of stream.", totalRead, length));
				}

				totalRead += read;
			}

			return XResult.SuccessInstance;
		}

		private static void CopyTo(Stream source, Stream destination, int bufferSize = 16384)
		{
			byte[] buffer = new byte[bufferSize];
			int bytesRead;
			// Copies up to bufferSize bytes at a time until Read returns 0, which leaves the
			// source at its end.
			while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
			{
				destination.Write(buffer, 0, bytesRead);
			}
		}

		private static byte[] extendSalt(byte[] salt)
		{
			// A 3-byte salt {a, b, c} becomes {a, b, c, 0, 0, 0, 0, 0}. Salts of 8 bytes or more
			// are returned unchanged.
			if (salt.Length < 8)
			{
				byte[] fixSalt = new byte[8];
				for (int i = 0; i < salt.Length; i++)
				{
					fixSalt[i] = salt[i];
				}
				for (int i = salt.Length; i < 8; i++)
				{
					fixSalt[i] = 0;
				}
				salt = fixSalt;
			}
			return salt;
		}

		public static string GetMd5Hash(MD5 md5Hash, byte[] buffer)
		{
			// Compute the hash of the input bytes.
			byte[] data = md5Hash.ComputeHash(buffer);

			// Create a new Stringbuilder to collect the bytes
			// and create a string.
			StringBuilder sBuilder = new StringBuilder();

			// Loop through each byte of the hashed data 
			// and format each one as a hexadecimal string.
			for (int i = 0; i < data.Length; i++)
			{
				// MD5 yields 16 bytes, so the result is 32 lowercase hex characters.
				sBuilder.Append(data[i].ToString("x2"));
			}

			// Return the hexadecimal string.
			return sBuilder.ToString();
		}
	}
}
