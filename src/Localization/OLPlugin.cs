using System;
using System.Collections.Generic;
using System.IO;
using Model.Config;
using Model.Files;
using Model.Utility;
using Model.Log;

namespace Localization
{
    public class OLPlugin
    {
        private readonly Log _log;
        public OLPlugin(Log log)
        {
            _log = log;
        }

        /// <summary>
        /// Moves every XLIFF into one flat folder under a name made unique by a hash, and returns a
        /// map from the flat name back to the relative path. A file that fails to move is only
        /// logged and stays out of the map. The whole input tree is then deleted, unless a file
        /// failed, so that file is kept.
        /// </summary>
        public OLStructureConfig FlattenXliffFolder(string input, string output, string locale)
        {
            _log.LogTrace("Start flatten xliff folder {0} to {1}",input,output);
            
            //store the source file <=> target file mapping
            var fileNameMapping = new Dictionary<string,string>();
            var failed = false;

            var inputFolder = new DirectoryInfo(input);
            var fileInfos = DirectoryManager.GetAllFiles(inputFolder, LocalizationConfig.FileExtension.Xliff);
            //rename and move file from input folder to output folder;
            foreach(var file in fileInfos)
            {
                try
                {
                    var relativeFileName=Utility.RelativePath(file.FullName, input);
                    var targetFileName = GetHandoffFileName(relativeFileName, locale);
                    File.Move(file.FullName,Path.Combine(output, targetFileName));
                    // Add throws on a duplicate flat name after the file has already been moved,
                    // so that file ends up moved but left out of the map.
                    fileNameMapping.Add(targetFileName, relativeFileName);
                }
                catch (Exception e)
                {
                    _log.LogError("[Move file {0} error: {1}]", file.FullName, e.Message);
                    failed = true;
                }
                
            }
            if (!failed)
            {
                Directory.Delete(input, true);
            }
            return new OLStructureConfig()
            {
                FileMapping = fileNameMapping
            };
        }

        /// <summary>
        /// Files with no mapping entry are logged and skipped. File.Copy does not overwrite, so an
        /// existing target file makes this throw.
        /// </summary>
        public void RebuildXliffFolder(OLStructureConfig olConfig,string input,string output)
        {
            _log.LogTrace("Start rebuild xliff folder {0} to {1}", input, output);
            var inputFolder = new DirectoryInfo(input);
            var fileInfos = DirectoryManager.GetAllFiles(inputFolder, LocalizationConfig.FileExtension.Xliff);
            foreach (var file in fileInfos)
            {
                var actualFileName = file.Name;
                if (olConfig.FileMapping.ContainsKey(actualFileName))
                {
                    var sourceFileName = olConfig.FileMapping[actualFileName];
                    File.Copy(file.FullName, Path.Combine(output, sourceFileName));
                }
                else
                {
                    _log.LogError("Cannot find {0}'s structure information.", actualFileName);
                }
            }
        }

        private string GetHandoffFileName(string filename, string locale)
        {
            // The hash is taken over the relative path with a Markdown extension, so files with
            // the same name in different folders get different flat names. The locale is added
            // before the XLIFF extension.
            if (!Path.HasExtension(filename) && !Path.GetExtension(filename).Equals(LocalizationConfig.GetValue(LocalizationConfig.FileExtension.Xliff)))
            {
                throw new InvalidDataException($"{filename} is not xliff file");
            }
            var newFileName = Path.GetFileNameWithoutExtension(filename);
            var fileHash = Utility.ComputeHash(ChangeExtension(filename,LocalizationConfig.GetValue(LocalizationConfig.FileExtension.Markdown)));
            return $"{newFileName}.{fileHash}.{locale}{LocalizationConfig.GetValue(LocalizationConfig.FileExtension.Xliff)}";

        }

        private string ChangeExtension(string filename,string extension)
        {
            return Path.ChangeExtension(filename, extension);
        }
    }
}
