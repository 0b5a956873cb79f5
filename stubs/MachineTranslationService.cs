// Stand-in for the outside machine translation service, which can't be reached here.
// It returns a pseudo-translation: the text marked with the target language, or with "pseudo"
// where the XLIFF names none.
namespace MachineTranslation
{
    internal static class MachineTranslationService
    {
        public static string Translate(string text, string targetLanguage)
        {
            return $"[{(string.IsNullOrEmpty(targetLanguage) ? "pseudo" : targetLanguage)}] {text}";
        }
    }
}
