using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using enova365.Mailer.Model;
using Soneta.Business;

namespace enova365.Mailer._config
{
    /// <summary>
    /// One document template: who gets documents of SymbolDokumentu, the mail texts, and how their
    /// PDF is rendered.
    /// </summary>
    public class ConfigDocumentTemplate
    {
        public string SymbolDokumentu { get; set; }
        public bool CzyPosrednik { get; set; }
        public MailerRodzajAdresatow RodzajAdresatow { get; set; }
        public string CelKontaktu { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string SubjectGroup { get; set; }
        public string BodyGroup { get; set; }
        public bool CzyZalaczniki { get; set; }
        public bool CzyAspxStandard { get; set; }
        public MailerMechanizmRaportowania MechanizmRaportowania { get; set; }
        public string AspxPath { get; set; }
        public string TemplateType { get; set; }

        /// <summary>
        /// Reads the templates from setting Mailer.SzablonyDokumentow, the XML of a list of
        /// ConfigDocumentTemplate (ArrayOfConfigDocumentTemplate). Empty where there is none.
        /// </summary>
        public static List<ConfigDocumentTemplate> ParseXmlAndAssignValue(Session session)
        {
            string xml = _configMailer.GetValue<string>(session, "Mailer.SzablonyDokumentow", "");
            if (string.IsNullOrEmpty(xml))
                return new List<ConfigDocumentTemplate>();
            using (var reader = new StringReader(xml))
                return (List<ConfigDocumentTemplate>)new XmlSerializer(typeof(List<ConfigDocumentTemplate>)).Deserialize(reader);
        }
    }
}
