/*
 * Checks two text helpers: how ToolsString.ReplaceSpecialChar turns a name into a file-safe form,
 * and how MailerAutomat fills a payment reminder template from a Platnosc.
 */
using enova365.Mailer.Mailer;
using enova365.Mailer.Model;
using enova365.Mailer.Utils;
using Soneta.Kasa;
using Soneta.Types;
using Xunit;

namespace enova365.Mailer.Tests
{
    public class TekstyTests
    {
        [Fact]
        public void NazwaPlikuBezZnakowSpecjalnych()
        {
            // Polish letters lose their diacritics and every other non-alphanumeric character
            // becomes one underscore, so the slash and quote in "jaźń/\"Sp" give "jazn__Sp".
            Assert.Equal("Zazolc_GESLA_jazn__Sp__z_o_o__2", ToolsString.ReplaceSpecialChar("Zażółć GĘŚLĄ jaźń/\"Sp. z o.o.\"2"));
        }

        [Fact]
        public void TrescPrzypomnieniaZPlatnosci()
        {
            var baza = new Baza(("AUTdePlatnoscTrescEmail", "Termin {Termin}, kwota {DoRozliczenia}{Nieznane}. {!}"));
            var p = new Platnosc { Termin = Date.Today.AddDays(3), DoRozliczenia = new Currency(150m) };
            KasaModule.GetInstance(baza.Session).Platnosci.Add(p);

            string tresc = (string)Baza.Wywolaj(typeof(MailerAutomat), "przygotujTrescPlatnosci", p, new UstawieniaEnova(baza.Session), "email");

            // Known fields are replaced with their values, {Nieznane} disappears, and "{!}" is
            // left as literal text.
            Assert.Equal($"Termin {Date.Today.AddDays(3)}, kwota {p.DoRozliczenia}. {{!}}", tresc);
        }
    }
}
