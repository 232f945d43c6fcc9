/*
 * Adds three mail actions to enova365 views: send each selected trade document as a PDF in its own
 * message, send a contractor's documents as one message per document template, and send a
 * contractor's open settlements as a PDF table. Each action checks the licence and resolves
 * recipients from the contractor's e-mail contacts, filtered by contact purpose. It then renders
 * the PDF into the temp folder, sends it through the configured mailbox and records the sending in
 * a feature through a separate writable session. Helpers return null on success or a
 * MessageBoxInformation on failure, which the action returns at once, while per-item problems
 * collect into one warning. DokumentFilename is written by generateDokPdf and must be read through
 * DokumentPdfPath before the next document is rendered.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Web;
using System.Diagnostics;
using System.Collections.Generic;
using enova365.Mailer.Model;
using enova365.Mailer.Utils;
using enova365.Mailer._config;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Business.UI;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Tools;
using Soneta.Kasa.Forms;
using Soneta.Core;
using PridarexEmail;
using Soneta.Kasa;
using Soneta.Types;
using System.Text.RegularExpressions;
using XtraReportSerialization;
using static Soneta.Handel.HandelModule;

namespace enova365.Mailer.Mailer
{
    /// <summary>
    /// Required = false lets the object be built when the current view supplies neither property,
    /// so DokHandlowe and Kontrahent can each be null and every member below tests them before use.
    /// </summary>
    public class Mailer : ContextBase
    {
        /// <summary>
        /// Caption of the final message box when no item produced a problem; otherwise the caption
        /// is "Uwaga" and the icon a warning.
        /// </summary>
        public const string SuccessCaption = "Sukces";
        [Context(Required = false)]
        public DokumentHandlowy[] DokHandlowe { get; set; }
        [Context(Required = false)]
        public Kontrahent Kontrahent { get; set; }
        /// <summary>
        /// Shares the symbol test below; the group variant also needs MailerCzyWysylkaGrupowa
        /// switched on in the settings.
        /// </summary>
        public bool IsVisibleSendDocument()
        {
            return isVisibleSendDocumentBtns;
        }
        public bool IsVisibleSendDocumentGroup()
        {
            return isVisibleSendDocumentBtns && configEnova.MailerCzyWysylkaGrupowa;
        }
        private bool isVisibleSendDocumentBtns
        {
            get
            {
                // Symbols of all configured templates; a document can be sent only if its
                // definition symbol appears here.
                var allowedSymbols = configDocumentTemplates.Select(dt => dt.SymbolDokumentu).ToList();
                // With documents selected, the buttons show only when every one of them has a
                // template; a single unconfigured document hides them. An empty array falls
                // through to the settlements test.
                if (DokHandlowe != null && DokHandlowe.Length > 0)
                    return DokHandlowe.Where(dok => !allowedSymbols.Contains(dok.Definicja.Symbol)).Count() == 0;
                try
                {
                    // Without selected documents, the context is asked for selected settlements;
                    // the result is true only for a non-empty array whose every settlement leads
                    // to a document with an allowed symbol. A settlement without a document yields
                    // a null symbol through the ?. chain and so fails the test.
                    return Context[typeof(RozrachunekIdx[])] is RozrachunekIdx[] rozrachunki && rozrachunki.Length > 0 ? rozrachunki.Where(r => !allowedSymbols.Contains(r.Dokument?.Dokument?.Definicja?.Symbol)).Count() == 0 : false;
                }
                catch
                {
                    // Any exception raised while reading the context hides the buttons instead of
                    // reaching the user.
                    return false;
                }
            }
        }
        /// <summary>
        /// The selected documents or, with none selected, the documents of the selected settlements,
        /// as isVisibleSendDocumentBtns checks them.
        /// </summary>
        private DokumentHandlowy[] wybraneDokumenty => DokHandlowe ?? ((RozrachunekIdx[])Context[typeof(RozrachunekIdx[])]).Select(r => r.Dokument.Dokument).Distinct().ToArray();
        /// <summary>
        /// Shows the settlements action when a contractor is in context, or when the settlements
        /// view parameters name a subject of type Kontrahent; both cases further depend on
        /// MailerCzyRozrachunkiKontrahenta.
        /// </summary>
        public bool IsVisibleSendRozrachunkiKontrahent()
        {
            if (Kontrahent != null)
                return configEnova.MailerCzyRozrachunkiKontrahenta;
            try
            {
                // Reads the settlements view parameters; a missing entry, a null subject or a
                // subject that is not a contractor gives false.
                return Context[typeof(RozrachunkiIdxViewInfo.Params)] is RozrachunkiIdxViewInfo.Params p ? (p.Podmiot != null && p.Podmiot.Typ == TypPodmiotu.Kontrahent ? configEnova.MailerCzyRozrachunkiKontrahenta : false) : false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Templates parsed once in the constructor; each has a document symbol, report settings,
        /// recipient rules and the subject and body texts.
        /// </summary>
        private List<ConfigDocumentTemplate> configDocumentTemplates { get; set; }
        /// <summary>
        /// Module settings read once in the constructor: mailbox data, report parameters, recipient
        /// rules for settlements and the rows per page of the settlements table.
        /// </summary>
        private UstawieniaEnova configEnova { get; set; }
        /// <summary>
        /// Recomputed on every read from the current DokumentFilename, so it names the file of the
        /// most recently rendered document only.
        /// </summary>
        private string DokumentPdfPath { get { return System.IO.Path.GetTempPath() + DokumentFilename; } }
        /// <summary>
        /// Set by generateDokPdf for each document; overwritten by the next document rendered.
        /// </summary>
        private string DokumentFilename { get; set; }
        /// <summary>
        /// Full path returned by the HTML-to-PDF helper in generateRozrachunkiPdf and read back by
        /// SendRozrachunkiKontrahent.
        /// </summary>
        public string RozrachunkiPdfPath { get; set; }
        /// <summary>
        /// Name of the settlements PDF as the helper left it through its ref argument; used as the
        /// attachment name.
        /// </summary>
        public string RozrachunkiPdfFilename { get; set; }
        public Mailer(Context context)
            : base(context)
        {
            // A separate session, open only while the template XML is parsed and disposed right
            // after.
            using (Session session = context.Login.CreateSession(true, true))
                configDocumentTemplates = ConfigDocumentTemplate.ParseXmlAndAssignValue(session);
            // Settings are read through the session inherited from ContextBase, not the one closed
            // above.
            configEnova = new UstawieniaEnova(Session);
        }
        [Action("Wyślij dokument jako załącznik",
            Mode = ActionMode.SingleSession | ActionMode.Progress,
            Target = ActionTarget.Menu | ActionTarget.ToolbarWithText,
            Icon = ActionIcon.Mail,
            Priority = 90001)]
        public MessageBoxInformation SendDocument(Context cx)
        {
            // Runs before the try, so whatever the licence check raises is not turned into the
            // error box below.
            enova365.Mailer._licence.MailerLicence.SprawdzLicencje(cx);
            // Declared outside the try so the catch block can pass it to clearMemoText as well.
            MemoText adresaci = MemoText.Empty;

            try
            {
                // Collects per-document problems, one line each; non-empty at the end turns the
                // result into a warning listing them.
                string statusErrorMessage = string.Empty;
                // The module is fetched only to check that the "Czy wysłano wiadomość e-mail"
                // feature exists, since that feature both skips resent documents and is set after
                // each send.
                HandelModule hm = HandelModule.GetInstance(Session);

                //moze wystąpić sytuacja gdy podmioty (kontrahent, posrednik) nie posiadają cech, więc jako główny
                //mechanizm oznaczający info o wysłaniu maila będzie wykorzystywana cecha z poziomu tabeli DokHandlowe
                if (!hm.DokHandlowe.FeatureDefinitions.Contains("Czy wysłano wiadomość e-mail"))
                {
                    // Missing feature stops the action before any PDF is rendered or any mail is
                    // sent.
                    clearMemoText(adresaci);
                    return Tools.MBox("Błąd", "Brak zdefiniowanej cechy w tabeli DokHandlowe: Czy wysłano wiadomość e-mail.", MessageBoxInformationType.Error);
                }

                // Documents are processed one by one; a hard failure returns mid-loop, and
                // documents sent before it stay sent and marked.
                foreach (DokumentHandlowy dok in wybraneDokumenty)
                {
                    // The first template with a matching symbol is used; further templates with
                    // the same symbol are never reached.
                    ConfigDocumentTemplate template = configDocumentTemplates
                        .Where(dt => dt.SymbolDokumentu == dok.Definicja.Symbol).FirstOrDefault();
                    if (template == null)
                    {
                        // A document without a template is skipped with a note; the others still
                        // go out.
                        statusErrorMessage += $"Nie znaleziono szablonu konfiguracyjnego dla dokumentu o symbolu '{dok.Definicja.Symbol}'.\r\n";
                        continue;
                    }

                    // With CzyPosrednik set, recipients, subject, body and the ZIP flag come from
                    // the intermediary named in the contractor's "Mailer Pośrednik" feature, if
                    // one is set.
                    Kontrahent kontrahentBazowy = getKontrahentOrPosrednik(dok.Kontrahent, template.CzyPosrednik);
                    SubTable tableKontakty = kontrahentBazowy.Kontakty;
                    View view = tableKontakty.CreateView();
                    // Only contacts whose kind is e-mail are considered; getAdresaciByView then
                    // filters them by purpose.
                    view.Condition = new FieldCondition.Equal("Rodzaj.Typ", TypRodzajuKontaktu.Email);
                    adresaci = getAdresaciByView(view, template.RodzajAdresatow, template.CelKontaktu);

                    // Skipped before rendering, so no PDF is produced for a contractor without
                    // usable addresses.
                    if (adresaci.Count == 0)
                    {
                        statusErrorMessage += $"Kontrahent: '{kontrahentBazowy.Kod}', '{kontrahentBazowy.Nazwa}' nie posiada żadnego adresu e-mail lub brak oznaczenia celu '{template.CelKontaktu}'.\r\n";
                        continue;
                    }
                    // Documents already marked as sent are skipped, which keeps a repeated run
                    // from mailing the same document twice.
                    if (dok.Features.GetBool("Czy wysłano wiadomość e-mail"))
                    {
                        statusErrorMessage += $"Kontrahent: '{kontrahentBazowy.Kod}', '{kontrahentBazowy.Nazwa}' otrzymał wcześniej wiadomość z dokumentem: '{dok.Numer.NumerPelny}'.\r\n";
                        continue;
                    }

                    // A failed render aborts the whole action with that error box instead of
                    // collecting a note.
                    var pdfStatus = generateDokPdf(dok, template);
                    if (pdfStatus is MessageBoxInformation)
                    {
                        clearMemoText(adresaci);
                        return (MessageBoxInformation)pdfStatus;
                    }
                    // Features of the recipient contractor override the template: a non-empty
                    // "Mailer Temat" or "Mailer Treść" replaces the template subject or body.
                    bool nieWysylajZip = kontrahentBazowy.Features.GetBool("Nie wysyłaj ZIP");
                    string subject = kontrahentBazowy.Features.GetString("Mailer Temat");
                    string body = kontrahentBazowy.Features.GetString("Mailer Treść");

                    string subjectFinal = string.IsNullOrEmpty(subject) ? template.Subject : subject;
                    // Placeholders such as {Numer.NumerPelny} are resolved against the document,
                    // not the contractor; an undefined feature name throws and ends in the catch
                    // below.
                    injectDynamicFields(ref subjectFinal, dok);
                    string bodyFinal = string.IsNullOrEmpty(body) ? template.Body : body;
                    injectDynamicFields(ref bodyFinal, dok);

                    List<MailAttachmentParams> mailAttachmentParams = new List<MailAttachmentParams>
                    {
                        new MailAttachmentParams()
                        {
                            // DokumentPdfPath and DokumentFilename are read here, straight after
                            // generateDokPdf, while they still refer to this document.
                            dokument = dok,
                            attachmentPath = DokumentPdfPath,
                            attachmentFilename = DokumentFilename,
                            attachmentMimeType = "application/pdf"
                        }
                    };
                    // sendMail deletes the rendered PDF whether or not the send succeeds.
                    var sendStatus = sendMail(mailAttachmentParams, adresaci, subjectFinal, bodyFinal, template.CzyZalaczniki, nieWysylajZip);
                    if (sendStatus is MessageBoxInformation)
                    {
                        clearMemoText(adresaci);
                        return (MessageBoxInformation)sendStatus;
                    }

                    // The sent flag is written only after a successful send, so a failed send
                    // leaves the document eligible for a retry.
                    var updateStatus = updateDokFeature(mailAttachmentParams);
                    if (updateStatus is MessageBoxInformation)
                    {
                        clearMemoText(adresaci);
                        return (MessageBoxInformation)updateStatus;
                    }
                }

                // output public message statusu
                var successCaption = statusErrorMessage.Length > 0 ? "Uwaga" : SuccessCaption;
                // Without problems a fixed success text is shown; otherwise the collected lines
                // follow a heading.
                var successOrError = statusErrorMessage.Length > 0 ? $"\r\nWystąpiły nieprawidłowości:\r\n{statusErrorMessage}" : "Wysyłanie wiadomości zakończyło się sukcesem.";
                var icon = statusErrorMessage.Length > 0 ? MessageBoxInformationType.Warning : MessageBoxInformationType.Information;

                clearMemoText(adresaci);
                return Tools.MBox(successCaption, successOrError, icon);
            }
            catch (Exception error)
            {
                // The log gets the full exception details, while the user sees only the top
                // message.
                Tools.IMAPLog.WriteLine($"ERROR: Wysyłanie wiadomości nie powiodło się.\nBłąd: " + Tools.GetExceptionErrors(error));
                clearMemoText(adresaci);
                return Tools.MBox("Błąd", $"Wysyłanie wiadomości nie powiodło się.\nBłąd: {error.Message}", MessageBoxInformationType.Error);
            }
        }

        [Action("Wyślij dokumenty jako grupę załączników",
            Mode = ActionMode.SingleSession | ActionMode.Progress,
            Target = ActionTarget.Menu | ActionTarget.ToolbarWithText,
            Icon = ActionIcon.Mail,
            Priority = 90010)]
        public object SendDocumentGroup(Context cx)
        {
            // Same licence and feature checks as SendDocument, ahead of any rendering.
            enova365.Mailer._licence.MailerLicence.SprawdzLicencje(cx);
            MemoText adresaci = MemoText.Empty;

            try
            {
                // Uses base.Session explicitly; the same session the single-document action
                // reaches as Session.
                HandelModule hm = HandelModule.GetInstance(base.Session);
                if (!hm.DokHandlowe.FeatureDefinitions.Contains("Czy wysłano wiadomość e-mail"))
                {
                    clearMemoText(adresaci);
                    return Tools.MBox("Błąd", "Brak zdefiniowanej cechy w tabeli DokHandlowe: Czy wysłano wiadomość e-mail.", MessageBoxInformationType.Error);
                }

                // Problems of all contractors end up in one summary; a failure for one contractor
                // does not stop the others unless it is a hard error returned below.
                string statusErrorMessage = string.Empty;
                //aktualna opcja: wygenerowanie 1 zipa dla wszystkich dokumentow, jezeli rozsyla do 2 (lub wiecej kontrahentów) to zapisywane sa nazwy dla których się nie udało: print statuserrormessage
                // opcja alternatywna: grupowanie per kontrahent (kontrahent 1 - 1 zip, kontrahent 2 - 1 zip)
                var dokumentGroup = wybraneDokumenty.GroupBy(dok => dok.Kontrahent);
                // Each key is the document's own contractor; the intermediary switch happens
                // later, per template group.
                foreach (var kontrahentGroup in dokumentGroup)
                {
                    // Collects the rendered PDFs of this contractor's sendable documents, each
                    // tagged with its template for the grouping below.
                    List<MailAttachmentParams> mailAttachmentParams = new List<MailAttachmentParams>();
                    foreach (DokumentHandlowy dok in kontrahentGroup)
                    {
                        // Unlike the single action, the sent flag is checked first, so an already
                        // sent document without a template reports only the earlier sending.
                        if (dok.Features.GetBool("Czy wysłano wiadomość e-mail"))
                        {
                            statusErrorMessage += $"Kontrahent: '{dok.Kontrahent.Kod}', {dok.Kontrahent.Nazwa} otrzymał wcześniej wiadomość z dokumentem: '{dok.Numer.NumerPelny}'.\r\n";
                            continue;
                        }

                        ConfigDocumentTemplate template = configDocumentTemplates
                            .Where(dt => dt.SymbolDokumentu == dok.Definicja.Symbol).FirstOrDefault();
                        if (template == null)
                        {
                            statusErrorMessage += $"Nie znaleziono szablonu konfiguracyjnego dla dokumentu o symbolu '{dok.Definicja.Symbol}'.\r\n";
                            continue;
                        }

                        // Each document is rendered in turn; DokumentFilename is overwritten every
                        // time, hence the immediate copy into the parameters below.
                        var pdfStatus = generateDokPdf(dok, template);
                        if (pdfStatus is MessageBoxInformation)
                        {
                            clearMemoText(adresaci);
                            return pdfStatus;
                        }
                        // The template is stored with the attachment because the group step needs
                        // its symbol and recipient settings.
                        mailAttachmentParams.Add(new MailAttachmentParams()
                        {
                            dokument = dok,
                            attachmentPath = DokumentPdfPath,
                            attachmentFilename = DokumentFilename,
                            attachmentMimeType = "application/pdf",
                            template = template
                        });
                    }

                    // One message per template symbol; for example, invoices FV1 and FV2 plus
                    // receipt PA1 of one contractor give two mails, one with FV1 and FV2 and one
                    // with PA1.
                    var groupByTemplate = mailAttachmentParams.GroupBy(ap => ap.template.SymbolDokumentu).ToList();
                    foreach (var templateGroup in groupByTemplate)
                    {
                        // Groups from GroupBy are never empty, so this is the first attachment and
                        // its template stands for the whole group.
                        var ap = templateGroup.FirstOrDefault();
                        // The intermediary is resolved from the group's contractor, so documents
                        // of one contractor with different templates may go to different
                        // recipients.
                        Kontrahent kontrahentBazowy = getKontrahentOrPosrednik(kontrahentGroup.Key, ap.template.CzyPosrednik);
                        bool nieWysylajZip = kontrahentBazowy.Features.GetBool("Nie wysyłaj ZIP");
                        string subjectGroup = kontrahentBazowy.Features.GetString("Mailer Temat");
                        string bodyGroup = kontrahentBazowy.Features.GetString("Mailer Treść");

                        SubTable tableKontakty = kontrahentBazowy.Kontakty;
                        View view = tableKontakty.CreateView();
                        view.Condition = new FieldCondition.Equal("Rodzaj.Typ", TypRodzajuKontaktu.Email);

                        // Group texts are SubjectGroup and BodyGroup of the template, and no
                        // {field} placeholders are resolved in them, since a group covers several
                        // documents.
                        string subjectGroupFinal = string.IsNullOrEmpty(subjectGroup) ? ap.template.SubjectGroup : subjectGroup;
                        string bodyGroupFinal = string.IsNullOrEmpty(bodyGroup) ? ap.template.BodyGroup : bodyGroup;

                        // The recipient list is rebuilt for each template group from the same
                        // contact view settings as in the single action.
                        adresaci = getAdresaciByView(view, ap.template.RodzajAdresatow, ap.template.CelKontaktu);
                        if (adresaci.Count == 0)
                        {
                            statusErrorMessage += $"Kontrahent: '{kontrahentBazowy.Kod}', '{kontrahentBazowy.Nazwa}' nie posiada żadnego adresu e-mail lub brak oznaczenia celu '{ap.template.CelKontaktu}'.\r\n";
                            // A group without recipients is skipped, so its documents stay
                            // unmarked and can be sent again later.
                            continue;
                        }

                        // All PDFs of the group, and with CzyZalaczniki their document
                        // attachments, go out in one message.
                        var sendStatus = sendMail(templateGroup.ToList(), adresaci, subjectGroupFinal, bodyGroupFinal, ap.template.CzyZalaczniki, nieWysylajZip);
                        if (sendStatus is MessageBoxInformation)
                        {
                            clearMemoText(adresaci);
                            return sendStatus;
                        }

                        // Every document of the group is marked as sent only after the whole group
                        // was sent.
                        var updateStatus = updateDokFeature(templateGroup.ToList());
                        if (updateStatus is MessageBoxInformation)
                        {
                            clearMemoText(adresaci);
                            return updateStatus;
                        }
                    }
                }

                // output public message statusu
                var successCaption = statusErrorMessage.Length > 0 ? "Uwaga" : SuccessCaption;
                var successOrError = statusErrorMessage.Length > 0 ? $"\r\nWystąpiły nieprawidłowości:\r\n{statusErrorMessage}" : "Wysyłanie wiadomości zakończyło się sukcesem.";
                var icon = statusErrorMessage.Length > 0 ? MessageBoxInformationType.Warning : MessageBoxInformationType.Information;

                clearMemoText(adresaci);
                return Tools.MBox(successCaption, successOrError, icon);
            }
            catch (Exception error)
            {
                Tools.IMAPLog.WriteLine($"ERROR: Wysyłanie wiadomości nie powiodło się.\nBłąd: " + Tools.GetExceptionErrors(error));
                clearMemoText(adresaci);
                return Tools.MBox("Błąd", $"Wysyłanie wiadomości nie powiodło się.\nBłąd: {error.Message}", MessageBoxInformationType.Error);
            }
        }

        [Action("Wyślij listę nierozliczonych rozrachunków",
            Mode = ActionMode.SingleSession | ActionMode.Progress | ActionMode.ReadOnlySession,
            Target = ActionTarget.Menu | ActionTarget.ToolbarWithText,
            Icon = ActionIcon.Mail,
            Priority = 90020)]
        public object SendRozrachunkiKontrahent(Context cx)
        {
            // The action runs in a read-only session, so the history feature is written later
            // through its own session.
            enova365.Mailer._licence.MailerLicence.SprawdzLicencje(cx);
            string statusErrorMessage = string.Empty;
            MemoText adresaci = MemoText.Empty;

            try
            {
                // All three stay null when the context lacks them; the inner try keeps context
                // read errors from aborting the action.
                IRozliczalny rozliczalny = null;
                Soneta.Kasa.RozrachunekIdx[] rozrachunki = null;
                Soneta.Kasa.RozrachunekIdx rozr = null;

                try
                {
                    // IRozliczalny is present when the action starts from a settlable document;
                    // RozrachunekIdx[] when settlements are selected.
                    var rozliczalnyC = (IRozliczalny)cx[typeof(IRozliczalny)];
                    var rozrachunkiC = (RozrachunekIdx[])cx[typeof(RozrachunekIdx[])];

                    if (rozliczalnyC != null)
                        rozliczalny = rozliczalnyC;
                    if (rozrachunkiC != null)
                    {
                        // The array is copied and the last selected settlement is kept for the
                        // check below.
                        rozrachunki = rozrachunkiC.ToArray();
                        rozr = rozrachunki.LastOrDefault();
                    }
                }
                catch (Exception)
                {
                }

                // Without a settlable object the contractor comes from the context property;
                // otherwise it is the subject of that object, cast to Kontrahent.
                Kontrahent kontrahentBazowy = rozliczalny == null ? Kontrahent : (Kontrahent)rozliczalny.Podmiot;

                // Proceeds with no settlable object, or when it is the document of the last
                // selected settlement; any other combination sends nothing and falls through to
                // the success message.
                if (rozliczalny == null || (rozliczalny != null && rozr != null && ((IRow)rozliczalny).ID == ((IRow)rozr.Dokument).ID))
                {
                    CRMModule cm = CRMModule.GetInstance(base.Session);
                    // The history feature on contractors must exist before anything is sent,
                    // because it records each sending date.
                    if (!cm.Kontrahenci.FeatureDefinitions.Contains("Historia wysłanych rozrach"))
                    {
                        clearMemoText(adresaci);
                        return Tools.MBox("Błąd", "Brak zdefiniowanej cechy w tabeli DokHandlowe: Historia wysłanych rozrach", MessageBoxInformationType.Error);
                    }

                    SubTable tableKontakty = kontrahentBazowy.Kontakty;
                    View view = tableKontakty.CreateView();
                    view.Condition = new FieldCondition.Equal("Rodzaj.Typ", TypRodzajuKontaktu.Email);
                    // Recipients follow the settlements rules from the settings, not a document
                    // template.
                    adresaci = getAdresaciByView(view, configEnova.RozrachRodzajAdresatow, configEnova.RozrachCelKontaktu);

                    if (adresaci.Count == 0)
                    {
                        statusErrorMessage += $"Kontrahent '{kontrahentBazowy.Kod}', '{kontrahentBazowy.Nazwa}' nie posiada żadnego adresu e-mail lub brak oznaczenia celu '{configEnova.RozrachCelKontaktu}'.\r\n";
                    }
                    else
                    {
                        // Only settlements whose number contains one of the configured symbols and
                        // still have an amount left to settle are listed, oldest date first.
                        string[] symboleDokumentow = configEnova.RozrachSymboleDokumentowArray;
                        // Without a settlable object all of the contractor's settlements are used;
                        // with one, only the selected settlements.
                        var rozrachunkiList = rozliczalny == null ? kontrahentBazowy.Rozrachunki.ToList() : rozrachunki.ToList();
                        rozrachunkiList = rozrachunkiList
                            .Where(r => symboleDokumentow.Any(s => r.Numer.Contains(s)) && r.DoRozliczenia > 0).OrderBy(r => r.Data).ToList();

                        // The PDF is built even when no settlement passed the filter; getTable
                        // then prints a no-settlements note.
                        object pdfStatus = generateRozrachunkiPdf(kontrahentBazowy, rozrachunkiList);
                        if (pdfStatus is MessageBoxInformation)
                        {
                            clearMemoText(adresaci);
                            return pdfStatus;
                        }

                        // No document is attached to the parameters, so sendMail adds only the
                        // rendered PDF.
                        List<MailAttachmentParams> mailAttachmentParams = new List<MailAttachmentParams>
                        {
                            new MailAttachmentParams()
                            {
                                attachmentPath = RozrachunkiPdfPath,
                                attachmentFilename = RozrachunkiPdfFilename,
                                attachmentMimeType = "application/pdf"
                            }
                        };

                        var subject = configEnova.MailerSubjectRozrach;
                        var body = configEnova.MailerBodyRozrach;

                        // rozrachunkiMode selects the separate mailbox settings with the Roz
                        // prefix; document attachments and the ZIP flag do not apply.
                        var sendStatus = sendMail(mailAttachmentParams, adresaci, subject, body, false, false, true);
                        if (sendStatus is MessageBoxInformation)
                        {
                            clearMemoText(adresaci);
                            return sendStatus;
                        }

                        // The history entry is written only after a successful send.
                        var updateStatus = updateRozrachunkiFeature(kontrahentBazowy);
                        if (updateStatus is MessageBoxInformation)
                        {
                            clearMemoText(adresaci);
                            return updateStatus;
                        }
                    }
                }

                // output public message statusu
                var successCaption = statusErrorMessage.Length > 0 ? "Uwaga" : SuccessCaption;
                var successOrError = statusErrorMessage.Length > 0 ? $"\r\nWystąpiły nieprawidłowości:\r\n{statusErrorMessage}" : "Wysyłanie wiadomości zakończyło się sukcesem.";
                var icon = statusErrorMessage.Length > 0 ? MessageBoxInformationType.Warning : MessageBoxInformationType.Information;

                clearMemoText(adresaci);
                return Tools.MBox(successCaption, successOrError, icon);
            }
            catch (Exception error)
            {
                Tools.IMAPLog.WriteLine($"ERROR: Wysyłanie wiadomości nie powiodło się.\nBłąd: " + Tools.GetExceptionErrors(error));
                clearMemoText(adresaci);
                return Tools.MBox("Błąd", $"Wysyłanie wiadomości nie powiodło się.\nBłąd: {error.Message}", MessageBoxInformationType.Error);
            }
        }


        /// <summary>
        /// Metoda używana dla stringInject i pobierania wartości z podmiotu (Kontrahent)
        /// Używana jest metoda wewnętrzna (a nie z Soneta.Tools.DataBinder), ponieważ wartości te mają się pobrać
        /// z podmiotu kontrahent, a nie z dokumentu obsługiwanego przez SZABLON WYDRUKU, stąd nie można tutaj używać 'this' oraz 'nova', 
        /// które dla reportów jest widoczne jako Doksprzedaży, czy też DokKupnaSzablon.
        /// </summary>
        /// <param name="obj">obiekt podmiotu lub dowolny inny dla którego chcemy pobrać dane.</param>
        /// <param name="path">np. Kontrahent.Kod, albo FeatureCollection[CechaIdentyfikator]</param>
        /// <returns>Wartość tego non-readera / featura</returns>
        string getNestedPropVal(object obj, string path)
        {
            // Starts from the runtime type of the root object, then follows declared property
            // types; for example, "Kontrahent.Kod" on a document reads Kontrahent, then its Kod.
            var type = obj.GetType();
            var properties = path.Split('.');

            foreach (var property in properties)
            {
                // Once a FeatureCollection is reached, the current segment is the feature name;
                // segments after it are ignored.
                if (type.Name == "FeatureCollection")
                {
                    try
                    {
                        obj = ((FeatureCollection)obj)[property];
                    }
                    catch (Exception e)
                    {
                        // An undefined feature is logged with its name and the exception is
                        // rethrown, so the calling action ends in its error box.
                        Tools.IMAPLog.WriteLine($"W temacie lub treści zamaskowano cechę, która nie jest zdefiniowana: '{property}'.");
                        throw e;
                    }
                    break;
                }
                var propInfo = type.GetProperty(property);
                // An unknown property name turns the placeholder into an empty string instead of
                // failing.
                if (propInfo == null)
                    return "";

                obj = propInfo.GetValue(obj);
                type = propInfo.PropertyType;
            }
            // A null final value also yields an empty string, so the placeholder disappears from
            // the text.
            return obj == null ? "" : obj.ToString();
        }

        /// <summary>
        /// Metoda do podmienienia tekstu mechanizmem rozpoznającym zaciągnięcie danych na podobnej zasadzie
        /// jak w szablonach wydruków przy użyciu DataMemberAttribute.
        /// </summary>
        /// <param name="text">tekst (temat, treść)</param>
        /// <param name="obj">obiekt podmiotu lub dowolny inny dla którego chcemy pobrać dane.</param>
        void injectDynamicFields(ref string text, object obj)
        {
            // Matches braces holding letters including Polish ones, digits, dots and underscores;
            // a space or other sign inside the braces leaves the text unchanged.
            string pattern = @"{[A-Za-z0-9ŻÓŁĆĘŚĄŹŃżółćęśąźń\._]+}"; // wyszukiwanie pola zamkniętego w {}
            MatchCollection matches = Regex.Matches(text, pattern);

            foreach (Match match in matches)
            {
                // Strips the braces to get the property path.
                string matchTrimmed = match.Value.Trim().TrimStart('{').TrimEnd('}');
                string replacement = getNestedPropVal(obj, matchTrimmed);
                // Replace changes every occurrence of the same placeholder, so a repeated match
                // later in the collection finds nothing left and has no effect.
                text = text.Replace(match.Value, replacement);
            }
            // Whitespace left at the ends, for example by a placeholder that resolved to an empty
            // value, is removed.
            text = text.Trim();
        }

        void clearMemoText(MemoText memoText)
        {
            memoText = MemoText.Empty;
            memoText.Clear();
        }

        Kontrahent getKontrahentOrPosrednik(Kontrahent kontrahentBazowy, Boolean czyPosrednikTemplate)
        {
            // Switches to the intermediary only when the template asks for it.
            if (czyPosrednikTemplate) //szablon wymaga podmiany na kontrahenta - posrednika
            {
                // The intermediary comes from the "Mailer Pośrednik" row feature; when it is empty
                // the contractor itself is kept.
                Kontrahent posrednik = (Kontrahent)kontrahentBazowy.Features.GetRow("Mailer Pośrednik");
                return posrednik == null ? kontrahentBazowy : posrednik;
            }

            return kontrahentBazowy;
        }

        MemoText getAdresaciByView(View view, MailerRodzajAdresatow rodzajAdresatow, string celKontaktu)
        {
            // Starts from an empty list; the cast to string in sendMail turns the collected lines
            // into the recipient text.
            MemoText adresaci = MemoText.Empty;
            clearMemoText(adresaci);

            foreach (Row rowKontakt in view)
            {
                DaneKontaktowe dane = (DaneKontaktowe)rowKontakt;
                // In the all-addresses mode a contact is excluded only when every purpose it has
                // equals AUTMailerCelKontaktu.
                if (rodzajAdresatow == MailerRodzajAdresatow.WszystkieAdresyKontrahenta)
                {
                    // For example, a contact with no purposes or with purposes {X, Faktury} is
                    // added, while one whose only purpose is X, the AUTMailerCelKontaktu value, is
                    // left out.
                    var isActive = dane.CeleKontaktu.Count() == 0 || dane.CeleKontaktu.Where(ck => ck.Cel?.Nazwa != configEnova.AUTMailerCelKontaktu).Count() > 0;
                    if (isActive)
                        adresaci.Add(dane.Kontakt);
                }
                else
                {
                    // In the other mode the contact must carry the template's purpose by name;
                    // contacts without purposes are never added.
                    var isActive = dane.CeleKontaktu.Where(ck => ck.Cel?.Nazwa == celKontaktu).Count() > 0; //gdy adres celKontaktu-u znajduje się na liście celów
                    if (isActive)
                        adresaci.Add(dane.Kontakt);
                }
            }
            return adresaci;
        }

        void setReportResultAndContextProperties(out ReportResult reportResult, DokumentHandlowy dok, Context context, ConfigDocumentTemplate template)
        {
            // Every report is rendered as PDF; CzyAspxStandard picks the built-in template source
            // over the document-stored one.
            reportResult = new ReportResult()
            {
                Format = ReportResultFormat.PDF,
                TemplateFileSource = template.CzyAspxStandard ? AspxSource.Standard : AspxSource.Document,
            };
            // ASPX reports take the file name from the template and read print parameters from the
            // context.
            if (template.MechanizmRaportowania == MailerMechanizmRaportowania.ASPX) //ASPX
            {
                reportResult.TemplateFileName = template.AspxPath;
                // Original, duplicate and copy count come from the settings, so every mailed
                // document uses the same print variant.
                var ParametryWydruku = new ParametryWydrukuDokumentu(base.Context) //XtraReport - parametry wydruku
                {
                    Oryginał = configEnova.MailerParamOryginal,
                    Duplikat = configEnova.MailerParamDuplikat,
                    IloscKopii = configEnova.MailerParamKopie,
                };
                // The parameters stay in the shared context until generateDokPdf removes them
                // after rendering.
                base.Context.Set(ParametryWydruku);
            }
            else
            {
                //zdefiniowanie typu dokumentu, który ma specyfikować typ raportu XtraReport do wyświetlenia
                reportResult.DataType = typeof(DokumentHandlowy);
                // Standard XtraReports are found by type name among the serialization types;
                // custom ones use the file name like ASPX.
                if (template.CzyAspxStandard) //standardowe szablony XtraReport
                {
                    var types = Tools.GetXtraReportSerializationTypes();
                    var type = types.Where(t => t.Name == template.TemplateType).FirstOrDefault();
                    // An unknown or empty TemplateType throws here; generateDokPdf catches it and
                    // returns it as an error box.
                    reportResult.TemplateType = type ?? throw new Exception("Nie wybrano typu szablonu XtraReports lub nie został znaleziony.");

                    if (type == typeof(Sprzedaz))
                    {
                        // The sales report reads its own parameter type; discounts and per-price
                        // printing are switched off and only the duplicate flag comes from the
                        // settings.
                        var sprzedazParams = new Sprzedaz.MyParametryWydruku(base.Context)
                        {
                            Duplikat = configEnova.MailerParamDuplikat,
                            Rabat = false,
                            WgCen = false
                        };
                        base.Context.Set(sprzedazParams);
                    }
                }
                else //niestandardowe widoki XtraReports
                {
                    // Custom XtraReports are located by file name like ASPX templates.
                    reportResult.TemplateFileName = template.AspxPath;
                }
            }

            // The document is placed in the context for the report to read, and the report gets
            // that same context.
            base.Context.Set(dok);
            reportResult.Context = base.Context;
        }

        private object generateDokPdf(DokumentHandlowy dok, ConfigDocumentTemplate template)
        {
            try
            {
                // Slashes would split the path, so they become dashes, and the timestamp down to
                // hundredths of a second keeps names apart; for example, number "FV/12/A" gives
                // "FV-12-A-" plus the timestamp and ".pdf".
                DokumentFilename = dok.Numer.NumerPelny.Replace("/", "-") + "-" + DateTime.Now.ToString("yyyyMMddHHmmssff") + ".pdf";

                ReportResult reportResult;
                // Fills reportResult and puts the document and print parameters into base.Context.
                setReportResultAndContextProperties(out reportResult, dok, base.Context, template);
                // The report service comes from the session.
                base.Session.GetService(out IReportService reportService);

                // The rendered stream is copied to DokumentPdfPath, which sendMail later attaches
                // and deletes.
                using (Stream stream = reportService.GenerateReport(reportResult))
                    CoreTools.StreamCopyToFile(stream, DokumentPdfPath);

                // With MailerStopwatch set, the file is polled until it exists or 30 seconds pass;
                // the loop does not sleep between checks.
                if (configEnova.MailerStopwatch)
                {
                    var stopwatch = new Stopwatch();
                    stopwatch.Start();
                    while (stopwatch.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        if (File.Exists(DokumentPdfPath))
                            break;
                    }
                    stopwatch.Stop();
                }

                // Removing the three entries keeps the next document from being rendered with this
                // document or its print parameters.
                base.Context.Remove(typeof(DokumentHandlowy));
                base.Context.Remove(typeof(ParametryWydrukuDokumentu));
                base.Context.Remove(typeof(Sprzedaz.MyParametryWydruku));
            }
            catch (Exception error)
            {
                Tools.IMAPLog.WriteLine($"ERROR: Nie udało się dodać wygenerować pliku pdf dla dokumentu.\nBłąd: " + Tools.GetExceptionErrors(error));
                return Tools.MBox("Błąd", $"Nie udało się dodać wygenerować pliku pdf dla dokumentu.\nBłąd: {error.Message}", MessageBoxInformationType.Error);
            }
            return null;
        }

        object generateRozrachunkiPdf(Kontrahent kontrahent, List<RozrachunekIdx> rozrachunki)
        {
            try
            {
                // The page is plain HTML joined from four pieces: head with styles, contractor
                // header, paged table and closing footer.
                var html = getHead() + getHeader(kontrahent) + getTable(rozrachunki) + getEnd();
                var normalizedName = ToolsString.ReplaceSpecialChar(kontrahent.Nazwa);
                // The name is the fixed prefix plus at most the first 15 characters of the
                // normalized contractor name.
                var pdfName = $"Saldo_rozrachunkow_z_{normalizedName.Substring(0, Math.Min(normalizedName.Length, 15))}";
                // pdfName is passed by ref, so the name the helper leaves in it is the one used
                // for the attachment.
                RozrachunkiPdfPath = Tools.CreatePdf(html, ref pdfName, true);
                RozrachunkiPdfFilename = pdfName;

                // Same optional 30-second poll as for documents, here for the settlements file.
                if (configEnova.MailerStopwatch)
                {
                    var stopwatch = new Stopwatch();
                    stopwatch.Start();
                    while (stopwatch.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        if (File.Exists(RozrachunkiPdfPath))
                            break;
                    }
                    stopwatch.Stop();
                }
            }
            catch (Exception error)
            {
                Tools.IMAPLog.WriteLine($"ERROR: Nie udało się dodać wygenerować pliku pdf dla tabeli rozrachunków.\nBłąd: " + Tools.GetExceptionErrors(error));
                return Tools.MBox("Błąd", $"Nie udało się dodać wygenerować pliku pdf dla tabeli rozrachunków.\nBłąd: {error.Message}", MessageBoxInformationType.Error);
            }
            return null;
        }

        object sendMail(List<MailAttachmentParams> doks, MemoText adresaci, string subject, string msg, bool sendAttchmts = false, bool nieWysylajZip = false, bool rozrachunkiMode = false)
        {
            List<System.Net.Mail.Attachment> attachments = new List<System.Net.Mail.Attachment>();

            // Each setting has a documents variant and a settlements variant; rozrachunkiMode
            // picks the whole set at once.
            string server = rozrachunkiMode ? configEnova.MailerRozIMAPServer : configEnova.MailerIMAPServer;
            int port = rozrachunkiMode ? configEnova.MailerRozIMAPPort : configEnova.MailerIMAPPort;
            string inbox = rozrachunkiMode ? configEnova.MailerRozIMAPInbox : configEnova.MailerIMAPInbox;
            string smtp = rozrachunkiMode ? configEnova.MailerRozSMTPServer : configEnova.MailerSMTPServer;
            int sPort = rozrachunkiMode ? configEnova.MailerRozSMTPPort : configEnova.MailerSMTPPort;
            string user = rozrachunkiMode ? configEnova.MailerRozUser : configEnova.MailerUser;
            string password = rozrachunkiMode ? configEnova.MailerRozPassword : configEnova.MailerPassword;
            bool sSsl = rozrachunkiMode ? configEnova.MailerRozSMTPSSL : configEnova.MailerSMTPSSL;
            bool iSsl = rozrachunkiMode ? configEnova.MailerRozIMAPSSL : configEnova.MailerIMAPSSL;
            string uName = rozrachunkiMode ? configEnova.MailerRozUsername : configEnova.MailerUsername;
            string sender = rozrachunkiMode ? configEnova.MailerRozSender : configEnova.MailerSender;
            bool czyUzyc = rozrachunkiMode ? configEnova.MailerRozIMAPCzyUzyc : configEnova.MailerIMAPCzyUzyc;

            // The client is built from the chosen settings; czyUzyc is passed along with the IMAP
            // server and inbox.
            Email email = new Email(server, port, inbox, smtp, sPort, user, password, sSsl, iSsl, uName, sender, czyUzyc, true);

            foreach (MailAttachmentParams ap in doks)
            {
                // Each rendered file is attached from its path with the given MIME type; Name sets
                // the file name the recipient sees.
                var attachment = new System.Net.Mail.Attachment(ap.attachmentPath, ap.attachmentMimeType);
                attachment.Name = ap.attachmentFilename;
                attachments.Add(attachment);

                // Document attachments are added only when the template enables them and the entry
                // has a document, which rules out the settlements mode.
                if (sendAttchmts && ap.dokument != null)
                {
                    foreach (Soneta.Business.Db.Attachment zalacznik in ap.dokument.Attachments)
                    {
                        // Files with the "zip" extension are dropped only when the contractor has
                        // "Nie wysyłaj ZIP" set; all other files always go.
                        if (zalacznik.Extension != "zip" || !nieWysylajZip)
                        {
                            ContentType contentType = new ContentType(zalacznik.MimeType);
                            var att = new System.Net.Mail.Attachment(zalacznik.SaveToStream(), contentType);
                            att.Name = zalacznik.Name;
                            attachments.Add(att);
                        }
                    }
                }
            }

            // The recipient list is passed as the string form of the MemoText; a failure comes
            // back as a status object, not an exception.
            Email.EmailSendStatus status = email.Send((string)adresaci, subject, msg, attachments);
            // Sent or not, the attachments release their streams and the rendered PDFs leave the
            // temp folder; each action renders its own again.
            attachments.ForEach(a => a.Dispose());
            doks.ForEach(ap => File.Delete(ap.attachmentPath));
            if (!status.Status)
            {
                return Tools.MBox("Błąd", status.Msg, MessageBoxInformationType.Error);
            }
            return null;
        }

        object updateDokFeature(List<MailAttachmentParams> doks)
        {
            try
            {
                // A fresh writable session; the documents come from other sessions, so each is
                // reloaded here by ID.
                using (Session session = base.Context.Login.CreateSession(false, false))
                {
                    foreach (MailAttachmentParams ap in doks)
                    {
                        // Each document is updated in its own transaction, committed before the
                        // next one starts.
                        using (ITransaction t = session.Logout(true))
                        {
                            HandelModule hm = HandelModule.GetInstance(session);
                            DokumentHandlowy dok = hm.DokHandlowe[ap.dokument.ID];
                            // This flag makes both send actions skip the document on later runs.
                            dok.Features["Czy wysłano wiadomość e-mail"] = true;
                            t.CommitUI();
                        }
                    }
                    // Changes reach the database only on this save, after all documents of the
                    // list were updated.
                    session.Save();
                }
            }
            catch (Exception error)
            {
                Tools.IMAPLog.WriteLine($"ERROR: Nie udało się zmienić wartości cechy: Czy wysłano wiadomość e-mail.\nBłąd: " + Tools.GetExceptionErrors(error));
                return Tools.MBox("Błąd", $"Nie udało się zmienić wartości cechy: Czy wysłano wiadomość e-mail.\nBłąd: {error.Message}", MessageBoxInformationType.Error);
            }
            return null;
        }

        object updateRozrachunkiFeature(Kontrahent kontrahent)
        {
            try
            {
                // Writable session, needed because the settlements action runs in a read-only one.
                using (Session session = base.Context.Login.CreateSession(false, false))
                {
                    using (ITransaction t = session.Logout(true))
                    {
                        CRMModule cm = Soneta.CRM.CRMModule.GetInstance(session);
                        Kontrahent kontr = cm.Kontrahenci[kontrahent.ID];
                        // The history feature is keyed by date; sending twice on the same day
                        // writes the same entry again.
                        HistoryFeature hf = kontr.Features.GetHistory("Historia wysłanych rozrach");
                        hf[Date.Today] = Date.Today;
                        t.CommitUI();
                    }
                    session.Save();
                }
            }
            catch (Exception error)
            {
                Tools.IMAPLog.WriteLine($"ERROR: Nie udało się zmienić wartości cechy: Czy wysłano wiadomość e-mail.\nBłąd: " + Tools.GetExceptionErrors(error));
                return Tools.MBox("Błąd", $"Nie udało się zmienić wartości cechy: Czy wysłano wiadomość e-mail.\nBłąd: {error.Message}", MessageBoxInformationType.Error);
            }
            return null;
        }

        string getHead()
        {
            // Fixed document head with print styles; the font-red class marks overdue days in
            // getTable.
            return @"<!DOCTYPE html>
                <html xmlns=""http://www.w3.org/1999/xhtml"">
                <head>
                    <meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"" />
                    <title>Raport enova365</title>
                    <meta name=""author"" content=""Podstawowy operator programu"" />
                    <style type=""text/css"">
                        * {
                            margin: 0;
                            padding: 0;
                            text-indent: 0;
                            font-family: Tahoma, sans-serif;
                            line-height: 1.25;
                        }

                        body {
                            font-size: 16px;
                            margin: 0 25pt;
                        }

                        .header {
                            margin-bottom: 10pt;
                            text-align: center;
                        }

                        .main-header {
                            text-align: center;
                            text-transform: uppercase;
                            font-size: 2em;
                            margin-bottom: 20pt;
                        }

                        table {
                            width: 100%;
                            margin-bottom: 10pt;
                            border-spacing: 0;
                            border-collapse: collapse;
                        }

                            table th,
                            table td {
                                text-align: center;
                                font-size: 1.25em;
                                padding: 8px;
                            }

                            table th {
                                border-bottom: 2px solid #ddd;
                                padding: 8px;
                            }

                            table tbody tr:not(:first-child) td {
                                border-top: 1px solid #ddd;
                            }

                            table tbody tr:nth-of-type(odd) {
                                background-color: #f9f9f9;
                            }

                            table tbody tr.tr-sum td {
                                border-top-width: 4px;
                                border-bottom: 4px solid #ddd;
                                background: #b6ff00;
                                font-weight: bold;
                            }

                        .footer {
                            padding-top: 5pt;
                            text-align: right;
                            font-size: 0.75em;
                        }
                        .font-red {
                            color: red;
                            font-weight: bold;
                        }
                    </style>
                </head>";
        }

        string getHeader(Kontrahent kontrahent)
        {
            // Opens the body and prints the contractor's name and two address lines.
            return $@"<body>
                        <div class=""header"">
                            <h2 style=""margin: 0 0 5px 0; padding: 0;"">Saldo rozrachunków kontrahenta</h2>
                            <p style=""margin: 5px 0; padding: 5px 0; text-align: left; border-top: 1px solid #eee; border-bottom: 1px solid #eee; font-size: 1.25em;"">
                                <strong><em>Dane kontrahenta:</em></strong><br>
                                {kontrahent.Nazwa}<br>
                                {kontrahent.Adres.Linia1}<br>
                                {kontrahent.Adres.Linia2}<br>
                            </p>
                        </div>";
        }

        string getTable(List<RozrachunekIdx> rozrachunki)
        {
            var html = string.Empty;
            // An empty list gives one note instead of a table, so the PDF never holds an empty
            // table.
            if (rozrachunki.Count == 0)
            {
                html = "<p style=\"margin: 0; margin-top: 20pt; text-align: center; font-weight: bold; font-size: 1.25em;\">Brak rozrachunków.</p>";
            }
            else
            {
                // Page count is rounded up; for example, 25 rows with MailerRowsPerPage 10 give 3
                // pages of 10, 10 and 5 rows.
                var pages = Math.Ceiling((double)rozrachunki.Count / configEnova.MailerRowsPerPage);
                var rozrachunkiIndex = 0;

                // The total runs across all pages and is printed once, below the last table.
                var sum = Currency.Zero;
                for (var count = 1; count <= pages; count++) //total pages
                {
                    int rowsPerPageCount = 1;
                    // Every page but the last forces a page break after its table.
                    var lastPage = count == pages ? "avoid" : "always";
                    html +=
                        $@"<div class=""table-container"" style=""page-break-after: {lastPage}"">

                            <table>

                                <thead>
                                    <tr>
                                        <th>Numer</th>
                                        <th>Data</th>
                                        <th>Po terminie</th>
                                        <th>Kwota</th>
                                        <th>Termin płatności</th>
                                    </tr>

                                </thead>

                                <tbody>";

                    // rozrachunkiIndex carries the position into the next page, and the loop stops
                    // after MailerRowsPerPage rows or at the end of the list.
                    for (var index = rozrachunkiIndex; rowsPerPageCount <= configEnova.MailerRowsPerPage; index++, rozrachunkiIndex++)
                    {
                        // Ends the last, shorter page when the list runs out before the row limit.
                        if (index == rozrachunki.Count)
                            break;

                        var currentRoz = rozrachunki[index];
                        // Days overdue as of today; a positive value is shown in red.
                        var currentRozDays = currentRoz.ZwłokaNaDzień(Date.Today);
                        var cssClass = currentRozDays > 0 ? " class=\"font-red\"" : "";

                        html +=
                            $@"<tr>
                                <td>{currentRoz.Numer}</td>
                                <td>{currentRoz.Data}</td>
                                <td{cssClass}>{currentRozDays}</td>
                                <td>{currentRoz.DoRozliczenia}</td>
                                <td>{currentRoz.Termin}</td>
                            </tr>";
                        rowsPerPageCount++;

                        // Adds the amount still to be settled, the same value shown in the Kwota
                        // column.
                        sum += currentRoz.DoRozliczenia;
                    }

                    html +=
                            $@"</tbody>
                        </table>";

                    // Only the last page shows the total.
                    if (count == pages)
                    {
                        html +=
                        $@"<p style=""margin: 5px 0; font-size: 1.25em; font-weight: bold; text-align: right;"">Suma: {sum}</p>";
                    }

                    // Each page ends with its "page x of y" footer and closes its container div.
                    html +=
                        $@"<p class=""footer"">Strona {count} z {pages}</p>
                    </div>";
                }
            }
            return html;
        }

        string getEnd()
        {
            // Closes the page with the current year in the footer.
            return $@"<p class=""footer"">{DateTime.Today.ToString("yyyy")}</p>
                </body>
            </html>";
        }
    }
}
