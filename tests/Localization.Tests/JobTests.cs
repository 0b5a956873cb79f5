/*
 * Runs whole jobs against a temporary tree of two Markdown files, then checks the files written
 * and the lines logged. Each test gets its own object, so the constructor builds a fresh source
 * tree and Dispose deletes it along with everything the job wrote. Every test calls Handoff first,
 * because hand-back, XLIFF processing and flattening all read the XLIFF and skeletons it leaves
 * under the output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Model.Config;
using Model.Files;
using Model.Log;
using Xunit;

namespace Localization.Tests
{
    /// <summary>
    /// Each job run through Localization and OLPlugin with the configs the runner builds.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Gives four units, with the heading and list markers kept in the skeleton. The fenced
        /// "code line" must not reach the XLIFF, and the final newline leaves an empty last line.
        /// </summary>
        const string Index = "# Title\n\nSome *text* & more.\n\n- one\n- two\n\n```\ncode line\n```\n";
        const string Guide = "## Guide\n\nGuide text.\n";
        /// <summary>
        /// A fixed date makes the expected hand-back tag the same on every run.
        /// </summary>
        static readonly DateTime HandoffDate = new DateTime(2024, 3, 28);

        /// <summary>
        /// Field initializers run before the constructor body, so the root exists when the paths
        /// below are built.
        /// </summary>
        readonly string _root = Directory.CreateTempSubdirectory("localization-tests-").FullName;
        readonly string _source;
        readonly string _output;
        readonly Log _log;

        public JobTests()
        {
            // Both roots end in "/" so the code under test gets roots with a trailing separator.
            _source = Path.Combine(_root, "src") + "/";
            _output = Path.Combine(_root, "out") + "/";
            Directory.CreateDirectory(_output);
            _log = new Log(Path.Combine(_output, "log.txt"));
            Write(_source, "index.md", Index);
            Write(_source, "docs/guide/guide.md", Guide);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        static void Write(string folder, string relativePath, string text)
        {
            var file = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        static string Tagged(string markdown)
        {
            // The expected tag comes after three newlines and is followed by three more. "MMMyy"
            // follows the current culture.
            return markdown + "\n\n\n<!--HONumber=" + HandoffDate.ToString("MMMyy") + "_HO4-->\n\n\n";
        }

        /// <summary>
        /// The log file appears only with its first message, so reading it throws
        /// FileNotFoundException in a test that logs nothing.
        /// </summary>
        string LogText => File.ReadAllText(Path.Combine(_output, "log.txt"));

        /// <summary>
        /// Each access gives a new instance, all writing to the same log.
        /// </summary>
        MarkdownTransformer.Localization.Localization Localization => new MarkdownTransformer.Localization.Localization(_log);

        /// <summary>
        /// As the tests show, the XLIFF goes to "xliff" for an empty locale and to
        /// "xliff.&lt;locale&gt;" otherwise, and the skeletons go to "cache/skl".
        /// </summary>
        HandoffConfig Handoff(string version, string locale)
        {
            var config = new HandoffConfig()
            {
                Locales = new List<string>() { locale },
                SourceDirectory = _source,
                XliffDirectoryPrefix = Path.Combine(_output, "xliff"),
                InternalDirectory = Path.Combine(_output, "cache"),
                XliffVersion = version,
                ExecuteDate = HandoffDate,
            };
            Localization.Handoff(config);
            return config;
        }

        /// <summary>
        /// XliffDirectory is the no-locale folder. InternalDirectory matches Handoff so the saved
        /// hand-off config and the skeletons are found there. HandoffConfig is left null.
        /// </summary>
        HandbackConfig HandbackConfig() => new HandbackConfig()
        {
            XliffDirectory = Path.Combine(_output, "xliff"),
            InternalDirectory = Path.Combine(_output, "cache"),
            TargetDirectory = Path.Combine(_output, "output"),
            TagType = TagType.HandoffNumber,
        };

        string Result(string relativePath) => File.ReadAllText(Path.Combine(_output, "output", relativePath));

        void ProcessXliff(ProcessXliffType type, string input, string output)
        {
            // The output folder exists before the job runs, even when it is the input folder.
            Directory.CreateDirectory(output);
            Localization.ProcessXliff(new TranslateConfig() { SourceDirectory = input, TargetDirectory = output }, type);
        }

        [Fact]
        public void HandoffThenHandbackGivesTheSourceWithTheWeekOfTheSavedHandoffDate()
        {
            Handoff("1.2", "");
            Assert.True(File.Exists(Path.Combine(_output, "xliff/docs/guide/guide.xliff")));
            Assert.True(File.Exists(Path.Combine(_output, "cache/skl/docs/guide/guide.skl")));
            Assert.DoesNotContain("code line", File.ReadAllText(Path.Combine(_output, "xliff/index.xliff")));

            // Nothing is translated, so every placeholder falls back to its source and the result
            // is the source plus the tag.
            Localization.HandBack(HandbackConfig());

            Assert.Equal(Tagged(Index), Result("index.md"));
            Assert.Equal(Tagged(Guide), Result("docs/guide/guide.md"));
        }

        [Fact]
        public void TranslateMarkdownWithNoLocaleTranslatesTheXliffFolderAndHandsItBack()
        {
            Handoff("2.0", "");
            // Input and output are the same folder, so the files are translated in place.
            ProcessXliff(ProcessXliffType.XliffTranslate, Path.Combine(_output, "xliff"), Path.Combine(_output, "xliff"));
            Localization.HandBack(HandbackConfig());

            // With no target language the marker is "[pseudo]", and "## " comes back from the
            // skeleton. StartsWith leaves the tag out of the check.
            Assert.StartsWith("## [pseudo] Guide\n\n[pseudo] Guide text.\n", Result("docs/guide/guide.md"));
        }

        [Fact]
        public void TranslateXliffWritesTargetsIntoTheSameTreeOfTheOutputFolder()
        {
            Handoff("1.2", "fr-fr");
            var translated = Path.Combine(_root, "translated");
            ProcessXliff(ProcessXliffType.XliffTranslate, Path.Combine(_output, "xliff.fr-fr"), translated);

            // The marker comes from the file's target language, "fr-fr".
            Assert.Contains("<target>[fr-fr] Guide text.</target>", File.ReadAllText(Path.Combine(translated, "docs/guide/guide.xliff")));
        }

        [Fact]
        public void ConversionTo20AndBackGivesTheSameXliff()
        {
            Handoff("1.2", "de-de");
            var xliff = Path.Combine(_output, "xliff.de-de");
            var version2 = Path.Combine(_root, "v2");
            var version1 = Path.Combine(_root, "v1");
            ProcessXliff(ProcessXliffType.Xliff1To2, xliff, version2);
            ProcessXliff(ProcessXliffType.Xliff2To1, version2, version1);

            var converted = File.ReadAllText(Path.Combine(version2, "docs/guide/guide.xliff"));
            Assert.Contains("version=\"2.0\"", converted);
            Assert.Contains("trgLang=\"de-de\"", converted);
            // Both 1.2 files are written by the same Save, so the round trip gives identical text.
            Assert.Equal(File.ReadAllText(Path.Combine(xliff, "index.xliff")), File.ReadAllText(Path.Combine(version1, "index.xliff")));
        }

        [Fact]
        public void ConversionOfTheWrongVersionIsLoggedAndSkipped()
        {
            Handoff("1.2", "");
            var converted = Path.Combine(_root, "converted");
            // Handing 1.2 files to the 2.0-to-1.2 job makes Convert throw before Save, so the
            // error is logged and no file is written.
            ProcessXliff(ProcessXliffType.Xliff2To1, Path.Combine(_output, "xliff"), converted);

            Assert.Contains("is not xliff 2.0", LogText);
            Assert.Empty(Directory.GetFiles(converted, "*.xliff", SearchOption.AllDirectories));
        }

        [Fact]
        public void SourceCheckLogsTheUnitWhoseSourceDiffers()
        {
            Handoff("1.2", "");
            var standard = Path.Combine(_output, "xliff");
            var checkedFolder = Path.Combine(_root, "checked");
            // The first hand-off's XLIFF becomes the checked folder, and a second hand-off of the
            // changed source rebuilds the standard one.
            Directory.Move(standard, checkedFolder);
            Write(_source, "docs/guide/guide.md", "## Guide\n\nChanged text.\n");
            Handoff("1.2", "");
            ProcessXliff(ProcessXliffType.XliffSourceCheck, standard, checkedFolder);

            // Only unit 2 of the guide changes, from "Guide text." to "Changed text.". The newline
            // keeps "#2" from matching a longer id.
            Assert.Contains("following trans-unit is wrong: docs/guide/guide.xliff#2\n", LogText);
        }

        [Fact]
        public void HandbackGoesOnWhenASkeletonHasNoXliff()
        {
            Handoff("1.2", "");
            // The index skeleton stays, so hand-back meets a skeleton whose XLIFF is gone.
            File.Delete(Path.Combine(_output, "xliff/index.xliff"));

            Localization.HandBack(HandbackConfig());

            // The missing path is logged at FATAL level, yet the guide is still handed back.
            Assert.Contains("[FATAL] " + Path.Combine(_output, "xliff/index.xliff") + " is not found", LogText);
            Assert.Equal(Tagged(Guide), Result("docs/guide/guide.md"));
        }

        [Fact]
        public void FlattenedXliffOfSameNamedFilesIsRebuiltAndHandedBack()
        {
            // A second "index" in another folder gives two files of the same name to flatten into
            // one folder.
            Write(_source, "docs/index.md", Guide);
            var handoff = Handoff("1.2", "de-de");
            var flat = handoff.XliffDirectoryPrefix + ".ol.de-de";
            Directory.CreateDirectory(flat);
            var olConfigFile = Path.Combine(handoff.InternalDirectory, "OLConfig.de-de.json");
            ConfigManager.Save(olConfigFile, new OLPlugin(_log).FlattenXliffFolder(handoff.XliffDirectoryPrefix + ".de-de", flat, "de-de"));

            // The flat folder holds one file for each of the three XLIFF files, and the locale
            // tree is removed.
            Assert.Equal(3, Directory.GetFiles(flat).Length);
            Assert.False(Directory.Exists(handoff.XliffDirectoryPrefix + ".de-de"));

            var handback = HandbackConfig();
            // The skeleton tree is copied into the XLIFF folder so its subfolders exist before the
            // rebuild.
            DirectoryManager.CloneDirectotyHierarchy(new DirectoryInfo(handback.SkeletonDirectory), handback.XliffDirectory);
            new OLPlugin(_log).RebuildXliffFolder(ConfigManager.Load<OLStructureConfig>(olConfigFile), flat, handback.XliffDirectory);
            Localization.HandBack(handback);

            Assert.Equal(Tagged(Index), Result("index.md"));
            Assert.Equal(Tagged(Guide), Result("docs/index.md"));
            Assert.Equal(Tagged(Guide), Result("docs/guide/guide.md"));
        }

        [Fact]
        public void FlattenKeepsTheXliffTreeWhenAFileCannotMove()
        {
            var handoff = Handoff("1.2", "de-de");
            var flat = handoff.XliffDirectoryPrefix + ".ol.de-de";
            // A file already holding index.xliff's flat name, built from the hash of "index.md",
            // blocks that file.
            Write(flat, "index." + Model.Utility.Utility.ComputeHash("index.md") + ".de-de.xliff", "taken");

            var olConfig = new OLPlugin(_log).FlattenXliffFolder(handoff.XliffDirectoryPrefix + ".de-de", flat, "de-de");

            Assert.True(File.Exists(handoff.XliffDirectoryPrefix + ".de-de/index.xliff"));
            // Only the guide is in the mapping, and its relative path uses "/".
            Assert.Equal(new[] { "docs/guide/guide.xliff" }, olConfig.FileMapping.Values);
        }
    }
}
