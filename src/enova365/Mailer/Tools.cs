using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PridarexPDF;
using Soneta.Business;
using XtraReportSerialization;

namespace enova365.Mailer
{
    public static class Tools
    {
        /// <summary>
        /// The add-on's log in the host.
        /// </summary>
        public static Log IMAPLog { get; } = new Log("Mailer", true);

        public static MessageBoxInformation MBox(string caption, string text, MessageBoxInformationType type)
        {
            return new MessageBoxInformation { Caption = caption, Text = text, Type = type };
        }

        /// <summary>
        /// The messages of the exception and of each of its inner exceptions, one a line.
        /// </summary>
        public static string GetExceptionErrors(Exception ex)
        {
            var bledy = new List<string>();
            for (; ex != null; ex = ex.InnerException)
                bledy.Add(ex.Message);
            return string.Join(Environment.NewLine, bledy);
        }

        /// <summary>
        /// Stored passwords are Base64 of UTF-8; an empty one stays empty.
        /// </summary>
        public static string Odkoduj(string zakodowane)
        {
            return string.IsNullOrEmpty(zakodowane) ? zakodowane : Encoding.UTF8.GetString(Convert.FromBase64String(zakodowane));
        }

        public static Type[] GetXtraReportSerializationTypes()
        {
            return typeof(Sprzedaz).Assembly.GetTypes().Where(t => t.Namespace == "XtraReportSerialization").ToArray();
        }

        /// <summary>
        /// Writes the HTML as a PDF into the temp folder and gives its path; name becomes the file
        /// name, ".pdf" added. With unikalnaNazwa, the time is added to the name first, so a later
        /// PDF of the same name does not overwrite this one.
        /// </summary>
        public static string CreatePdf(string html, ref string name, bool unikalnaNazwa)
        {
            name = (unikalnaNazwa ? name + "_" + DateTime.Now.ToString("yyyyMMddHHmmssff") : name) + ".pdf";
            string sciezka = Path.Combine(Path.GetTempPath(), name);
            HtmlToPdf.Convert(html, sciezka);
            return sciezka;
        }
    }
}
