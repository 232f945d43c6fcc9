/*
 * Lists two report mechanisms with fixed numeric values 0 and 1.
 */
namespace enova365.Mailer.Model
{
    public enum MailerMechanizmRaportowania
    {
        ASPX = 0,
        XtraReports = 1
    }
}
