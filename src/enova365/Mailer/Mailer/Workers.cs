using Soneta.Business;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Kasa.Forms;

// Mailer's actions on the documents list, the contractor and the settlements view; the contractor
// form's Mailer tab (Kontrahent.Mailer.pageform.xml).
[assembly: Worker(typeof(enova365.Mailer.Mailer.Mailer), typeof(DokHandlowe))]
[assembly: Worker(typeof(enova365.Mailer.Mailer.Mailer), typeof(Kontrahent))]
[assembly: Worker(typeof(enova365.Mailer.Mailer.Mailer), typeof(RozrachunkiIdxViewInfo))]
[assembly: Worker(typeof(enova365.Mailer.Mailer.ZakladkaKontrahentMailer), typeof(Kontrahent))]
