/*
 * Writes a sensor file the way WinSensores does and runs it through ValidacaoXML.ValidarXMLSchema
 * with the Sensores.xsd copied to the output folder. A valid file must come back with its address
 * and name, and a sensor without Addr must be rejected.
 */
using System;
using System.IO;
using System.Xml;
using Hiro.Classes;
using Operacoes.Classes;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// O esquema XMLSchemaDefinition\Sensores.xsd que vai com o programa, contra o arquivo de sensores que a
    /// WinSensores grava (btnSalvarArq_Click) e volta a carregar (btnCarregarArq_Click).
    /// </summary>
    public class SensoresTests : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory creates a new folder with a unique name, so the instance has a
        /// folder of its own and Dispose removes it.
        /// </summary>
        private readonly string pasta = Directory.CreateTempSubdirectory("fensazo-sensores").FullName;
        private readonly string xsd = Path.Combine(AppContext.BaseDirectory, "XMLSchemaDefinition", "Sensores.xsd");

        public void Dispose()
        {
            Directory.Delete(pasta, true);
        }

        [Fact]
        public void ArquivoGravadoPelaJanelaPassaNoEsquemaEVoltaComEnderecoENome()
        {
            // Como btnSalvarArq_Click monta o arquivo.
            string arquivo = Path.Combine(pasta, "sensores.xml");
            XmlDocument saida = new XmlDocument();
            // The '&' in the name checks that EnvironmentSensor.ToXML escapes it, since otherwise
            // LoadXml would throw here.
            saida.LoadXml(@"<?xml version=""1.0"" encoding=""ISO-8859-1""?><Sensores>" +
                new EnvironmentSensor { Addr = 7, Name = "Tanque 1 & 2" }.ToXML() + "</Sensores>");
            saida.Save(arquivo);

            // In the returned document, child 0 is the XML declaration, so index 1 is the Sensores
            // root and its first child is the sensor.
            XmlNode sensor = new ValidacaoXML().ValidarXMLSchema(arquivo, xsd).ChildNodes[1].ChildNodes[0];

            Assert.Equal("7", sensor.Attributes.GetNamedItem("Addr").Value);
            // The name is the sensor's first child element and must come back unescaped.
            Assert.Equal("Tanque 1 & 2", sensor.ChildNodes[0].InnerText);

            string semEndereco = Path.Combine(pasta, "sem-endereco.xml");
            File.WriteAllText(semEndereco, "<?xml version='1.0'?><Sensores><Sensor><Name>S</Name></Sensor></Sensores>");
            // The sensor lacks the Addr attribute, and validation must throw.
            Assert.ThrowsAny<Exception>(() => new ValidacaoXML().ValidarXMLSchema(semEndereco, xsd));
        }
    }
}
