// Stand-in da classe ValidacaoXML da biblioteca auxiliar Operacoes (fora do projeto, não disponível):
// carrega um arquivo XML validando-o contra um esquema .xsd.
using System;
using System.Xml;
using System.Xml.Schema;

namespace Operacoes.Classes
{
    public class ValidacaoXML
    {
        /// <summary>
        /// Carrega o arquivo XML validando-o contra o esquema informado. Um arquivo fora do esquema
        /// (inclusive um elemento que o esquema não declara) gera uma exceção com a mensagem da validação.
        /// </summary>
        public XmlDocument ValidarXMLSchema(string arquivoXML, string arquivoXSD)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.Schemas.Add(null, arquivoXSD);
            settings.ValidationEventHandler += (sender, e) =>
            {
                throw new Exception(string.Format("O arquivo {0} não é válido para o esquema {1}: {2}", arquivoXML, arquivoXSD, e.Message), e.Exception);
            };

            XmlDocument doc = new XmlDocument();
            using (XmlReader reader = XmlReader.Create(arquivoXML, settings))
                doc.Load(reader);
            return doc;
        }
    }
}
