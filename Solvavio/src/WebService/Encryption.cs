using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Solvavio.WebService
{
	/// <summary>
	/// The web protocol's encryption: AES (CBC, PKCS7) under the protocol's shared key, with a
	/// fresh IV sent in front of each message.
	/// </summary>
	public class Encryption
	{
		private static readonly byte[] sm_key = new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes("SolvavioNotificationService"));

		public static byte[] Encrypt(byte[] data)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = sm_key;
				aes.GenerateIV();
				MemoryStream output = new MemoryStream();
				output.Write(aes.IV, 0, aes.IV.Length);
				using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
				{
					crypto.Write(data, 0, data.Length);
				}
				return output.ToArray();
			}
		}

		public static byte[] Decrypt(byte[] data)
		{
			using (Aes aes = Aes.Create())
			{
				byte[] iv = new byte[aes.BlockSize / 8];
				System.Array.Copy(data, iv, iv.Length);
				aes.Key = sm_key;
				aes.IV = iv;
				using (ICryptoTransform decryptor = aes.CreateDecryptor())
				{
					return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
				}
			}
		}
	}
}
