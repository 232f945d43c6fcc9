/*
 * Loads the mailer's settings for a session into a read-only snapshot. The constructor makes one
 * `_configMailer.GetValue` call per setting, passing the session, a "Mailer."-prefixed key and a
 * fallback value, and stores each result in a property with a private setter. Values therefore
 * cannot change after construction, and a new instance is needed to see later configuration edits.
 * Two parallel sets of IMAP/SMTP settings are kept: a general one and a "Roz" one used for
 * settlements. Both stored passwords go through `Tools.Odkoduj` before being kept, so the password
 * properties hold that method's output rather than the raw configured string.
 */
using Soneta.Business;
using Soneta.Types;
using System;
using System.Linq;

namespace enova365.Mailer.Model
{
    /// <summary>
    /// Holds no logic beyond reading and one derived array, so everything depends on the
    /// constructor having run against a valid session.
    /// </summary>
    public class UstawieniaEnova
    {
        /// <summary>
        /// Each setting is read in turn from the same session. The third argument of every
        /// `GetValue` call is the value the property gets as its fallback, so changing a default
        /// here changes behaviour for any database that never saved that key.
        /// </summary>
        public UstawieniaEnova(Session session)
        {
            // Import messages from IMAP
            MailerIMAPCzyUzyc = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.IMAPCzyUzyc", false);
            // IMAP Server address
            MailerIMAPServer = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.IMAPServer", "");
            // IMAP Port
            MailerIMAPPort = enova365.Mailer._config._configMailer.GetValue<int>(session, "Mailer.IMAPPort", 143);
            // Name of Inbox folder
            MailerIMAPInbox = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.IMAPInbox", "");
            // SMTP server address
            MailerSMTPServer = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.SMTPServer", "");
            // SMTP server port
            MailerSMTPPort = enova365.Mailer._config._configMailer.GetValue<int>(session, "Mailer.SMTPPort", 25);
            // Is it necessary to use SSL for sending?
            MailerSMTPSSL = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.SMTPSSL", false);
            // Is it necessary to use SSL for importing?
            MailerIMAPSSL = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.IMAPSSL", false);
            // User e-mail address
            MailerUser = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.User", "");
            // User e-mail display name (sender name)
            MailerSender = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.Sender", "");
            // SMTP Username
            MailerUsername = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.Username", "");
            // SMTP Password
            MailerPassword = Tools.Odkoduj(enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.Password", ""));
            // Mailing
            MailerCzyWysylkaGrupowa = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.CzyWysylkaGrupowa", false);
            // The print parameters default to sending the original only: original true, duplicate
            // false and zero extra copies.
            MailerParamOryginal = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.ParamOryginal", true);
            MailerParamDuplikat = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.ParamDuplikat", false);
            MailerParamKopie = enova365.Mailer._config._configMailer.GetValue<int>(session, "Mailer.ParamKopie", 0);

            // Settlements
            MailerCzyRozrachunkiKontrahenta = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.CzyRozrachunkiKontrahenta", false);
            // Import messages from IMAP
            MailerRozIMAPCzyUzyc = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.RozIMAPCzyUzyc", false);
            // IMAP Server address
            MailerRozIMAPServer = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.RozIMAPServer", "");
            // IMAP Port
            MailerRozIMAPPort = enova365.Mailer._config._configMailer.GetValue<int>(session, "Mailer.RozIMAPPort", 143);
            // Name of Inbox folder
            MailerRozIMAPInbox = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.RozIMAPInbox", "");
            // SMTP server address
            MailerRozSMTPServer = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.RozSMTPServer", "");
            // SMTP server port
            MailerRozSMTPPort = enova365.Mailer._config._configMailer.GetValue<int>(session, "Mailer.RozSMTPPort", 25);
            // Is it necessary to use SSL for sending?
            MailerRozSMTPSSL = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.RozSMTPSSL", false);
            // Is it necessary to use SSL for importing?
            MailerRozIMAPSSL = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.RozIMAPSSL", false);
            // User e-mail address
            MailerRozUser = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.RozUser", "");
            // User e-mail display name (sender name)
            MailerRozSender = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.RozSender", "");
            // SMTP Username
            MailerRozUsername = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.RozUsername", "");
            // SMTP Password
            MailerRozPassword = Tools.Odkoduj(enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.RozPassword", ""));
            // Document symbols for the settlements
            RozrachSymboleDokumentow = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.RozrachSymboleDokumentow", "FV");
            // This setting is read as the `_config.MailerRodzajAdresatow` enum, defaulting to
            // `WszystkieAdresyKontrahenta`, rather than as text.
            RozrachRodzajAdresatow = enova365.Mailer._config._configMailer.GetValue<_config.MailerRodzajAdresatow>(session, "Mailer.RozrachRodzajAdresatow", _config.MailerRodzajAdresatow.WszystkieAdresyKontrahenta);
            // The default contact purpose for settlements is "Mailer", while the automatic mode at
            // the end reads its own key with the default "AutomatMailer", so the two can target
            // different contacts.
            RozrachCelKontaktu = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.RozrachCelKontaktu", "Mailer");
            MailerSubjectRozrach = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.SubjectRozrach", "");
            MailerBodyRozrach = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.BodyRozrach", "");

            // Rozne
            MailerRowsPerPage = enova365.Mailer._config._configMailer.GetValue<int>(session, "Mailer.RowsPerPage", 9);
            // Off unless configured; only read here and exposed through `MailerStopwatch`.
            MailerStopwatch = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.Stopwatch", false);

            // AUTO
            AUTenabled = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.AUTenabled", false);
            // `AUTdataPoczatkowa` is a Soneta `Date` with a fixed constructed default used when
            // the key is absent.
            AUTdataPoczatkowa = enova365.Mailer._config._configMailer.GetValue<Date>(session, "Mailer.AUTdataPoczatkowa", new Date(2020,04,01));
            // The three day counts default to 2, 7 and 2 in that order. Each is an int taken as
            // stored, with no range check here, so zero or negative values pass through unchanged.
            AUTdePlatnoscCoIleDni = enova365.Mailer._config._configMailer.GetValue<int>(session, "Mailer.AUTdePlatnoscCoIleDni", 2);
            AUTdePlatnoscIleDniPrzed = enova365.Mailer._config._configMailer.GetValue<int>(session, "Mailer.AUTdePlatnoscIleDniPrzed", 7);
            AUTdePlatnoscIleDniPo = enova365.Mailer._config._configMailer.GetValue<int>(session, "Mailer.AUTdePlatnoscIleDniPo", 2);
            AUTdeTematEMAILPlatnosc = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.AUTdeTematEMAILPlatnosc", "Przypomnienie o płatności");
            // Both body defaults come from the `AUTtrescEmailPRZED` and `AUTtrescEmailPO` members
            // of `_configMailer`, so editing those members changes the body for databases without
            // a saved value.
            AUTdePlatnoscTrescEmail = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.AUTdePlatnoscTrescEmail", _config._configMailer.AUTtrescEmailPRZED);
            AUTdePlatnoscTrescPoEmail = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.AUTdePlatnoscTrescPoEmail", _config._configMailer.AUTtrescEmailPO);
            // The key is "Mailer.AUTFaktoring", which does not follow the property name
            // `AUTdePlatnoscFaktoring`. Search by the key string when tracing where it is saved.
            AUTdePlatnoscFaktoring = enova365.Mailer._config._configMailer.GetValue<bool>(session, "Mailer.AUTFaktoring", false);
            AUTMailerCelKontaktu = enova365.Mailer._config._configMailer.GetValue<string>(session, "Mailer.AUTMailerCelKontaktu", "AutomatMailer");

        }

        /// <summary>
        /// The general connection settings fall back to port 143 for IMAP and 25 for SMTP, with SSL
        /// off for both, when nothing is configured.
        /// </summary>
        public bool MailerIMAPCzyUzyc { get; private set; }
        public string MailerIMAPServer { get; private set; }
        public int MailerIMAPPort { get; private set; }
        public string MailerIMAPInbox { get; private set; }
        public string MailerSMTPServer { get; private set; }
        public int MailerSMTPPort { get; private set; }
        public bool MailerSMTPSSL { get; private set; }
        public bool MailerIMAPSSL { get; private set; }
        public string MailerUser { get; private set; }
        public string MailerSender { get; private set; }
        public string MailerUsername { get; private set; }
        /// <summary>
        /// Holds the result of `Tools.Odkoduj` applied to the stored value, not the configured
        /// string itself.
        /// </summary>
        public string MailerPassword { get; private set; }

        /// <summary>
        /// The group-mailing flag and the print parameters (original, duplicate and number of
        /// copies) as read from configuration.
        /// </summary>
        public bool MailerCzyWysylkaGrupowa { get; private set; }
        public bool MailerParamOryginal { get; private set; }
        public bool MailerParamDuplikat { get; private set; }
        public int MailerParamKopie { get; private set; }

        /// <summary>
        /// Mirrors the general IMAP/SMTP group but reads separate "Roz"-prefixed keys, so
        /// settlement mail can use a different account and server.
        /// </summary>
        public bool MailerCzyRozrachunkiKontrahenta { get; private set; }
        public bool MailerRozIMAPCzyUzyc { get; private set; }
        public string MailerRozIMAPServer { get; private set; }
        public int MailerRozIMAPPort { get; private set; }
        public string MailerRozIMAPInbox { get; private set; }
        public string MailerRozSMTPServer { get; private set; }
        public int MailerRozSMTPPort { get; private set; }
        public bool MailerRozSMTPSSL { get; private set; }
        public bool MailerRozIMAPSSL { get; private set; }
        public string MailerRozUser { get; private set; }
        public string MailerRozSender { get; private set; }
        public string MailerRozUsername { get; private set; }
        /// <summary>
        /// Like `MailerPassword`, this is passed through `Tools.Odkoduj` before being stored.
        /// </summary>
        public string MailerRozPassword { get; private set; }

        public string RozrachSymboleDokumentow { get; private set; }
        /// <summary>
        /// Splits on commas on every access and returns a new array each time, with no trimming.
        /// For example, the default "FV" gives ["FV"], "FV,KOR" gives ["FV","KOR"], "FV, KOR" gives
        /// ["FV"," KOR"] with a leading space, and an empty setting gives one empty element.
        /// </summary>
        public string[] RozrachSymboleDokumentowArray { get { return RozrachSymboleDokumentow.Split(','); } }
        public _config.MailerRodzajAdresatow RozrachRodzajAdresatow { get; private set; }
        public string RozrachCelKontaktu { get; private set; }
        public string MailerSubjectRozrach { get; private set; }
        public string MailerBodyRozrach { get; private set; }
        
        /// <summary>
        /// Defaults to 9. The value is taken as stored, with no check that it is positive.
        /// </summary>
        public int MailerRowsPerPage { get; private set; }
        public bool MailerStopwatch { get; private set; }

        /// <summary>
        /// Settings for the automatic mode: the enable flag, the start date, three day counts, the
        /// subject, two body texts, the factoring flag and a contact purpose. Each falls back to
        /// the default given in the constructor.
        /// </summary>
        public Date AUTdataPoczatkowa { get; private set; }
        public bool AUTenabled { get; private set; }
        public int AUTdePlatnoscCoIleDni { get; private set; }
        public int AUTdePlatnoscIleDniPrzed { get; private set; }
        public int AUTdePlatnoscIleDniPo { get; private set; }
        public string AUTdeTematEMAILPlatnosc { get; private set; }
        public string AUTdePlatnoscTrescEmail { get; private set; }
        public string AUTdePlatnoscTrescPoEmail { get; private set; }
        public bool AUTdePlatnoscFaktoring { get; private set; }
        public string AUTMailerCelKontaktu { get; private set; }
    }
}
