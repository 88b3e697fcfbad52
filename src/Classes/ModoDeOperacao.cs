/*
 * Converts between the text name of an operation mode and its single-character identifier: 'A',
 * 'P', 'L' or 'B'. Each constructor takes one form and fills in the other, and both are read-only
 * afterwards. Bomba stores the identifier on its nozzles and writes it in its XML.
 */
using Operacoes.Classes;

namespace FensaZo.Classes
{
    public class ModoDeOperacao
    {
        private string strModo;
        public string Modo
        {
            get { return strModo; }
        }
        private char chrIdentificador;
        public char Identificador
        {
            get { return chrIdentificador; }
        }
        private Operacao operacoes = new Operacao();

        /// <summary>
        /// Construtor da classe
        /// </summary>
        public ModoDeOperacao(string strModo)
        {
            this.strModo = strModo;
            // The text must match exactly, accents and case included. Any other text gets
            // identifier 'A', but Modo keeps the text that was passed in.
            switch (strModo)
            {
                case "Automático":
                    chrIdentificador = 'A';
                    break;
                case "Autorização somente pelo PC":
                    chrIdentificador = 'P';
                    break;
                case "Autorização pelo PC e cartão de identificação por lado":
                    chrIdentificador = 'L';
                    break;
                case "Autorização pelo PC e cartão de identificação por bico":
                    chrIdentificador = 'B';
                    break;
                default:
                    chrIdentificador = 'A';
                    break;
            }

            operacoes = new Operacao();
        }
        /// <summary>
        /// Construtor da classe
        /// </summary>
        public ModoDeOperacao(char chrIdentificador)
        {
            this.chrIdentificador = chrIdentificador;
            // An unknown identifier such as 'X' is changed to 'A' with the text "Automático", so
            // after this constructor Identificador and Modo always agree.
            switch (chrIdentificador)
            {
                case 'A':
                    strModo = "Automático";
                    break;
                case 'P':
                    strModo = "Autorização somente pelo PC";
                    break;
                case 'L':
                    strModo = "Autorização pelo PC e cartão de identificação por lado";
                    break;
                case 'B':
                    strModo = "Autorização pelo PC e cartão de identificação por bico";
                    break;
                default:
                    this.chrIdentificador = 'A';
                    strModo = "Automático";
                    break;
            }

            operacoes = new Operacao();
        } 
    }
}
