/*
 * Returns the MD5 digest of a file's bytes as uppercase hex, with BitConverter's dashes removed:
 * bytes 0A 1B give "0A1B".
 */
using System.IO;
using System.Security.Cryptography;

namespace BelraVex.ObmeRix
{
    public class FileUtils
    {
		public static string FileHash(string filePath)
		{
			using (FileStream fileStream = File.OpenRead(filePath))
			{
				var md5 = MD5.Create();
				var readed = new byte[fileStream.Length];
				fileStream.Read(readed, 0, (int)fileStream.Length);

				return System.BitConverter.ToString(md5.ComputeHash(readed)).Replace("-", "");
			}
		}
    }
}
