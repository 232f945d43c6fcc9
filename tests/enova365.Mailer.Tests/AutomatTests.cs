/*
 * Tests MailerAutomat.WyslijMaile against a local SerwerSmtp and an in-memory Baza. The helpers
 * build a contractor flagged ET01_WysylajDoKontr and payments whose amount is 100 plus the days to
 * the due date. Others read a payment's ET01_DataWyslaniaEMAIL marker, or run the job into a fresh
 * folder and return the joined log text. The first test checks which payments get a reminder, at
 * which address, that markers are written, and that a second run sends nothing more. The second
 * test checks that a failed send leaves no marker and that a disabled job sends nothing.
 */
using System;
using System.IO;
using System.Linq;
using enova365.Mailer.Mailer;
using Soneta.CRM;
using Soneta.Kasa;
using Soneta.Types;
using Xunit;

namespace enova365.Mailer.Tests
{
    public class AutomatTests
    {
        /// <summary>
        /// The two body templates start with PRZED and PO, so each received body shows which
        /// template the job chose.
        /// </summary>
        static Baza Baza(int portSmtp, bool wlaczone = true) => new Baza(("AUTenabled", wlaczone), ("SMTPServer", "127.0.0.1"), ("SMTPPort", portSmtp),
            ("User", "nadawca@firma.example"), ("AUTdePlatnoscTrescEmail", "PRZED {DoRozliczenia}"), ("AUTdePlatnoscTrescPoEmail", "PO {DoRozliczenia}"));

        static Kontrahent DoWysylki(Baza baza, string kod, params (string, string)[] kontakty)
        {
            Kontrahent kh = baza.Kontrahent(kod, kontakty);
            kh.Features["ET01_WysylajDoKontr"] = true;
            return kh;
        }

        static Platnosc Platnosc(Baza baza, Kontrahent kh, int dniDoTerminu, bool zatwierdzona = true, bool rozliczono = false, TypRozrachunku typ = TypRozrachunku.Należność)
        {
            // Amounts differ per payment, for example 103 for 3 days before the due date and 95
            // for 5 days after, so each body identifies its payment.
            var p = new Platnosc { Podmiot = kh, Termin = Date.Today.AddDays(dniDoTerminu), DoRozliczenia = new Currency(100m + dniDoTerminu), Zatwierdzona = zatwierdzona, Rozliczono = rozliczono, Typ = typ };
            KasaModule.GetInstance(baza.Session).Platnosci.Add(p);
            return p;
        }

        static string Znacznik(Platnosc p) => (string)p.Features["ET01_DataWyslaniaEMAIL"];

        /// <summary>
        /// A new temporary folder per run keeps earlier runs' log files out of the returned text.
        /// </summary>
        static string WyslijILog(Baza baza)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            MailerAutomat.WyslijMaile(baza.Login, folder);
            return string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText));
        }

        [Fact]
        public void PrzypomnieniaNaleznosciWOknieDoAdresuZCelem()
        {
            using var smtp = new SerwerSmtp();
            var baza = Baza(smtp.Port);
            Kontrahent k1 = DoWysylki(baza, "K1", ("automat@k1.example", "AutomatMailer"), ("biuro@k1.example", null), ("faktury@k1.example", "Faktury"));
            // The test expects reminders 3 days before and 5 days after the due date. It expects
            // none 10 days before or 1 day after, none for unapproved, settled or payable
            // (Zobowiązanie) payments, and none for K2, which is created without the
            // ET01_WysylajDoKontr flag.
            Platnosc przed = Platnosc(baza, k1, 3), po = Platnosc(baza, k1, -5);
            Platnosc[] pominiete =
            {
                Platnosc(baza, k1, 10), Platnosc(baza, k1, -1), Platnosc(baza, k1, -6, zatwierdzona: false), Platnosc(baza, k1, -7, rozliczono: true),
                Platnosc(baza, k1, -8, typ: TypRozrachunku.Zobowiązanie), Platnosc(baza, baza.Kontrahent("K2", ("automat@k2.example", "AutomatMailer")), -5),
            };

            string log = WyslijILog(baza);

            // The body is taken after the first blank line, and the before-due reminder must
            // arrive first.
            Assert.Equal(new[] { "PRZED " + przed.DoRozliczenia, "PO " + po.DoRozliczenia }, smtp.Wiadomosci.Select(w => w.Tresc.Split("\n\n", 2)[1].Trim()));
            Assert.All(smtp.Wiadomosci, w => Assert.Equal(new[] { "automat@k1.example" }, w.Adresaci));
            Assert.Contains("ZALEGŁA NALEŻNOŚĆ: PO " + po.DoRozliczenia + " WYSŁANO DO: automat@k1.example", log);
            // The marker must parse as a date-time no more than a minute old.
            Assert.All(new[] { przed, po }, p => Assert.InRange(DateTime.Now - DateTime.Parse(Znacznik(p)), TimeSpan.Zero, TimeSpan.FromMinutes(1)));
            // A string feature that was never set reads "" in FeatureCollection, so skipped
            // payments show no marker.
            Assert.All(pominiete, p => Assert.Equal("", Znacznik(p)));

            // The message count stays at 2, so the markers written by the first run stop a second
            // reminder.
            WyslijILog(baza);
            Assert.Equal(2, smtp.Wiadomosci.Count);
        }

        [Fact]
        public void NieudanaLubWylaczonaWysylkaBezZnacznika()
        {
            // With the port from Baza.CichyPort, the test expects sending to fail with "Błąd
            // Wysyłki: " in the log.
            var baza = Baza(Tests.Baza.CichyPort());
            Platnosc p = Platnosc(baza, DoWysylki(baza, "K1", ("automat@k1.example", "AutomatMailer")), -5);

            Assert.Contains("Błąd Wysyłki: ", WyslijILog(baza));
            Assert.Equal("", Znacznik(p));

            using var smtp = new SerwerSmtp();
            // With AUTenabled false, the job must log that it is switched off and send nothing,
            // even to a working server.
            baza = Baza(smtp.Port, wlaczone: false);
            Platnosc(baza, DoWysylki(baza, "K1", ("automat@k1.example", "AutomatMailer")), -5);
            Assert.Contains("Automatyczne wysyłanie - wyłączone.", WyslijILog(baza));
            Assert.Empty(smtp.Wiadomosci);
        }
    }
}
