namespace Dalie64.Localization
{
    /// <summary>
    /// Looks up the user-visible texts of the add-in by key. No language file is shipped, so
    /// every lookup returns the default text given by the caller.
    /// </summary>
    public static class XmlLangDictionary
    {
        /// <summary>
        /// Returns the localized text of the key, or the default text when none is known.
        /// </summary>
        /// <param name="theKey">Text key, e.g. "DIALOG_CAPTION_ERROR".</param>
        /// <param name="theDefault">Text shown when no translation exists.</param>
        public static string Get(string theKey, string theDefault)
        {
            return theDefault;
        }
    }
}
