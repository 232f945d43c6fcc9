/*
 * Checks that every sending entry point stops when there is no valid licence. These are
 * SendDocument, SendDocumentGroup and SendRozrachunkiKontrahent on the mailer from
 * Baza.NowyMailer, plus ApiModel.SendMail. The mailer methods must throw an Exception whose
 * message contains "nie posiada ważnej licencji" and leave their features unwritten.
 * ApiModel.SendMail instead returns a failed OperationStatus, with a separate warning when no
 * documents are given.
 */
using System;
using System.Collections.Generic;
using enova365.Mailer.API;
using Soneta.Handel;
using Soneta.Kasa;
using Xunit;

namespace enova365.Mailer.Tests
{
    public class LicencjaTests
    {
        [Fact]
        public void SendDocumentBezSerweraLicencjiLubBezOdpowiedzi()
        {
            // Both an empty SerwerLicencji and a URL on the port from Baza.CichyPort must end in
            // the same licence error.
            foreach (string serwer in new[] { "", "http://127.0.0.1:" + Baza.CichyPort() })
            {
                var baza = new Baza(("SerwerLicencji", serwer));
                var dok = baza.Dokument("FV/1/2026", baza.Kontrahent("K1", ("k1@firma.pl", null)));
                var mailer = baza.NowyMailer(new[] { dok });

                var ex = Assert.Throws<Exception>(() => mailer.SendDocument(mailer.Context));

                Assert.Contains("nie posiada ważnej licencji", ex.Message);
                // The sent flag still reads false, its default for a bool feature that was never
                // set.
                Assert.False(dok.Features.GetBool("Czy wysłano wiadomość e-mail"));
            }
        }

        [Fact]
        public void SendDocumentGroupBezLicencji()
        {
            var baza = new Baza();
            var mailer = baza.NowyMailer(new[] { baza.Dokument("FV/1/2026", baza.Kontrahent("K1", ("k1@firma.pl", null))) });

            Assert.Contains("nie posiada ważnej licencji", Assert.Throws<Exception>(() => mailer.SendDocumentGroup(mailer.Context)).Message);
        }

        [Fact]
        public void SendRozrachunkiKontrahentBezLicencji()
        {
            var baza = new Baza(("CzyRozrachunkiKontrahenta", true));
            var kh = baza.Kontrahent("K1", ("k1@firma.pl", null));
            kh.Rozrachunki.Add(new RozrachunekIdx { Numer = "FV/1/2026", DoRozliczenia = new Soneta.Types.Currency(10m) });
            var mailer = baza.NowyMailer(kh);

            Assert.Contains("nie posiada ważnej licencji", Assert.Throws<Exception>(() => mailer.SendRozrachunkiKontrahent(mailer.Context)).Message);
            // In the stub, a history feature that was never set is created empty on its first
            // read, so a null entry for today means nothing was recorded.
            Assert.Null(kh.Features.GetHistory("Historia wysłanych rozrach")[Soneta.Types.Date.Today]);
        }

        [Fact]
        public void ApiModelSendMailOstrzezenieBezDokumentowBladLicencjiZDokumentami()
        {
            // Null and an empty array must give the same warning with Status false. With a
            // document present, the licence failure is returned as an ERROR message rather than
            // thrown.
            foreach (var brak in new[] { null, new DokumentHandlowy[0] })
            {
                OperationStatus pusty = ApiModel.SendMail(brak);
                Assert.Equal((false, "WARNING: Nie przekazano dokumentów do wysyłki."), (pusty.Status, pusty.Msg));
            }
            var baza = new Baza();
            OperationStatus status = ApiModel.SendMail(new[] { baza.Dokument("FV/1/2026", baza.Kontrahent("K1", ("k1@firma.pl", null))) });

            Assert.False(status.Status);
            Assert.StartsWith("ERROR: Dodatek Mailer nie posiada ważnej licencji", status.Msg);
        }
    }
}
