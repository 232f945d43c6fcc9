/*
 * Runs the automatic payment-reminder email pass. WyslijMaile opens a session and reads
 * UstawieniaEnova; when automatic sending is on, it selects approved, unsettled receivables due
 * within the configured window. It then emails each one to the counterparty's email contacts that
 * carry the configured contact purpose. przygotujTrescPlatnosci picks the body from the due date
 * and the last-send timestamp stored in a payment feature, which is rewritten after each
 * successful send. The log path and platform log are static state shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PridarexEmail;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.UI;
using Soneta.CRM;
using Soneta.Kasa;
using Soneta.Types;
using Soneta.Core;
using System.Net.Mail;
using System.IO;
using enova365.Mailer.Utils;
using Soneta.Handel;
using enova365.Mailer.Model;
using PridarexPDF;

namespace enova365.Mailer.Mailer
{
    public class MailerAutomat
    {
        /// <summary>
        /// LOGOWANIE
        /// </summary>
        private static string sciezkaLOG { get; set; }
        /// <summary>
        /// Set only when WyslijMaile is called with logEnova true; because it is static, a log
        /// created by an earlier call stays in use later.
        /// </summary>
        private static Soneta.Business.Log enovaLOG { get; set; }


        public static void WyslijMaile(Login login, string sciezkaDoLogu, bool logEnova = false)
        {
            // The one-argument ZapiszLog reads this static path, so it must be set before any
            // logging; concurrent runs would overwrite each other's value.
            sciezkaLOG = sciezkaDoLogu;

            if (logEnova)
            {
                enovaLOG = new Soneta.Business.Log("Wysyłka eMail", true);
            }

            ZapiszLog("Rozpoczęcie wysyłki eMail...");
            try
            {
                using (Session session = login.CreateSession(false, true))
                {

                    UstawieniaEnova ustEnova = new UstawieniaEnova(session);

                    if (ustEnova.AUTenabled)
                    {
                        var lstPlatnosci = platnosciZplatnosci(session, ustEnova);

                        foreach (Platnosc p in lstPlatnosci)
                        {
                            wyslijPlatnoscEMAILEM(session, ustEnova, p);
                        }

                        // Saves once after all payments; each successful send has already
                        // committed its feature change in its own transaction.
                        session.Save();
                    }
                    else
                    {
                        ZapiszLog("Automatyczne wysyłanie - wyłączone.");
                    }
                }
            }
            catch (Exception ex)
            {
                ZapiszLog("Błąd ogólny: " + ex.Message);
            }

            ZapiszLog("Zakończenie wysyłki.");
        }

        private static void ZapiszLog(string msg)
        {
            ZapiszLog(msg, sciezkaLOG);
        }
        public static void ZapiszLog(string msg, string sciezkaLog)
        {
            string date = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " ==> ";

            string yearS = DateTime.Now.Year.ToString("0000");
            string monthS = DateTime.Now.Month.ToString("00");
            string dayS = DateTime.Now.Day.ToString("00");
            // Year padded to four digits and month and day to two, so one log file is written per
            // day, named ErrorLog followed by yyyyMMdd with no extension.
            string ymd = yearS + monthS + dayS;

            // A file path takes precedence over the platform log, and the message is dropped when
            // neither is set.
            if (!string.IsNullOrEmpty(sciezkaLog))
            {
                StreamWriter w = new StreamWriter(sciezkaLog + "/ErrorLog" + ymd, true);
                w.WriteLine(date + msg);
                w.Flush();
                w.Close();
            }
            else if (enovaLOG != null)
            {
                enovaLOG.WriteLine(date + msg);
            }
        }



        private static MemoText getAdresaciByView(UstawieniaEnova ust, Kontrahent kontrahent)
        {
            MemoText ret = MemoText.Empty;
            ret.Clear();

            View mView = kontrahent.Kontakty.CreateView();
            mView.Condition = new FieldCondition.Equal("Rodzaj.Typ", TypRodzajuKontaktu.Email);

            foreach (DaneKontaktowe dane in mView)
            {
                // Keeps an email contact when at least one of its contact purposes is named
                // AUTMailerCelKontaktu; a purpose with no Cel does not match.
                bool isContactOk = dane.CeleKontaktu.Where(ck => ck.Cel?.Nazwa == ust.AUTMailerCelKontaktu).Count() > 0;

                if (isContactOk)
                {
                    ret.Add(dane.Kontakt);
                }
            }

            return ret;
        }

        protected static List<Platnosc> platnosciZplatnosci(Session session, UstawieniaEnova ustEnova)
        {
            var listaDoWyslania = new List<Platnosc>();

            // Data początkowa
            DateTime itsdataKu = (DateTime)ustEnova.AUTdataPoczatkowa;
            // The start setting is cast to DateTime, so it must hold a value; its time part is
            // dropped. The window runs from this date to AUTdePlatnoscIleDniPrzed days after
            // today.
            Date dataPoczatkowa = new Date(itsdataKu.Year, itsdataKu.Month, itsdataKu.Day);

            // Data Końcowa
            Date dataKoncowa = Date.Now.AddDays(ustEnova.AUTdePlatnoscIleDniPrzed);

            KasaModule km = KasaModule.GetInstance(session);
            var platnosci = km.Platnosci.CreateView();

            // Zakres Dat
            platnosci.Condition &= RowCondition.ContainsIn("Termin", new FromTo(dataPoczatkowa, dataKoncowa));

            // Należności
            platnosci.Condition &= new FieldCondition.Equal("Typ", TypRozrachunku.Należność);

            // Zatwierdzone
            platnosci.Condition &= new FieldCondition.Equal("Zatwierdzona", true);

            // nie rozliczone w całości
            platnosci.Condition &= new FieldCondition.Equal("Rozliczono", false);

            // Row-level filters the view condition cannot express: the subject must exist, be a
            // counterparty with a fixed placeholder name excluded, and have ET01_WysylajDoKontr
            // set. In factoring mode, one named counterparty is excluded and sales documents must
            // be paid by transfer. Cancelled sales documents are skipped, and payments owned by
            // other document types skip the document checks.
            foreach (Platnosc pl in platnosci)
            {
                if (pl.Podmiot == null) continue;

                // tylko kontrahenci
                if (pl.Podmiot.Typ != TypPodmiotu.Kontrahent) continue;

                if (pl.Podmiot.Nazwa == "!INCYDENTALNY") continue;

                // wysylać (in Kontrahent)
                if (!((Kontrahent)pl.Podmiot).Features.GetBool("ET01_WysylajDoKontr")) continue;

                // wykluczenia MFAKTORING
                if (ustEnova.AUTdePlatnoscFaktoring)
                    if (pl.Podmiot.Nazwa == "MFAKTORING S.A.") continue;

                var owner = pl.Dokument;
                if (owner is DokumentHandlowy handl)
                {
                    if (handl.Stan == StanDokumentuHandlowego.Anulowany) continue;

                    // wszystkie płatności powinny być do faktoringu tylko takie na przelew
                    if (ustEnova.AUTdePlatnoscFaktoring)
                        if (handl.Features.GetString("FaktoringSposóbPłatności") != "Przelew") continue;
                }

                listaDoWyslania.Add(pl);
            }

            return listaDoWyslania;
        }

        private static void wyslijPlatnoscEMAILEM(Session session, UstawieniaEnova ustEnova, Platnosc p)
        {
            try
            {
                // Nothing left to settle means no reminder.
                if (p.DoRozliczenia.Value == 0) return;

                Kontrahent kh = GetKontrahentFromPodmiot(p.Podmiot);
                if (kh == null) return;

                MemoText adresaci = getAdresaciByView(ustEnova, kh);

                string strAdresaci = adresaci.ToString();
                // No matching contacts gives an empty string, and nothing is sent.
                if (string.IsNullOrEmpty(strAdresaci)) return;

                string body = przygotujTrescPlatnosci(p, ustEnova, "email");
                // An empty body means no reminder is due now, or the chosen template is empty.
                if (body != "")
                {
                    Email email = new Email(ustEnova.MailerIMAPServer, ustEnova.MailerIMAPPort, ustEnova.MailerIMAPInbox, ustEnova.MailerSMTPServer, ustEnova.MailerSMTPPort, ustEnova.MailerUser, ustEnova.MailerPassword, ustEnova.MailerSMTPSSL, ustEnova.MailerIMAPSSL, ustEnova.MailerUsername, ustEnova.MailerSender, ustEnova.MailerIMAPCzyUzyc, true);
                    string recipients = (string)adresaci;
                    string subject = ustEnova.AUTdeTematEMAILPlatnosc;

                    Email.EmailSendStatus sendStatus = email.Send(recipients, subject, body, null);
                    if (sendStatus.Status)
                    {
                        ZapiszLog("ZALEGŁA NALEŻNOŚĆ: " + body + " WYSŁANO DO: " + (string)adresaci);
                        // The send time is stored in yyyy-MM-dd HH:mm:ss form, and the next run
                        // parses it to space out reminders. It is written only after a successful
                        // send, so a failed send is retried on the next run.
                        using (ITransaction trans = session.Logout(true))
                        {
                            p.Features["ET01_DataWyslaniaEMAIL"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            trans.Commit();
                        }
                    }
                    else
                    {
                        ZapiszLog("Błąd Wysyłki: " + sendStatus.Msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors for one payment are logged and swallowed so that the remaining payments
                // are still processed.
                ZapiszLog("BŁĄD ZalegleNaleznosci: " + ex.Message + " " + ex.StackTrace);
            }
        }

        protected static Kontrahent GetKontrahentFromPodmiot(IPodmiotKasowy p)
        {
            CRMModule crmMod = CRMModule.GetInstance(p.Session);
            return crmMod.Kontrahenci.WgKodu[p.Kod];
        }

        protected static string przygotujTrescPlatnosci(Platnosc p, UstawieniaEnova ustEnova, string rodzaj)
        {
            string tresc = "";

            int dnITS = ustEnova.AUTdePlatnoscIleDniPrzed;
            string tremail = ustEnova.AUTdePlatnoscTrescEmail;
            string trpoEmail = ustEnova.AUTdePlatnoscTrescPoEmail;

            int ileDni = ustEnova.AUTdePlatnoscCoIleDni;
            int ileDniBezpo = ustEnova.AUTdePlatnoscIleDniPo;
            try
            {
                string dataOstSmsITS;
                if (rodzaj == "sms")
                {
                    dataOstSmsITS = p.Features["ET01_DataWyslaniaSMS"].ToString();
                }
                else
                {
                    dataOstSmsITS = p.Features["ET01_DataWyslaniaEMAIL"].ToString();
                }

                // With no previous send, the timestamp is DateTime.MinValue, so the check that the
                // interval has passed succeeds.
                DateTime itsDataOstatnieSms = GetDataOstatniSMS(dataOstSmsITS);
                DateTime dataOstPlusZadana = itsDataOstatnieSms.AddDays(ileDni);

                DateTime dataN = DateTime.Now;
                DateTime d2 = new DateTime(p.Termin.Year, p.Termin.Month, p.Termin.Day);
                DateTime d3 = new DateTime(dataN.Year, dataN.Month, dataN.Day);
                // diff1 is today minus the due date in whole days; it is positive when overdue and
                // negative when due in the future.
                TimeSpan diff1 = d3 - d2;



                // Overdue branch, worked example: with IleDniPo 3, a due date 5 days ago and
                // CoIleDni 7, a last send 8 days ago puts last plus 7 days before now, so the
                // after-due text is used. A send older than the due date also qualifies.
                if (diff1.Days >= ileDniBezpo && ileDniBezpo > 0)
                {
                    // An interval of 0 means the overdue reminder is sent once: any send on or
                    // after the due date suppresses it.
                    if (ileDni == 0 && dataOstSmsITS != "")
                        if (itsDataOstatnieSms >= d2)
                            return "";

                    if (dataOstPlusZadana < DateTime.Now || itsDataOstatnieSms < d2)
                    {
                        tresc = trpoEmail;
                    }
                }
                else if ((diff1.Days * -1) <= dnITS)
                {
                    if (ileDni == 0 && dataOstSmsITS != "")
                        return "";

                    if (dataOstPlusZadana < DateTime.Now)
                    {
                        // The before-due text is used only when the payment is due today or later,
                        // so payments overdue by fewer than IleDniPo days get no body.
                        if (diff1 <= TimeSpan.Zero)
                        {
                            tresc = tremail;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ZapiszLog("BŁĄD ZalegleNaleznosci - przygotowanie tresci: " + ex.Message + " " + ex.StackTrace);
            }

            // Whatever tresc holds, including empty after an error, is compiled as a
            // named-argument template and filled from the payment.
            StringFormatCompiler cp = new StringFormatCompiler();
            StringFormatWithNamedArguments compiled = cp.Compile(tresc);
            return new Formatter().Process(compiled, p);
        }

        protected static DateTime GetDataOstatniSMS(string data)
        {
            DateTime dWyjs = DateTime.MinValue;
            try
            {
                // An empty stored value returns DateTime.MinValue; an unparseable one is logged
                // and also returns MinValue.
                if (data != "")
                {
                    dWyjs = DateTime.Parse(data);
                }
            }
            catch (Exception ex)
            {
                ZapiszLog("BŁĄD GetDataOstatni: " + ex.Message + " " + ex.StackTrace);
            }
            return dWyjs;
        }
    }
}
