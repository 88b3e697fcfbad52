/*
 * xUnit tests for the pump model, run directly against the FensaZo and Hiro classes. BombaTests
 * covers nozzle setup, the mapping between a channel number and a slot/channel pair, model lookup,
 * pump type, operation mode and the model table. ToXMLTests turns each object's ToXML output back
 * into an XmlElement and checks its attributes and child elements. Every test builds its own
 * objects, so no state is shared between tests and they can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using FensaZo.Classes;
using FensaZo.Enumeracoes;
using Hiro.Classes;
using Hiro.Enumeracoes;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>Bomba, seus bicos, modelo, modo e tipo; tabela de modelos.</summary>
    public class BombaTests
    {
        /// <summary>
        /// InicializarBicos must build eight nozzles. Physical positions run 1..8. The first four
        /// nozzles sit on logical address 1 and the last four on address 2, and the logical
        /// position counts 0..3 within each address. All of them start Desconectado with reader
        /// status NL.
        /// </summary>
        [Fact]
        public void InicializarBicosMontaOitoBicosEmDoisEnderecos()
        {
            Bomba bomba = new Bomba();
            bomba.InicializarBicos();

            Assert.Equal(Enumerable.Range(1, 8), bomba.Bicos.Select(b => b.PosicaoFisica));
            Assert.Equal(new[] { 1, 1, 1, 1, 2, 2, 2, 2 }, bomba.Bicos.Select(b => b.EnderecoLogico));
            Assert.Equal(new[] { 0, 1, 2, 3, 0, 1, 2, 3 }, bomba.Bicos.Select(b => b.PosicaoLogica));
            Assert.All(bomba.Bicos, b => Assert.Equal(EStatusBico.Desconectado, b.Status));
            Assert.All(bomba.Bicos, b => Assert.Equal(ELeitorStatus.NL, b.LeitorStatus));
        }

        [Fact]
        public void BombaNovaComecaComOsBicosTravados()
        {
            // With NovaBomba set, initialization is expected to lock every nozzle (BicoTravado)
            // instead of leaving it disconnected.
            Bomba bomba = new Bomba { NovaBomba = true };
            bomba.InicializarBicos();

            Assert.All(bomba.Bicos, b => Assert.Equal(EStatusBico.BicoTravado, b.Status));
            Assert.False(bomba.SemWiFi);
            // SemWiFi is expected to follow the nozzles' statuses: it is false after setup and
            // turns true once a single nozzle, here physical position 6, reports SemWiFi.
            bomba.Bicos[5].Status = EStatusBico.SemWiFi;
            Assert.True(bomba.SemWiFi);
        }

        [Fact]
        public void SlotECanalIdaEVoltaDe1A16()
        {
            Bomba bomba = new Bomba();
            for (int canal = 1; canal <= 16; canal++)
            {
                bomba.SetSlotCanal(canal);
                // The mapping is slot = (channel-1)/4 and channel = (channel-1)%4. For example, 6
                // gives slot 1 and channel 1, and GetSlotCanal turns that back into 6.
                Assert.Equal(((canal - 1) / 4, (canal - 1) % 4), (bomba.Slot, bomba.Canal));
                Assert.Equal(canal, bomba.GetSlotCanal());
            }

            // One past the sixteen valid channels is expected to read back as 1, not 17.
            bomba.SetSlotCanal(17);
            Assert.Equal(1, bomba.GetSlotCanal());
        }

        [Fact]
        public void ModeloPorCodigoPorNomeOuVazio()
        {
            List<ModeloBomba> tabela = new TabModelosBombas().TabelaDeModelos;
            Bomba bomba = new Bomba();

            // The code is passed as a char, and 163 must find WAYNE_3G.
            Assert.Equal("WAYNE_3G", bomba.ModeloByCodigo(tabela, (char)163).Modelo);
            // Só o byte baixo conta: 163 + 256 acha o mesmo modelo.
            Assert.Equal("WAYNE_3G", bomba.ModeloByCodigo(tabela, (char)(163 + 256)).Modelo);
            // The lower-case name still finds METROVAL (code 172), so name lookup is expected to
            // ignore case.
            Assert.Equal(172, bomba.ModeloByModelo(tabela, "metroval").Codigo);

            // An unknown code gives an empty model (code 0, empty name) rather than null, so
            // callers can read its fields without a null check. An unknown name at the next step
            // behaves the same way.
            ModeloBomba nenhum = bomba.ModeloByCodigo(tabela, (char)10);
            Assert.Equal((0, ""), (nenhum.Codigo, nenhum.Modelo));
            Assert.Equal(0, bomba.ModeloByModelo(tabela, "XYZ").Codigo);
        }

        [Fact]
        public void TipoConhecidoOuModeloMecanica()
        {
            Bomba bomba = new Bomba();
            bomba.SetTipo("Sextupla");
            Assert.Equal(EtipoBomba.Sextupla, bomba.Tipo);

            // An unknown type name leaves Tipo at its previous value and instead sets the model to
            // 169/MECANICA.
            bomba.SetTipo("Tripla");
            Assert.Equal(EtipoBomba.Sextupla, bomba.Tipo);
            Assert.Equal((169, "MECANICA"), (bomba.Modelo.Codigo, bomba.Modelo.Modelo));
        }

        /// <summary>
        /// Each of the four operation modes must convert from its description to its letter and
        /// back from the letter to the same description.
        /// </summary>
        [Theory]
        [InlineData("Automático", 'A')]
        [InlineData("Autorização somente pelo PC", 'P')]
        [InlineData("Autorização pelo PC e cartão de identificação por lado", 'L')]
        [InlineData("Autorização pelo PC e cartão de identificação por bico", 'B')]
        public void ModoDeOperacaoTextoEIdentificadorNosDoisSentidos(string texto, char identificador)
        {
            Assert.Equal(identificador, new ModoDeOperacao(texto).Identificador);
            Assert.Equal(texto, new ModoDeOperacao(identificador).Modo);
        }

        [Fact]
        public void ModoDesconhecidoViraAutomatico()
        {
            // The two constructors fall back differently. Unknown text gets identifier 'A' but
            // keeps the given text as Modo, while an unknown letter resets both to 'A' and
            // "Automático".
            ModoDeOperacao porTexto = new ModoDeOperacao("Manual");
            Assert.Equal(('A', "Manual"), (porTexto.Identificador, porTexto.Modo));
            ModoDeOperacao porLetra = new ModoDeOperacao('X');
            Assert.Equal(('A', "Automático"), (porLetra.Identificador, porLetra.Modo));
        }

        [Fact]
        public void TabelaInternaVemDosModelosEAExternaASubstitui()
        {
            TabModelosBombas tab = new TabModelosBombas();
            // The built-in table has version 1 and one entry per EModelosBombas value, so adding
            // an enum value changes the expected count.
            Assert.Equal(1, tab.VersaoTabela);
            Assert.Equal(Enum.GetValues(typeof(EModelosBombas)).Length, tab.TabelaDeModelos.Count);
            Assert.Contains(tab.TabelaDeModelos, m => m.Modelo == "METROVAL_DGM" && m.Codigo == 191);

            // SetExterna replaces both the version and the whole list. SetInterna then restores
            // the built-in list and version 1.
            tab.SetExterna(7, new List<ModeloBomba> { new ModeloBomba { Modelo = "NOVA", Codigo = 200 } });
            Assert.Equal(7, tab.VersaoTabela);
            Assert.Equal("NOVA", tab.TabelaDeModelos.Single().Modelo);

            tab.SetInterna();
            Assert.Equal(1, tab.VersaoTabela);
            Assert.Contains(tab.TabelaDeModelos, m => m.Codigo == 160);
        }
    }

    /// <summary>XML de bombas, impressoras, repetidores e frentistas (mapa de bombas e cadastros).</summary>
    public class ToXMLTests
    {
        /// <summary>
        /// Parses a fragment and returns its root, so every ToXML result must be a single
        /// well-formed element.
        /// </summary>
        private static XmlElement Ler(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void BombaEscreveSeusDadosEOsOitoBicos()
        {
            // The code goes out as an attribute and everything else as child elements.
            // SetSlotCanal(6) yields slot 1 and channel 1, which matches the expected "1", "1".
            Bomba bomba = new Bomba { Codigo = 3, Template = "T1", VirgulaPU = 2, ModoOperacao = new ModoDeOperacao('P') };
            bomba.SetSlotCanal(6);
            bomba.SetModelo(new ModeloBomba { Modelo = "WAYNE_3G", Codigo = 163 });
            bomba.SetTipo("Dupla");
            bomba.InicializarBicos();
            // The MAC's eight bytes are expected as two-digit upper-case hex joined by colons, for
            // example 0xAB becomes "AB".
            bomba.MAC = new byte[] { 1, 2, 3, 4, 5, 6, 7, 0xAB };

            XmlElement e = Ler(bomba.ToXML());
            Assert.Equal("3", e.GetAttribute("Codigo"));
            Assert.Equal(new[] { "1", "1", "WAYNE_3G", "P", "Dupla", "T1", "2", "01:02:03:04:05:06:07:AB" },
                new[] { "Slot", "Canal", "Modelo", "Modo", "Tipo", "Template", "VirgulaPU", "StringMAC" }.Select(n => e[n].InnerText));
            Assert.Equal(8, e["Bicos"].ChildNodes.Count);
        }

        [Fact]
        public void BombaSemModoNaoEscreveNadaESemBicosFalha()
        {
            Bomba bomba = new Bomba();
            // With no ModoOperacao set, ToXML gives an empty string rather than throwing.
            Assert.Equal("", bomba.ToXML());

            bomba.ModoOperacao = new ModoDeOperacao('A');
            // With a mode set but InicializarBicos never called, ToXML must throw an Exception
            // whose message carries the "Erro:" prefix.
            Exception erro = Assert.Throws<Exception>(() => bomba.ToXML());
            Assert.Contains("Erro:", erro.Message);
        }

        [Fact]
        public void ImpressoraListaSoOsBicosDoSeuCanal()
        {
            Impressora impressora = new Impressora { Canal = 2, Codigo = 5, Nome = "Pista", MAC = new byte[] { 0, 0, 0, 0, 0, 0, 0, 9 } };

            // Each list entry is one nozzle's channel. The printer lists the 1-based positions
            // whose entry equals its own Canal: entries 0 and 2 hold 2, so nozzles "1" and "3".
            XmlElement e = Ler(impressora.ToXML(new List<int> { 2, 0, 2, 1 }));
            Assert.Equal("2", e.GetAttribute("Canal"));
            Assert.Equal(("5", "Pista", "00:00:00:00:00:00:00:09"), (e["Codigo"].InnerText, e["Nome"].InnerText, e["MAC"].InnerText));
            Assert.Equal(new[] { "1", "3" }, e["Bicos"].ChildNodes.Cast<XmlElement>().Select(b => b.GetAttribute("Numero")));
        }

        [Fact]
        public void RepetidorEscreveCanalCodigoEMAC()
        {
            Repetidor repetidor = new Repetidor { Canal = 20, Codigo = 1, MAC = new byte[] { 0x10, 0, 0, 0, 0, 0, 0, 0xFF } };

            XmlElement e = Ler(repetidor.ToXML());
            // The repeater follows the same layout: Canal as an attribute, Codigo and the hex MAC
            // as child elements.
            Assert.Equal(("20", "1", "10:00:00:00:00:00:00:FF"), (e.GetAttribute("Canal"), e["Codigo"].InnerText, e["MAC"].InnerText));
        }

        [Fact]
        public void FrentistaEscreveMatriculaECartao()
        {
            XmlElement e = Ler(new Frentista { Matricula = 42, Cartao = new Cartao { Codigo = "00001234" } }.ToXML());
            Assert.Equal(("42", "00001234"), (e["Matricula"].InnerText, e["Cartao"].InnerText));

            // A card with no code set must still write a Cartao element, with empty text.
            Assert.Equal("", Ler(new Frentista { Cartao = new Cartao() }.ToXML())["Cartao"].InnerText);
        }
    }
}
