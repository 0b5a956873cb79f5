/*
 * Converts Markdown into translation units saved as XLIFF 1.2 or 2.0 plus a skeleton, puts unit
 * text back into the skeleton to rebuild Markdown, and rewrites XLIFF files for translation,
 * version change and source checks. Every XLIFF operation reads a file through Load into the
 * private XliffDocument model and writes it through Save in the version asked for. Attributes the
 * model does not hold are therefore not carried over. MarkdownToXliff takes the source language
 * from the static query config, so SetQueryConfig must come first for any language but "en-us".
 * XliffToMarkdown matches placeholders to units by id, so an XLIFF and the skeleton written with
 * it belong together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MachineTranslation;
using Model.Config;
using Model.Files;
using Model.Utility;

namespace OpenLocalization.MarkdownTransformer
{
    /// <summary>
    /// Turns Markdown into XLIFF 1.2 or 2.0 plus a skeleton and back, and processes XLIFF files.
    /// Each line of text outside fenced code gives one unit; the skeleton keeps the rest of the
    /// file with a placeholder naming the unit id in place of the text.
    /// </summary>
    public static class Transformer
    {
        /// <summary>
        /// Save builds elements in the namespace of the version it is asked for. Load picks the
        /// layout by the root's version attribute.
        /// </summary>
        static readonly XNamespace Xliff12 = "urn:oasis:names:tc:xliff:document:1.2";
        static readonly XNamespace Xliff20 = "urn:oasis:names:tc:xliff:document:2.0";
        // Leading blanks and block markers (heading, quote, list item) stay in the skeleton, and so
        // do trailing blanks and a carriage return.
        static readonly Regex LinePattern = new Regex(@"^(?<prefix>[ \t]*(?:(?:>|(?:#{1,6}|[-*+]|\d+\.)(?=[ \t]))[ \t]*)*)(?<text>.*?)(?<tail>[ \t]*\r?)$");
        /// <summary>
        /// Matches what MarkdownToXliff writes, for example "{{unit:3}}". The id runs up to the
        /// first "}", so ids must not contain one.
        /// </summary>
        static readonly Regex Placeholder = new Regex(@"\{\{unit:(?<id>[^}]+)\}\}");
        /// <summary>
        /// Shared by every call in the process. It starts empty, which makes the source language
        /// fall back to "en-us".
        /// </summary>
        static Dictionary<string, string> _queryConfig = new Dictionary<string, string>();

        /// <summary>
        /// Kept for the MarkdownToXliff calls that follow; they read the key "SourceLanguage".
        /// </summary>
        public static void SetQueryConfig(Dictionary<string, string> queryConfig)
        {
            // The caller's dictionary itself is kept, so later changes to it show in later
            // conversions.
            _queryConfig = queryConfig;
        }

        public static void MarkdownToXliff(string source, string xliff, string skl, string locale, string version)
        {
            // Version stays unset because Save takes the version as an argument. An empty locale
            // is kept, and Save then leaves out the target language attribute.
            var document = new XliffDocument()
            {
                SourceLanguage = _queryConfig.TryGetValue("SourceLanguage", out var language) ? language : "en-us",
                TargetLanguage = locale,
                Original = Path.GetFileName(source),
            };
            var skeleton = new StringBuilder();
            // Splitting on '\n' alone leaves any '\r' at the end of each line, where LinePattern
            // puts it in the tail, so line endings come back unchanged.
            var lines = File.ReadAllText(source).Split('\n');
            // Holds the three characters that opened the current fenced block, or null outside
            // one. Lines inside a fence, and the fence lines themselves, go to the skeleton
            // untouched.
            string fence = null;
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var trimmed = line.TrimStart();
                if (fence != null)
                {
                    // Only a line starting with the same marker closes the block, so a "~~~" line
                    // inside a "```" block stays code.
                    if (trimmed.StartsWith(fence)) fence = null;
                }
                else if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~"))
                {
                    fence = trimmed.Substring(0, 3);
                }
                else
                {
                    // For example, "- one" gives prefix "- ", text "one" and an empty tail, and
                    // "## Guide" gives prefix "## " and text "Guide". Inline markup such as
                    // "*text*" stays in the text.
                    var match = LinePattern.Match(line);
                    var text = match.Groups["text"].Value;
                    // Lines with no letter or digit, such as blank lines, "---" or a lone "-",
                    // stay whole in the skeleton and make no unit.
                    if (text.Any(char.IsLetterOrDigit))
                    {
                        // Ids count up from 1 in file order. The test Index file gives units 1 to
                        // 4 for "Title", "Some *text* & more.", "one" and "two".
                        var id = (document.Units.Count + 1).ToString();
                        document.Units.Add(new XliffUnit() { Id = id, Source = text });
                        line = match.Groups["prefix"].Value + "{{unit:" + id + "}}" + match.Groups["tail"].Value;
                    }
                }
                // Putting '\n' before every line but the first restores the split exactly,
                // including the empty last element after a final newline.
                skeleton.Append(i == 0 ? "" : "\n").Append(line);
            }
            // The XLIFF is written first, so an unsupported version throws in Save before any
            // skeleton is written.
            Save(document, xliff, version);
            File.WriteAllText(skl, skeleton.ToString());
        }

        /// <summary>
        /// Each placeholder gets the unit's target, or its source where there is no target.
        /// </summary>
        public static void XliffToMarkdown(string xliff, string skl, string target)
        {
            // ToDictionary throws when a unit id repeats.
            var units = Load(xliff).Units.ToDictionary(unit => unit.Id);
            // Text outside placeholders, such as fenced code and block markers, is copied from the
            // skeleton as it stands.
            var markdown = Placeholder.Replace(File.ReadAllText(skl), match =>
            {
                var id = match.Groups["id"].Value;
                if (!units.TryGetValue(id, out var unit))
                {
                    // One placeholder without a unit stops the whole file, and nothing is written
                    // to the target.
                    throw new InvalidDataException($"{xliff} has no unit {id}");
                }
                // An empty target counts as none, so an untranslated file gives back its source
                // text.
                return string.IsNullOrEmpty(unit.Target) ? unit.Source : unit.Target;
            });
            File.WriteAllText(target, markdown);
        }

        /// <summary>
        /// Target may be the source file itself.
        /// </summary>
        public static void Translate(string source, string target)
        {
            // Load parses the whole file before Save writes, which is why the target may be the
            // same path.
            var document = Load(source);
            foreach (var unit in document.Units)
            {
                // Every unit's target is replaced, even one already translated. A null target
                // language is passed on as it is.
                unit.Target = MachineTranslationService.Translate(unit.Source, document.TargetLanguage);
            }
            // The file is written in the version it was read in, keeping its languages and
            // original name.
            Save(document, target, document.Version);
        }

        public static void Xliff1To2(string source, string target)
        {
            Convert(source, target, "1.2", "2.0");
        }

        public static void Xliff2To1(string source, string target)
        {
            Convert(source, target, "2.0", "1.2");
        }

        /// <summary>
        /// Lists "&lt;relative path&gt;#&lt;unit id&gt;" for each unit of the standard folder
        /// that the file at the same path in the checked folder lacks or holds with another source.
        /// </summary>
        public static List<string> CheckXliffSourceUnit(string standardDir, string checkDir)
        {
            var wrongUnits = new List<string>();
            foreach (var file in DirectoryManager.GetAllFiles(new DirectoryInfo(standardDir), LocalizationConfig.FileExtension.Xliff))
            {
                var relativePath = Utility.RelativePath(file.FullName, standardDir);
                var checkFile = Path.Combine(checkDir, relativePath);
                // When there is no check file, every unit of the standard file counts as wrong.
                // Units found only in the check file are not reported.
                var checkSources = File.Exists(checkFile)
                    ? Load(checkFile).Units.ToDictionary(unit => unit.Id, unit => unit.Source)
                    : new Dictionary<string, string>();
                foreach (var unit in Load(file.FullName).Units)
                {
                    // The comparison is ordinal and exact, so any change of spacing or markup
                    // inside a line counts as a different source.
                    if (!checkSources.TryGetValue(unit.Id, out var checkSource) || checkSource != unit.Source)
                    {
                        wrongUnits.Add($"{relativePath}#{unit.Id}");
                    }
                }
            }
            return wrongUnits;
        }

        static void Convert(string source, string target, string fromVersion, string toVersion)
        {
            var document = Load(source);
            // The version is checked before anything is written, so a wrong input leaves no target
            // file.
            if (document.Version != fromVersion)
            {
                throw new InvalidDataException($"{source} is not xliff {fromVersion}");
            }
            // Only what Load keeps is written. After conversion the 1.2 datatype is always
            // "x-markdown" and a 2.0 file id is always "f1".
            Save(document, target, toVersion);
        }

        static XliffDocument Load(string file)
        {
            // A missing or unknown version attribute falls to the default case and throws.
            var root = XDocument.Load(file).Root;
            var document = new XliffDocument() { Version = (string)root.Attribute("version") };
            XElement fileElement;
            IEnumerable<XElement> units;
            switch (document.Version)
            {
                case "1.2":
                    // Only the first file element is read. If there is none, reading its
                    // attributes throws NullReferenceException.
                    fileElement = root.Element(Xliff12 + "file");
                    document.SourceLanguage = (string)fileElement.Attribute("source-language");
                    document.TargetLanguage = (string)fileElement.Attribute("target-language");
                    // Descendants finds units at any depth under the file element.
                    units = fileElement.Descendants(Xliff12 + "trans-unit");
                    break;
                case "2.0":
                    fileElement = root.Element(Xliff20 + "file");
                    // In 2.0 the languages sit on the root element, while in 1.2 they sit on the
                    // file element.
                    document.SourceLanguage = (string)root.Attribute("srcLang");
                    document.TargetLanguage = (string)root.Attribute("trgLang");
                    units = fileElement.Descendants(Xliff20 + "unit");
                    break;
                default:
                    throw new InvalidDataException($"{file} is not xliff 1.2 or 2.0");
            }
            document.Original = (string)fileElement.Attribute("original");
            // Source and target are looked up in the root's namespace, so they must share it.
            var ns = root.Name.Namespace;
            // The source is the text of the first source element at any depth, so in a 2.0 unit
            // with several segments only the first is read. A unit with no source throws
            // InvalidOperationException, and a missing target casts to null.
            document.Units.AddRange(units.Select(unit => new XliffUnit()
            {
                Id = (string)unit.Attribute("id"),
                Source = unit.Descendants(ns + "source").First().Value,
                Target = (string)unit.Descendants(ns + "target").FirstOrDefault(),
            }));
            return document;
        }

        static void Save(XliffDocument document, string file, string version)
        {
            // An empty target language counts as none. XElement skips the null attribute this
            // produces.
            var target = string.IsNullOrEmpty(document.TargetLanguage) ? null : document.TargetLanguage;
            XElement root;
            switch (version)
            {
                case "1.2":
                    // Original and SourceLanguage must not be null, because XAttribute throws
                    // ArgumentNullException on a null value.
                    root = new XElement(Xliff12 + "xliff", new XAttribute("version", version),
                        new XElement(Xliff12 + "file",
                            new XAttribute("original", document.Original),
                            new XAttribute("source-language", document.SourceLanguage),
                            new XAttribute("datatype", "x-markdown"),
                            target == null ? null : new XAttribute("target-language", target),
                            new XElement(Xliff12 + "body", document.Units.Select(unit =>
                                new XElement(Xliff12 + "trans-unit", new XAttribute("id", unit.Id), UnitText(Xliff12, unit))))));
                    break;
                case "2.0":
                    // In 2.0 each unit gets exactly one segment holding its source and target.
                    root = new XElement(Xliff20 + "xliff", new XAttribute("version", version),
                        new XAttribute("srcLang", document.SourceLanguage),
                        target == null ? null : new XAttribute("trgLang", target),
                        new XElement(Xliff20 + "file", new XAttribute("id", "f1"), new XAttribute("original", document.Original),
                            document.Units.Select(unit =>
                                new XElement(Xliff20 + "unit", new XAttribute("id", unit.Id),
                                    new XElement(Xliff20 + "segment", UnitText(Xliff20, unit))))));
                    break;
                default:
                    throw new NotSupportedException($"Xliff version {version} is not supported");
            }
            // An existing file at this path is overwritten.
            new XDocument(root).Save(file);
        }

        static XElement[] UnitText(XNamespace ns, XliffUnit unit)
        {
            // The null entry for a missing target is skipped as element content. An empty target
            // is still written.
            return new[] { new XElement(ns + "source", unit.Source), unit.Target == null ? null : new XElement(ns + "target", unit.Target) };
        }

        /// <summary>
        /// Only Load sets Version. Units keep document order.
        /// </summary>
        class XliffDocument
        {
            public string Version;
            public string SourceLanguage;
            public string TargetLanguage;
            public string Original;
            public List<XliffUnit> Units = new List<XliffUnit>();
        }

        class XliffUnit
        {
            public string Id;
            public string Source;
            public string Target;
        }
    }
}
