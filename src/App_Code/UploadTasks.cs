/*
 * Helpers for an upload: creating the target folder, making random nonces, vetting a URL before it
 * is fetched, and unpacking a zip. Each method works on its own. Failures surface as exceptions,
 * except in EnsureTargetDirectoryExists, which returns the error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace SocialImages
{
    public static class UploadTasks
    {
        private const string NonceCharacters = "abcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Returns the full path on success or the exception message on failure, so callers tell
        /// the two apart by comparing the result with directory.FullName.
        /// </summary>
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
                // Each random byte picks a character by its remainder; byte 200 gives 200 % 36 =
                // 20, the letter u.
                nonce[i] = NonceCharacters[randomBytes[i] % NonceCharacters.Length];
            }
            return new string(nonce);
        }

        public static void EnsurePublicHttpUrl(Uri url)
        {
            if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException(url.Scheme);
            }
            // Every address the host resolves to must pass, so a single private address among
            // public ones rejects the URL.
            foreach (IPAddress address in Dns.GetHostAddresses(url.DnsSafeHost))
            {
                // loopback, unspecified, private, link-local and, for IPv6, unique local, link-local and multicast
                byte[] bytes = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).GetAddressBytes();
                // The second-byte shift matches 172.16–172.31; for 172.20, 20 >> 4 = 1.
                // IPv4-mapped IPv6 addresses were reduced to IPv4 above, so they meet the same
                // tests.
                if (bytes[0] == 0 || bytes[0] == 10 || bytes[0] == 127 || bytes[0] >= 0xfc || (bytes[0] == 169 && bytes[1] == 254) || (bytes[0] == 172 && bytes[1] >> 4 == 1) || (bytes[0] == 192 && bytes[1] == 168))
                {
                    throw new ArgumentException(url.Host);
                }
            }
        }

        public static List<FileInfo> Decompress(FileInfo zip, DirectoryInfo target)
        {
            ZipFile.ExtractToDirectory(zip.FullName, target.FullName);
            // Lists files from all subfolders but not the folders themselves; files already in
            // target are included too.
            return new List<FileInfo>(target.GetFiles("*", SearchOption.AllDirectories));
        }
    }
}
