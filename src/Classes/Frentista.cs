/*
 * Holds a fuel attendant's matricula, card and price level, and writes the matricula and card code
 * as a Frentista XML fragment. ToXML builds the elements in order: Matricula first, then Cartao.
 * NivelPreco is kept but is not written. The ClassInterface and Guid attributes fix the class's
 * COM identity and stop COM interop from generating a class interface for it.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using Hiro.Classes;

namespace FensaZo.Classes
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("A10A0CF3-B146-4ABF-AFE8-52F604F30F75")]
    public class Frentista
    {
        private int matricula;
        public int Matricula
        {
            set { matricula = value; }
            get { return matricula; }
        }
        private Cartao cartao;
        public Cartao Cartao
        {
            set { cartao = value; }
            get { return cartao; }
        }

        public int NivelPreco { get; set; }

        #region Métodos

            /// <summary>
            /// Obtém a representação XML dos dados do fretista
            /// </summary>
            public string ToXML()
            {
                StringBuilder XML = new StringBuilder();

                try
                {                   
                    XML.AppendFormat("<Frentista>");
                    {
                        // An unset matricula is written as 0.
                        XML.AppendFormat("<Matricula>{0}</Matricula>", matricula.ToString());
                        // An empty code or a null Cartao writes an empty Cartao element.
                        XML.AppendFormat("<Cartao>{0}</Cartao>", (cartao != null ? cartao.Codigo : null) ?? string.Empty);
                    }
                    XML.AppendFormat("</Frentista>");

                    return XML.ToString();

                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

        #endregion
    }
}
