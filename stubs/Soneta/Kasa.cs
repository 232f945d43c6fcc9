// Stand-in for enova365 (Soneta.Kasa, Soneta.Kasa.Forms): only the members that enova365.Mailer
// and its start call.
using Soneta.Business;
using Soneta.Handel;
using Soneta.Types;

namespace Soneta.Kasa
{
    public enum TypRozrachunku { Należność, Zobowiązanie }
    public enum TypPodmiotu { Kontrahent }

    public interface IPodmiotKasowy
    {
        TypPodmiotu Typ { get; }
        string Nazwa { get; }
        string Kod { get; }
        Session Session { get; }
    }

    public interface IRozliczalny
    {
        IPodmiotKasowy Podmiot { get; }
        DokumentHandlowy Dokument { get; }
    }

    public class Platnosc : Row, IRozliczalny
    {
        public IPodmiotKasowy Podmiot { get; set; }
        public DokumentHandlowy Dokument { get; set; }
        public Currency DoRozliczenia { get; set; }
        public Date Termin { get; set; }
        public TypRozrachunku Typ { get; set; }
        public bool Zatwierdzona { get; set; }
        public bool Rozliczono { get; set; }
    }

    /// <summary>
    /// One unsettled item of a contractor's settlements.
    /// </summary>
    public class RozrachunekIdx
    {
        public IRozliczalny Dokument { get; set; }
        public string Numer { get; set; }
        public Date Data { get; set; }
        public Date Termin { get; set; }
        public Currency DoRozliczenia { get; set; }
        /// <summary>
        /// Days past the due date on the given day; negative before it.
        /// </summary>
        public int ZwłokaNaDzień(Date date) => (int)((System.DateTime)date - (System.DateTime)Termin).TotalDays;
    }

    public class Platnosci : Table<Platnosc>
    {
        internal Platnosci(Session session) : base(session) { }
    }

    public class KasaModule
    {
        KasaModule(Session session) { Platnosci = new Platnosci(session); }
        /// <summary>
        /// Unlike enova365, where GetInstance gives the one module held by the session, this stub
        /// builds a new module and a new Platnosci table on each call.
        /// </summary>
        public static KasaModule GetInstance(Session session) => new KasaModule(session);
        public Platnosci Platnosci { get; }
    }
}

namespace Soneta.Kasa.Forms
{
    public class RozrachunkiIdxViewInfo
    {
        public class Params
        {
            public IPodmiotKasowy Podmiot { get; set; }
        }
    }
}
