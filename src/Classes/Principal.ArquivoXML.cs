using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using FensaZo.Enumeracoes;
using Hiro.Classes;
using Hiro.Estruturas_de_Dados;

namespace FensaZo.Classes
{
    /// <summary>
    /// Leitura dos elementos gravados no arquivo do mapa de bombas e no de templates (sem WPF).
    /// </summary>
    public partial class Principal
    {
        #region Métodos - Leitura do arquivo do mapa de bombas e dos templates

        /// <summary>
        /// Monta a bomba de um elemento Bomba gravado por Bomba.ToXML: o modelo pelo nome na tabela de modelos, o
        /// combustível de cada bico pelo código na tabela de combustíveis.
        /// </summary>
        internal static Bomba GetBombaDoXML(XmlNode node, List<ModeloBomba> modelos, List<SCombustivel> combustiveis)
        {
            Bomba bomba = new Bomba();

            bomba.Codigo = int.Parse(node.Attributes["Codigo"].Value);
            bomba.Slot = int.Parse(node["Slot"].InnerText);
            bomba.Canal = int.Parse(node["Canal"].InnerText);
            bomba.Modelo = bomba.ModeloByModelo(modelos, node["Modelo"].InnerText);
            bomba.ModoOperacao = new ModoDeOperacao(node["Modo"].InnerText[0]);
            bomba.Tipo = (EtipoBomba)Enum.Parse(typeof(EtipoBomba), node["Tipo"].InnerText);
            bomba.Template = node["Template"].InnerText;
            bomba.VirgulaPU = int.Parse(node["VirgulaPU"].InnerText);
            bomba.MAC = GetBytesDoMAC(node["StringMAC"].InnerText);

            // Os bicos voltam na ordem em que Bomba.ToXML os gravou, com os campos de Bico.ToXML.
            bomba.InicializarBicos();
            XmlNodeList bicos = node["Bicos"].SelectNodes("Bico");
            for (int i = 0; i < bicos.Count && i < bomba.Bicos.Count; i++)
            {
                Bico bico = bomba.Bicos[i];
                XmlNode noBico = bicos[i];
                int codigoCombustivel = int.Parse(noBico["Combustivel"].InnerText);

                bico.Numero = int.Parse(noBico.Attributes["Numero"].Value);
                bico.Combustivel = combustiveis.Find(c => c.Codigo == codigoCombustivel) ?? new SCombustivel() { Codigo = codigoCombustivel };
                bico.Tanque = int.Parse(noBico["Tanque"].InnerText);
                bico.PosicaoFisica = int.Parse(noBico["PosicaoFisica"].InnerText);
                bico.EnderecoLogico = int.Parse(noBico["EnderecoLogico"].InnerText);
                bico.PosicaoLogica = int.Parse(noBico["PosicaoLogica"].InnerText);
                bico.ValorPorLitro = double.Parse(noBico["ValorPorLitro"].InnerText, CultureInfo.InvariantCulture);
            }

            // O arquivo não grava nos bicos a configuração da bomba (as casas decimais com que o preço vai).
            bomba.CopiarConfiguracaoParaBicos();
            return bomba;
        }

        /// <summary>
        /// Converte o MAC no formato de StringMAC ("00:1A:...") em bytes.
        /// </summary>
        internal static byte[] GetBytesDoMAC(string strMAC)
        {
            return strMAC.Split(':').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        #endregion
    }
}
