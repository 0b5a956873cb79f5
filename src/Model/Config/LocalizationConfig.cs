/*
 * Maps each kind of file the tools handle to its extension. Any value but Markdown or Skeleton,
 * even an undefined enum number, gives ".xliff".
 */
namespace Model.Config
{
    public static class LocalizationConfig
    {
        public enum FileExtension { Markdown, Skeleton, Xliff }

        /// <summary>
        /// The extension with its leading dot, for example ".xliff".
        /// </summary>
        public static string GetValue(FileExtension extension)
        {
            switch (extension)
            {
                case FileExtension.Markdown:
                    return ".md";
                case FileExtension.Skeleton:
                    return ".skl";
                default:
                    return ".xliff";
            }
        }
    }
}
