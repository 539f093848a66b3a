using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SocialImages
{
    public static class UploadTasks
    {
        private const string NonceCharacters = "abcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>Returns the folder's FullName once it exists, else the message of what went wrong.</summary>
        public static string EnsureTargetDirectoryExists(DirectoryInfo directory)
        {
            try
            {
                directory.Create();
                return directory.FullName;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static string GenerateNonce(int length)
        {
            byte[] randomBytes = new byte[length];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(randomBytes);
            }

            char[] nonce = new char[length];
            for (int i = 0; i < length; i++)
            {
                nonce[i] = NonceCharacters[randomBytes[i] % NonceCharacters.Length];
            }
            return new string(nonce);
        }

        public static List<FileInfo> Decompress(FileInfo zip, DirectoryInfo target)
        {
            ZipFile.ExtractToDirectory(zip.FullName, target.FullName);
            return new List<FileInfo>(target.GetFiles("*", SearchOption.AllDirectories));
        }
    }
}
