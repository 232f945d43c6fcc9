using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace enova365.Mailer.Utils
{
    /// <summary>
    /// Turns a text with named placeholders, such as "{Termin}", into a composite format and the
    /// list of names, in their order. Other braces stay as text.
    /// </summary>
    public class StringFormatCompiler
    {
        public StringFormatWithNamedArguments Compile(string text)
        {
            var nazwy = new List<string>();
            string format = Regex.Replace(text, @"\{(\w+)\}|[{}]", m =>
            {
                if (!m.Groups[1].Success)
                    return m.Value + m.Value;
                nazwy.Add(m.Groups[1].Value);
                return "{" + (nazwy.Count - 1) + "}";
            });
            return new StringFormatWithNamedArguments(format, nazwy);
        }
    }

    public class StringFormatWithNamedArguments
    {
        public StringFormatWithNamedArguments(string format, List<string> names)
        {
            Format = format;
            Names = names;
        }

        public string Format { get; }
        public List<string> Names { get; }
    }

    public class Formatter
    {
        /// <summary>
        /// Fills each placeholder from the object's property of that name; a name the object has
        /// no property for gives an empty text.
        /// </summary>
        public string Process(StringFormatWithNamedArguments compiled, object obj)
        {
            return string.Format(compiled.Format, compiled.Names.Select(n => obj.GetType().GetProperty(n)?.GetValue(obj)).ToArray());
        }
    }
}
