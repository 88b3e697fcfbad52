/*
 * Tests Principal's reading of the pump map. A Bomba written with ToXML and read back with
 * GetBombaDoXML must match field by field, including per-nozzle data and fuel references. The
 * ModelosBombas.xml file shipped in the output folder must hold the same models as the built-in
 * table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using FensaZo.Classes;
using FensaZo.Enumeracoes;
using Hiro.Estruturas_de_Dados;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>Arquivos do Principal: o mapa de bombas (e templates) lido de volta e a tabela de modelos que acompanha o programa.</summary>
    public class PrincipalTests
    {
        [Fact]
        public void BombaGravadaNoArquivoDoMapaVoltaIgual()
        {
            CultureInfo cultura = CultureInfo.CurrentCulture;
            // pt-BR uses a comma as the decimal separator, so ValorPorLitro 5.499 must be written
            // and parsed in that culture to round-trip. The previous culture is restored in
            // finally because CurrentCulture belongs to the thread that other tests may reuse.
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            try
            {
                List<ModeloBomba> modelos = new TabModelosBombas().TabelaDeModelos;
                List<SCombustivel> combustiveis = new List<SCombustivel> { new SCombustivel { Codigo = 2, Descricao = "Etanol" } };
                Bomba bomba = new Bomba { Codigo = 3, Template = "T1", VirgulaPU = 3, ModoOperacao = new ModoDeOperacao('L'), Tipo = EtipoBomba.Quadrupla };
                // Channel 7 gives slot (7-1)/4 = 1 and channel (7-1)%4 = 2, which the per-nozzle
                // assertion below expects.
                bomba.SetSlotCanal(7);
                bomba.Modelo = bomba.ModeloByModelo(modelos, "METROVAL");
                bomba.InicializarBicos();
                bomba.MAC = new byte[] { 0, 0x1A, 2, 3, 4, 5, 6, 0xFF };
                // Only the fifth nozzle gets a number, fuel, tank and price, so the comparison
                // covers both filled and default nozzles.
                bomba.Bicos[4].Numero = 12;
                bomba.Bicos[4].Combustivel = combustiveis[0];
                bomba.Bicos[4].Tanque = 4;
                bomba.Bicos[4].ValorPorLitro = 5.499;

                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<Bombas>" + bomba.ToXML() + "</Bombas>");
                Bomba lida = Principal.GetBombaDoXML(doc.DocumentElement["Bomba"], modelos, combustiveis);

                Assert.Equal((3, 7, 172, 'L', EtipoBomba.Quadrupla, "T1", 3), (lida.Codigo, lida.GetSlotCanal(), lida.Modelo.Codigo,
                    lida.ModoOperacao.Identificador, lida.Tipo, lida.Template, lida.VirgulaPU));
                Assert.Equal(bomba.MAC, lida.MAC);
                Assert.Equal(bomba.Bicos.Select(b => (b.Numero, b.PosicaoFisica, b.EnderecoLogico, b.PosicaoLogica, b.Tanque, b.ValorPorLitro)),
                    lida.Bicos.Select(b => (b.Numero, b.PosicaoFisica, b.EnderecoLogico, b.PosicaoLogica, b.Tanque, b.ValorPorLitro)));
                // Every nozzle read back must copy the pump's model code (as a char), template,
                // slot, channel, mode letter and VirgulaPU.
                Assert.All(lida.Bicos, b => Assert.Equal(((char)172, "T1", 1, 2, 'L', 3), (b.Modelo, b.Template, b.Slot, b.Canal, b.Modo, b.VirgulaPU)));
                // The fuel must be resolved to the same instance from the supplied list, not a new
                // object. A nozzle with no fuel gets one with code 0 instead of null.
                Assert.Same(combustiveis[0], lida.Bicos[4].Combustivel);
                Assert.Equal(0, lida.Bicos[0].Combustivel.Codigo);
            }
            finally
            {
                CultureInfo.CurrentCulture = cultura;
            }
        }

        [Fact]
        public void ArquivoDeModelosQueAcompanhaOProgramaTemATabelaInterna()
        {
            ModeloExterno externo;
            // ModelosBombas.xml must be copied to the test output folder, otherwise File.OpenRead
            // throws.
            using (FileStream fs = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "ModelosBombas.xml")))
                externo = (ModeloExterno)new XmlSerializer(typeof(ModeloExterno)).Deserialize(fs);

            TabModelosBombas tab = new TabModelosBombas();
            // The shipped file may carry a newer version, but its codes and names must match the
            // built-in table in the same order.
            Assert.True(externo.VersaoTabela >= tab.VersaoTabela);
            Assert.Equal(tab.TabelaDeModelos.Select(m => (m.Codigo, m.Modelo)), externo.TabelaDeModelos.Select(m => (m.Codigo, m.Modelo)));
        }
    }
}
