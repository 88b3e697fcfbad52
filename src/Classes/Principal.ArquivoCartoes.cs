/*
 * Converts card lists and the local attendant register between files and in-memory lists, using
 * static methods that keep no state of their own. LerArquivoDeCartoes and EscreverArquivoDeCartoes
 * are a reader and writer for the same two layouts: a semicolon-separated text file or a Cartoes
 * XML document, both in ISO-8859-1. LerCadastroDeFrentistas and GravarCadastroDeFrentistas do the
 * same for the Frentistas XML. Its writer builds the text by hand from each Frentista.ToXML, and
 * its reader restores only the matrícula and card code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Hiro.Classes;
using Hiro.Enumeracoes;

namespace FensaZo.Classes
{
    /// <summary>
    /// Formato dos arquivos de cartões e do cadastro local de frentistas (sem WPF).
    /// </summary>
    public partial class Principal
    {
        #region Métodos - Arquivos de cartões e de frentistas

        /// <summary>
        /// Lê um arquivo de cartões. XML: &lt;Cartoes&gt;&lt;Cartao&gt;&lt;Codigo/&gt;&lt;Nome/&gt;&lt;Nivel/&gt;&lt;/Cartao&gt;...;
        /// TXT: uma linha por cartão, "Codigo;Nome;Nivel" (nome e nível opcionais). O código é
        /// completado com zeros à esquerda até 8 caracteres.
        /// </summary>
        internal static List<Cartao> LerArquivoDeCartoes(string strArquivo, ETipoCartao tipo)
        {
            List<Cartao> cartoes = new List<Cartao>();
            // Only a .txt extension, in any letter case, selects the text layout. Every other
            // extension, including none, is parsed as XML, so a non-XML file there makes Load
            // throw.
            if (Path.GetExtension(strArquivo).Equals(".txt", StringComparison.OrdinalIgnoreCase))
            {
                // ISO-8859-1 matches what EscreverArquivoDeCartoes writes, so accented names come
                // back unchanged.
                foreach (string strLinha in File.ReadAllLines(strArquivo, Encoding.GetEncoding("ISO-8859-1")))
                {
                    if (string.IsNullOrWhiteSpace(strLinha)) continue;
                    string[] campos = strLinha.Split(';');
                    // Fields after the third are ignored. Example: " 1a2b ;Ana;3" gives code
                    // "00001A2B", name "Ana" and level 3. A code longer than 8 characters is kept
                    // whole, since PadLeft never cuts. An empty level becomes 0, and a non-numeric
                    // one makes short.Parse throw and ends the whole read.
                    cartoes.Add(new Cartao
                    {
                        Codigo = campos[0].Trim().ToUpper().PadLeft(8, '0'),
                        Tipo = tipo,
                        Nome = campos.Length > 1 ? campos[1].Trim() : string.Empty,
                        Nivel = campos.Length > 2 && campos[2].Trim().Length > 0 ? short.Parse(campos[2].Trim()) : (short)0
                    });
                }
            }
            else
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(strArquivo);
                // Only Cartao elements directly under a root named Cartoes are read. A Cartao
                // without Codigo makes the call throw, while a missing Nome or Nivel falls back to
                // an empty name and level 0.
                foreach (XmlNode no in xmlDoc.SelectNodes("/Cartoes/Cartao"))
                {
                    XmlNode noNome = no.SelectSingleNode("Nome");
                    XmlNode noNivel = no.SelectSingleNode("Nivel");
                    cartoes.Add(new Cartao
                    {
                        Codigo = no.SelectSingleNode("Codigo").InnerText.Trim().ToUpper().PadLeft(8, '0'),
                        Tipo = tipo,
                        Nome = noNome == null ? string.Empty : noNome.InnerText,
                        Nivel = noNivel == null || noNivel.InnerText.Trim().Length == 0 ? (short)0 : short.Parse(noNivel.InnerText)
                    });
                }
            }
            return cartoes;
        }

        /// <summary>
        /// Escreve a lista de cartões no formato que LerArquivoDeCartoes lê.
        /// </summary>
        internal static void EscreverArquivoDeCartoes(string strArquivo, List<Cartao> cartoes, bool blnTXT)
        {
            Encoding encoding = Encoding.GetEncoding("ISO-8859-1");
            if (blnTXT)
            {
                // Codes are written exactly as held, without the padding the reader adds. With
                // 8-character codes, a write followed by a read returns the same values.
                File.WriteAllLines(strArquivo,
                                   cartoes.Select(c => string.Format("{0};{1};{2}", c.Codigo, c.Nome ?? string.Empty, c.Nivel)),
                                   encoding);
            }
            else
            {
                XmlWriterSettings settings = new XmlWriterSettings { Encoding = encoding, Indent = true };
                using (XmlWriter xml = XmlWriter.Create(strArquivo, settings))
                {
                    xml.WriteStartElement("Cartoes");
                    foreach (Cartao cartao in cartoes)
                    {
                        xml.WriteStartElement("Cartao");
                        // A null code or name is written as an empty element, which the reader
                        // turns into code "00000000" and an empty name.
                        xml.WriteElementString("Codigo", cartao.Codigo ?? string.Empty);
                        xml.WriteElementString("Nome", cartao.Nome ?? string.Empty);
                        xml.WriteElementString("Nivel", cartao.Nivel.ToString());
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Lê o cadastro local de frentistas (&lt;Frentistas&gt; com os elementos de Frentista.ToXML). Sem
        /// arquivo, a lista fica vazia. O código do cartão volta com 8 caracteres (zeros à esquerda).
        /// </summary>
        internal static List<Frentista> LerCadastroDeFrentistas(string strArquivo)
        {
            List<Frentista> frentistas = new List<Frentista>();
            // A missing file is not an error: callers get an empty list they can fill and save.
            if (!File.Exists(strArquivo)) return frentistas;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(strArquivo);
            // Each Frentista needs Matricula and Cartao children. A missing one, or a Matricula
            // that is not an integer, makes the read throw.
            foreach (XmlNode no in xmlDoc.SelectNodes("/Frentistas/Frentista"))
            {
                // The card code is padded but not trimmed or uppercased, so "123" comes back as
                // "00000123". The card's name and level stay at their defaults.
                frentistas.Add(new Frentista
                {
                    Matricula = int.Parse(no.SelectSingleNode("Matricula").InnerText),
                    Cartao = new Cartao
                    {
                        Codigo = no.SelectSingleNode("Cartao").InnerText.PadLeft(8, '0'),
                        Tipo = ETipoCartao.Frentista
                    }
                });
            }
            return frentistas;
        }

        /// <summary>
        /// Grava o cadastro local de frentistas, cada frentista pelo seu ToXML.
        /// </summary>
        internal static void GravarCadastroDeFrentistas(string strArquivo, List<Frentista> frentistas)
        {
            StringBuilder stbXML = new StringBuilder();
            // The declared encoding is the one File.WriteAllText uses below, so a parser decodes
            // the same bytes that were written.
            stbXML.AppendLine("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>");
            stbXML.AppendLine("<Frentistas>");
            foreach (Frentista frentista in frentistas)
            {
                // Each entry is inserted as raw text, so the file is well-formed XML only if every
                // ToXML returns a complete element.
                stbXML.AppendLine(frentista.ToXML());
            }
            stbXML.AppendLine("</Frentistas>");

            File.WriteAllText(strArquivo, stbXML.ToString(), Encoding.GetEncoding("ISO-8859-1"));
        }

        #endregion
    }
}
