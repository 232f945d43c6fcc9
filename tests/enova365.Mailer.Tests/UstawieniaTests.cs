/*
 * Checks how UstawieniaEnova and ConfigDocumentTemplate read the add-on's settings from a session.
 * The tests cover the defaults returned when nothing is stored, stored values overriding them, and
 * the document template list parsed from stored XML.
 */
using enova365.Mailer._config;
using enova365.Mailer.Model;
using Soneta.Types;
using Xunit;

namespace enova365.Mailer.Tests
{
    public class UstawieniaTests
    {
        [Fact]
        public void BezUstawienDajeDomyslne()
        {
            var u = new UstawieniaEnova(new Baza().Session);

            // The defaults are an empty server and password, SMTP port 25, IMAP port 143, original
            // printed, automation off, no copies and 9 table rows per page.
            Assert.Equal(("", 25, 143, "", true, false, 0, 9), (u.MailerSMTPServer, u.MailerSMTPPort, u.MailerIMAPPort, u.MailerPassword, u.MailerParamOryginal, u.AUTenabled, u.MailerParamKopie, u.MailerRowsPerPage));
            // When no symbols are stored, only FV documents count for settlements.
            Assert.Equal(new[] { "FV" }, u.RozrachSymboleDokumentowArray);
            // The default recipient mode is all addresses; the settlement and automation purposes
            // default to "Mailer" and "AutomatMailer".
            Assert.Equal((MailerRodzajAdresatow.WszystkieAdresyKontrahenta, "Mailer", "AutomatMailer"), (u.RozrachRodzajAdresatow, u.RozrachCelKontaktu, u.AUTMailerCelKontaktu));
            // The automatic reminders have a fixed default start date and default to every 2 days,
            // 7 days before and 2 days after the due date.
            Assert.Equal((new Date(2020, 4, 1), 2, 7, 2), (u.AUTdataPoczatkowa, u.AUTdePlatnoscCoIleDni, u.AUTdePlatnoscIleDniPrzed, u.AUTdePlatnoscIleDniPo));
            // The default reminder texts come from the _configMailer constants.
            Assert.Equal((_configMailer.AUTtrescEmailPRZED, _configMailer.AUTtrescEmailPO), (u.AUTdePlatnoscTrescEmail, u.AUTdePlatnoscTrescPoEmail));
        }

        [Fact]
        public void ZapisaneUstawieniaHasloPrzezOdkoduj()
        {
            // Password is stored in encoded form. The Roz user and password are not stored, which
            // shows they are not taken over from the main account.
            var u = new UstawieniaEnova(new Baza(("SMTPServer", "smtp.firma.pl"), ("SMTPPort", 587), ("Password", "aGUzoYXpVFEib3t="),
                ("RozSMTPServer", "smtp.rozrachunki.pl"), ("RozrachRodzajAdresatow", MailerRodzajAdresatow.AdresyZCelemKontaktu),
                ("AUTFaktoring", true), ("AUTdataPoczatkowa", new Date(2026, 1, 15)), ("RozrachSymboleDokumentow", "FV,FK")).Session);

            // The stored Password comes back as the plain text after decoding, not as it was
            // stored.
            Assert.Equal(("smtp.firma.pl", 587, "hasło 📧", "", ""), (u.MailerSMTPServer, u.MailerSMTPPort, u.MailerPassword, u.MailerRozPassword, u.MailerRozUser));
            Assert.Equal(("smtp.rozrachunki.pl", MailerRodzajAdresatow.AdresyZCelemKontaktu), (u.MailerRozSMTPServer, u.RozrachRodzajAdresatow));
            // The AUTFaktoring setting is read into AUTdePlatnoscFaktoring.
            Assert.True(u.AUTdePlatnoscFaktoring);
            Assert.Equal(new Date(2026, 1, 15), u.AUTdataPoczatkowa);
            // The comma-separated symbol list is split into separate entries in stored order.
            Assert.Equal(new[] { "FV", "FK" }, u.RozrachSymboleDokumentowArray);
        }

        [Fact]
        public void SzablonyDokumentowZUstawienia()
        {
            // With no stored XML, the result is an empty list rather than null.
            Assert.Empty(ConfigDocumentTemplate.ParseXmlAndAssignValue(new Baza().Session));

            // The first template sets every field; the second sets only the symbol and an ASPX
            // path, so its other fields show the defaults.
            var xml = @"<ArrayOfConfigDocumentTemplate>
                <ConfigDocumentTemplate><SymbolDokumentu>FV</SymbolDokumentu><CzyPosrednik>true</CzyPosrednik>
                  <RodzajAdresatow>AdresyZCelemKontaktu</RodzajAdresatow><CelKontaktu>Faktury</CelKontaktu><Subject>Faktura {Numer.NumerPelny}</Subject>
                  <MechanizmRaportowania>XtraReports</MechanizmRaportowania><CzyAspxStandard>true</CzyAspxStandard><TemplateType>Sprzedaz</TemplateType></ConfigDocumentTemplate>
                <ConfigDocumentTemplate><SymbolDokumentu>PA</SymbolDokumentu><AspxPath>paragon.aspx</AspxPath></ConfigDocumentTemplate>
              </ArrayOfConfigDocumentTemplate>";
            var szablony = ConfigDocumentTemplate.ParseXmlAndAssignValue(new Baza(("SzablonyDokumentow", xml)).Session);

            Assert.Equal(2, szablony.Count);
            var fv = szablony[0];
            Assert.Equal(("FV", true, MailerRodzajAdresatow.AdresyZCelemKontaktu, "Faktury", "Faktura {Numer.NumerPelny}"), (fv.SymbolDokumentu, fv.CzyPosrednik, fv.RodzajAdresatow, fv.CelKontaktu, fv.Subject));
            Assert.Equal((MailerMechanizmRaportowania.XtraReports, true, "Sprzedaz"), (fv.MechanizmRaportowania, fv.CzyAspxStandard, fv.TemplateType));
            // A template without MechanizmRaportowania defaults to ASPX, and CzyPosrednik defaults
            // to false.
            Assert.Equal(("PA", MailerMechanizmRaportowania.ASPX, "paragon.aspx", false), (szablony[1].SymbolDokumentu, szablony[1].MechanizmRaportowania, szablony[1].AspxPath, szablony[1].CzyPosrednik));
        }
    }
}
