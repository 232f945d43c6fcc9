/*
 * Checks the contractor tab declared in the add-on's embedded page form and when the Mailer's send
 * actions are visible. The tab test takes the DataContext type and the bound field from the form
 * XML and confirms a worker registration for Kontrahent. It then checks that the bound property
 * reads and writes the contractor's "Mailer Treść" feature. The visibility tests vary stored
 * templates and switches, each with a new Baza.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Soneta.Business;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Kasa.Forms;
using Xunit;

namespace enova365.Mailer.Tests
{
    public class ZakladkaIWidocznoscTests
    {
        /// <summary>
        /// Builds a template list with one template for the given symbol; pola adds extra inner
        /// elements as raw XML.
        /// </summary>
        internal static string Szablon(string symbol, string pola = "") =>
            $"<ArrayOfConfigDocumentTemplate><ConfigDocumentTemplate><SymbolDokumentu>{symbol}</SymbolDokumentu>{pola}</ConfigDocumentTemplate></ArrayOfConfigDocumentTemplate>";

        [Fact]
        public void ZakladkaKontrahentaZapisujeTrescWCesze()
        {
            var baza = new Baza();
            Kontrahent kh = baza.Kontrahent("K1");
            Assembly dodatek = typeof(Tools).Assembly;
            // The page and its bound field are read from the embedded form, so the test follows
            // the form rather than fixed type names.
            XElement strona = XDocument.Load(dodatek.GetManifestResourceStream("Kontrahent.Mailer.pageform.xml")).Root.Element("Page");
            Type typ = dodatek.GetType(strona.Attribute("DataContext").Value);
            Assert.Contains(dodatek.GetCustomAttributes<WorkerAttribute>(), w => w.WorkerType == typ && w.DataType == typeof(Kontrahent));
            // The contractor is placed in the context so that the object made by CreateObject
            // works on it.
            Context cx = Context.Empty.Clone(baza.Session);
            cx.Set(kh);
            object zakladka = cx.CreateObject(null, typ, null);
            PropertyInfo pole = typ.GetProperty(strona.Element("Field").Attribute("EditValue").Value);

            pole.SetValue(zakladka, "Dzień dobry,\r\nw załączeniu faktura.");
            Assert.Equal("Dzień dobry,\r\nw załączeniu faktura.", kh.Features.GetString("Mailer Treść"));
            // A feature change made outside the tab shows up when the property is read, so the tab
            // reads the feature directly.
            kh.Features["Mailer Treść"] = "Inna treść";
            Assert.Equal("Inna treść", pole.GetValue(zakladka));
        }

        [Fact]
        public void PrzyciskiDokumentowTylkoGdyKazdyMaSzablon()
        {
            var zGrupowa = new Baza(("SzablonyDokumentow", Szablon("FV")), ("CzyWysylkaGrupowa", true));
            var kh = zGrupowa.Kontrahent("K1");
            var fv = zGrupowa.Dokument("FV/1", kh);
            var mailer = zGrupowa.NowyMailer(new[] { fv });
            // A single FV document has a template and the group switch is on, so both actions
            // show.
            Assert.True(mailer.IsVisibleSendDocument() && mailer.IsVisibleSendDocumentGroup());
            mailer = zGrupowa.NowyMailer(new[] { fv, zGrupowa.Dokument("PA/1", kh) });
            // Adding a PA document with no template hides both actions, since every selected
            // document needs a template.
            Assert.False(mailer.IsVisibleSendDocument() || mailer.IsVisibleSendDocumentGroup());
            // With no documents selected, sending a document is hidden.
            Assert.False(zGrupowa.NowyMailer(null).IsVisibleSendDocument());

            var bezGrupowej = new Baza(("SzablonyDokumentow", Szablon("FV")));
            mailer = bezGrupowej.NowyMailer(new[] { bezGrupowej.Dokument("FV/2", bezGrupowej.Kontrahent("K2")) });
            Assert.True(mailer.IsVisibleSendDocument());
            // Without CzyWysylkaGrupowa, only the single-send action shows.
            Assert.False(mailer.IsVisibleSendDocumentGroup());
        }

        [Fact]
        public void RozrachunkiKontrahentaTylkoZWlaczonymiZestawieniami()
        {
            foreach (bool wlaczone in new[] { true, false })
            {
                var baza = new Baza(("CzyRozrachunkiKontrahenta", wlaczone));
                var kh = baza.Kontrahent("K1");
                // The contractor action follows the switch, whether the contractor comes directly
                // or as the Podmiot of settlement view parameters.
                Assert.Equal(wlaczone, baza.NowyMailer(kh).IsVisibleSendRozrachunkiKontrahent());
                Assert.Equal(wlaczone, baza.NowyMailer(new RozrachunkiIdxViewInfo.Params { Podmiot = kh }).IsVisibleSendRozrachunkiKontrahent());
                // View parameters without a Podmiot never show the action, whatever the switch
                // says.
                Assert.False(baza.NowyMailer(new RozrachunkiIdxViewInfo.Params()).IsVisibleSendRozrachunkiKontrahent());
            }
        }
    }
}
