using System;
using System.IO;
using System.Xml;
using Hiro.Classes;
using Hiro.Enumeracoes;
using Operacoes.Classes;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// O esquema XMLSchemaDefinition\Tanks.xsd que vai com o programa, contra o arquivo de tanques que a
    /// WinCadTanquesHT grava (btnSalvarArq_Click) e volta a carregar, campo a campo pela posição (btnCarregarArq_Click).
    /// </summary>
    public class TanquesTests : IDisposable
    {
        private readonly string pasta = Directory.CreateTempSubdirectory("fensazo-tanques").FullName;
        private readonly string xsd = Path.Combine(AppContext.BaseDirectory, "XMLSchemaDefinition", "Tanks.xsd");

        public void Dispose()
        {
            Directory.Delete(pasta, true);
        }

        [Fact]
        public void ArquivoGravadoPelaJanelaPassaNoEsquemaEVoltaPelaPosicaoDosCampos()
        {
            // Como btnSalvarArq_Click monta o arquivo.
            string arquivo = Path.Combine(pasta, "tanques.xml");
            Tank tanque = new Tank { Addr = 36, Name = "Diesel & Arla", Enabled = true, TankType = ETankTypes.LiquidVertical, FuelType = 2, LiquidColor = new byte[] { 10, 20, 30 } };
            XmlDocument saida = new XmlDocument();
            saida.LoadXml(@"<?xml version=""1.0"" encoding=""ISO-8859-1""?><Tanks>" + tanque.ToXML() + "</Tanks>");
            saida.Save(arquivo);

            XmlNode lido = new ValidacaoXML().ValidarXMLSchema(arquivo, xsd).ChildNodes[1].ChildNodes[0];

            Assert.Equal("36", lido.Attributes.GetNamedItem("Addr").Value);
            Assert.Equal("1", lido.ChildNodes[7].InnerText);
            Assert.Equal("2", lido.ChildNodes[8].InnerText);
            Assert.Equal("10,20,30", lido.ChildNodes[11].InnerText);
            Assert.Equal("Diesel & Arla", lido.ChildNodes[13].InnerText);
            Assert.Equal(((int)ETankTypes.LiquidVertical).ToString(), lido.ChildNodes[18].InnerText);

            // Um tanque sem um dos campos deslocaria os que vêm depois: o esquema o recusa.
            string semCampo = Path.Combine(pasta, "sem-campo.xml");
            File.WriteAllText(semCampo, File.ReadAllText(arquivo).Replace("<Name>Diesel &amp; Arla</Name>", ""));
            Assert.ThrowsAny<Exception>(() => new ValidacaoXML().ValidarXMLSchema(semCampo, xsd));
        }
    }
}
