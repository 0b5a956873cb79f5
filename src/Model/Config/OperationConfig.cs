using System;
using System.Collections.Generic;
using System.IO;

namespace Model.Config
{
    public enum TagType { HandoffNumber, None }

    public enum ProcessXliffType { XliffTranslate, Xliff1To2, Xliff2To1, XliffSourceCheck }

    public static class ConfigFile
    {
        /// <summary>
        /// The optional query config, read from the working folder.
        /// </summary>
        public const string TransformerQueryConfig = "TransformerQueryConfig.json";
    }

    public abstract class OperationConfig
    {
        // Hand-off and hand-back both find the skeletons and the saved hand-off config under
        // their InternalDirectory by these names.
        protected const string SkeletonFolderName = "skl";
        protected const string HandoffConfigFileName = "HandoffConfig.json";
    }

    public class HandoffConfig : OperationConfig
    {
        public List<string> Locales { get; set; }
        public string SourceDirectory { get; set; }
        public string XliffDirectoryPrefix { get; set; }
        public string InternalDirectory { get; set; }
        public string XliffVersion { get; set; }
        public DateTime ExecuteDate { get; set; } = DateTime.Now;
        public string SkeletonDirectory => Path.Combine(InternalDirectory, SkeletonFolderName);
        public string ConfigFile => Path.Combine(InternalDirectory, HandoffConfigFileName);
    }

    public class HandbackConfig : OperationConfig
    {
        public string XliffDirectory { get; set; }
        public string InternalDirectory { get; set; }
        public string TargetDirectory { get; set; }
        public TagType TagType { get; set; }
        public HandoffConfig HandoffConfig { get; set; }
        public string SkeletonDirectory => Path.Combine(InternalDirectory, SkeletonFolderName);
        public string ConfigFile => Path.Combine(InternalDirectory, HandoffConfigFileName);
    }

    public class TranslateConfig : OperationConfig
    {
        public string SourceDirectory { get; set; }
        public string TargetDirectory { get; set; }
    }

    public class OLStructureConfig
    {
        /// <summary>
        /// Flat file name to the path relative to the XLIFF folder.
        /// </summary>
        public Dictionary<string, string> FileMapping { get; set; }
    }
}
