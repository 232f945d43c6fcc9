using enova365.Mailer.Model;
using Soneta.Business;
using Soneta.Handel;
using Soneta.Business.UI;
using System;
using System.Linq;
using Soneta.Core;
using Soneta.Types;
using enova365.Mailer.Mailer;

namespace enova365.Mailer.API
{
    public class ApiModel
    {
        #region SEND_MAIL

        /// <summary>
        /// Sends sales documents through the Mailer. All documents go into the context, but only
        /// the first one's session is used. Success requires the caption to equal
        /// Mailer.SuccessCaption exactly.
        /// </summary>
        public static OperationStatus SendMail(DokumentHandlowy[] dokumenty)
        {
            try
            {
                if (dokumenty == null || dokumenty.Length == 0)
                {
                    return new OperationStatus(false, "WARNING: Nie przekazano dokumentów do wysyłki.");
                }

                Session session = dokumenty.First().Session;

                Context cx = Context.Empty.Clone(session);
                cx.Set(dokumenty);

                enova365.Mailer.Mailer.Mailer mailer = (enova365.Mailer.Mailer.Mailer)cx.CreateObject(null, typeof(enova365.Mailer.Mailer.Mailer), null);
                MessageBoxInformation mbi = mailer.SendDocument(cx);

                return new OperationStatus(mbi.Caption == enova365.Mailer.Mailer.Mailer.SuccessCaption, mbi.Text);
            }
            catch (Exception ex) { return new OperationStatus(false, "ERROR: " + Tools.GetExceptionErrors(ex)); }
        }

        #endregion
    }
}
