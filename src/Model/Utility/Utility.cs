using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Model.Utility
{
    public static class Utility
    {
        /// <summary>
        /// The root may be relative and may end in "/".
        /// </summary>
        public static string RelativePath(string fullName, string root)
        {
            return Path.GetRelativePath(Path.GetFullPath(root), fullName);
        }

        /// <summary>
        /// The first eight hex digits of the text's SHA-256, the same on every run and machine.
        /// </summary>
        public static string ComputeHash(string text)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
        }

        /// <summary>
        /// Turns backslashes into "/" and collapses repeated "/".
        /// </summary>
        public static string FormatUrl(this string path)
        {
            return Regex.Replace(path.Replace('\\', '/'), "/{2,}", "/");
        }
    }
}
