/*
 * Describes a radio repeater by code, channel, an 8-byte MAC and signal strength, and writes it as
 * an XML fragment. ToXML puts the channel in an attribute, then writes the code and the
 * colon-separated MAC from StringMAC. Failures are rethrown with a message from
 * Operacao.GetMensagemDeErro, unless the message already contains "Erro:".
 */
using System;
using System.Linq;
using System.Text;

using Operacoes.Classes;

namespace FensaZo.Classes
{
    public class Repetidor
    {

        private Operacao operacao;

        public bool NovoRepetidor { get; set; }
        private int codigo;
        public int Codigo
        {
            set { codigo = value; }
            get { return codigo; }
        }
        /// <summary>
        /// The constructor creates this as eight bytes. Replacing it through MAC with a shorter
        /// array makes StringMAC and ToXML throw.
        /// </summary>
        private byte[] MACbytes;
        private int canal;
        public int Canal
        {
            set { canal = value; }
            get { return canal; }
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, joined by colons; for example,
        /// {1,2,3,4,5,6,7,171} gives "01:02:03:04:05:06:07:AB".
        /// </summary>
        public string StringMAC
        {
            get
            {
                string sRet = "";

                for (int i = 0; i < 8; i++)
                {
                    if (sRet.Length > 0) sRet += ":";
                    sRet += string.Format("{0:X2}", MACbytes[i]);
                }
                return sRet;
            }
        }

        public byte[] MAC
        {
            get { return MACbytes; }
            set { MACbytes = value; }
        }

        /// <summary>
        /// Indexes the array directly, so a Pos outside its bounds throws IndexOutOfRangeException;
        /// the same applies to Set_MAC_Pos.
        /// </summary>
        public byte Get_MAC_Pos(Int16 Pos)
        {
            return MACbytes[Pos];
        }
        public void Set_MAC_Pos(Int16 Pos, byte value)
        {
            MACbytes[Pos] = value;
        }

        public int SinalRadio { get; set; }

        public Repetidor()
        {
            operacao = new Operacao();

            MACbytes = new byte[8];

        }

        #region Métodos


        /// <summary>
        /// Obtém a representação XML dos dados do Repetidor
        /// </summary>
        public string ToXML()
        {
            StringBuilder XML = new StringBuilder();

            try
            {
                XML.AppendFormat("<Repetidor Canal='{0}'>", canal);
                {
                    XML.AppendFormat("<Codigo>{0}</Codigo>", codigo);
                    XML.AppendFormat("<MAC>{0}</MAC>", StringMAC);  
                }
                // Only the closing tag ends with a newline, so each repeater's XML ends on its own
                // line.
                XML.AppendLine("</Repetidor>");

                return XML.ToString();

            }
            catch (Exception ex)
            {
                string xx;

                // Passing an "Erro:" message through unchanged keeps an already formatted error
                // from being wrapped twice.
                if (ex.Message.Contains("Erro:"))
                {
                    xx = ex.Message;
                }
                else
                {
                    xx = operacao.GetMensagemDeErro(ex, "Erro ao gerar a representação XML", GetType().Namespace, GetType().ToString(), "ToXML");
                }

                throw new Exception(xx);
            }
        }

        #endregion

    }
}
