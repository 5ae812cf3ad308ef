/*
 * Turns a user identifier into a license key deterministically: the identifier is wrapped in fixed
 * text, reversed, serialised to bytes, hashed with SHA-1, written out byte by byte in base 36 and
 * reversed again. LicenseManager compares stored and entered keys with this output, so any change
 * to a step here makes every key already issued fail.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Solvavio.Licensing
{
	internal class LicenseGenerator
	{
		/// <summary>
		/// The same identifier always yields the same key; the 20-byte hash gives 20 to 40
		/// characters because each byte becomes one or two base-36 digits.
		/// </summary>
		public static string GenerateLicense(string user_identitifer)
		{
			// from the user identifier, we can generate a license implicitly
			string	base_string = string.Format("<LICENSE_SALT_PREFIX>{0}<LICENSE_SALT_SUFFIX>", user_identitifer);

			// from this we calculate a hash
			string	reversed = ReverseString(base_string);
			byte[]	bytes = StringToByteArray(reversed);

			SHA1CryptoServiceProvider	hasher = new SHA1CryptoServiceProvider();
			byte[]		sha1_hash = hasher.ComputeHash(bytes);
			string		hash_string = ConvertToBase36String(sha1_hash);
			string		result = ReverseString(hash_string);
			
			return result;
		}
		
		private static string ReverseString(string instr)
		{
			StringBuilder	builder = new StringBuilder();
			for (int ii = instr.Length - 1; ii >= 0; ii--)
			{
				builder.Append(instr[ii]);
			}

			return builder.ToString();
		}

		private static byte[] StringToByteArray(string instr)
		{
			// convert the reversed string into a byte array
			MemoryStream	stream = new MemoryStream();
			BinaryWriter	writer = new BinaryWriter(stream);
			// BinaryWriter.Write(string) emits a length prefix followed by the UTF-8 bytes, so the
			// prefix is part of what gets hashed.
			writer.Write(instr);
			writer.Flush();
			// GetBuffer returns the whole internal buffer, which can be longer than the data
			// written; only the first Position bytes are copied.
			byte[] bytes = new byte[stream.Position];
			Array.Copy(stream.GetBuffer(), 0, bytes, 0, bytes.Length);
			
			return bytes;
		}

		private static string ConvertToBase36String(byte[] in_array)
		{
			StringBuilder	builder = new StringBuilder();
			foreach (byte b in in_array)
			{
				builder.Append(ConvertToBase36(b));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Example: 200 gives remainder 20 ('K') and quotient 5, so the result is "5K"; values
		/// below 36 give one digit and 255 gives "73".
		/// </summary>
		private static string ConvertToBase36(byte c)
		{
			string	baseChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
			StringBuilder builder = new StringBuilder();
			int acc = c;
			while (acc >= 36)
			{
				int		rem = acc % 36;
				builder.Insert(0, baseChars[rem]);
				acc /= 36;
			}
			builder.Insert(0, baseChars[acc]);

			return builder.ToString();
		}
	}
}
