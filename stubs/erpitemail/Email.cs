// Replacement for the maker's erpitemail library (namespace PridarexEmail), written from its
// callers in enova365.Mailer: sends one message over SMTP with System.Net.Mail. The IMAP values
// are kept but not used; nothing here imports messages.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace PridarexEmail
{
    public class Email
    {
        readonly string imapServer, imapInbox, smtpServer, user, password, username, sender;
        readonly int imapPort, smtpPort;
        readonly bool smtpSsl, imapSsl, imapCzyUzyc, opcja;

        public Email(string imapServer, int imapPort, string imapInbox, string smtpServer, int smtpPort, string user, string password,
            bool smtpSsl, bool imapSsl, string username, string sender, bool imapCzyUzyc, bool opcja)
        {
            this.imapServer = imapServer; this.imapPort = imapPort; this.imapInbox = imapInbox;
            this.smtpServer = smtpServer; this.smtpPort = smtpPort; this.user = user; this.password = password;
            this.smtpSsl = smtpSsl; this.imapSsl = imapSsl; this.username = username; this.sender = sender;
            // The last flag is true at every caller, which tells nothing of its meaning: kept, not used.
            this.imapCzyUzyc = imapCzyUzyc; this.opcja = opcja;
        }

        public class EmailSendStatus
        {
            public bool Status { get; set; }
            public string Msg { get; set; }
        }

        /// <summary>
        /// Sends one message from user (shown as sender) to every address in recipients, one a
        /// line. A failure comes back as Status false with its reason.
        /// </summary>
        public EmailSendStatus Send(string recipients, string subject, string body, List<Attachment> attachments)
        {
            try
            {
                using (var wiadomosc = new MailMessage { From = new MailAddress(user, sender), Subject = subject, Body = body })
                using (var smtp = new SmtpClient(smtpServer, smtpPort) { EnableSsl = smtpSsl })
                {
                    foreach (string adres in recipients.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        wiadomosc.To.Add(adres.Trim());
                    foreach (Attachment zalacznik in attachments ?? new List<Attachment>())
                        wiadomosc.Attachments.Add(zalacznik);
                    if (!string.IsNullOrEmpty(username))
                        smtp.Credentials = new NetworkCredential(username, password);
                    smtp.Send(wiadomosc);
                }
                return new EmailSendStatus { Status = true, Msg = "" };
            }
            catch (Exception ex)
            {
                return new EmailSendStatus { Status = false, Msg = ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message };
            }
        }
    }
}
