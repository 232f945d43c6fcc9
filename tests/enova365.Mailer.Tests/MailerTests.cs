/*
 * Exercises the Mailer's non-public helpers directly. Each test builds its own database through
 * Baza, creates a Mailer over a contractor, documents or nothing, and calls methods by name
 * through Baza.Wywolaj. The tests cover recipient selection by contact purpose and by
 * intermediary, placeholder filling, the HTML settlement table and its PDF, and document PDFs.
 * They also cover SMTP sending with attachments to local SerwerSmtp instances and the features
 * written after a send. No state is shared between tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using enova365.Mailer._config;
using enova365.Mailer.Model;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Kasa;
using Soneta.Types;
using Xunit;

namespace enova365.Mailer.Tests
{
    /// <summary>
    /// What the licensed actions do behind the licence check, through Mailer's own helpers.
    /// </summary>
    public class MailerTests
    {
        [Fact]
        public void AdresaciObuRodzajowIPosrednik()
        {
            var baza = new Baza();
            // There are four email contacts: one with no purpose, one with Faktury, one with only
            // AutomatMailer, and one with a comma-separated list holding both, so each selection
            // mode has something to include and something to leave out.
            Kontrahent kh = baza.Kontrahent("K1", ("bez-celu@k1.example", null), ("faktury@k1.example", "Faktury"), ("automat@k1.example", "AutomatMailer"), ("oba@k1.example", "AutomatMailer,Faktury"));
            var mailer = baza.NowyMailer(kh);
            // A fresh view limited to email-type contacts is built on every call, so both modes
            // start from the same rows. The MemoText result is cast to string, which yields one
            // address per CRLF-separated line.
            string Adresaci(MailerRodzajAdresatow rodzaj)
            {
                View view = kh.Kontakty.CreateView();
                view.Condition = new FieldCondition.Equal("Rodzaj.Typ", TypRodzajuKontaktu.Email);
                return (string)(MemoText)Baza.Wywolaj(mailer, "getAdresaciByView", view, rodzaj, "Faktury");
            }

            // In the all-addresses mode the AutomatMailer-only contact is still left out, while
            // the contact that also lists AutomatMailer stays in.
            Assert.Equal("bez-celu@k1.example\r\nfaktury@k1.example\r\noba@k1.example", Adresaci(MailerRodzajAdresatow.WszystkieAdresyKontrahenta));
            // The purpose filter matches Faktury anywhere in the comma-separated list, so oba@
            // qualifies alongside faktury@.
            Assert.Equal("faktury@k1.example\r\noba@k1.example", Adresaci(MailerRodzajAdresatow.AdresyZCelemKontaktu));

            Kontrahent posrednik = baza.Kontrahent("P1");
            // Without the "Mailer Pośrednik" feature, the contractor itself is returned even when
            // the intermediary is asked for.
            Assert.Same(kh, Baza.Wywolaj(mailer, "getKontrahentOrPosrednik", kh, true));
            kh.Features["Mailer Pośrednik"] = posrednik;
            Assert.Same(posrednik, Baza.Wywolaj(mailer, "getKontrahentOrPosrednik", kh, true));
            // With the intermediary set but the flag false, the contractor is still returned, so
            // the feature alone does not redirect.
            Assert.Same(kh, Baza.Wywolaj(mailer, "getKontrahentOrPosrednik", kh, false));
        }

        [Fact]
        public void PolaDynamiczneZDokumentu()
        {
            var baza = new Baza();
            // The NrZamowienia feature is defined on DokHandlowe before the document's value for
            // it is written below.
            HandelModule.GetInstance(baza.Session).DokHandlowe.FeatureDefinitions.Add("NrZamowienia", typeof(string));
            DokumentHandlowy dok = baza.Dokument("FV/7/2026", baza.Kontrahent("K1"));
            dok.Features["NrZamowienia"] = "ZAM-3";
            // The args array is passed so that the text produced by injectDynamicFields can be
            // read back from args[0]. Traced: {Numer.NumerPelny} gives FV/7/2026 in both places,
            // {Kontrahent.Kod} gives K1, {Features.NrZamowienia} gives ZAM-3, and {Nieznane} and
            // {Kontrahent.Brak} give nothing. The outer spaces are trimmed.
            var args = new object[] { " Faktura {Numer.NumerPelny} dla {Kontrahent.Kod}, zamówienie {Features.NrZamowienia}{Nieznane}{Kontrahent.Brak} {Numer.NumerPelny} ", dok };

            Baza.Wywolaj(baza.NowyMailer(new[] { dok }), "injectDynamicFields", args);

            Assert.Equal("Faktura FV/7/2026 dla K1, zamówienie ZAM-3 FV/7/2026", args[0]);
        }

        [Fact]
        public void TabelaRozrachunkowStronyZwlokaISuma()
        {
            // RowsPerPage is set to 2, so the three rows below split into pages of 2 and 1.
            var mailer = new Baza(("RowsPerPage", 2)).NowyMailer(null);
            // Termin is today minus dniPoTerminie, so 5 is five days late, -3 is due in three days
            // and 0 is due today. Amounts are 10, 20 and 30, which sum to 60.
            RozrachunekIdx Rozrachunek(int nr, int dniPoTerminie) => new RozrachunekIdx { Numer = "FV/" + nr, Termin = Date.Today.AddDays(-dniPoTerminie), DoRozliczenia = new Currency(10m * nr) };

            string html = (string)Baza.Wywolaj(mailer, "getTable", new List<RozrachunekIdx> { Rozrachunek(1, 5), Rozrachunek(2, -3), Rozrachunek(3, 0) });

            // Every page but the last forces a break after it; the last one avoids a break.
            Assert.Equal(new[] { "always", "avoid" }, Regex.Matches(html, @"page-break-after: (\w+)").Select(m => m.Groups[1].Value));
            Assert.Equal(new[] { "FV/1", "FV/2", "FV/3" }, Regex.Matches(html, @"<td>(FV/\d)</td>").Select(m => m.Groups[1].Value));
            // Only a positive delay gets the font-red class; zero and not-yet-due rows are plain.
            Assert.Equal(new[] { "<td class=\"font-red\">5</td>", "<td>-3</td>", "<td>0</td>" }, Regex.Matches(html, @"<td[^>]*>-?\d</td>").Select(m => m.Value));
            Assert.Equal(new[] { "Strona 1 z 2", "Strona 2 z 2" }, Regex.Matches(html, @"Strona \d z \d").Select(m => m.Value));
            Assert.Equal("Suma: " + new Currency(60m), Regex.Match(html, @"Suma: [^<]*").Value);
            // The total comes after the first page's footer, at the end of the table.
            Assert.True(html.IndexOf("Suma: ") > html.IndexOf("Strona 1 z 2"));
            // An empty list yields the "Brak rozrachunków." message instead of a table.
            Assert.Contains("Brak rozrachunków.", (string)Baza.Wywolaj(mailer, "getTable", new List<RozrachunekIdx>()));
        }

        [Fact]
        public void ZestawieniePdfPrzezWkhtmltopdf()
        {
            var baza = new Baza();
            Kontrahent kh = baza.Kontrahent("K1");
            kh.Nazwa = "Zakład Usług Różnych Sp. z o.o.";
            var mailer = baza.NowyMailer(kh);

            // Null means the PDF was written; failures are reported as a returned
            // MessageBoxInformation, as the document PDF test below shows.
            Assert.Null(Baza.Wywolaj(mailer, "generateRozrachunkiPdf", kh, new List<RozrachunekIdx> { new RozrachunekIdx { Numer = "FV/1", DoRozliczenia = new Currency(5m) } }));

            // The contractor name is made file-safe and cut to 15 characters, then followed by 16
            // digits. Traced: "Zakład Usług Różnych..." becomes "Zaklad_Uslug_Ro".
            Assert.Matches(@"^Saldo_rozrachunkow_z_Zaklad_Uslug_Ro_\d{16}\.pdf$", mailer.RozrachunkiPdfFilename);
            Assert.Equal(Path.Combine(Path.GetTempPath(), mailer.RozrachunkiPdfFilename), mailer.RozrachunkiPdfPath);
            // Latin1 maps each byte to one char, so binary PDF content survives reading as text.
            string pdf = File.ReadAllText(mailer.RozrachunkiPdfPath, Encoding.Latin1);
            Assert.StartsWith("%PDF", pdf);
            // The wkhtmltopdf producer name is stored as UTF-16 big-endian text, a zero byte
            // before each ASCII letter.
            Assert.Contains(string.Concat("wkhtmltopdf".Select(c => "\0" + c)), pdf);
        }

        [Fact]
        public void PdfDokumentuIWysylkaZZalacznikami()
        {
            // There are two servers because document mail uses the SMTP* settings and the
            // settlement-summary mail uses the RozSMTP* settings.
            using var dokSmtp = new SerwerSmtp();
            using var rozSmtp = new SerwerSmtp();
            var baza = new Baza(("SMTPServer", "127.0.0.1"), ("SMTPPort", dokSmtp.Port), ("User", "faktury@firma.example"),
                ("RozSMTPServer", "127.0.0.1"), ("RozSMTPPort", rozSmtp.Port), ("RozUser", "rozrachunki@firma.example"));
            DokumentHandlowy dok = baza.Dokument("FV/1/2026", baza.Kontrahent("K1"));
            dok.Attachments.Add(new Attachment { Name = "umowa.txt", Extension = "txt", MimeType = "text/plain", Data = Encoding.UTF8.GetBytes("umowa") });
            dok.Attachments.Add(new Attachment { Name = "skany.zip", Extension = "zip", MimeType = "application/zip", Data = new byte[] { 80, 75 } });
            var mailer = baza.NowyMailer(new[] { dok });
            // Prywatna reads a non-public instance property of the Mailer, such as the generated
            // PDF's path or file name.
            string Prywatna(string nazwa) => (string)typeof(Mailer.Mailer).GetProperty(nazwa, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mailer);

            var nieznany = new ConfigDocumentTemplate { MechanizmRaportowania = MailerMechanizmRaportowania.XtraReports, CzyAspxStandard = true, TemplateType = "Nieznany" };
            // An XtraReports template with an unrecognised TemplateType gives an error box
            // captioned "Błąd" instead of a file.
            Assert.Equal("Błąd", ((MessageBoxInformation)Baza.Wywolaj(mailer, "generateDokPdf", dok, nieznany)).Caption);
            var sprzedaz = new ConfigDocumentTemplate { MechanizmRaportowania = MailerMechanizmRaportowania.XtraReports, CzyAspxStandard = true, TemplateType = "Sprzedaz" };
            Assert.Null(Baza.Wywolaj(mailer, "generateDokPdf", dok, sprzedaz));
            Assert.Contains("(Dokument FV/1/2026, szablon Sprzedaz)", File.ReadAllText(Prywatna("DokumentPdfPath")));
            Assert.Null(Baza.Wywolaj(mailer, "generateDokPdf", dok, new ConfigDocumentTemplate { AspxPath = "faktura.aspx" }));
            Assert.Contains("(Dokument FV/1/2026, szablon faktura.aspx)", File.ReadAllText(Prywatna("DokumentPdfPath")));
            // After generation, no DokumentHandlowy may remain in the Mailer's Context.
            Assert.Null(mailer.Context[typeof(DokumentHandlowy)]);

            var pdf = new List<MailAttachmentParams> { new MailAttachmentParams { dokument = dok, attachmentPath = Prywatna("DokumentPdfPath"), attachmentFilename = Prywatna("DokumentFilename"), attachmentMimeType = "application/pdf" } };
            MemoText adresaci = MemoText.Empty;
            adresaci.Add("a@k1.example");
            adresaci.Add("b@k1.example");
            byte[] trescPdf = File.ReadAllBytes(pdf[0].attachmentPath);
            // The tuple order is (include attachments, skip zip files, summary mail). The expected
            // results are: PDF with both files; PDF with the text file only; PDF alone; and PDF
            // alone sent through the Roz server.
            foreach (var (zalaczniki, bezZip, zestawienie) in new[] { (true, false, false), (true, true, false), (false, false, false), (false, false, true) })
            {
                // Each send starts from the same PDF bytes at the same path, so whatever one send
                // does to the file does not affect the next.
                File.WriteAllBytes(pdf[0].attachmentPath, trescPdf);
                Assert.Null(Baza.Wywolaj(mailer, "sendMail", pdf, adresaci, "Temat", "Treść", zalaczniki, bezZip, zestawienie));
            }

            // Zalaczniki lists attachment names from the MIME "; name=" parameters in the order
            // they appear.
            string Zalaczniki((List<string>, string Tresc) w) => string.Join(",", Regex.Matches(w.Tresc, @"; name=(\S+)").Select(m => m.Groups[1].Value));
            string nazwaPdf = Prywatna("DokumentFilename");
            Assert.Equal(new[] { $"{nazwaPdf},umowa.txt,skany.zip", $"{nazwaPdf},umowa.txt", nazwaPdf }, dokSmtp.Wiadomosci.Select(Zalaczniki));
            // Every message goes to both addresses from the MemoText, one RCPT TO each.
            Assert.All(dokSmtp.Wiadomosci, w => Assert.Equal(new[] { "a@k1.example", "b@k1.example" }, w.Adresaci));
            Assert.Equal(nazwaPdf, Zalaczniki(Assert.Single(rozSmtp.Wiadomosci)));
            Assert.Contains("From: rozrachunki@firma.example", rozSmtp.Wiadomosci[0].Tresc);

            File.WriteAllBytes(pdf[0].attachmentPath, trescPdf);
            // The port from Baza.CichyPort has no SerwerSmtp behind it, so the send fails and
            // reports an error box.
            var bezSerwera = new Baza(("SMTPServer", "127.0.0.1"), ("SMTPPort", Baza.CichyPort())).NowyMailer(null);
            Assert.Equal("Błąd", ((MessageBoxInformation)Baza.Wywolaj(bezSerwera, "sendMail", pdf, adresaci, "Temat", "Treść", false, false, false)).Caption);
        }

        [Fact]
        public void FlagaWyslaniaIHistoriaZestawien()
        {
            var baza = new Baza();
            Kontrahent kh = baza.Kontrahent("K1");
            DokumentHandlowy[] dokumenty = { baza.Dokument("FV/1", kh), baza.Dokument("FV/2", kh), baza.Dokument("FV/3", kh) };
            var mailer = baza.NowyMailer(dokumenty);

            // Only the first two documents are passed, so only they get the sent flag; FV/3 stays
            // false.
            Assert.Null(Baza.Wywolaj(mailer, "updateDokFeature", dokumenty.Take(2).Select(d => new MailAttachmentParams { dokument = d }).ToList()));
            Assert.Null(Baza.Wywolaj(mailer, "updateRozrachunkiFeature", kh));

            Assert.Equal(new[] { true, true, false }, dokumenty.Select(d => d.Features.GetBool("Czy wysłano wiadomość e-mail")));
            // Sending a settlement summary records today's date in the contractor's "Historia
            // wysłanych rozrach" history feature.
            Assert.Equal(Date.Today, kh.Features.GetHistory("Historia wysłanych rozrach")[Date.Today]);
        }
    }
}
