/*
 * Describes a fuel pump (Bomba) and its pump models. A Bomba holds a code, a slot/channel pair, a
 * model, an operation mode, a type, a template, a decimal-place count, an 8-byte radio MAC and a
 * list of nozzles (Bico). SetSlotCanal and GetSlotCanal convert between a 1-based channel number
 * and the slot/channel pair. CopiarConfiguracaoParaBicos and ToXML both need an operation mode to
 * be set. ToXML also needs at least eight nozzles, which InicializarBicos creates. Errors caught
 * in the try blocks are rethrown as a new Exception whose text comes from
 * Operacao.GetMensagemDeErro, unless the text already contains "Erro:".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;



using Operacoes.Classes;

namespace FensaZo.Classes
{
    /// <summary>
    /// A pump model entry that pairs a name with a numeric code. A new instance has an empty name
    /// and code 0, and ModeloByCodigo and ModeloByModelo return such an instance when nothing
    /// matches.
    /// </summary>
    [Serializable]
    public class ModeloBomba
    {
        public string Modelo { get; set; }
        public int Codigo { get; set; }

        public ModeloBomba()
        {
            Modelo = "";
            Codigo = 0;
        }
    }

    public class Bomba
    {
        /// <summary>
        /// Used only to build error messages in the catch blocks.
        /// </summary>
        private Operacao operacao;

        /// <summary>
        /// Read by InicializarBicos to choose each new nozzle's starting status, so set it before
        /// that call.
        /// </summary>
        public bool NovaBomba { get; set; }

        private int codigo;
        public int Codigo
        {
            set { codigo = value; }
            get { return codigo; }
        }
        private int slot;
        public int Slot
        {
            set { slot = value; }
            get { return slot; }
        }
        private int canal;
        public int Canal
        {
            set { canal = value; }
            get { return canal; }
        }
        private ModeloBomba modelo;
        public ModeloBomba Modelo
        {
            set { modelo = value; }
            get { return modelo; }
        }

        /// <summary>
        /// Both codes are cast to byte before comparing, so only the low 8 bits count; for example,
        /// model code 169 matches the char whose value is 169. On a match it returns the list's own
        /// instance, otherwise a new empty model. It never changes this pump's Modelo.
        /// </summary>
        public ModeloBomba ModeloByCodigo(List<ModeloBomba> tabModelos, char Codigo)
        {
            ModeloBomba mModeloBomba = new ModeloBomba();

            int ix = tabModelos.FindIndex(delegate(ModeloBomba m) { return (byte)m.Codigo == (byte)Codigo; });

            if (ix >= 0)
            {
                mModeloBomba = tabModelos[ix];
            }

            return mModeloBomba;
        }

        /// <summary>
        /// The match is case-insensitive because both sides go through ToLower, so "mecanica" finds
        /// "MECANICA". The first match in list order wins and a miss returns a new empty model. A
        /// null argument, or a list entry with a null Modelo, throws.
        /// </summary>
        public ModeloBomba ModeloByModelo(List<ModeloBomba> tabModelos, string Modelo)
        {
            ModeloBomba mModeloBomba = new ModeloBomba();

            int ix = tabModelos.FindIndex(delegate(ModeloBomba m) { return m.Modelo.ToLower() == Modelo.ToLower(); });
           
            if (ix >= 0)
            {
               mModeloBomba = tabModelos[ix];
            }

            return mModeloBomba;
        }

        /// <summary>
        /// Stays null until assigned. While it is null, ToXML returns an empty string and
        /// CopiarConfiguracaoParaBicos throws on its first nozzle.
        /// </summary>
        private ModoDeOperacao modoOperacao;
        public ModoDeOperacao ModoOperacao
        {
            set { modoOperacao = value; }
            get { return modoOperacao; }
        }

        private FensaZo.Enumeracoes.EtipoBomba tipo;
        public FensaZo.Enumeracoes.EtipoBomba Tipo
        {
            set { tipo = value; }
            get { return tipo; }
        }

        private string template;
        public string Template
        {
            set { template = value; }
            get { return template; }
        }

        private int virgulaPU;
        public int VirgulaPU
        {
            set { virgulaPU = value; }
            get { return virgulaPU; }
        }

        /// <summary>
        /// The constructor creates this with 8 bytes. The MAC setter can swap in any array, but
        /// TemRadio, StringMAC and ToXML read indexes 0 to 7, so a shorter array makes them throw.
        /// </summary>
        private byte[] MACbytes;
        /// <summary>
        /// Stops at the first nonzero byte and returns true; it returns false only if all eight
        /// bytes are zero.
        /// </summary>
        public bool TemRadio
        {
            get
            {
                bool Retorno = false;

                for (int i = 0; i < 8; i++)
                {
                   if (MACbytes[i] != 0)
                   {
                       Retorno = true;
                       break;
                   }
                }

                return Retorno;
            }

        }
        /// <summary>
        /// Writes each byte as two uppercase hex digits and puts a colon before every byte except
        /// the first. For example, bytes {1,2,3,4,5,6,7,171} give "01:02:03:04:05:06:07:AB".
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
        /// Indexes the array directly, so a Pos outside 0 to Length-1 throws
        /// IndexOutOfRangeException; the same applies to Set_MAC_Pos.
        /// </summary>
        public byte Get_MAC_Pos(Int16 Pos)
        {
            return MACbytes[Pos];
        }
        public void Set_MAC_Pos(Int16 Pos, byte value)
        {
            MACbytes[Pos] = value;
        }

        public bool Flag { get; set; }

        /// <summary>
        /// Starts as an empty list. InicializarBicos replaces it with eight fresh nozzles, and the
        /// setter can replace it with any list.
        /// </summary>
        private List<Hiro.Classes.Bico> bicos;
        public List<Hiro.Classes.Bico> Bicos 
        {
            set { bicos = value; }
            get { return bicos; }
        }

        public int SinalRadio { get; set; }

        //Indica se a bomba está com o WiFi desligado
        public bool SemWiFi
        {
            get 
            {
                // True if at least one nozzle has the SemWiFi status; an empty list gives false.
                return bicos.Exists(delegate(Hiro.Classes.Bico bc) { return bc.Status == Hiro.Enumeracoes.EStatusBico.SemWiFi; });
            }
        }

        public bool TemLeitor1 { get; set; }
        public bool TemLeitor2 { get; set; }

        public string VersaoLeitor1 { get; set; }
        public string VersaoLeitor2 { get; set; }

        /// <summary>
        /// Leaves the operation mode and template null and the nozzle list empty. Only the model,
        /// the error helper and the 8-byte MAC buffer are created here.
        /// </summary>
        public Bomba()
        {
            modelo = new ModeloBomba();
            operacao = new Operacao();

            bicos = new List<Hiro.Classes.Bico>();

            MACbytes = new byte[8];
        }

        #region Métodos

        /// <summary>
        /// Método com a lógica para Definir o Slot e o Canal
        /// </summary>
        public void SetSlotCanal(int intCanalSelecionado)
        {
            try
            {
                // Channels 1 to 16 map to four slots of four channels each: Slot = (n-1)/4 and
                // Canal = (n-1)%4, so 7 gives Slot 1, Canal 2. Any other value, including 0 or 17,
                // falls to Slot 0, Canal 0, the same as channel 1.
                switch (intCanalSelecionado)
                {
                    case (1):
                        Slot = 0;
                        Canal = 0;
                        break;                    
                    case (2):
                        Slot = 0;
                        Canal = 1;
                        break;
                    case (3):
                        Slot = 0;
                        Canal = 2;
                        break;
                    case (4):
                        Slot = 0;
                        Canal = 3;
                        break;
                    case (5):
                        Slot = 1;
                        Canal = 0;
                        break;
                    case (6):
                        Slot = 1;
                        Canal = 1;
                        break;
                    case (7):
                        Slot = 1;
                        Canal = 2;
                        break;
                    case (8):
                        Slot = 1;
                        Canal = 3;
                        break;
                    case (9):
                        Slot = 2;
                        Canal = 0;
                        break;
                    case (10):
                        Slot = 2;
                        Canal = 1;
                        break;
                    case (11):
                        Slot = 2;
                        Canal = 2;
                        break;
                    case (12):
                        Slot = 2;
                        Canal = 3;
                        break;
                    case (13):
                        Slot = 3;
                        Canal = 0;
                        break;
                    case (14):
                        Slot = 3;
                        Canal = 1;
                        break;
                    case (15):
                        Slot = 3;
                        Canal = 2;
                        break;
                    case (16):
                        Slot = 3;
                        Canal = 3;
                        break;
                    default:
                        Slot = 0;
                        Canal = 0;
                        break;
                }
            }
            catch (Exception ex)
            {
                // A message that already contains "Erro:" is passed through unchanged, so nested
                // wrapping does not stack. Any other message is formatted with this namespace,
                // type and method name.
                string strMensagemErro;

                if (ex.Message.Contains("Erro:"))
                {
                    strMensagemErro = ex.Message;
                }
                else
                {
                    strMensagemErro = operacao.GetMensagemDeErro(ex, "Erro ao definir o slot e o canal", GetType().Namespace, GetType().ToString(), "SetSlotCanal");
                }

                throw new Exception(strMensagemErro);
            }
        }
        public int GetSlotCanal()
        {
            // Reverses SetSlotCanal for channels 1 to 16: Slot 1, Canal 2 gives 1*4+2+1 = 7. After
            // an out-of-range SetSlotCanal this returns 1, not the value that was passed.
            return (Slot * 4) + Canal + 1;
        }

        /// <summary>
        /// Copia a configuração da bomba (modelo, template, canal, slot, modo de operação e casas decimais) para
        /// os seus bicos, como na adição de uma bomba ao mapa.
        /// </summary>
        public void CopiarConfiguracaoParaBicos()
        {
            // The model code is cast to char for each nozzle, so 169 becomes the char with value
            // 169. modoOperacao must be non-null, otherwise this throws on the first nozzle.
            foreach (Hiro.Classes.Bico bico in bicos)
            {
                bico.Modelo = (char)modelo.Codigo;
                bico.Template = template;
                bico.Canal = canal;
                bico.Slot = slot;
                bico.Modo = modoOperacao.Identificador;
                bico.VirgulaPU = virgulaPU;
            }
        }

        /// <summary>
        /// Método com a lógica para Adicionar, Inicializando, os bicos da bomba
        /// </summary>
        public void InicializarBicos()
        {
            // Replaces the existing list, so nozzles added or configured earlier are lost. Pump
            // settings reach the new nozzles only through a later CopiarConfiguracaoParaBicos.
            bicos = new List<Hiro.Classes.Bico>(8);

            for (int i = 0; i < 8; i++)
            {

                bicos.Add(new Hiro.Classes.Bico());

                // Convert.ToChar(int) gives the char whose code is i+1, not a digit, so the switch
                // compares against the numeric values 1 to 8. Positions 1 to 4 get logical address
                // 1 and positions 5 to 8 get address 2, each with PosicaoLogica = (position-1)%4;
                // for example, position 6 gives address 2, logical position 1.
                bicos[i].PosicaoFisica = System.Convert.ToChar(i+1);
                switch (bicos[i].PosicaoFisica)
                {
                    //Bomba Simples
                    case 1:
                        bicos[i].EnderecoLogico = 1;
                        bicos[i].PosicaoLogica = 0;
                        break;
                    case 2:
                        bicos[i].EnderecoLogico = 1;
                        bicos[i].PosicaoLogica = 1;
                        break;
                    //Bomba Dupla
                    case 3:
                        bicos[i].EnderecoLogico = 1;
                        bicos[i].PosicaoLogica = 2;
                        break;
                    case 4:
                        bicos[i].EnderecoLogico = 1;
                        bicos[i].PosicaoLogica = 3;
                        break;
                    //Bomba Quadrupla
                    case 5:
                        bicos[i].EnderecoLogico = 2;
                        bicos[i].PosicaoLogica = 0;
                        break;
                    case 6:
                        bicos[i].EnderecoLogico = 2;
                        bicos[i].PosicaoLogica = 1;
                        break;
                    //Bomba Sextupla
                    case 7:
                        bicos[i].EnderecoLogico = 2;
                        bicos[i].PosicaoLogica = 2;
                        break;
                    case 8:
                        bicos[i].EnderecoLogico = 2;
                        bicos[i].PosicaoLogica = 3;
                        break;
                }
                bicos[i].LeitorStatus = Hiro.Enumeracoes.ELeitorStatus.NL;
                // A new pump starts its nozzles locked (BicoTravado); an existing pump starts them
                // as Desconectado.
                if (NovaBomba)
                    bicos[i].Status = Hiro.Enumeracoes.EStatusBico.BicoTravado;
                else
                    bicos[i].Status = Hiro.Enumeracoes.EStatusBico.Desconectado;            
            }
        }

        /// <summary>
        /// Método com a lógica para Definir o Modelo
        /// </summary>
        public void SetModelo(ModeloBomba modelo)
        {
            this.modelo = modelo;
        }

        /// <summary>
        /// Método com a lógica para Definir o Tipo
        /// </summary>
        public void SetTipo(string strTipo)
        {
            // Only these five exact names set the type, and the match is case-sensitive, so
            // "dupla" goes to the default branch.
            switch (strTipo)
            {
                case "Simples":
                    tipo = FensaZo.Enumeracoes.EtipoBomba.Simples;
                    break;
                case "Dupla":
                    tipo = FensaZo.Enumeracoes.EtipoBomba.Dupla;
                    break;
                case "Quadrupla":
                    tipo = FensaZo.Enumeracoes.EtipoBomba.Quadrupla;
                    break;
                case "Sextupla":
                    tipo = FensaZo.Enumeracoes.EtipoBomba.Sextupla;
                    break;
                case "Octupla":
                    tipo = FensaZo.Enumeracoes.EtipoBomba.Octupla;
                    break;
                default:
                    modelo = new ModeloBomba() { Codigo = 169, Modelo = "MECANICA" }; 
                    break;
            }
        }

        /// <summary>
        /// Obtém a representação XML dos dados da Bomba
        /// </summary>
        public string ToXML()
        {
            StringBuilder XML = new StringBuilder();

            try
            {
                // Without an operation mode the result is an empty string, not a partial element.
                if (modoOperacao != null)
                {
                    //Bomba
                    XML.AppendFormat("<Bomba Codigo='{0}'>", codigo);
                    XML.AppendFormat("<Slot>{0}</Slot>", slot);
                    XML.AppendFormat("<Canal>{0}</Canal>", canal);
                    XML.AppendFormat("<Modelo>{0}</Modelo>", modelo.Modelo.ToString());
                    XML.AppendFormat("<Modo>{0}</Modo>", modoOperacao.Identificador.ToString());
                    XML.AppendFormat("<Tipo>{0}</Tipo>", tipo.ToString());
                    XML.AppendFormat("<Template>{0}</Template>", Template);
                    XML.AppendFormat("<VirgulaPU>{0}</VirgulaPU>", VirgulaPU);
                    XML.AppendFormat("<StringMAC>{0}</StringMAC>", StringMAC);
                    // Only the Bicos tags and the closing Bomba tag use AppendLine, so line breaks
                    // appear after <Bicos>, </Bicos> and </Bomba> only.
                    XML.AppendLine("<Bicos>");
                    {
                        // Writes exactly eight nozzles, so the list needs at least eight entries,
                        // as InicializarBicos creates. A shorter list throws, and the catch below
                        // rewraps that error.
                        for (int i = 0; i < 8; i++)
                        {
                            XML.Append(bicos[i].ToXML());
                        }
                    }
                    XML.AppendLine("</Bicos>");
                    XML.AppendLine("</Bomba>");
                }

                return XML.ToString();

            }
            catch (Exception ex)
            {
                string strMensagemErro;

                if (ex.Message.Contains("Erro:"))
                {
                    strMensagemErro = ex.Message;
                }
                else
                {
                    strMensagemErro = operacao.GetMensagemDeErro(ex, "Erro ao gerar a representação XML", GetType().Namespace, GetType().ToString(), "ToXML");
                }

                throw new Exception(strMensagemErro);
            }
        }
        #endregion
    }
}
