/*
 * Shows the counterparty from the UI context as a form page with a multi-line text field that
 * reads and writes its "Mailer Treść" feature directly, so Kontrahent must be set first.
 */
using System.Text;
using Soneta.Business.UI;
using Soneta.CRM;
using Soneta.Business;
using Soneta.Types;

namespace enova365.Mailer.Mailer
{
    public class ZakladkaKontrahentMailer : ContextBase
    {
        public ZakladkaKontrahentMailer(Context cx)
            : base(cx)
        {
        }

        [ContextAttribute()]
        public Kontrahent Kontrahent { get; set; }

        [ControlEdit(ControlEditKind.MultiLine)]
        public string MailerTresc
        {
            get { return Kontrahent.Features.GetString("Mailer Treść"); }
            set { Kontrahent.Features["Mailer Treść"] = value; }
        }
    }
}
