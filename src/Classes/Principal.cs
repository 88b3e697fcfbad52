/*
 * Keeps the program's shared state in one lazily created instance, which Current builds under a
 * lock on first use. The constructor starts every list and dictionary empty and points the
 * configuration folder at the documents folder common to all users. The pump map is kept
 * consistent by keeping bico numbers in 1 to 100 and pump channels in 1 to 16. The map is saved by
 * joining each device's ToXML text, checking it with SalvarXML, and read back through
 * GetBombaDoXML. Settings are read from and written to the registry in groups chosen by boolean
 * flags. Every caught exception is rethrown with the text that GetMensagem returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using FensaZo.Controls;
using FensaZo.Enumeracoes;
using Hiro.Classes;
using Hiro.Estruturas_de_Dados;
using Operacoes.Classes;

namespace FensaZo.Classes
{
    /// <summary>
    /// Estado do programa (única instância, Principal.Current): comunicação com o concentrador, mapa de bombas,
    /// templates, tabelas lidas do concentrador e configurações gravadas no registro do Windows.
    /// Os demais métodos estão nos arquivos Principal.*.cs.
    /// </summary>
    public partial class Principal
    {
        #region Constantes

        /// <summary>
        /// Chave do programa no registro (HKEY_CURRENT_USER), onde ficam os valores de EParametrosDeConfiguracao.
        /// </summary>
        private const string CHAVE_REGISTRO = @"Software\FensaZo";
        /// <summary>
        /// A value here named NOME_PROGRAMA, holding the quoted executable path, makes Windows
        /// start the program at the user's logon. SetConfiguracoesNoRegistro adds or removes it.
        /// </summary>
        private const string CHAVE_INICIAR_COM_WINDOWS = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string NOME_PROGRAMA = "FensaZo";
        /// <summary>
        /// Read from the program's own folder (AppDomain BaseDirectory), not from
        /// diretorio_configs.
        /// </summary>
        private const string ARQUIVO_MODELOS_BOMBAS = "ModelosBombas.xml";
        /// <summary>
        /// Lives in diretorio_configs, unlike the model table.
        /// </summary>
        private const string ARQUIVO_TEMPLATES = "Templates.xml";
        /// <summary>
        /// Bico numbers run from 1 to this value. GetBicosImpressoras and StartBicoTanques build
        /// lists of exactly this many positions, indexed by number - 1.
        /// </summary>
        private const int NUMERO_MAXIMO_BICOS = 100;
        /// <summary>
        /// Pump channels run from 1 to this value. GetCanalLivre searches this range.
        /// </summary>
        private const int NUMERO_MAXIMO_CANAIS = 16;
        // Canais dos dispositivos rádio: bombas 1 a 16, repetidores 17 a 24 e impressoras 25 a 40,
        // as posições que os controles leem em SinaisRadio.
        private const int PRIMEIRO_CANAL_REPETIDOR = 17;
        private const int ULTIMO_CANAL_REPETIDOR = 24;
        private const int PRIMEIRO_CANAL_IMPRESSORA = 25;
        private const int ULTIMO_CANAL_IMPRESSORA = 40;

        #endregion

        #region Enumerações

        public enum ProdutoId
        {
            HiroTank = 5
        }

        #endregion

        #region Variaveis

        /// <summary>
        /// Stays null until Current is first read.
        /// </summary>
        private static Principal current;
        private static readonly object objLockCurrent = new object();
        /// <summary>
        /// In this file it is used only by GetMensagem to build error texts.
        /// </summary>
        private Operacao operacoes;

        /// <summary>
        /// Set in the constructor. Other files combine it with fixed file names such as
        /// Frentistas.xml and Templates.xml.
        /// </summary>
        public string diretorio_configs;
        /// <summary>
        /// Base name for card files. SalvarArquivoDeCartoesH builds
        /// {NumeroSerie}-Cartoes.{tipo}.xml from it.
        /// </summary>
        public string arquivo_cartoes;
        public string arquivo_concentrador;
        /// <summary>
        /// Used both as the default name in the save dialog and in the
        /// {NumeroSerie}-MapaDeBombas.xml name.
        /// </summary>
        private string arquivo_mapa;

        #endregion

        #region Propriedades

        /// <summary>
        /// The lock makes threads that reach this at the same moment get the same instance. The
        /// private constructor leaves this getter as the only way to obtain one.
        /// </summary>
        public static Principal Current
        {
            get
            {
                lock (objLockCurrent)
                {
                    if (current == null)
                        current = new Principal();
                    return current;
                }
            }
        }

        /// <summary>
        /// Created in the constructor, so it is never null at start.
        /// </summary>
        public Hiro.Classes.Comunicacao Comunicacao { get; set; }
        /// <summary>
        /// The constructor leaves it null. SalvarMapaDeBombasNoArquivoH reads its NumeroSerie, so a
        /// value must be assigned before that call.
        /// </summary>
        public Hiro.Classes.Concentrador Concentrador { get; set; }
        public Usuario Usuario { get; set; }

        #region Mapa de bombas e dispositivos
        /// <summary>
        /// List order matters. ClonarBomba copies the last entry, and GetNumeroBomba returns an
        /// index into this list.
        /// </summary>
        public List<BombaControl> BombasControl { get; set; }
        public List<ImpressoraControl> ImpressorasControl { get; set; }
        public List<RepetidorControl> RepetidoresControl { get; set; }
        /// <summary>
        /// Filled by CarregarTemplates and written by SalvarTemplates. GetNovosTemplates compares
        /// names against it.
        /// </summary>
        public List<BombaControl> Templates { get; set; }
        public List<Bomba> Bombas { get; set; }
        /// <summary>
        /// Must be loaded (CarregarArquivoModeloBombas) before templates or a map file are read,
        /// because GetBombaDoXML looks models up by name in it.
        /// </summary>
        public List<ModeloBomba> ModelosDeBombas { get; set; }
        /// <summary>
        /// Free bico numbers in ascending order. VerificarBicosDisponiveis replaces the whole list,
        /// and ClonarBomba consumes it from the front.
        /// </summary>
        public List<int> BicosDisponiveis { get; set; }
        /// <summary>
        /// Número do bico -> canal da impressora em que ele imprime.
        /// </summary>
        public Dictionary<int, int> DictBicosImpressoras { get; set; }
        #endregion

        #region Tabelas lidas do concentrador
        /// <summary>
        /// GetBombaDoXML resolves each bico's fuel code against this list. A code not found yields
        /// a fuel that carries only the code.
        /// </summary>
        public List<SCombustivel> Combustiveis { get; set; }
        /// <summary>
        /// Código do combustível de cada um dos 16 tanques (0 = sem combustível).
        /// </summary>
        public List<int> Tanques { get; set; }
        public List<Tank> TanquesHT { get; set; }
        /// <summary>
        /// Tanque de cada bico, na posição número do bico - 1.
        /// </summary>
        public List<int> BicosTanques { get; set; }
        public List<EnvironmentSensor> Sensores { get; set; }
        /// <summary>
        /// Versões dos leitores por canal da bomba (Bomba.GetSlotCanal()).
        /// </summary>
        public Dictionary<int, List<string>> Leitores { get; set; }
        /// <summary>
        /// Replaced by CarregarArquivoDeCartoes with the contents of the chosen file.
        /// </summary>
        public List<Cartao> Cartoes { get; set; }
        public List<Frentista> Frentistas { get; set; }
        /// <summary>
        /// AdicionarAbastecimento skips any ID already present, so repeated reads of a pending
        /// fuelling add it once.
        /// </summary>
        public List<Abastecimento> Abastecimentos { get; set; }
        #endregion

        #region Configurações do registro
        /// <summary>
        /// Read and written together with DiretorioArquivo and NomeArquivo when the blnArquivo flag
        /// is passed.
        /// </summary>
        public bool GravarEmArquivo { get; set; }
        public string DiretorioArquivo { get; set; }
        public string NomeArquivo { get; set; }
        public bool IniciarComWindows { get; set; }
        public bool CarregarMapaDeBombas { get; set; }
        public bool MinimizarAutomatico { get; set; }
        public bool ConectaIniciar { get; set; }
        /// <summary>
        /// Starts true in the constructor and changes only if the registry holds a Pass_Default
        /// value.
        /// </summary>
        public bool Pass_Default { get; set; }
        /// <summary>
        /// Hash com sal (Utils.CriarHashSenha) da senha do usuário Master; versões anteriores gravavam o MD5 (Utils.CreateMD5Hash).
        /// </summary>
        public string Password { get; set; }
        public bool Uses_WiTag { get; set; }
        public bool IntegrarMedidorTanque { get; set; }
        public bool HiroFrota { get; set; }
        public bool HabAjusteMilhar { get; set; }
        #endregion

        #region Estado do programa e do concentrador
        /// <summary>
        /// Set true after a map file is loaded or a pump is cloned.
        /// </summary>
        public bool AlteracaoBombas { get; set; }
        public bool ConfigurarBico { get; set; }
        public bool HabRadio { get; set; }
        public bool HiroBloqueado { get; set; }
        public bool HiroTemSG { get; set; }
        public bool TrocaPrecoCartao { get; set; }
        public int ModoTrocaPrecoCartao { get; set; }
        public bool TX { get; set; }
        public bool RX { get; set; }
        public bool bIntegraVeeder { get; set; }
        public bool TicketComLitros { get; set; }
        public string TicketFrase { get; set; }
        public short TicketTipo { get; set; }
        public string SinaisRadio { get; set; }
        public string StatusTodosBicos { get; set; }
        public string StatusTodosLeitores { get; set; }
        public string ServidorDNS { get; set; }
        public short CanalRadio { get; set; }
        public short iInterface { get; set; }
        public int iLanIP1 { get; set; }
        public int iLanIP2 { get; set; }
        public int iLanIP3 { get; set; }
        public int iLanIP4 { get; set; }
        public SConfiguracaoTCPIP ConfiguracaoLAN { get; set; }
        public SHiroFrota dadosHiroFrota { get; set; }
        #endregion

        #endregion

        #region Construtor

        /// <summary>
        /// Every collection is created here, so callers can iterate or call Exists on them without
        /// null checks.
        /// </summary>
        private Principal()
        {
            operacoes = new Operacao();
            Comunicacao = new Hiro.Classes.Comunicacao();

            BombasControl = new List<BombaControl>();
            ImpressorasControl = new List<ImpressoraControl>();
            RepetidoresControl = new List<RepetidorControl>();
            Templates = new List<BombaControl>();
            Bombas = new List<Bomba>();
            ModelosDeBombas = new List<ModeloBomba>();
            BicosDisponiveis = new List<int>();
            DictBicosImpressoras = new Dictionary<int, int>();

            Combustiveis = new List<SCombustivel>();
            Tanques = new List<int>();
            TanquesHT = new List<Tank>();
            BicosTanques = new List<int>();
            Sensores = new List<EnvironmentSensor>();
            Leitores = new Dictionary<int, List<string>>();
            Cartoes = new List<Cartao>();
            Frentistas = new List<Frentista>();
            Abastecimentos = new List<Abastecimento>();

            // Sem configuração no registro vale a senha padrão do Master.
            Pass_Default = true;
            // Strings start empty rather than null, so calls like NomeArquivo.Contains or
            // string.IsNullOrEmpty work before any registry read.
            Password = string.Empty;
            DiretorioArquivo = string.Empty;
            NomeArquivo = string.Empty;
            TicketFrase = string.Empty;
            SinaisRadio = string.Empty;
            StatusTodosBicos = string.Empty;
            StatusTodosLeitores = string.Empty;
            ServidorDNS = string.Empty;

            // CommonDocuments is shared by all Windows users, so every user sees the same
            // configuration files.
            diretorio_configs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "FensaZo", "Configuracoes");
            arquivo_cartoes = "Cartoes";
            arquivo_concentrador = "Concentrador";
            arquivo_mapa = "MapaDeBombas";
        }

        #endregion

        #region Métodos - Bicos e canais

        /// <summary>
        /// Refaz a lista de números de bico livres (1 a 100) a partir dos bicos das bombas do mapa.
        /// </summary>
        public void VerificarBicosDisponiveis()
        {
            // Contains only numbers above 0 and may repeat a number used by two bicos.
            List<int> usados = GetNumerosDosBicos();
            List<int> disponiveis = new List<int>();

            // Example: with bicos 1, 2 and 5 in use, the list becomes 3, 4, 6, 7 … 100. Numbers
            // above 100 never appear in it.
            for (int numero = 1; numero <= NUMERO_MAXIMO_BICOS; numero++)
            {
                if (!usados.Contains(numero))
                    disponiveis.Add(numero);
            }

            // Assigned as a new list, so code still holding the old BicosDisponiveis reference
            // does not see the change.
            BicosDisponiveis = disponiveis;
        }

        /// <summary>
        /// Índice em BombasControl da bomba que tem o bico com este número; -2 quando nenhuma bomba do mapa o tem.
        /// </summary>
        public int GetNumeroBomba(int bico)
        {
            // When two pumps share a number, the first in list order is the one reported.
            for (int i = 0; i < BombasControl.Count; i++)
            {
                if (BombasControl[i].Bomba.Bicos.Exists(b => b.Numero == bico))
                    return i;
            }

            // Callers must test for -2 specifically; -1 is not the "not found" value here.
            return -2;
        }

        /// <summary>
        /// Bico do mapa com este número, ou null.
        /// </summary>
        public Bico GetBico(int numero)
        {
            foreach (BombaControl bombaControl in BombasControl)
            {
                // Returns the first match, in the same pump-then-bico order as GetNumeroBomba.
                Bico bico = bombaControl.Bomba.Bicos.Find(b => b.Numero == numero);
                if (bico != null)
                    return bico;
            }

            return null;
        }

        /// <summary>
        /// Primeiro canal de bomba (1 a 16) sem bomba no mapa; 0 quando todos estão ocupados.
        /// </summary>
        public int GetCanalLivre()
        {
            // Example: with pumps on channels 1, 2 and 4, the result is 3.
            for (int canal = 1; canal <= NUMERO_MAXIMO_CANAIS; canal++)
            {
                if (!BombasControl.Exists(b => b.Bomba.GetSlotCanal() == canal))
                    return canal;
            }

            // ClonarBomba treats this 0 as "use channel 1".
            return 0;
        }

        /// <summary>
        /// Returns the first channel from 25 to 40 that no existing printer uses, or 0 when all 16
        /// are taken. Printers still marked NovaImpressora are ignored, so a printer being added
        /// does not block a channel.
        /// </summary>
        public int GetImpressoraCanalLivre()
        {
            for (int canal = PRIMEIRO_CANAL_IMPRESSORA; canal <= ULTIMO_CANAL_IMPRESSORA; canal++)
            {
                if (!ImpressorasControl.Exists(i => !i.Impressora.NovaImpressora && i.Impressora.Canal == canal))
                    return canal;
            }

            return 0;
        }

        /// <summary>
        /// Same search over the repeater range 17 to 24, ignoring repeaters marked NovoRepetidor.
        /// Returns 0 when all 8 channels are in use.
        /// </summary>
        public int GetRepetidorCanalLivre()
        {
            for (int canal = PRIMEIRO_CANAL_REPETIDOR; canal <= ULTIMO_CANAL_REPETIDOR; canal++)
            {
                if (!RepetidoresControl.Exists(r => !r.Repetidor.NovoRepetidor && r.Repetidor.Canal == canal))
                    return canal;
            }

            return 0;
        }

        /// <summary>
        /// Canal da impressora de cada bico, na posição número do bico - 1 (0 = sem impressora).
        /// </summary>
        public List<int> GetBicosImpressoras()
        {
            // The result always has 100 entries. Example: DictBicosImpressoras {3: 25} gives [0,
            // 0, 25, 0, …].
            List<int> bicosCanais = new List<int>();

            for (int numero = 1; numero <= NUMERO_MAXIMO_BICOS; numero++)
            {
                int canal;
                bicosCanais.Add(DictBicosImpressoras.TryGetValue(numero, out canal) ? canal : 0);
            }

            return bicosCanais;
        }

        /// <summary>
        /// The inverse of GetBicosImpressoras: position i becomes bico i + 1, and zero or negative
        /// entries are dropped. Example: [0, 0, 25] gives {3: 25}. The input length is not limited
        /// to 100.
        /// </summary>
        public void SetBicosImpressoras(List<int> bicosCanais)
        {
            Dictionary<int, int> dict = new Dictionary<int, int>();

            for (int i = 0; i < bicosCanais.Count; i++)
            {
                if (bicosCanais[i] > 0)
                    dict[i + 1] = bicosCanais[i];
            }

            // Replaces the dictionary rather than merging, so bicos absent from the input lose
            // their printer.
            DictBicosImpressoras = dict;
        }

        public void ClearBicosImpressoras()
        {
            // A new empty dictionary, so GetBicosImpressoras then returns 100 zeros.
            DictBicosImpressoras = new Dictionary<int, int>();
        }

        /// <summary>
        /// Verifica se há duas bombas no mesmo canal ou dois bicos com o mesmo número; mostra o problema
        /// encontrado e retorna false.
        /// </summary>
        public bool ValidarCanaisEBicos()
        {
            try
            {
                // Compares every pair of pumps. Only the first clash found, in list order, is
                // reported.
                for (int i = 0; i < BombasControl.Count; i++)
                {
                    for (int j = i + 1; j < BombasControl.Count; j++)
                    {
                        if (BombasControl[i].Bomba.GetSlotCanal() == BombasControl[j].Bomba.GetSlotCanal())
                        {
                            MessageBox.Show(string.Format("Existe mais de uma bomba configurada no canal {0}.", BombasControl[i].Bomba.GetSlotCanal()),
                                "Validar mapa de bombas", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return false;
                        }
                    }
                }

                // Bicos numbered 0 are left out, so several unnumbered bicos do not count as
                // duplicates.
                List<int> numeros = GetNumerosDosBicos();
                // FirstOrDefault yields 0 when nothing repeats, hence the > 0 test. Example:
                // numbers [1, 2, 2, 3] give 2.
                int repetido = numeros.GroupBy(n => n).Where(g => g.Count() > 1).Select(g => g.Key).FirstOrDefault();

                if (repetido > 0)
                {
                    MessageBox.Show(string.Format("Existe mais de um bico configurado com o número {0}.", repetido),
                        "Validar mapa de bombas", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao validar os canais e os bicos do mapa de bombas", "ValidarCanaisEBicos"));
            }
        }

        /// <summary>
        /// Índice em TanquesHT do tanque com este endereço, ou -1.
        /// </summary>
        public int IndexTanqueHT(int tanque)
        {
            // Matches on the tank's Addr, not on its position in the list.
            return TanquesHT.FindIndex(t => t.Addr == tanque);
        }

        /// <summary>
        /// Inicia a relação bico-tanque com todos os bicos sem tanque.
        /// </summary>
        public void StartBicoTanques()
        {
            // 100 zeros. Position number - 1 holds the tank of that bico.
            BicosTanques = Enumerable.Repeat(0, NUMERO_MAXIMO_BICOS).ToList();
        }

        /// <summary>
        /// Shared by VerificarBicosDisponiveis and ValidarCanaisEBicos. It walks every bico of
        /// every pump and keeps duplicates so that the validation can find them.
        /// </summary>
        private List<int> GetNumerosDosBicos()
        {
            List<int> numeros = new List<int>();

            foreach (BombaControl bombaControl in BombasControl)
            {
                foreach (Bico bico in bombaControl.Bomba.Bicos)
                {
                    if (bico.Numero > 0)
                        numeros.Add(bico.Numero);
                }
            }

            return numeros;
        }

        #endregion

        #region Métodos - Modelos de bombas e templates

        /// <summary>
        /// Carrega a tabela de modelos de bombas: a interna (EModelosBombas) ou, quando o arquivo ModelosBombas.xml
        /// ao lado do programa traz uma versão igual ou mais nova, a do arquivo.
        /// </summary>
        public void CarregarArquivoModeloBombas()
        {
            try
            {
                // Starts with the built-in table. Its VersaoTabela is the value the file must
                // match or exceed.
                TabModelosBombas tabModelos = new TabModelosBombas();
                string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ARQUIVO_MODELOS_BOMBAS);

                // With no file, the built-in table stays in use.
                if (File.Exists(arquivo))
                {
                    ModeloExterno modeloExterno;
                    // The stream is closed before the version check, so the file is not held open
                    // afterwards.
                    using (FileStream fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read))
                    {
                        modeloExterno = (ModeloExterno)new XmlSerializer(typeof(ModeloExterno)).Deserialize(fs);
                    }

                    // A file with the same version also wins. Example: built-in 3 and file 3 means
                    // the file is used; file 2 means the built-in table stays. A file with no
                    // TabelaDeModelos is ignored.
                    if (modeloExterno.TabelaDeModelos != null && modeloExterno.VersaoTabela >= tabModelos.VersaoTabela)
                        tabModelos.SetExterna(modeloExterno.VersaoTabela, modeloExterno.TabelaDeModelos);
                }

                ModelosDeBombas = tabModelos.TabelaDeModelos;
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao carregar o arquivo de modelos de bombas", "CarregarArquivoModeloBombas"));
            }
        }

        /// <summary>
        /// Lê os templates do arquivo Templates.xml da pasta de configurações; sem arquivo a lista fica vazia.
        /// </summary>
        public void CarregarTemplates()
        {
            try
            {
                List<BombaControl> templates = new List<BombaControl>();
                // Read from diretorio_configs, the same path SalvarTemplates writes to.
                string arquivo = Path.Combine(diretorio_configs, ARQUIVO_TEMPLATES);

                // A missing file leaves the list empty, and that empty list still replaces
                // Templates.
                if (File.Exists(arquivo))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(arquivo);

                    // Each Bomba child of the root element becomes a template. Models and fuels
                    // are resolved with the tables loaded at this moment.
                    foreach (XmlNode node in doc.DocumentElement.SelectNodes("Bomba"))
                    {
                        BombaControl template = new BombaControl();
                        // Templates are created with Configuracao false, as GetNovosTemplates
                        // does.
                        template.Configuracao = false;
                        template.Bomba = GetBombaDoXML(node, ModelosDeBombas, Combustiveis);
                        templates.Add(template);
                    }
                }

                // Assigned only after the whole file has been parsed. A parse error throws before
                // this line, so the previous Templates remain.
                Templates = templates;
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao carregar os templates", "CarregarTemplates"));
            }
        }

        /// <summary>
        /// Grava a lista de templates no arquivo Templates.xml da pasta de configurações.
        /// Retorna false quando os dados não formam um XML válido.
        /// </summary>
        public bool SalvarTemplates()
        {
            try
            {
                // Built as text from each pump's ToXML. The declared ISO-8859-1 encoding is what
                // XmlDocument.Save writes the file with.
                StringBuilder sbSaida = new StringBuilder();
                sbSaida.Append(@"<?xml version=""1.0"" encoding=""ISO-8859-1""?>");
                sbSaida.Append("<Templates>");
                foreach (BombaControl template in Templates)
                {
                    sbSaida.Append(template.Bomba.ToXML());
                }
                sbSaida.Append("</Templates>");

                // Returns false, leaving the file untouched, when the joined text is not
                // well-formed XML.
                return SalvarXML(sbSaida.ToString(), Path.Combine(diretorio_configs, ARQUIVO_TEMPLATES));
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao salvar os templates", "SalvarTemplates"));
            }
        }

        #endregion

        #region Métodos - Arquivo do mapa de bombas

        /// <summary>
        /// Salva o mapa de bombas (bombas, impressoras com seus bicos e repetidores) num arquivo escolhido pelo usuário.
        /// Retorna false quando o usuário cancela ou quando os dados não formam um XML válido.
        /// </summary>
        public bool SalvarMapaDeBombasNoArquivo()
        {
            try
            {
                // Created first so the dialog can open directly in the configuration folder.
                Directory.CreateDirectory(diretorio_configs);
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = "Arquivos de Configuração|*.xml";
                dlg.InitialDirectory = diretorio_configs;
                dlg.FileName = arquivo_mapa + ".xml";

                // ShowDialog returns bool?, so this also treats a null result as a cancel.
                if (dlg.ShowDialog() != true)
                    return false;

                return SalvarXML(GetMapaDeBombasXML(), dlg.FileName);
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao salvar o mapa de bombas no arquivo", "SalvarMapaDeBombasNoArquivo"));
            }
        }

        /// <summary>
        /// Salva o mapa de bombas lido ou gravado no concentrador no arquivo {número de série}-MapaDeBombas.xml
        /// da pasta de configurações.
        /// </summary>
        public void SalvarMapaDeBombasNoArquivoH()
        {
            try
            {
                // Throws inside the try when Concentrador is null, and the exception is then
                // rewrapped.
                string arquivo = Path.Combine(diretorio_configs, string.Format("{0}-{1}.xml", Concentrador.NumeroSerie, arquivo_mapa));

                // This message has no "Erro:" prefix, so GetMensagem passes it on to
                // operacoes.GetMensagemDeErro instead of returning it unchanged.
                if (!SalvarXML(GetMapaDeBombasXML(), arquivo))
                    throw new Exception("A configuração não estava em um formato correto.");
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao salvar o mapa de bombas no arquivo", "SalvarMapaDeBombasNoArquivoH"));
            }
        }

        /// <summary>
        /// Carrega o mapa de bombas de um arquivo escolhido pelo usuário e marca o mapa como alterado.
        /// Retorna false quando o usuário cancela.
        /// </summary>
        public bool CarregarMapaDeBombasDoArquivo()
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Arquivos de Configuração|*.xml";
                // InitialDirectory is set only when the folder exists; otherwise the dialog uses
                // its own default.
                if (Directory.Exists(diretorio_configs))
                    dlg.InitialDirectory = diretorio_configs;

                if (dlg.ShowDialog() != true)
                    return false;

                XmlDocument doc = new XmlDocument();
                // A malformed file throws here, before any part of the current map is touched.
                doc.Load(dlg.FileName);
                XmlElement root = doc.DocumentElement;

                List<BombaControl> bombasControl = new List<BombaControl>();
                // The paths below match the layout GetMapaDeBombasXML writes: a MapaDeBombas root
                // with Bombas, Impressoras and Repetidores sections.
                foreach (XmlNode node in root.SelectNodes("Bombas/Bomba"))
                {
                    BombaControl bombaControl = new BombaControl();
                    bombaControl.Bomba = GetBombaDoXML(node, ModelosDeBombas, Combustiveis);
                    bombasControl.Add(bombaControl);
                }

                List<ImpressoraControl> impressorasControl = new List<ImpressoraControl>();
                Dictionary<int, int> bicosImpressoras = new Dictionary<int, int>();
                foreach (XmlNode node in root.SelectNodes("Impressoras/Impressora"))
                {
                    Impressora impressora = new Impressora()
                    {
                        Canal = int.Parse(node.Attributes["Canal"].Value),
                        Codigo = int.Parse(node["Codigo"].InnerText),
                        Nome = node["Nome"].InnerText,
                        MAC = GetBytesDoMAC(node["MAC"].InnerText)
                    };
                    // Each Bico listed under a printer is mapped to that printer's channel. A bico
                    // listed under two printers keeps the channel of the later one.
                    foreach (XmlNode bico in node.SelectNodes("Bicos/Bico"))
                        bicosImpressoras[int.Parse(bico.Attributes["Numero"].Value)] = impressora.Canal;
                    impressorasControl.Add(new ImpressoraControl() { Impressora = impressora });
                }

                List<RepetidorControl> repetidoresControl = new List<RepetidorControl>();
                foreach (XmlNode node in root.SelectNodes("Repetidores/Repetidor"))
                {
                    Repetidor repetidor = new Repetidor()
                    {
                        Canal = int.Parse(node.Attributes["Canal"].Value),
                        Codigo = int.Parse(node["Codigo"].InnerText),
                        MAC = GetBytesDoMAC(node["MAC"].InnerText)
                    };
                    repetidoresControl.Add(new RepetidorControl() { Repetidor = repetidor });
                }

                // All four structures are swapped in only after the whole file has parsed, so a
                // failing file leaves the current map intact.
                BombasControl = bombasControl;
                ImpressorasControl = impressorasControl;
                RepetidoresControl = repetidoresControl;
                DictBicosImpressoras = bicosImpressoras;
                // Must run after BombasControl is replaced, because it reads the bico numbers from
                // the new pumps.
                VerificarBicosDisponiveis();
                AlteracaoBombas = true;

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao carregar o mapa de bombas do arquivo", "CarregarMapaDeBombasDoArquivo"));
            }
        }

        /// <summary>
        /// Writes the layout that CarregarMapaDeBombasDoArquivo reads back. Each printer receives
        /// the 100-position bico-to-channel list so it can write the bicos that print on it.
        /// </summary>
        private string GetMapaDeBombasXML()
        {
            StringBuilder sbSaida = new StringBuilder();
            List<int> bicosCanais = GetBicosImpressoras();

            sbSaida.Append(@"<?xml version=""1.0"" encoding=""ISO-8859-1""?>");
            sbSaida.Append("<MapaDeBombas>");
            sbSaida.Append("<Bombas>");
            foreach (BombaControl bombaControl in BombasControl)
                sbSaida.Append(bombaControl.Bomba.ToXML());
            sbSaida.Append("</Bombas>");
            sbSaida.Append("<Impressoras>");
            foreach (ImpressoraControl impressoraControl in ImpressorasControl)
                sbSaida.Append(impressoraControl.Impressora.ToXML(bicosCanais));
            sbSaida.Append("</Impressoras>");
            sbSaida.Append("<Repetidores>");
            foreach (RepetidorControl repetidorControl in RepetidoresControl)
                sbSaida.Append(repetidorControl.Repetidor.ToXML());
            sbSaida.Append("</Repetidores>");
            sbSaida.Append("</MapaDeBombas>");

            return sbSaida.ToString();
        }

        /// <summary>
        /// Grava o texto XML no arquivo, criando a pasta; retorna false quando o texto não é um XML válido.
        /// </summary>
        private bool SalvarXML(string strXML, string arquivo)
        {
            XmlDocument xmDocument = new XmlDocument();

            try
            {
                // Only XmlException becomes false. Other exceptions reach the caller's catch.
                xmDocument.LoadXml(strXML);
            }
            catch (XmlException)
            {
                return false;
            }

            // Needed because SalvarMapaDeBombasNoArquivoH and SalvarTemplates do not create the
            // folder themselves.
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            // Writes the reparsed document rather than the original string.
            xmDocument.Save(arquivo);

            return true;
        }

        #endregion

        #region Métodos - Registro do Windows

        /// <summary>
        /// Lê do registro (HKEY_CURRENT_USER\Software\FensaZo) os grupos de configurações pedidos; um valor que
        /// ainda não existe mantém o valor atual.
        /// </summary>
        public void GetConfiguracoesDoRegistro(bool blnArquivo, bool blnInicializacao, bool blnPass, bool bIntegracao, bool bHiroFrota, bool bAjusteMilhar)
        {
            try
            {
                // Opened read-only. On a first run the key does not exist, and every property
                // keeps its current value.
                using (RegistryKey chave = Registry.CurrentUser.OpenSubKey(CHAVE_REGISTRO))
                {
                    if (chave == null)
                        return;

                    // Each flag selects one group of values. Example: (true, false, false, false,
                    // false, false) reads only Gravar, Caminho and Nome.
                    if (blnArquivo)
                    {
                        GravarEmArquivo = LerBool(chave, EParametrosDeConfiguracao.Gravar, GravarEmArquivo);
                        DiretorioArquivo = LerString(chave, EParametrosDeConfiguracao.Caminho, DiretorioArquivo);
                        NomeArquivo = LerString(chave, EParametrosDeConfiguracao.Nome, NomeArquivo);
                    }

                    if (blnInicializacao)
                    {
                        IniciarComWindows = LerBool(chave, EParametrosDeConfiguracao.IniciarComWindows, IniciarComWindows);
                        CarregarMapaDeBombas = LerBool(chave, EParametrosDeConfiguracao.CarregarMapa, CarregarMapaDeBombas);
                        MinimizarAutomatico = LerBool(chave, EParametrosDeConfiguracao.MinimizarAutomatico, MinimizarAutomatico);
                        ConectaIniciar = LerBool(chave, EParametrosDeConfiguracao.ConectarIniciar, ConectaIniciar);
                    }

                    if (blnPass)
                    {
                        Pass_Default = LerBool(chave, EParametrosDeConfiguracao.Pass_Default, Pass_Default);
                        Password = LerString(chave, EParametrosDeConfiguracao.Password, Password);
                    }

                    if (bIntegracao)
                    {
                        Uses_WiTag = LerBool(chave, EParametrosDeConfiguracao.Uses_WiTag, Uses_WiTag);
                        IntegrarMedidorTanque = LerBool(chave, EParametrosDeConfiguracao.IntegracaoMedidorTanque, IntegrarMedidorTanque);
                    }

                    if (bHiroFrota)
                        HiroFrota = LerBool(chave, EParametrosDeConfiguracao.HiroFrota, HiroFrota);

                    if (bAjusteMilhar)
                        HabAjusteMilhar = LerBool(chave, EParametrosDeConfiguracao.HabAjusteMilhar, HabAjusteMilhar);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao ler as configurações do registro", "GetConfiguracoesDoRegistro"));
            }
        }

        /// <summary>
        /// Grava no registro (HKEY_CURRENT_USER\Software\FensaZo) os grupos de configurações pedidos. Iniciar com o
        /// Windows também põe ou tira o programa da chave Run do usuário.
        /// </summary>
        public void SetConfiguracoesNoRegistro(bool blnArquivo, bool blnInicializacao, bool blnPass, bool bIntegracao, bool bHiroFrota, bool bAjusteMilhar)
        {
            try
            {
                // CreateSubKey opens the key for writing, or creates it when it is absent.
                using (RegistryKey chave = Registry.CurrentUser.CreateSubKey(CHAVE_REGISTRO))
                {
                    if (blnArquivo)
                    {
                        GravarValor(chave, EParametrosDeConfiguracao.Gravar, GravarEmArquivo);
                        GravarValor(chave, EParametrosDeConfiguracao.Caminho, DiretorioArquivo);
                        GravarValor(chave, EParametrosDeConfiguracao.Nome, NomeArquivo);
                    }

                    if (blnInicializacao)
                    {
                        GravarValor(chave, EParametrosDeConfiguracao.IniciarComWindows, IniciarComWindows);
                        GravarValor(chave, EParametrosDeConfiguracao.CarregarMapa, CarregarMapaDeBombas);
                        GravarValor(chave, EParametrosDeConfiguracao.MinimizarAutomatico, MinimizarAutomatico);
                        GravarValor(chave, EParametrosDeConfiguracao.ConectarIniciar, ConectaIniciar);

                        using (RegistryKey chaveRun = Registry.CurrentUser.CreateSubKey(CHAVE_INICIAR_COM_WINDOWS))
                        {
                            // The path is quoted so that a folder name with spaces is still read
                            // as a single executable path at logon.
                            if (IniciarComWindows)
                                chaveRun.SetValue(NOME_PROGRAMA, string.Format("\"{0}\"", System.Reflection.Assembly.GetEntryAssembly().Location));
                            else
                                chaveRun.DeleteValue(NOME_PROGRAMA, false);
                        }
                    }

                    if (blnPass)
                    {
                        GravarValor(chave, EParametrosDeConfiguracao.Pass_Default, Pass_Default);
                        GravarValor(chave, EParametrosDeConfiguracao.Password, Password);
                    }

                    if (bIntegracao)
                    {
                        GravarValor(chave, EParametrosDeConfiguracao.Uses_WiTag, Uses_WiTag);
                        GravarValor(chave, EParametrosDeConfiguracao.IntegracaoMedidorTanque, IntegrarMedidorTanque);
                    }

                    if (bHiroFrota)
                        GravarValor(chave, EParametrosDeConfiguracao.HiroFrota, HiroFrota);

                    if (bAjusteMilhar)
                        GravarValor(chave, EParametrosDeConfiguracao.HabAjusteMilhar, HabAjusteMilhar);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao gravar as configurações no registro", "SetConfiguracoesNoRegistro"));
            }
        }

        /// <summary>
        /// Values are stored as text by GravarValor, such as "True". Convert.ToBoolean accepts
        /// "True" and "False" in any case and throws FormatException for other text, which the
        /// caller's catch rewraps.
        /// </summary>
        private bool LerBool(RegistryKey chave, EParametrosDeConfiguracao parametro, bool valorAtual)
        {
            object valor = chave.GetValue(parametro.ToString());
            return valor == null ? valorAtual : Convert.ToBoolean(valor);
        }

        /// <summary>
        /// A missing value returns valorAtual, so an unset registry entry never overwrites a
        /// default with null.
        /// </summary>
        private string LerString(RegistryKey chave, EParametrosDeConfiguracao parametro, string valorAtual)
        {
            object valor = chave.GetValue(parametro.ToString());
            return valor == null ? valorAtual : valor.ToString();
        }

        /// <summary>
        /// Everything is stored as REG_SZ through ToString. A bool becomes "True" or "False", and
        /// null becomes an empty string.
        /// </summary>
        private void GravarValor(RegistryKey chave, EParametrosDeConfiguracao parametro, object valor)
        {
            chave.SetValue(parametro.ToString(), (valor ?? string.Empty).ToString(), RegistryValueKind.String);
        }

        #endregion

        #region Métodos - Concentrador

        /// <summary>
        /// Lê do concentrador se ele está bloqueado pelo servidor de bloqueio.
        /// </summary>
        public void VerEstadoHiroBloqueio()
        {
            // Overwrites HiroBloqueado with whatever Comunicacao reports; exceptions are not
            // caught here.
            HiroBloqueado = Comunicacao.GetEstadoBloqueio();
        }

        #endregion

        /// <summary>
        /// A message that already contains "Erro:", such as "Erro: sem comunicação com o
        /// concentrador." thrown in Principal.Cartoes.cs, is returned unchanged. Any other message
        /// goes to operacoes.GetMensagemDeErro together with this namespace, the type name and the
        /// calling method's name.
        /// </summary>
        private string GetMensagem(Exception ex, string mensagem, string metodo)
        {
            if (ex.Message.Contains("Erro:"))
                return ex.Message;

            return operacoes.GetMensagemDeErro(ex, mensagem, GetType().Namespace, GetType().ToString(), metodo);
        }
    }
}
