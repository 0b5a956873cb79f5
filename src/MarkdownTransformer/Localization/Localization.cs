/*
 * Runs three batch jobs over folder trees. Handoff turns each Markdown file into a skeleton plus
 * one XLIFF per locale, HandBack rebuilds Markdown from skeleton and XLIFF pairs, and ProcessXliff
 * applies one XLIFF operation per file. Each job validates its config, clones the needed folder
 * hierarchy and then handles files one by one; a failure on one file is logged and the others
 * still run. Handoff and HandBack process files in parallel with Init_Paralle options, and
 * ProcessXliff processes them in sequence. Handoff saves its config, which HandBack loads again to
 * date the tag it appends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Model.Config;
using Model.Files;
using Model.Log;
using OpenLocalization.MarkdownTransformer;
using System.Net;

namespace MarkdownTransformer.Localization
{
    public class Localization
    {
        public readonly Log _log;
        public Localization(Log log)
        {
            _log = log;
        }
        public void Handoff(HandoffConfig config)
        {
            Validate(config);
            _log.LogTrace("Start handoff for directory {0}",config.SourceDirectory);
            // Sets Transformer's query config before the parallel loop, since all workers share
            // it.
            PrepareTransformerConfig();
            //Prepare for directory before operation
            PrepareHandOffDirectory(config);
            // The folders were created just above, so each worker only has to write files.
            var source = new DirectoryInfo(config.SourceDirectory);
            var fileInfos = DirectoryManager.GetAllFiles(source, LocalizationConfig.FileExtension.Markdown);
            var paralleloptions = Init_Paralle();
            Parallel.ForEach(fileInfos, paralleloptions, (file) =>
            {
                var fileName = file.FullName;
                // The skeleton and XLIFF paths are derived from the file's path under
                // SourceDirectory, inside the trees cloned by PrepareHandOffDirectory.
                var skeletonFileName = DirectoryManager.AssociateFileNameInOtherFolder(fileName, config.SourceDirectory, config.SkeletonDirectory, LocalizationConfig.FileExtension.Skeleton);
                var xliffFileNames = new List<KeyValuePair<string, string>>();
                foreach (var locale in config.Locales)
                {
                    var xliffFileName = DirectoryManager.AssociateFileNameInOtherFolder(fileName, config.SourceDirectory, FormatLocaleSpecificDirectoryName(config.XliffDirectoryPrefix, locale), LocalizationConfig.FileExtension.Xliff);
                    xliffFileNames.Add(new KeyValuePair<string, string>(locale, xliffFileName));
                }
                // Falls back to version "1.2" when no XliffVersion is set.
                MarkdownToXliff(fileName, skeletonFileName, xliffFileNames, config.XliffVersion??"1.2");
            });
            //Save config
            SaveHandoffConfig(config);
            _log.LogTrace("Handoff for directory {0} is ready. The output is into {1}.<locale> directory.",config.SourceDirectory,config.XliffDirectoryPrefix);
        }
        /// <summary>
        /// A missing query config file is ignored without a log entry; any other error is logged
        /// and handoff continues without that config.
        /// </summary>
        private void PrepareTransformerConfig(bool withTransformerConfig=true)
        {
            if (!withTransformerConfig) return;
            try
            {
                var queryConfig = ConfigManager.Load<Dictionary<string, string>>(ConfigFile.TransformerQueryConfig);
                Transformer.SetQueryConfig(queryConfig);
            }
            //Nobody cares about the absence of config
            catch (FileNotFoundException)
            { }
            catch (Exception e)
            {
                _log.LogError("Set transformer with {0} error: {1}",ConfigFile.TransformerQueryConfig, e.Message);
            }
            return;
        }

        /// <summary>
        /// ServicePointManager settings are static, so they apply to the whole process and stay in
        /// force after this call; Handoff and HandBack both set them again on each run.
        /// </summary>
        private static ParallelOptions Init_Paralle()
        {
            // Set the HTTP connection limit size
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = Int32.MaxValue;
            // Allows at most 1000 concurrent workers per loop; Parallel.ForEach may use fewer.
            ParallelOptions paralleloptions = new ParallelOptions()
            {
                //change the max degree of parallenlism by yourself
                //you should take consideration of the quality of youe network
                MaxDegreeOfParallelism = 1000
            };
            return paralleloptions;
        }

        public void HandBack(HandbackConfig config)
        {
            // For a handback config, Validate checks that the internal and xliff folders exist.
            Validate(config);
            //In order to get locales info, a specific config is reequired
            config.HandoffConfig = GetHandOffConfig(config);

            _log.LogTrace("Start handback directory {0}", config.XliffDirectory);
            //Prepare for directory before operation
            PrepareHandBackDirectory(config);

            
            // Skeleton files drive the loop, so an XLIFF file without a skeleton is never
            // converted back.
            var source = new DirectoryInfo(config.SkeletonDirectory);

            var skeletonFiles = DirectoryManager.GetAllFiles(source, LocalizationConfig.FileExtension.Skeleton);
            

            var paralleloptions = Init_Paralle();

            //Processing every skeleton file
            Parallel.ForEach(skeletonFiles, paralleloptions, (file) =>
            {
                var skeletonFile = file.FullName;
                //build xliff file name;
                var xliffFileName = DirectoryManager.AssociateFileNameInOtherFolder(skeletonFile, config.SkeletonDirectory, config.XliffDirectory, LocalizationConfig.FileExtension.Xliff);
                //xliffFile must exists
                if (!File.Exists(xliffFileName))
                {
                    // Logging this does not skip the file; XliffToMarkdown still runs, and it
                    // catches and logs its own errors.
                    _log.LogFatal("{0} is not found",xliffFileName);
                }
                var resultFileName = DirectoryManager.AssociateFileNameInOtherFolder(skeletonFile, config.SkeletonDirectory, config.TargetDirectory, LocalizationConfig.FileExtension.Markdown);
                // Every file takes its tag from the same loaded config, so all files in one run
                // get the same tag.
                XliffToMarkdown(xliffFileName, skeletonFile, resultFileName,FormateTag(config.HandoffConfig,config.TagType));
            });
        }

        private string FormateTag(HandoffConfig handoffConfig,TagType tagType)
        {
            var tag = string.Empty;
            //Match command type, compile result.
            switch (tagType)
            {
                case TagType.HandoffNumber:
                    var exeDay = handoffConfig.ExecuteDate;
                    // Gives the week of the month from the day: days 1–7 give 1, 8–14 give 2 and
                    // 29–31 give 5. For example, day 15 gives 15/7 ≈ 2.14, rounded up to 3.
                    var handoff = Math.Ceiling(((double)exeDay.Day) / 7).ToString();
                    // The tag is an HTML comment holding the month and two-digit year plus that
                    // week number, with blank lines around it.
                    tag = string.Format("\n\n<!--HONumber={0}_HO{1}-->\n\n", exeDay.ToString("MMMyy"), handoff);
                    break;
                // None yields an empty tag, but XliffToMarkdown still appends two line breaks to
                // the file.
                case TagType.None:
                    break;
            }
            return tag;

        }

        public void ProcessXliff(TranslateConfig config,ProcessXliffType type)
        {
            var targetDirectory = config.TargetDirectory;
            var sourceDirectory = config.SourceDirectory;

            Validate(config);
            _log.LogTrace("Start {0} for directory {1}", type, sourceDirectory);

            //Prepare for directory before operation
            PrepareXliffDirectory(sourceDirectory, targetDirectory);
            var source = new DirectoryInfo(sourceDirectory);
            var fileInfos = DirectoryManager.GetAllFiles(source, LocalizationConfig.FileExtension.Xliff);
            // Files are handled one after another, unlike Handoff and HandBack.
            foreach (var file in fileInfos)
            {
                try
                {
                    var target = DirectoryManager.AssociateFileNameInOtherFolder(file.FullName, sourceDirectory, targetDirectory, LocalizationConfig.FileExtension.Xliff);

                    switch (type)
                    {
                        case ProcessXliffType.XliffTranslate:
                            _log.LogTrace("Translate {0} to {1}", sourceDirectory, targetDirectory);
                            Transformer.Translate(file.FullName, target);
                            break;
                        case ProcessXliffType.Xliff1To2:
                            _log.LogTrace("Transform {0} in xliff version 1.2 to {1} in xliff version 2.0", sourceDirectory, targetDirectory);
                            Transformer.Xliff1To2(file.FullName, target);
                            break;
                        case ProcessXliffType.Xliff2To1:
                            _log.LogTrace("Transform {0} in xliff version 2.0 to {1} in xliff version 1.2", sourceDirectory, targetDirectory);
                            Transformer.Xliff2To1(file.FullName, target);
                            break;
                        case ProcessXliffType.XliffSourceCheck:
                            _log.LogTrace("Check {1}'s source unit according {0}", sourceDirectory, targetDirectory);
                            // This check receives both directories rather than the current file,
                            // so it runs and logs once for each XLIFF file found.
                            var checkRef = Transformer.CheckXliffSourceUnit(sourceDirectory, targetDirectory);
                            _log.LogError("following trans-unit is wrong: {0}", string.Join(",", checkRef));
                            break;
                        default:
                            break;

                    }
                }
                catch (Exception e)
                {
                    // A failing file is logged here and the loop moves on to the next one.
                    _log.LogError(e.Message);
                }
            }
        }
        static void Validate(OperationConfig config)
        {
            // Chooses the checks by runtime type. A null config fails every "is" test and reaches
            // the final throw, as does any other OperationConfig type.
            if (config is HandoffConfig)
            {
                var handoffContent = config as HandoffConfig;
                DirectoryManager.Validate(handoffContent.SourceDirectory, "Source directory");
                DirectoryManager.Validate(handoffContent.XliffDirectoryPrefix, "Xliff directory");
                DirectoryManager.Validate(handoffContent.InternalDirectory, "Internal directory");
                DirectoryManager.Exist(handoffContent.SourceDirectory);
            }
            else if (config is HandbackConfig)
            {
                var handbackContent = config as HandbackConfig;
                DirectoryManager.Validate(handbackContent.XliffDirectory, "Xliff directory");
                DirectoryManager.Validate(handbackContent.InternalDirectory, "Internal directory");
                DirectoryManager.Validate(handbackContent.TargetDirectory, "Target directory");
                DirectoryManager.Exist(handbackContent.InternalDirectory);
                DirectoryManager.Exist(handbackContent.XliffDirectory);
            }
            else if (config is TranslateConfig)
            {
                var translateContent = config as TranslateConfig;
                DirectoryManager.Validate(translateContent.SourceDirectory, "xliff source directory");
                DirectoryManager.Validate(translateContent.TargetDirectory, "xliff target directory");
                DirectoryManager.Exist(translateContent.SourceDirectory);
            }
            else
            {
                throw new ArgumentNullException("config");
            }
        }

        private void MarkdownToXliff(string source, string skl, List<KeyValuePair<string, string>> xliff,string version)
        {
            try
            {
                _log.LogTrace("Start transform {0}", source);
                // The try wraps the whole loop, so when one locale throws, the remaining locales
                // for that Markdown file are skipped.
                foreach (var item in xliff)
                {
                    Transformer.MarkdownToXliff(source, item.Value, skl, item.Key, version);
                }
            }
            catch (Exception e)
            {
                _log.LogError("Handoff error when transforming Markdown to Xliff.\nFile Name {0}.\nMessage: {1}",
                    source,
                    e.Message);
            }
        }

        private void XliffToMarkdown(string xliff, string skl, string target, string tag)
        {
            try
            {
                _log.LogTrace("Start transform {0}", xliff);
                Transformer.XliffToMarkdown(xliff,skl,target);
                // Opens the file in append mode, so a blank line and then the tag follow the
                // Markdown that Transformer wrote.
                using (var fileWriter = new StreamWriter(target, true))
                {
                    fileWriter.WriteLine();
                    fileWriter.WriteLine(tag);
                }
            }
            catch (Exception e)
            {
                _log.LogError("Handback error when transforming Xliff.to Markdown\nFile Name {0}.\nMessage: {1}",
                    xliff,
                    e.Message);
            }
        }
        void PrepareXliffDirectory(string source, string target)
        {
            source += "/";
            target += "/";
            // Skips cloning when the target is the source or one of its parents. For example,
            // source "a/x" and target "a" give "a/x/", which starts with "a/".
            if (source.StartsWith(target))
            {
                return;
            }
            //Getting the original directory as a reference
            var sourceInfo = new DirectoryInfo(source);
            //Rebuild the directory
            DirectoryManager.CloneDirectotyHierarchy(sourceInfo, target);

        }
        void PrepareHandOffDirectory(HandoffConfig config)
        {
            
            //Getting the original directory as a reference
            var sourceInfo = new DirectoryInfo(config.SourceDirectory);
            //Rebuild the directory
            Directory.CreateDirectory(config.InternalDirectory);
            // The skeleton tree and each locale's XLIFF tree mirror the source folders; with an
            // empty locale, the XLIFF tree is the prefix folder itself.
            DirectoryManager.CloneDirectotyHierarchy(sourceInfo, config.SkeletonDirectory);
            //Create locale specific xliff directories
            foreach (var locale in config.Locales)
            {
                var dirName = FormatLocaleSpecificDirectoryName(config.XliffDirectoryPrefix, locale);
                DirectoryManager.CloneDirectotyHierarchy(sourceInfo, dirName);
            }
        }
        void PrepareHandBackDirectory(HandbackConfig config)
        {
            //Getting the xliff directory as a reference
            var sourceInfo = new DirectoryInfo(config.XliffDirectory);
            //Rebuild the directory
            DirectoryManager.CloneDirectotyHierarchy(sourceInfo, config.TargetDirectory);
        }

        void SaveHandoffConfig(HandoffConfig config)
        {
            // Saved so that HandBack can load it again through HandbackConfig.ConfigFile.
            ConfigManager.Save(config);
        }
        /// <summary>
        /// Load the handoff configuration.
        /// </summary>
        HandoffConfig GetHandOffConfig(HandbackConfig config)
        {
            return ConfigManager.Load<HandoffConfig>(config.ConfigFile);
        }

        /// <summary>
        /// The result must match the name FlattenXliff builds by hand with "." + locale. With an
        /// empty locale the name is the prefix alone.
        /// </summary>
        string FormatLocaleSpecificDirectoryName(string template, string locale)
        {
            _log.LogDebug("concat {0} with {1}", template, locale);
            // For example, "out/xliff" with locale "de" gives "out/xliff.de".
            return string.IsNullOrEmpty(locale) ? template : template + "." + locale;
        }
    }
}
