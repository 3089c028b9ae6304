/*
 * Hashes a string's UTF-8 bytes with MD5 and returns the 16-byte digest as 32 lowercase hex
 * characters, dashes removed.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BelraVex.ObmeRix.CommonTypes
{
	public static class StringExtensions
	{
		public static string GetMD5(this string input)
		{
			var bytes = new UTF8Encoding().GetBytes(input);
			using var md5 = MD5.Create();
			var hash = md5.ComputeHash(bytes);
			return BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
		}
	}
}
