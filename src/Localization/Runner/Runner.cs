/*
 * Runs a console menu that turns a tree of Markdown files into XLIFF and back, building configs
 * from typed answers and passing them to Localization. Main reads one choice, and two typed
 * phrases, matched in any letter case, open hidden menus. In the OL menu, handoff gets a locale
 * and each locale's XLIFF tree is then flattened into one folder through OLPlugin, with the name
 * map saved under the cache folder. On the way back, that map rebuilds the tree before handback,
 * and the rebuilt folder is deleted afterwards. The admin menu either chains handoff, in-place
 * translation and handback, or runs one XLIFF operation over a folder.
 */
using System;
using Model.Config;
using MarkdownTransformer.Localization;
using OpenLocalization.MarkdownTransformer;
using System.IO;
using System.Linq;
using Model.Utility;
using Model.Files;
using Model.Log;
using System.Collections.Generic;
using Localization;

namespace Localization.Runner
{
    class Runner
    {
        const string AdminModelKey = "Who's Your Daddy";
        const string OLModelKey = "Open Localization";
        /// <summary>
        /// Handles exactly one menu choice per run, then waits for a key so the console window
        /// stays open.
        /// </summary>
        static void Main(string[] args)
        {

            Console.WriteLine("Choose the options:");
            Console.WriteLine("[1] Markdown to Xliff");
            Console.WriteLine("[2] Xliff to Markdown");
            Console.WriteLine("[1] or [2]?");
            string key = Console.ReadLine().Trim();
            // Maps a typed key phrase in any letter case to the exact constant, so the case labels
            // below can match it; any other input passes through unchanged, e.g. "1" stays "1".
            key = HackModel(key);
            switch (key) {
                case AdminModelKey:
                    AdminModel();
                    break;
                case OLModelKey:
                    OLModel();
                    break;
                case "1":
                    // ReadHandoffParam returns null when the output folder lies inside the source
                    // folder, and ProcessHandoff then returns at once without doing any work.
                    ProcessHandoff(ReadHandoffParam());
                    break;
                case "2":
                    ProcessHandback(ReadHandbackParam());
                    break;
                default:
                    Console.WriteLine("Unknow options...");
                    break;
            }
            Console.WriteLine();
            Console.WriteLine("Press any key to exit.");
            Console.ReadKey();
        }

        static void ProcessHandback(HandbackParam param)
        {
            // HandBack reads the handoff date from the config saved by an earlier Handoff, to
            // build the tag appended to each Markdown file.
            var localization = new MarkdownTransformer.Localization.Localization(param.Log);
            localization.HandBack(param.HandbackConfig);

            Console.WriteLine();
            Console.WriteLine("Transform Done. ");
            Console.WriteLine(string.Format("The markdown files are put into {0}", param.HandbackConfig.TargetDirectory));
        }
        
        /// <summary>
        /// Returns the config it built so FlattenXliff can reuse its locales and folders; returns
        /// null when the parameters are null.
        /// </summary>
        static HandoffConfig ProcessHandoff(HandoffParam param)
        {
            if (param == null) return null;
            var inputPath = param.Input;
            var outputPath = param.Output;
            var versionOfXliff = param.XliffVersion;
            // Holds a single locale, param.Locale. From the plain menu that locale is empty, so
            // Handoff writes the XLIFF into "<output>/xliff" itself rather than into a
            // "xliff.<locale>" folder.
            var handoffConfig = new HandoffConfig()
            {
                Locales = new List<string>(){param.Locale},
                SourceDirectory = inputPath,
                XliffDirectoryPrefix = Path.Combine(outputPath, "xliff"),
                InternalDirectory = Path.Combine(outputPath, "cache"),
                XliffVersion = versionOfXliff,
            };
            var localization = new MarkdownTransformer.Localization.Localization(param.Log);
            localization.Handoff(handoffConfig);

            Console.WriteLine();
            Console.WriteLine("Trasform Done!");
            Console.WriteLine("The xliff files are put into {0} folder", handoffConfig.XliffDirectoryPrefix);
            return handoffConfig;
        }

