/*
 * Path helpers for the localization folders: finding files by kind, mapping a file to its
 * counterpart in another tree, copying a folder tree and checking settings. Relative paths all go
 * through Utility.RelativePath, so roots may be relative or end in a separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Model.Config;

namespace Model.Files
{
    public static class DirectoryManager
    {
        public static IEnumerable<FileInfo> GetAllFiles(DirectoryInfo directory, LocalizationConfig.FileExtension extension)
        {
            return directory.GetFiles("*" + LocalizationConfig.GetValue(extension), SearchOption.AllDirectories);
        }

        /// <summary>
        /// The file's path relative to fromRoot, put under toRoot with the extension changed.
        /// </summary>
        public static string AssociateFileNameInOtherFolder(string fileName, string fromRoot, string toRoot, LocalizationConfig.FileExtension extension)
        {
            var relativePath = Utility.Utility.RelativePath(fileName, fromRoot);
            // For example, "src/docs/guide/guide.md" from "src/" to "skl" gives
            // "skl/docs/guide/guide.skl".
            return Path.ChangeExtension(Path.Combine(toRoot, relativePath), LocalizationConfig.GetValue(extension));
        }

        /// <summary>
        /// Creates target and every subfolder of source under it, without files.
        /// </summary>
        public static void CloneDirectotyHierarchy(DirectoryInfo source, string target)
        {
            Directory.CreateDirectory(target);
            // Directory.CreateDirectory also makes missing parents and accepts folders that
            // already exist, so the order of subfolders does not matter.
            foreach (var directory in source.GetDirectories("*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(target, Utility.Utility.RelativePath(directory.FullName, source.FullName)));
            }
        }

        public static void Validate(string path, string name)
        {
            // Only null or empty fails. A path of blanks passes.
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException($"{name} is not set", name);
            }
        }

        public static void Exist(string path)
        {
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException($"{path} is not found");
            }
        }
    }
}
