// Replacement for the maker's erpitpdf library (namespace PridarexPDF), written from its caller in
// enova365.Mailer (Tools.CreatePdf): hands the HTML to wkhtmltopdf (Debian package wkhtmltopdf).
using System;
using System.Diagnostics;
using System.IO;

namespace PridarexPDF
{
    public static class HtmlToPdf
    {
        /// <summary>
        /// Writes the HTML as a PDF to pdfPath; throws when wkhtmltopdf fails or writes nothing.
        /// </summary>
        public static void Convert(string html, string pdfPath)
        {
            string htmlPath = Path.ChangeExtension(pdfPath, ".html");
            File.WriteAllText(htmlPath, html);
            try
            {
                var start = new ProcessStartInfo("wkhtmltopdf", new[] { "--quiet", "--encoding", "utf-8", htmlPath, pdfPath }) { RedirectStandardError = true };
                using (Process proces = Process.Start(start))
                {
                    string bledy = proces.StandardError.ReadToEnd();
                    proces.WaitForExit();
                    if (proces.ExitCode != 0 || !File.Exists(pdfPath))
                        throw new InvalidOperationException($"wkhtmltopdf zakończył się kodem {proces.ExitCode}: {bledy}");
                }
            }
            finally
            {
                File.Delete(htmlPath);
            }
        }
    }
}
