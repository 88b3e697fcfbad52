using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using FensaZo.Classes;
using Operacoes.Classes;
using Operacoes.Extensions;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// O que os trabalhos do programa pedem da biblioteca Operacoes (stubs/Operacoes): a mensagem de
    /// erro que sobe até o usuário, o arquivo XML checado pelo esquema e a soma da senha do dia.
    /// </summary>
    public class OperacoesTests : IDisposable
    {
        private readonly string pasta = Directory.CreateTempSubdirectory("fensazo-xml").FullName;

        private const string Esquema =
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'>" +
            "<xs:element name='Sensores'><xs:complexType><xs:sequence>" +
            "<xs:element name='Sensor' maxOccurs='unbounded'><xs:complexType><xs:sequence>" +
            "<xs:element name='Nome' type='xs:string'/></xs:sequence>" +
            "<xs:attribute name='Addr' type='xs:int' use='required'/></xs:complexType></xs:element>" +
            "</xs:sequence></xs:complexType></xs:element></xs:schema>";

        public void Dispose()
        {
            Directory.Delete(pasta, true);
        }

        private string Gravar(string nome, string conteudo)
        {
            string caminho = Path.Combine(pasta, nome);
            File.WriteAllText(caminho, conteudo);
            return caminho;
        }

        [Fact]
        public void ErroAoGerarXmlSobeUmaVezFormatadoComOndeOcorreu()
        {
            var impressora = new Impressora { MAC = new byte[2] };

            Exception erro = Assert.ThrowsAny<Exception>(() => impressora.ToXML(new List<int>()));

            Assert.StartsWith("Erro: Erro ao gerar a representação XML", erro.Message);
            Assert.Equal(2, erro.Message.Split("Erro:").Length);
            Assert.Contains(new IndexOutOfRangeException().Message, erro.Message);
            Assert.Contains("FensaZo.Classes.Impressora", erro.Message);
            Assert.Contains("ToXML", erro.Message);
        }

        [Fact]
        public void ArquivoDentroDoEsquemaCarregaComARaizNoSegundoNo()
        {
            string xsd = Gravar("Sensores.xsd", Esquema);
            string xml = Gravar("sensores.xml", "<?xml version='1.0' encoding='utf-8'?>\n<Sensores>\n  <Sensor Addr='3'><Nome>Bomba 1</Nome></Sensor>\n</Sensores>");

            XmlDocument doc = new ValidacaoXML().ValidarXMLSchema(xml, xsd);

            XmlNode raiz = doc.ChildNodes[1];
            Assert.Equal("Sensores", raiz.LocalName);
            Assert.Equal("3", raiz.ChildNodes[0].Attributes.GetNamedItem("Addr").Value);
        }

        [Theory]
        [InlineData("<Sensores><Sensor Addr='x'><Nome>Bomba 1</Nome></Sensor></Sensores>")]
        [InlineData("<Sensores xmlns='urn:outro'><Sensor Addr='1'><Nome>Bomba 1</Nome></Sensor></Sensores>")]
        public void ArquivoForaDoEsquemaFalhaComMensagem(string conteudo)
        {
            string xsd = Gravar("Sensores.xsd", Esquema);
            string xml = Gravar("outro.xml", conteudo);

            Exception erro = Assert.ThrowsAny<Exception>(() => new ValidacaoXML().ValidarXMLSchema(xml, xsd));

            Assert.Contains("outro.xml", erro.Message);
        }

        [Fact]
        public void SomaDaSenhaEhASomaDosAlgarismos()
        {
            Assert.Equal(1 + 3 + 1 + 5 + 3 + 0, 131530.Sum());
        }
    }
}
