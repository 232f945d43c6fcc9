using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Config;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Kasa;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace enova365.Mailer.Tests
{
    /// <summary>
    /// A Login filled as the host's database: the add-on's settings and features, contractors with
    /// e-mail contacts, documents.
    /// </summary>
    class Baza
    {
        public readonly Login Login = new Login();
        public readonly Session Session;

        public Baza(params (string, object)[] ustawienia)
        {
            Session = Login.CreateSession(false, false);
            foreach (var (klucz, wartosc) in ustawienia)
                new CfgManager(Session).Root.AddSubNode("Mailer").SetAttribute(klucz, wartosc);
            var cechyDok = HandelModule.GetInstance(Session).DokHandlowe.FeatureDefinitions;
            cechyDok.Add("Czy wysłano wiadomość e-mail", typeof(bool));
            cechyDok.Add("FaktoringSposóbPłatności", typeof(string));
            var cechyKh = CRMModule.GetInstance(Session).Kontrahenci.FeatureDefinitions;
            cechyKh.Add("Mailer Temat", typeof(string));
            cechyKh.Add("Mailer Treść", typeof(string));
            cechyKh.Add("Nie wysyłaj ZIP", typeof(bool));
            cechyKh.Add("ET01_WysylajDoKontr", typeof(bool));
            cechyKh.Add("Mailer Pośrednik", typeof(Kontrahent));
            cechyKh.Add("Historia wysłanych rozrach", typeof(HistoryFeature));
            KasaModule.GetInstance(Session).Platnosci.FeatureDefinitions.Add("ET01_DataWyslaniaEMAIL", typeof(string));
        }

        /// <summary>
        /// A contractor with one e-mail contact per address, tagged with the given purposes
        /// (comma-separated; none for null).
        /// </summary>
        public Kontrahent Kontrahent(string kod, params (string Adres, string Cel)[] kontakty)
        {
            var kh = new Kontrahent { Kod = kod, Nazwa = "Firma " + kod };
            CRMModule.GetInstance(Session).Kontrahenci.Add(kh);
            foreach (var (adres, cel) in kontakty)
            {
                var dane = new DaneKontaktowe { Kontakt = adres, Rodzaj = new RodzajKontaktu { Typ = TypRodzajuKontaktu.Email } };
                foreach (string nazwa in cel?.Split(',') ?? new string[0])
                    dane.CeleKontaktu.Add(new CelDanychKontaktowych { Cel = new CelKontaktu { Nazwa = nazwa } });
                kh.Kontakty.Add(dane);
            }
            return kh;
        }

        public DokumentHandlowy Dokument(string numer, Kontrahent kh)
        {
            var dok = new DokumentHandlowy { Definicja = new DefDokHandlowego { Symbol = numer.Split('/')[0] }, Numer = new NumerDokumentu { NumerPelny = numer }, Kontrahent = kh };
            HandelModule.GetInstance(Session).DokHandlowe.Add(dok);
            return dok;
        }

        /// <summary>
        /// Mailer made as the host makes it, from a context holding the given values (null: none).
        /// </summary>
        public Mailer.Mailer NowyMailer(object wartosc, params object[] inne)
        {
            Context cx = Context.Empty.Clone(Session);
            foreach (object w in inne.Prepend(wartosc).Where(w => w != null))
                cx.Set(w);
            return (Mailer.Mailer)cx.CreateObject(null, typeof(Mailer.Mailer), null);
        }

        /// <summary>
        /// A port on 127.0.0.1 that nothing listens on.
        /// </summary>
        public static int CichyPort()
        {
            var nasluch = new TcpListener(IPAddress.Loopback, 0);
            nasluch.Start();
            int port = ((IPEndPoint)nasluch.LocalEndpoint).Port;
            nasluch.Stop();
            return port;
        }

        /// <summary>
        /// Calls a private or protected method; obj is the instance, or the type for a static one.
        /// </summary>
        public static object Wywolaj(object obj, string metoda, params object[] args)
        {
            Type typ = obj as Type ?? obj.GetType();
            return typ.GetMethod(metoda, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(obj is Type ? null : obj, args);
        }
    }
}
