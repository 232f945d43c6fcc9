using Soneta.Business;
using Soneta.Config;

namespace enova365.Mailer._config
{
    /// <summary>
    /// The add-on's settings: key "Mailer.X" is attribute X of node "Mailer" in the host's
    /// configuration tree.
    /// </summary>
    public static class _configMailer
    {
        // Default reminder texts, before and after the due date. Each {Name} is filled from the
        // Platnosc property of that name.
        public static string AUTtrescEmailPRZED = "Dzień dobry,\r\nuprzejmie przypominamy, że {Termin} mija termin płatności kwoty {DoRozliczenia}.\r\nProsimy o terminową wpłatę.";
        public static string AUTtrescEmailPO = "Dzień dobry,\r\nuprzejmie informujemy, że {Termin} minął termin płatności kwoty {DoRozliczenia}.\r\nProsimy o niezwłoczną wpłatę.";

        /// <summary>
        /// Gives the default where the setting is not stored or holds a value of another type.
        /// </summary>
        public static T GetValue<T>(Session session, string klucz, T domyslna)
        {
            int kropka = klucz.LastIndexOf('.');
            CfgNode wezel = new CfgManager(session).Root.FindSubNode(klucz.Substring(0, kropka));
            return wezel?.FindAttribute(klucz.Substring(kropka + 1))?.Value is T wartosc ? wartosc : domyslna;
        }
    }
}
