using enova365.Mailer._config;
using Soneta.Handel;

namespace enova365.Mailer.Model
{
    /// <summary>
    /// One attachment of a mail; dokument and template are empty for the settlements statement.
    /// </summary>
    public class MailAttachmentParams
    {
        public DokumentHandlowy dokument;
        public string attachmentPath;
        public string attachmentFilename;
        public string attachmentMimeType;
        public ConfigDocumentTemplate template;
    }
}
