// Stand-in for enova365 (Soneta.Handel, Soneta.Core, XtraReportSerialization and the report
// renderer): only the members that enova365.Mailer and its start call.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.CRM;
using Soneta.Handel;

namespace Soneta.Handel
{
    public class DokumentHandlowy : Row
    {
        public DefDokHandlowego Definicja { get; set; }
        public NumerDokumentu Numer { get; set; }
        public Kontrahent Kontrahent { get; set; }
        public List<Attachment> Attachments { get; } = new List<Attachment>();
        public StanDokumentuHandlowego Stan { get; set; }
    }

    public class DefDokHandlowego
    {
        public string Symbol { get; set; }
    }

    public class NumerDokumentu
    {
        public string NumerPelny { get; set; }
    }

    public enum StanDokumentuHandlowego { Zatwierdzony, Anulowany }

    public class DokHandlowe : Table<DokumentHandlowy>
    {
        internal DokHandlowe(Session session) : base(session) { }
    }

    public class HandelModule
    {
        HandelModule(Session session) { DokHandlowe = new DokHandlowe(session); }
        public static HandelModule GetInstance(Session session) => new HandelModule(session);
        public DokHandlowe DokHandlowe { get; }
    }

    public class ParametryWydrukuDokumentu
    {
        public ParametryWydrukuDokumentu(Context context) { }
        public bool Oryginał { get; set; }
        public bool Duplikat { get; set; }
        public int IloscKopii { get; set; }
    }
}

namespace XtraReportSerialization
{
    public class Sprzedaz
    {
        public class MyParametryWydruku
        {
            public MyParametryWydruku(Context context) { }
            public bool Duplikat { get; set; }
            public bool Rabat { get; set; }
            public bool WgCen { get; set; }
        }
    }
}

namespace Soneta.Core
{
    public static class CoreTools
    {
        public static void StreamCopyToFile(Stream stream, string path)
        {
            using (var plik = File.Create(path)) stream.CopyTo(plik);
        }
    }
}

namespace Soneta.Business
{
    /// <summary>
    /// The renderer's stand-in: a one-page PDF that names the document in the context and the
    /// template asked for (text outside ASCII shows as '?').
    /// </summary>
    sealed class GeneratorRaportow : IReportService
    {
        /// <summary>
        /// Only the document number and the template name reach the page. Format,
        /// TemplateFileSource and DataType are ignored, whereas enova365 renders the named template
        /// with the document's data.
        /// </summary>
        public Stream GenerateReport(ReportResult report)
        {
            var dok = (DokumentHandlowy)report.Context[typeof(DokumentHandlowy)];
            string tekst = $"Dokument {dok.Numer.NumerPelny}, szablon {report.TemplateFileName ?? report.TemplateType?.Name}";
            tekst = new string(tekst.Select(c => c < 128 ? c : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            string tresc = $"BT /F1 12 Tf 50 780 Td ({tekst}) Tj ET";
            string[] obiekty =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {tresc.Length} >>\nstream\n{tresc}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var xref = new StringBuilder($"xref\n0 {obiekty.Length + 1}\n0000000000 65535 f \n");
            for (int i = 0; i < obiekty.Length; i++)
            {
                xref.Append($"{pdf.Length:D10} 00000 n \n");
                pdf.Append($"{i + 1} 0 obj\n{obiekty[i]}\nendobj\n");
            }
            int poczatekXref = pdf.Length;
            pdf.Append($"{xref}trailer\n<< /Size {obiekty.Length + 1} /Root 1 0 R >>\nstartxref\n{poczatekXref}\n%%EOF\n");
            return new MemoryStream(Encoding.ASCII.GetBytes(pdf.ToString()));
        }
    }
}
