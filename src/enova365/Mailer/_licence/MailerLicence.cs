using System;
using System.Net.Http;
using Soneta.Business;

namespace enova365.Mailer._licence
{
    public static class MailerLicence
    {
        /// <summary>
        /// Asks the licence server at setting Mailer.SerwerLicencji whether the key in
        /// Mailer.KluczLicencji (empty where there is none) is a valid licence. Only the answer
        /// "TAK" lets the action go on; anything else throws.
        /// </summary>
        public static void SprawdzLicencje(Context cx)
        {
            string serwer = _config._configMailer.GetValue<string>(cx.Session, "Mailer.SerwerLicencji", "");
            string klucz = _config._configMailer.GetValue<string>(cx.Session, "Mailer.KluczLicencji", "");
            string powod = "brak adresu serwera licencji";
            if (serwer != "")
            {
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                    {
                        string odpowiedz = http.GetStringAsync(serwer.TrimEnd('/') + "/licencja?klucz=" + Uri.EscapeDataString(klucz)).Result.Trim();
                        if (odpowiedz == "TAK")
                            return;
                        powod = "serwer licencji odpowiedział: " + odpowiedz;
                    }
                }
                catch (Exception ex)
                {
                    powod = "serwer licencji nie odpowiada: " + Tools.GetExceptionErrors(ex);
                }
            }
            throw new Exception($"Dodatek Mailer nie posiada ważnej licencji ({powod}).");
        }
    }
}
