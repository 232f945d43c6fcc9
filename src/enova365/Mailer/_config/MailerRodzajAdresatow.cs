/*
 * Selects recipients: all counterparty addresses, or those with a contact purpose.
 */
namespace enova365.Mailer._config
{
    public enum MailerRodzajAdresatow
    {
        WszystkieAdresyKontrahenta = 0,

        AdresyZCelemKontaktu = 1
    }
}