        static void ProcessXliff(ProcessXliffType type, string input,string output=null)
        {
            // A null or empty output means the files are processed in place; PrepareXliffDirectory
            // then skips cloning, because the target equals the source.
            output = string.IsNullOrEmpty(output) ? input : output;
            if(!Directory.Exists(output))
            {
                Directory.CreateDirectory(output);
            }
            var config = new TranslateConfig()
            {
                SourceDirectory = input,
                TargetDirectory = output,
            };
            // The log file goes into the output folder and is named from the operation type plus
            // today's month abbreviation and day.
            var localization = new MarkdownTransformer.Localization.Localization(new Log(Path.GetFullPath(Path.Combine(output, $"{type.ToString()}-{DateTime.Today.ToString("MMMdd")}.txt"))));
            localization.ProcessXliff(config, type);
        }

        static void OLModel()
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("Welcome to Open Localization Model");
            Console.ResetColor();
            Console.WriteLine("Choose the options:");
            Console.WriteLine("[1] Markdown to Xliff with locale and flatten structure");
            Console.WriteLine("[2] Xliff to Markdown with locale and flatten structure");
            var locale = string.Empty;
            var cmd = Console.ReadLine();
            // The choice is read without Trim, so " 1" with a leading space falls through to the
            // default branch.
            switch (cmd)
            {
                case "1":
                    var h_params = ReadHandoffParam();
                    // Stops here when the output folder was inside the source folder.
                    if (h_params == null) break;
                    locale = ReadParameter("Input the target Locale");
                    // Rebuilds the parameters with the typed locale and keeps the folders and log
                    // from the first prompts.
                    var handoffParam = new HandoffParam(h_params.Input, h_params.Output, h_params.XliffVersion, locale,h_params.Log);
                    var handoff = ProcessHandoff(handoffParam);
                    // Flattening must come after handoff, because it moves files out of the
                    // "xliff.<locale>" folder that handoff has just filled.
                    FlattenXliff(handoff, handoffParam.Log);
                    break;
                case "2":
                    var hb_params = ReadHandbackParam();
                    locale = ReadParameter("Which locale will you transform back");
                    // Order matters here. The plain "xliff" folder must be rebuilt before
                    // ProcessHandback reads it, and it is deleted afterwards, while
                    // "xliff.ol.<locale>" is kept.
                    RebuildXliffFoler(hb_params, locale);
                    ProcessHandback(hb_params);
                    Directory.Delete(hb_params.HandbackConfig.XliffDirectory, true);
                    break;
                default:
                    Console.WriteLine("Do not kidding me! I am Angry! `_>`");
                    break;
            }
        }
        /// <summary>
        /// Needs the XLIFF folder for each locale from Handoff. That folder is deleted by
        /// FlattenXliffFolder once every file has moved, and any earlier ".ol" output is wiped
        /// first. The mapping is saved to the cache folder so RebuildXliffFoler can restore the tree.
        /// </summary>
        static void FlattenXliff(HandoffConfig handoff, Log log)
        {
            // One OLPlugin serves every locale, since it holds only the log.
            var model = new OLPlugin(log);
            foreach (var locale in handoff.Locales)
            {
                // With prefix "out/xliff" and locale "fr", this reads from "out/xliff.fr" and
                // writes to "out/xliff.ol.fr".
                var xliffFolder = handoff.XliffDirectoryPrefix + "." + locale;
                var outputFolder = handoff.XliffDirectoryPrefix + ".ol." + locale;
                Console.WriteLine("Start to flatten xliff from {0} to {1}", xliffFolder, outputFolder);
                if (Directory.Exists(outputFolder))
                {
                    Directory.Delete(outputFolder, recursive: true);
                }
                Directory.CreateDirectory(outputFolder);
                var olConfig = model.FlattenXliffFolder(xliffFolder, outputFolder, locale);
                // There is one map per locale, e.g. "cache/OLConfig.fr.json", and
                // RebuildXliffFoler loads it through the same GetConfigName call.
                var configFile = GetConfigName(handoff.InternalDirectory, locale);
                ConfigManager.Save(configFile, olConfig);
            }
        }
        static string GetConfigName(string folder, string locale)
        {
            return Path.Combine(folder, "OLConfig." + locale+".json").FormatUrl();
        }
        static void RebuildXliffFoler(HandbackParam handbackParam, string locale)
        {
            var model = new OLPlugin(handbackParam.Log);
            // Reads from the flat folder that FlattenXliff wrote and restores into the plain
            // "xliff" folder, because handback reads XliffDirectory.
            var inputFolder = handbackParam.HandbackConfig.XliffDirectory + ".ol." + locale;
            var outputFolder = handbackParam.HandbackConfig.XliffDirectory;
            Console.WriteLine("Start to rebuild xliff from {0} to {1}", inputFolder, outputFolder);
            // Handoff cloned the source subfolders into the skeleton tree, so cloning that tree
            // first gives File.Copy in RebuildXliffFolder an existing folder for each nested
            // relative path.
            DirectoryManager.CloneDirectotyHierarchy(new DirectoryInfo(handbackParam.HandbackConfig.SkeletonDirectory), outputFolder);
            var config = ConfigManager.Load<OLStructureConfig>(GetConfigName(handbackParam.HandbackConfig.InternalDirectory, locale));
            model.RebuildXliffFolder(config, inputFolder, outputFolder);
        }

