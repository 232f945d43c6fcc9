// Stand-in for enova365 (Soneta.CRM): only the members that enova365.Mailer and its start call.
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Kasa;

namespace Soneta.CRM
{
    public class Kontrahent : Row, IPodmiotKasowy
    {
        public string Kod { get; set; }
        public string Nazwa { get; set; }
        public Adres Adres { get; } = new Adres();
        public SubTable Kontakty { get; } = new SubTable();
        public List<RozrachunekIdx> Rozrachunki { get; } = new List<RozrachunekIdx>();
        public TypPodmiotu Typ => TypPodmiotu.Kontrahent;
    }

    public class Adres
    {
        public string Linia1 { get; set; }
        public string Linia2 { get; set; }
    }

    public enum TypRodzajuKontaktu { Email }

    public class RodzajKontaktu
    {
        public TypRodzajuKontaktu Typ { get; set; }
    }

    public class CelKontaktu
    {
        public string Nazwa { get; set; }
    }

    public class CelDanychKontaktowych
    {
        public CelKontaktu Cel { get; set; }
    }

    public class DaneKontaktowe : Row
    {
        public string Kontakt { get; set; }
        public RodzajKontaktu Rodzaj { get; set; }
        public List<CelDanychKontaktowych> CeleKontaktu { get; } = new List<CelDanychKontaktowych>();
    }

    public class Kontrahenci : Table<Kontrahent>
    {
        internal Kontrahenci(Session session) : base(session) { }
        public WgKoduKey WgKodu => new WgKoduKey(this);

        /// <summary>
        /// Finds a contractor by code; null where there is none.
        /// </summary>
        public class WgKoduKey
        {
            readonly Kontrahenci tabela;
            internal WgKoduKey(Kontrahenci tabela) { this.tabela = tabela; }
            public Kontrahent this[string kod] => tabela.Wiersze.Cast<Kontrahent>().FirstOrDefault(k => k.Kod == kod);
        }
    }

    public class CRMModule
    {
        CRMModule(Session session) { Kontrahenci = new Kontrahenci(session); }
        /// <summary>
        /// Unlike enova365, where GetInstance gives the one module held by the session, this stub
        /// builds a new module and a new Kontrahenci table on each call.
        /// </summary>
        public static CRMModule GetInstance(Session session) => new CRMModule(session);
        public Kontrahenci Kontrahenci { get; }
    }
}
