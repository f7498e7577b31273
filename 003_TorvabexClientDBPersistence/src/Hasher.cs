/*
 * Produces hexadecimal SHA-256 or MD5 digests, either of a string or of a file's bytes read from
 * disk; the SHA-256 string hash also supplies DBPersist's password.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Torvabex.Client.DB.Persistence
{
    public class Hasher
    {
        public static string HashSHA256(string value)
        {
            // Change string to byte array 
            SHA256 sha256Hash = SHA256.Create();
            // ASCII encoding turns each non-ASCII character into '?', so strings that differ only
            // in such characters hash the same.
            var bytes = Encoding.ASCII.GetBytes(value);
            var hash = sha256Hash.ComputeHash(bytes);
            var builder = new StringBuilder();
            // Each byte becomes two uppercase hex digits, so the 32-byte hash gives a 64-character
            // string.
            for (int i = 0; i < hash.Length; i++)
                builder.Append(hash[i].ToString("X2"));

            return builder.ToString();
        }

        public static string FileHashSHA256(string filePathName)
        {
            SHA256 sha256Hash = SHA256.Create();
            byte[]? hash = null;

            using (FileStream file = File.Open(filePathName, FileMode.Open, FileAccess.Read))
            {
                hash = sha256Hash.ComputeHash(file);
            }

            var builder = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
                builder.Append(hash[i].ToString("X2"));

            return builder.ToString();
        }

        public static string HashMD5(string s)
		{
			using (var provider = MD5.Create())
			{
				StringBuilder builder = new StringBuilder();

				// Unlike HashSHA256, this encodes the string as UTF-8 and emits lowercase digits,
				// giving 32 characters for the 16-byte digest.
				foreach (byte b in provider.ComputeHash(Encoding.UTF8.GetBytes(s)))
					builder.Append(b.ToString("x2").ToLower());

				return builder.ToString();
			}
		}

        public static string FileHashMD5(string filePathName)
        {
            using (var md5 = MD5.Create())
            {
                byte[]? hash = null;

                // FileShare.Read lets other readers keep the file open while it is hashed; the
                // output is uppercase, as in the SHA-256 methods.
                using (FileStream file = File.Open(filePathName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    hash = md5.ComputeHash(file);
                }

                var builder = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                    builder.Append(hash[i].ToString("X2"));

                return builder.ToString();
            }
        }
    }
}