        static string HackModel(string command)
        {
            // Only letter case is ignored here; Main already trimmed surrounding spaces.
            if (string.Equals(AdminModelKey,command,StringComparison.OrdinalIgnoreCase))
                return AdminModelKey;
            if (string.Equals(OLModelKey, command, StringComparison.OrdinalIgnoreCase))
                return OLModelKey;
            return command;
        }

        private static void AdminModel()
        {
            Console.WriteLine("^ _ ^");
            Console.WriteLine("Choose the options:");
            Console.WriteLine("[1] Translate Markdown");
            Console.WriteLine("[2] Translate Xliff");
            Console.WriteLine("[3] Xliff 2.0 -> Xliff 1.2");
            Console.WriteLine("[4] Xliff 1.2 -> Xliff 2.0");
            // Stays null for option 1, which reads its own handoff parameters.
            InputOutputParam param=null;
            string command = Console.ReadLine();
            switch (command)
            {
                case "1":
                    var handoffParam = ReadHandoffParam();
                    if (handoffParam == null) break;
                    // Handoff runs with the empty locale from ReadHandoffParam, so its XLIFF lands
                    // in "<output>/xliff".
                    ProcessHandoff(handoffParam);
                    // Translates the XLIFF in place, since a null output means output equals
                    // input, under "<output>/xliff". This is the same folder that
                    // FormatHandbackConfig reads next, where Handoff with no locale left the
                    // XLIFF.
                    ProcessXliff(ProcessXliffType.XliffTranslate, Path.Combine(handoffParam.Output, "xliff"), null);
                    // Reuses the handoff log, so all three steps write to one file.
                    // FormatHandbackConfig points at "<output>/xliff", "<output>/cache" and
                    // "<output>/output".
                    ProcessHandback(new HandbackParam(FormatHandbackConfig(handoffParam.Output),handoffParam.Log));
                    break;
                case "2":
                    param = ReadInputOutputParam();
                    ProcessXliff(ProcessXliffType.XliffTranslate, param.Input, param.Output);
                    break;
                case "3":
                    param = ReadInputOutputParam();
                    ProcessXliff(ProcessXliffType.Xliff2To1, param.Input, param.Output);
                    break;
                case "4":
                    param = ReadInputOutputParam();
                    ProcessXliff(ProcessXliffType.Xliff1To2, param.Input, param.Output);
                    break;
                // Option 5 does not appear in the printed menu. It checks the XLIFF in the second
                // folder against the first folder, passed in as input and output.
                case "5":
                    param = ReadInputOutputParam("Input the standard xliff file folder path:", "Input the need check xliff file folder path:");
                    ProcessXliff(ProcessXliffType.XliffSourceCheck, param.Input, param.Output);
                    break;
                default:
                    Console.WriteLine("Do not kidding me! I am Angry! `_>`");
                    break;
            }
        }

