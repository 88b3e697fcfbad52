/*
 * Holds one printer's code, name, radio channel, signal value and 8-byte MAC, and renders it as an
 * XML fragment. The fragment lists the Bico numbers assigned to its channel. Errors while
 * rendering are rethrown with a message formatted by Operacao.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Operacoes.Classes;

namespace FensaZo.Classes
{
    public class Impressora
    {
        private Operacao operacao;
        private Int32 codigo;
        private Byte[] MACbytes;
        private Int32 canal;

        public Boolean NovaImpressora { get; set; }

        public Int32 Codigo
        {
            set { codigo = value; }
            get { return codigo; }
        }
        public String Nome { get; set; }

        public Int32 Canal
        {
            get { return canal; }
            set { canal = value; }
        }
        /// <summary>
        /// Formats all 8 MAC bytes as two-digit uppercase hex joined by colons, such as
        /// 00:1A:2B:3C:4D:5E:6F:70; an array shorter than 8 set through MAC makes this throw.
        /// </summary>
        public String StringMAC
        {
            get 
            {
                String RetMACstr = "";
                for (int i = 0; i < 8; i++)
                {
                    if (RetMACstr.Length > 0)
                        RetMACstr = RetMACstr + ":";
                    RetMACstr = RetMACstr + String.Format("{0:X2}", MACbytes[i]);
                }
                return RetMACstr;
            }
        }
        public Byte[] MAC
        {
            get { return MACbytes; }
            set { MACbytes = value; }
        }
        /// <summary>
        /// Indexes the MAC array directly; with the default 8-byte array, positions 0 to 7 are
        /// valid and any other position throws.
        /// </summary>
        public Byte Get_MAC_Pos(Int16 Pos)
        {
            return MACbytes[Pos];
        }
        public void Set_MAC_Pos(Int16 Pos, Byte value)
        {
            MACbytes[Pos] = value;
        }

        public Int32 SinalRadio { get; set; }

        public Impressora()
        {
            operacao = new Operacao();
            MACbytes = new byte[8];
        }

        /// <summary>
        /// Position i of bicosCanais holds the channel of Bico i+1, and a Bico element is emitted
        /// for each position whose channel equals Canal. Example: [3,5,3] with Canal 3 emits
        /// numbers 1 and 3.
        /// </summary>
        public string ToXML(List<int> bicosCanais)
        {
            try
            {
                System.Text.StringBuilder stbXML = new StringBuilder();

                stbXML.AppendFormat("<Impressora Canal='{0}'>", this.canal);
                stbXML.AppendFormat("<Codigo>{0}</Codigo>", this.Codigo);
                stbXML.AppendFormat("<Nome>{0}</Nome>", this.Nome);
                stbXML.AppendFormat("<MAC>{0}</MAC>", this.StringMAC);

                stbXML.AppendLine("<Bicos>");
                for(int i = 0;i < bicosCanais.Count;i++)
                {
                    if(bicosCanais[i] == this.Canal)
                    {
                        stbXML.AppendFormat("<Bico Numero='{0}' />", i + 1);
                    }
                }
                stbXML.AppendLine("</Bicos>");

                stbXML.AppendLine("</Impressora>");

                return stbXML.ToString();

            }
            catch (Exception ex)
            {
                String msgRetorno;
                // A message already containing "Erro:" is passed on unchanged so it is not
                // formatted twice; any other message is formatted by Operacao. Either way the
                // caller gets a new Exception that carries only the text.
                if(ex.Message.Contains("Erro:"))
                {
                    msgRetorno = ex.Message;
                }
                else
                {
                    msgRetorno = this.operacao.GetMensagemDeErro(ex, "Erro ao gerar a representação XML", this.GetType().Namespace, this.GetType().ToString(), "ToXML");
                }
                throw new Exception(msgRetorno);
            }


        }
    }
}
