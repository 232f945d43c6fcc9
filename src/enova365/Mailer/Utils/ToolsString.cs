using System.Linq;

namespace enova365.Mailer.Utils
{
    public static class ToolsString
    {
        /// <summary>
        /// A text safe for a file name: Polish letters become their plain forms, anything else that
        /// is not a letter or a digit becomes '_'.
        /// </summary>
        public static string ReplaceSpecialChar(string text)
        {
            const string polskie = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ", zwykle = "acelnoszzACELNOSZZ";
            return new string(text.Select(c => polskie.IndexOf(c) >= 0 ? zwykle[polskie.IndexOf(c)] : char.IsLetterOrDigit(c) ? c : '_').ToArray());
        }
    }
}