        private static HandbackParam ReadHandbackParam()
        {
            Console.WriteLine("Firstly, put all .skl files in skl folder and all .xliff files in xliff folder.");
            Console.WriteLine("Put both of cache folder and xliff folder into one folder, and input the parent folder's path:");
            
            var parent = Console.ReadLine().Trim();
            
            // The log file is placed in the parent folder the user typed.
            return new HandbackParam(FormatHandbackConfig(parent),new Log(Path.GetFullPath(Path.Combine(parent, $"xliff-to-markdown-{DateTime.Today.ToString("MMMdd")}.txt"))));
        }

        private static HandbackConfig FormatHandbackConfig(string path)
        {
            // Creates the parent folder even if it does not exist yet. Every config built here
            // asks for a handoff-number tag on each Markdown file.
            Directory.CreateDirectory(path);
            return new HandbackConfig()
            {
                XliffDirectory = Path.Combine(path, "xliff"),
                InternalDirectory = Path.Combine(path, "cache"),
                TargetDirectory = Path.Combine(path, "output"),
                TagType=TagType.HandoffNumber,
            };
        }

        static string ReadParameter(string prompt)
        {
            Console.WriteLine(prompt);
            return Console.ReadLine().Trim();
        }
        internal class HandoffParam
        {
            //a collction of parameter 
            internal string Input { get; private set; }
            internal string Output { get; private set; }
            internal string XliffVersion { get; private set; }
            internal string Locale { get; private set; }
            internal Log Log { get; private set; }
            internal HandoffParam(string input, string output, string version, string locale, Log log)
            {
                Input = input;
                Output = output;
                XliffVersion = version;
                Locale = locale;
                // Creating the output folder here also covers the HandoffParam that OLModel
                // builds.
                Directory.CreateDirectory(output);
                Log = log;
            }
        }
        static HandoffParam ReadHandoffParam()
        {
            // The trailing slash makes the prefix test below compare whole folder names. With
            // input "C:/a/", output "C:/ab/" is accepted, while "C:/a/out/" and "C:/a/" are
            // refused.
            var inputPath = (ReadParameter("Input the source markdown file folder path:") + "/").FormatUrl();
            var outputPath = (ReadParameter("Input your output fodler path [DO NOT put into the source folder]:") + "/").FormatUrl();

            if (outputPath.StartsWith(inputPath))
            {
                Console.WriteLine("Please move the folder out from source folder");
                return null;
            }
            Console.WriteLine("Which xliff version do you need?");
            Console.WriteLine("[1] xliff 1.2");
            Console.WriteLine("[2] xliff 2.0");
            var versionCmd = ReadParameter("[1] or [2]?");
            // Any answer other than "2" gives version 1.2.
            var versionOfXliff = "1.2";
            switch (versionCmd)
            {
                case "1":
                    break;
                case "2":
                    versionOfXliff = "2.0";
                    break;
                default:
                    Console.WriteLine("Unknow xliff version, use xliff 1.2 version");
                    break;
            }
            Directory.CreateDirectory(outputPath);
            // The locale is empty here; OLModel replaces it with a typed one.
            return new HandoffParam(inputPath, outputPath, versionOfXliff,"",new Log(Path.GetFullPath(Path.Combine(outputPath, $"markdown-to-xliff-{DateTime.Today.ToString("MMMdd")}.txt"))));
        }
        internal class HandbackParam
        {
            //a collction of parameter 
            internal HandbackConfig HandbackConfig { get; private set; }
            internal Log Log { get; private set; }
            internal HandbackParam(HandbackConfig handbackConfig,Log log)
            {
                HandbackConfig = handbackConfig;
                Log = log;
            }
        }
        class InputOutputParam
        {
            internal string Input { get; private set; }
            internal string Output { get; private set; }

            internal InputOutputParam(string input, string output)
            {
                Input = input;
                Output = output;
            }
        }
        static InputOutputParam ReadInputOutputParam(string source=null,string target=null)
        {
            // The default prompts ask for the source and output folders, and option 5 passes its
            // own wording. Both paths get a trailing slash before FormatUrl.
            var input = ReadParameter(source??"Input the source xliff file folder path:")+"/";
            var output = ReadParameter(target ?? "Input your output fodler path [DO NOT put into the source folder]:")+"/";

            return new InputOutputParam(input.FormatUrl(), output.FormatUrl());

        }
    }
}
