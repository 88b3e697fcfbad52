/*
 * Code-behind for a WPF window that lists, adds and removes card records on the device reached
 * through Principal.Comunicacao, puts a channel's card reader into and out of configuration mode,
 * drives the WiTag registration commands, and rebuilds the attendant (Frentista) registry from a
 * grid. Slow device calls run in BackgroundWorker instances held in the shared worker field. Each
 * DoWork handler fills the DataSets dsCartoes or dsFrentistas, and the completion handlers rebind
 * the grids to them. The flags loadingLeitor, loadingWiTag and deletingWiTag feed read-only bound
 * properties, so every change to a flag must be followed by SetTabLeitor or SetTabWiTag and by
 * SetStatusTabs before the bindings refresh. Saving attendants walks the grid one row per
 * DispatcherTimer tick and then reloads the tab.
 */
namespace FensaZo.Windows
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using AC.AvalonControlsLibrary.Controls;
    using Classes;
    using Controls;
    using Hiro.Classes;
    using Hiro.Enumeracoes;
    using Operacoes.Classes;
    using Brushes = System.Windows.Media.Brushes;
    using Label = System.Windows.Controls.Label;
    using MessageBox = System.Windows.MessageBox;
    using ProgressBar = System.Windows.Controls.ProgressBar;
    using StatusBar = System.Windows.Controls.Primitives.StatusBar;

    /// <summary>
    /// Interaction logic for WinCadastroDeCartao.xaml
    /// </summary>
    public partial class WinCadastroDeCartao : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for the lazy Principal property. Some handlers read this field directly
        /// (principal.Uses_WiTag, principal.HabRadio, principal.TrocaPrecoCartao), which only works
        /// because an earlier access through the property has already filled it.
        /// </summary>
        private Principal principal;
        /// <summary>
        /// Holds one table, "Cartoes", with the untyped columns Tipo, Numero, Matricula, Nome and
        /// NivelPreco in that order. IniciarDataSetCartoes replaces the whole set before each load
        /// and after a remove-all, so references to an older table are not updated.
        /// </summary>
        private DataSet dsCartoes;
        /// <summary>
        /// Holds one table, "Frentistas", with the columns Cartao, Matricula, Status, Nome and
        /// NivelPreco. dispatcherTimer_Tick reads rows by position, so ItemArray[0], [1], [3] and
        /// [4] are card, matricula, name and price level, and index 2 carries the status image.
        /// </summary>
        private DataSet dsFrentistas;
        private readonly Operacao operacoes;
        /// <summary>
        /// Shared by every background operation. Each start replaces it with a new instance, so the
        /// field refers only to the latest worker, while earlier ones keep running until their
        /// DoWork returns.
        /// </summary>
        private BackgroundWorker worker;
        /// <summary>
        /// Card type that the Cartoes property and DeveExibirMatricula act on. Most actions reload
        /// it from cmbTipo before talking to the device, and SetDataGridFrentistas forces it to
        /// Frentista.
        /// </summary>
        private ETipoCartao tipoCartao;
        /// <summary>
        /// Only its Bomba slot and channel are used. StartModoConfiguracaoDeLeitorDeCartoes sets
        /// them from the selected channel, and worker_StartConfiguracaoLeitor reads them.
        /// </summary>
        private readonly BombaControl bomba;
        /// <summary>
        /// Non-null only while a Frentista save is stepping through the grid. GetDadosFrentistas
        /// and a tab change stop it and set it back to null, which ends the save loop.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        private Concentrador concentrador;
        /// <summary>
        /// Index of the next dtgFrentistas row that the save timer will process.
        /// btnSalvarFrentistas_Click resets it to 0, and the finally block of each tick advances it
        /// by one.
        /// </summary>
        private int intRowIndex;
        /// <summary>
        /// True while the device reports card-reader configuration mode. It disables the cards,
        /// attendants and WiTag tabs through the bound properties.
        /// </summary>
        private bool loadingLeitor;
        /// <summary>
        /// True while WiTag registration mode is on, or has been requested, through
        /// StartCadastroWiTag.
        /// </summary>
        private bool loadingWiTag;
        /// <summary>
        /// True from the moment CleanCadastroWiTag starts until the device confirms the clean
        /// command.
        /// </summary>
        private bool deletingWiTag;
        /// <summary>
        /// Guards the attendants tab against re-entry. It is set when that tab starts loading or a
        /// save starts, and only worker_LerDadosFrentistasCompleted clears it; a save clears it
        /// through the reload that its final tick triggers.
        /// </summary>
        private bool bLoadingF;
        /// <summary>
        /// Set by whoever opens the window. It decides whether the card type with numeric value 100
        /// is offered in cmbTipo, and it is passed on to WinMultiploesCartoes.
        /// </summary>
        public bool TemCartaoDesconto { get; set; }

        /// <summary>
        /// Propriedade que retorna a visibilidade da imagem de mensagem aguarde
        /// </summary>
        public Visibility LoadingLeitor
        {
            // Raised through SetTabLeitor, because the property has no setter of its own.
            get { return loadingLeitor ? Visibility.Visible : Visibility.Hidden; }
        }

        /// <summary>
        /// Same flag as LoadingLeitor, exposed as a bool for bindings that need one.
        /// </summary>
        public bool IsLoadingLeitor
        {
            get { return loadingLeitor; }
        }

        public Visibility LoadingWiTag
        {
            // Visible during either WiTag operation, so one indicator covers both starting
            // registration and cleaning.
            get { return loadingWiTag || deletingWiTag ? Visibility.Visible : Visibility.Hidden; }
        }

        public bool StartLoadWiTag
        {
            // Enabled only when no WiTag start or clean is pending, which keeps the start command
            // from being sent twice.
            get { return !deletingWiTag && !loadingWiTag; }
        }

        public bool StopLoadWiTag
        {
            // True only while registration mode is on, so stop is offered only after a start has
            // succeeded.
            get { return loadingWiTag; }
        }

        public bool DeleteWiTag
        {
            // Cleaning is blocked while registration mode is active. Cleaning does not block
            // itself here; the tab lock from deletingWiTag does that.
            get { return !loadingWiTag; }
        }

        /// <summary>
        /// Propriedade que retorna a visibilidade de a guia frentistas
        /// </summary>
        public Visibility TabFrentistasVisibility
        {
            // Always Visible. The constructor still raises its change notification, and
            // Window_Loaded hides the tab item directly when Uses_WiTag is false.
            get { return Visibility.Visible; }
        }

        /// <summary>
        /// Propriedade que retorna se a guia leitura de cartões está habilitada;
        /// </summary>
        public bool TabLeitorEnabled
        {
            // The reader tab locks only for WiTag work, and stays usable during its own
            // configuration mode so the user can end it.
            get { return !(loadingWiTag || deletingWiTag); }
        }

        /// <summary>
        /// Propriedade que retorna se a guia cartões está habilitada;
        /// </summary>
        public bool TabCartoesEnabled
        {
            // Locked whenever any of the three device modes is active. TabFrentistasEnabled below
            // applies the same rule to the attendants tab.
            get { return !(loadingLeitor || loadingWiTag || deletingWiTag); }
        }

        /// <summary>
        /// Propriedade que retorna se a guia funcionários está habilitada;
        /// </summary>
        public bool TabFrentistasEnabled
        {
            get { return !(loadingLeitor || loadingWiTag || deletingWiTag); }
        }

        /// <summary>
        /// Propriedade que retorna se a guia Wi-Tag está habilitada;
        /// </summary>
        public bool TabWiTagEnabled
        {
            // The WiTag tab locks only while the card reader is in configuration mode.
            get { return !loadingLeitor; }
        }

        /// <summary>
        /// Propriedade que retorna a visibilidade da guia Wi-Tag;
        /// </summary>
        public Visibility TabWiTagVisibility
        {
            get
            {
                // The firmware string is parsed as an integer, and its first read triggers a
                // device query through Concentrador. For example, "173" or "180" gives Visible and
                // "172" gives Hidden. A non-numeric or null string makes int.Parse throw.
                return int.Parse(Concentrador.FirmwareAplicativo) >= 173
                           ? Visibility.Visible
                           : Visibility.Hidden;
            }
        }

        public Visibility MatriculaVisivel
        {
            // Hidden rather than Collapsed, so the grid column keeps its slot in the layout.
            get { return DeveExibirMatricula ? Visibility.Visible : Visibility.Hidden; }
        }

        private Concentrador Concentrador
        {
            get
            {
                // The first read asks the device for its version, and later reads reuse the cached
                // object. If the call returns null, the next read queries again.
                if (concentrador == null)
                {
                    concentrador = Principal.Comunicacao.GetVersaoConcentrador();
                }
                return concentrador;
            }
        }

        private Principal Principal
        {
            get
            {
                // Resolved on first use from Principal.Current and cached for the lifetime of the
                // window.
                if (principal == null)
                {
                    principal = Principal.Current;
                }

                return principal;
            }
        }

        private bool DeveExibirMatricula
        {
            get
            {
                // All three conditions must hold: file recording is on, NomeArquivo matches this
                // exact string (ordinal and case-sensitive), and the current card type is
                // Frentista. A file name that differs by a single character hides the matricula
                // UI.
                return Principal.GravarEmArquivo && Principal.NomeArquivo.Equals("bombas.ugm(Com matrícula cartão)") &&
                       tipoCartao == ETipoCartao.Frentista;
            }
        }

        private bool FirmwareAceitaNome
        {
            // Version 175 or later accepts a card name. For example, with "174" SalvarCartao uses
            // the nameless SetCadastroDeCartao, and worker_LerDadosFrentistasCompleted hides grid
            // column 2.
            get { return int.Parse(Concentrador.FirmwareAplicativo) >= 175; }
        }

        private List<Cartao> Cartoes
        {
            // Each read calls GetCartoes again. SetDataGrid and SetDataGridFrentistas read it once
            // for the null check and once more for the loop.
            get { return Principal.GetCartoes(tipoCartao); }
        }

        public WinCadastroDeCartao()
        {
            // InitializeComponent must run first so the named controls exist. The flags start
            // false, so all tabs begin enabled.
            InitializeComponent();
            bomba = new BombaControl();
            operacoes = new Operacao();
            dispatcherTimer = null;
            loadingWiTag = false;
            loadingLeitor = false;
            OnPropertyChanged("TabFrentistasVisibility");
        }

        /// <summary>
        /// Setar o status das guias
        /// </summary>
        private void SetStatusTabs()
        {
            // Must follow any change to loadingLeitor, loadingWiTag or deletingWiTag, because the
            // tab-enable properties have no setters that could raise their own notifications.
            OnPropertyChanged("TabLeitorEnabled");
            OnPropertyChanged("TabCartoesEnabled");
            OnPropertyChanged("TabFrentistasEnabled");
            OnPropertyChanged("TabWiTagEnabled");
        }

        /// <summary>
        /// Iniciar a configuração do leitor de cartões
        /// </summary>
        private void StartModoConfiguracaoDeLeitorDeCartoes()
        {
            // SelectedIndex -1 means no channel is chosen, so nothing is sent to the device.
            if (cmbCanal.SelectedIndex == -1)
            {
                MessageBox.Show(
                    "Você precisa selecionar um canal antes de iniciar a configuração.",
                    "Configuração de Leitor",
                    MessageBoxButton.OK);
            }
            else
            {
                // Channels are 1-based and the combo is 0-based. For example, index 0 selects
                // channel 1 and index 3 selects channel 4.
                bomba.Bomba.SetSlotCanal(cmbCanal.SelectedIndex + 1);

                // The start and end workers share worker_ConfiguracaoLeitorCompleted, which uses
                // loadingLeitor to tell which of the two just finished.
                worker = new BackgroundWorker { WorkerSupportsCancellation = true };
                worker.DoWork += worker_StartConfiguracaoLeitor;
                worker.RunWorkerCompleted += worker_ConfiguracaoLeitorCompleted;
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Finalizar a configuração do leitor de cartões
        /// </summary>
        private void EndModoConfiguracaoDeLeitorDeCartoes()
        {
            // No channel check is needed here, because the end command takes no slot or channel.
            worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += worker_EndConfiguracaoLeitor;
            worker.RunWorkerCompleted += worker_ConfiguracaoLeitorCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Setar a guia leitora
        /// </summary>
        private void SetTabLeitor()
        {
            // Refreshes both the indicator and the bool form of the reader flag after it changes.
            OnPropertyChanged("LoadingLeitor");
            OnPropertyChanged("IsLoadingLeitor");
        }

        /// <summary>
        /// Protegendo id dos bicos
        /// </summary>
        private void HideLabelsBicos()
        {
            // ShowBicos calls this first, so labels left over from a previously selected channel
            // disappear before the new ones are shown.
            lblBico1.Visibility = Visibility.Hidden;
            lblBico2.Visibility = Visibility.Hidden;
            lblBico3.Visibility = Visibility.Hidden;
            lblBico4.Visibility = Visibility.Hidden;
            lblBico5.Visibility = Visibility.Hidden;
            lblBico6.Visibility = Visibility.Hidden;
            lblBico7.Visibility = Visibility.Hidden;
            lblBico8.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Exibir os bicos de um determinado canal
        /// </summary>
        /// <param name="canal">Canal que será usado para filtrar os bicos</param>
        private void ShowBicos(int canal)
        {
            try
            {
                HideLabelsBicos();
                // Gets the nozzles that have a reader on this channel. Their physical positions 1
                // to 8 map onto the eight labels.
                List<Bico> bicos = Principal.GetBicosComLeitor(canal);
                foreach (Bico bico in bicos)
                {
                    // A nozzle with a position outside 1 to 8 is skipped. For example, a nozzle at
                    // PosicaoFisica 3 with Numero 12 makes lblBico3 visible with the text "12".
                    switch (bico.PosicaoFisica)
                    {
                        case 1:
                            lblBico1.Content = bico.Numero.ToString();
                            lblBico1.Visibility = Visibility.Visible;
                            break;
                        case 2:
                            lblBico2.Content = bico.Numero.ToString();
                            lblBico2.Visibility = Visibility.Visible;
                            break;
                        case 3:
                            lblBico3.Content = bico.Numero.ToString();
                            lblBico3.Visibility = Visibility.Visible;
                            break;
                        case 4:
                            lblBico4.Content = bico.Numero.ToString();
                            lblBico4.Visibility = Visibility.Visible;
                            break;
                        case 5:
                            lblBico5.Content = bico.Numero.ToString();
                            lblBico5.Visibility = Visibility.Visible;
                            break;
                        case 6:
                            lblBico6.Content = bico.Numero.ToString();
                            lblBico6.Visibility = Visibility.Visible;
                            break;
                        case 7:
                            lblBico7.Content = bico.Numero.ToString();
                            lblBico7.Visibility = Visibility.Visible;
                            break;
                        case 8:
                            lblBico8.Content = bico.Numero.ToString();
                            lblBico8.Visibility = Visibility.Visible;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;
                // This pattern repeats in every catch below: a message that already contains
                // "Erro:" is shown unchanged, and otherwise GetMensagemDeErro builds one from the
                // fallback text and the namespace, type and method names.
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                            "Erro ao buscar os bicos relacionados ao leitor deste canal.",
                                            GetType().Namespace, GetType().ToString(), "ShowBicos");
                MessageBox.Show(Mensagem, "Gerenciamento de leitor de cartões", MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Iniciar os datasets para os cartões
        /// </summary>
        private void IniciarDataSetCartoes()
        {
            // Columns are added without types, so they hold any object. Clearing DataContext
            // leaves the grid empty until a completion handler binds it to the new table.
            dsCartoes = new DataSet();
            dsCartoes.Tables.Add("Cartoes");
            dsCartoes.Tables["Cartoes"].Columns.Add("Tipo");
            dsCartoes.Tables["Cartoes"].Columns.Add("Numero");
            dsCartoes.Tables["Cartoes"].Columns.Add("Matricula");
            dsCartoes.Tables["Cartoes"].Columns.Add("Nome");
            dsCartoes.Tables["Cartoes"].Columns.Add("NivelPreco");
            dtgCartoes.DataContext = null;
            dtgCartoes.SelectionMode = DataGridSelectionMode.Single;
        }

        /// <summary>
        /// Runs inside worker_LerCadastroCartoes, off the UI thread. It fills dsCartoes only, and
        /// the grid is bound later on completion.
        /// </summary>
        private void SetDataGrid()
        {
            try
            {
                // Loads the attendant registry before the loop, so the matricula lookups below see
                // the current list.
                Principal.CarregarCadastroDeFrentistas();
                List<Cartao> cartoes = Cartoes;
                if (cartoes == null) return;
                foreach (Cartao cartao in Cartoes)
                {
                    Frentista frentista = new Frentista();
                    // MotoristaFrota cards keep the type the device reported. Any other card is
                    // relabelled with the selected type.
                    if (tipoCartao != ETipoCartao.MotoristaFrota)
                        cartao.Tipo = tipoCartao;

                    if (DeveExibirMatricula)
                    {
                        // Stored attendant codes are left-padded with zeros to 8 characters before
                        // the comparison. For example, "1234" becomes "00001234" and matches a
                        // card coded "00001234". Single throws if two attendants pad to the same
                        // code.
                        if (Principal.Frentistas.Any(f => Equals(f.Cartao.Codigo.PadLeft(8, '0'), cartao.Codigo)))
                        {
                            frentista =
                                Principal.Frentistas.Single(
                                    f => Equals(f.Cartao.Codigo.PadLeft(8, '0'), cartao.Codigo));
                        }
                    }
                    // When no attendant matches, the row takes its Matricula from a default
                    // Frentista. A level above 2 is shown as "Desconhecido": for example, 3 gives
                    // "Desconhecido" and 2 gives "2".
                    dsCartoes.Tables["Cartoes"].Rows.Add(new object[]
                                                             {
                                                                 cartao.Tipo,
                                                                 cartao.Codigo,
                                                                 frentista.Matricula,
                                                                 cartao.Nome ?? string.Empty,
                                                                 cartao.Nivel > 2 ? "Desconhecido" : cartao.Nivel.ToString()
                                                             });
                }
            }
            catch (Exception ex)
            {
                // Hands the exception up to worker_LerCadastroCartoes, whose catch shows the
                // message.
                throw ex;
            }
        }

        private void GetCadastroDeCartao()
        {
            // The management panel stays disabled until worker_LerCadastroCartoesCompleted enables
            // it again, so edits cannot run against a table that is being refilled.
            wrpGerenciar.IsEnabled = false;
            IniciarDataSetCartoes();
            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_LerCadastroCartoes;
            worker.RunWorkerCompleted += worker_LerCadastroCartoesCompleted;
            // The status bar gets a label and an indeterminate progress bar, and the completion
            // handler clears them.
            stbStatusOperacao.Items.Clear();
            Label lble = new Label { FontSize = 8, Content = "Lendo cadastro..." };
            stbStatusOperacao.Items.Add(lble);
            ProgressBar prb = new ProgressBar { Width = 230, Height = 15, IsIndeterminate = true };
            stbStatusOperacao.Items.Add(prb);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Atualizar o form
        /// </summary>
        /// <param name="blnLiberar">Valor que indica se os textbox devem ser liberados</param>
        private void AtualizarForm(bool blnLiberar)
        {
            // The three fields are always cleared. true opens them for a new card and focuses the
            // number, and false locks them and restores the idle button set.
            txtNumero.Text = string.Empty;
            txtMatricula.Text = string.Empty;
            txtNome.Text = string.Empty;

            if (blnLiberar)
            {
                txtNumero.IsEnabled = true;
                txtMatricula.IsEnabled = true;
                txtNome.IsEnabled = true;
                ConfigurarBotoesParaAdicionarCartao();
                txtNumero.Focus();
            }
            else
            {
                txtNumero.IsEnabled = false;
                txtMatricula.IsEnabled = false;
                txtNome.IsEnabled = false;
                InicializarBotoes();
            }
        }

        /// <summary>
        /// Idle state, with nothing selected. The actions that depend on a single card stay off.
        /// </summary>
        private void InicializarBotoes()
        {
            btnRefresh.IsEnabled = true;
            btnSalvar.IsEnabled = false;
            btnCancelar.IsEnabled = false;
            btnRemover.IsEnabled = false;
            btnRemoverTodos.IsEnabled = true;
            btnSalvarCartoes.IsEnabled = true;
            btnCarregarCartoes.IsEnabled = true;
        }

        /// <summary>
        /// Adding a card leaves only Salvar and Cancelar enabled, so no reload or bulk action can
        /// run during entry.
        /// </summary>
        private void ConfigurarBotoesParaAdicionarCartao()
        {
            btnRefresh.IsEnabled = false;
            btnSalvar.IsEnabled = true;
            btnCancelar.IsEnabled = true;
            btnRemover.IsEnabled = false;
            btnRemoverTodos.IsEnabled = false;
            btnSalvarCartoes.IsEnabled = false;
            btnCarregarCartoes.IsEnabled = false;
        }

        /// <summary>
        /// While a grid row is selected, only Cancelar and Remover are offered.
        /// </summary>
        private void ConfigurarBotoesParaEdicaoCartao()
        {
            btnRefresh.IsEnabled = false;
            btnSalvar.IsEnabled = false;
            btnCancelar.IsEnabled = true;
            btnRemover.IsEnabled = true;
            btnRemoverTodos.IsEnabled = false;
            btnSalvarCartoes.IsEnabled = false;
            btnCarregarCartoes.IsEnabled = false;
        }

        /// <summary>
        /// Método para Salvar
        /// </summary>
        private void SalvarCartao()
        {
            try
            {
                // Convert.ToInt16 on the boxed enum item gives its numeric value, which is cast
                // back to ETipoCartao.
                tipoCartao = (ETipoCartao)Convert.ToInt16(cmbTipo.SelectedItem);
                if (Principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    // A non-null record for this number and type means the card is already
                    // registered, so nothing is written.
                    if (Principal.Comunicacao.GetCadastroDeCartao(txtNumero.Text, tipoCartao) != null)
                    {
                        MessageBox.Show("O cartão informado já foi cadastrado", "Cadastro de Cartão.",
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }

                    if (FirmwareAceitaNome)
                    {
                        // The name is reduced to digits, ASCII letters, '.', '-' and '_' before it
                        // is sent. For example, "José Silva" becomes "JosSilva".
                        if (Principal.Comunicacao.SetCadastroDeCartaoComNome(
                            tipoCartao, txtNumero.Text, System.Text.RegularExpressions.Regex.Replace(txtNome.Text,
                                "[^0-9a-zA-Z.\\-_]", "")) != EStatusComando.Sucesso)
                        {
                            MessageBox.Show("Erro ao efetuar a operação",
                                            "Cadastro de Cartão.", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        // Firmware older than 175 gets the command without a name.
                        if (Principal.Comunicacao.SetCadastroDeCartao(tipoCartao, txtNumero.Text) !=
                            EStatusComando.Sucesso)
                        {
                            MessageBox.Show("Erro ao efetuar a operação",
                                            "Cadastro de Cartão.", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    MessageBox.Show(
                        "Cadastro de cartão efetuado com sucesso.",
                        "Cadastro de Cartão",
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                    // The matricula is linked only after the device accepted the card.
                    // SalvarFrentista returns a default Frentista when no matricula applies.
                    Frentista frentista = SalvarFrentista();
                    // Detaching and then rebinding DataContext makes the grid show the appended
                    // row. The number is upper-cased, the name is filtered the same way as on the
                    // device, and the price level is 0.
                    dtgCartoes.DataContext = null;
                    dsCartoes.Tables["Cartoes"].Rows.Add(tipoCartao,
                                                         txtNumero.Text.ToUpper(),
                                                         frentista.Matricula,
                                                         System.Text.RegularExpressions.Regex.Replace(txtNome.Text,
                                                                                                      "[^0-9a-zA-Z.\\-_]",
                                                                                                      ""), 0
                        );
                    dtgCartoes.DataContext = dsCartoes.Tables["Cartoes"];
                }
                else
                {
                    MessageBox.Show("Erro ao efetuar a operação",
                                    "Cadastro de Cartão.", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao efetuar a operação.",
                                                            GetType().Namespace, GetType().ToString(), "SalvarCartao");
                MessageBox.Show(Mensagem, "Cadastro de Cartão", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after every outcome, including the early returns, so the form always goes
                // back to its locked idle state.
                stbStatusOperacao.Items.Clear();
                AtualizarForm(false);
            }
        }

        private Frentista SalvarFrentista()
        {
            Frentista frentista = new Frentista();
            try
            {
                // A matricula of nine underscores counts as empty, so no attendant is linked.
                if (DeveExibirMatricula && !txtMatricula.Text.Equals("_________"))
                {
                    // Underscores are stripped before parsing. For example, "123______" gives
                    // matricula 123. A parse failure lands in the catch below.
                    frentista = new Frentista
                                    {
                                        Matricula = int.Parse(txtMatricula.Text.Replace("_", string.Empty)),
                                        Cartao =
                                            new Cartao
                                                {
                                                    Codigo = txtNumero.Text,
                                                    Tipo = ETipoCartao.Frentista
                                                }
                                    };
                    Principal.SetFrentista(frentista);
                    MessageBox.Show("Matrícula vínculada ao cartão com sucesso.", "Cadastro de Frentista",
                                    MessageBoxButton.OK, MessageBoxImage.None);
                }

                return frentista;
            }
            catch (Exception ex)
            {
                // On failure the error is shown and a default Frentista is returned, so
                // SalvarCartao still adds the grid row.
                MessageBox.Show(ex.Message, "Cadastro de Frentista", MessageBoxButton.OK, MessageBoxImage.Error);
                frentista = new Frentista();
                return frentista;
            }
        }

        private void RemoverCartao()
        {
            try
            {
                tipoCartao = (ETipoCartao)Convert.ToInt16(cmbTipo.SelectedItem);
                if (Principal.Comunicacao.TestarComunicacao() != EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    MessageBox.Show("Erro ao efetuar a operação", "Gerenciamento de cartões.", MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                    return;
                }
                // The device record is deleted first. The attendant link and the grid row are
                // touched only after the device reports Sucesso.
                if (Principal.Comunicacao.DeletaRegistroDeCartao(txtNumero.Text, tipoCartao) !=
                    EStatusComando.Sucesso)
                {
                    MessageBox.Show("Erro ao efetuar a operação",
                                    "Gerenciamento de cartões.", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                MessageBox.Show(
                    "Operação efetuada com sucesso.",
                    "Gerenciamento de cartões",
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
                RemoverFrentista();
                // The match is on Numero, by exact, case-sensitive comparison with the typed text.
                var rows = dsCartoes.Tables["Cartoes"].AsEnumerable().Where(i => i.Field<string>("Numero").Equals(txtNumero.Text));
                foreach (var row in rows)
                {
                    // The break stops after the first matching row. That removes one row and stops
                    // the query from being enumerated again after the table has changed.
                    dsCartoes.Tables["Cartoes"].Rows.Remove(row);
                    break;
                }

                dtgCartoes.DataContext = dsCartoes.Tables["Cartoes"];
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao efetuar a operação.",
                                                            GetType().Namespace, GetType().ToString(),
                                                            "RemoverCartao");
                MessageBox.Show(Mensagem, "Gerenciamento de cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                stbStatusOperacao.Items.Clear();
                AtualizarForm(false);
            }
        }

        private void RemoverFrentista()
        {
            try
            {
                // Skips the empty value and "0________", so no removal is attempted for them.
                if (DeveExibirMatricula && !txtMatricula.Text.Equals("_________") &&
                    !txtMatricula.Text.Equals("0________"))
                {
                    // Builds a Frentista with the same fields SalvarFrentista uses, so
                    // RemoveFrentistaByCartao receives the same shape of record.
                    Principal.RemoveFrentistaByCartao(new Frentista
                                                          {
                                                              Matricula = int.Parse(txtMatricula.Text.Replace("_", string.Empty)),
                                                              Cartao =
                                                                  new Cartao
                                                                      {
                                                                          Codigo = txtNumero.Text,
                                                                          Tipo = ETipoCartao.Frentista
                                                                      }
                                                          });
                }
            }
            catch
            {
            }
        }

        private void RemoverTodosCartoes()
        {
            try
            {
                tipoCartao = (ETipoCartao)Convert.ToInt16(cmbTipo.SelectedItem);
                if (Principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    // The overload without a number removes every record of the selected type.
                    if (Principal.Comunicacao.DeletaRegistroDeCartao(tipoCartao) == EStatusComando.Sucesso)
                    {
                        // The matricula registry holds only attendant cards, so it is emptied
                        // only when those are the ones removed.
                        if (tipoCartao == ETipoCartao.Frentista)
                        {
                            Principal.Frentistas.Clear();
                            Principal.SalvarCadastroDeFrentistas();
                        }
                        MessageBox.Show(
                        "Operação efetuada com sucesso.",
                        "Gerenciamento de cartões",
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                    }
                    else
                    {
                        MessageBox.Show("Erro ao efetuar a operação",
                                        "Gerenciamento de cartões.", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show("Erro ao efetuar a operação",
                                    "Gerenciamento de cartões.", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao efetuar a operação.",
                                                            GetType().Namespace, GetType().ToString(),
                                                            "RemoverTodosCartoes");
                MessageBox.Show(Mensagem, "Gerenciamento de cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                stbStatusOperacao.Items.Clear();
                // Replaces dsCartoes with an empty set and leaves the grid detached, whatever the
                // device answered.
                IniciarDataSetCartoes();
                AtualizarForm(false);
            }
        }

        /// <summary>
        /// Iniciar os datasets para os frentistas
        /// </summary>
        private void IniciarDataSetFrentistas()
        {
            dsFrentistas = new DataSet();
            dsFrentistas.Tables.Add("Frentistas");
            dsFrentistas.Tables["Frentistas"].Columns.Add("Cartao");
            dsFrentistas.Tables["Frentistas"].Columns.Add("Matricula");
            dsFrentistas.Tables["Frentistas"].Columns.Add("Status");
            dsFrentistas.Tables["Frentistas"].Columns.Add("Nome");
            dsFrentistas.Tables["Frentistas"].Columns.Add("NivelPreco");
            // Bound at once, but GetDadosFrentistas clears DataContext right after this call, and
            // the load completion binds it again.
            dtgFrentistas.DataContext = dsFrentistas.Tables["Frentistas"];
        }

        /// <summary>
        /// Obter imagem de acordo com o status da operação
        /// </summary>
        /// <param name="status">Valor onde: 0 imagem vazia; 1 operação bem sucedida; 2 operação mal sucedida</param>
        private BitmapImage GetImagemStatusOperacao(int status)
        {
            BitmapImage img;
            // Images are looked up in an Imagens folder under the application base directory.
            string strImagem = string.Format("{0}\\Imagens\\", AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                // Status 1 gives Confirmar.png and 2 gives Cancelar.png. Any other value, 0
                // included, gives Vazio.png.
                switch (status)
                {
                    case 1:
                        strImagem += "Confirmar.png";
                        break;
                    case 2:
                        strImagem += "Cancelar.png";
                        break;
                    default:
                        strImagem += "Vazio.png";
                        break;
                }
                img = new BitmapImage(new Uri(strImagem, UriKind.Absolute));
                return img;
            }
            catch
            {
                strImagem += "Vazio.jpg";
                img = new BitmapImage(new Uri(strImagem, UriKind.Absolute));
                return img;
            }
        }

        private void SetDataGridFrentistas()
        {
            // Forces the attendant card type, so the Cartoes property returns attendant cards
            // whatever is chosen in the cards tab.
            tipoCartao = ETipoCartao.Frentista;
            BitmapImage imgVazio = GetImagemStatusOperacao(0);
            Principal.CarregarCadastroDeFrentistas();
            List<Cartao> cartoes = Cartoes;
            if (cartoes == null) return;
            foreach (Cartao cartao in Cartoes)
            {
                Frentista frentista = new Frentista();
                cartao.Tipo = ETipoCartao.Frentista;
                // Unlike SetDataGrid, codes are compared exactly as stored, with no zero padding.
                if (
                    Principal.Frentistas.Any(
                        f => Equals(f.Cartao.Codigo, cartao.Codigo)))
                {
                    frentista =
                        Principal.Frentistas.Single(
                            f =>
                            Equals(f.Cartao.Codigo, cartao.Codigo));
                }

                // The column order matches IniciarDataSetFrentistas. Every row starts with the
                // empty status image, and the save timer later replaces it.
                dsFrentistas.Tables["Frentistas"].Rows.Add(new object[]
                                                               {
                                                                   cartao.Codigo,
                                                                   frentista.Matricula,
                                                                   imgVazio,
                                                                   cartao.Nome,
                                                                   cartao.Nivel
                                                               });
            }
        }

        /// <summary>
        /// Setar progressbar dos frentistas
        /// </summary>
        /// <param name="strMensagem">Mensagem a ser exibida na label</param>
        private void SetProgressBarFrentistas(string strMensagem)
        {
            // The attendants tab has its own status bar, stbStatus, which is separate from
            // stbStatusOperacao in the cards tab.
            stbStatus.Items.Clear();
            Label lbl = new Label { FontSize = 8, Content = strMensagem };
            stbStatus.Items.Add(lbl);
            ProgressBar prb = new ProgressBar { Width = 160, Height = 15, IsIndeterminate = true };
            stbStatus.Items.Add(prb);
        }

        /// <summary>
        /// Obter os dados dos frentistas
        /// </summary>
        private void GetDadosFrentistas()
        {
            // Stops any save in progress first. Otherwise its next tick would index rows of the
            // dataset that is about to be replaced.
            if (dispatcherTimer != null)
            {
                dispatcherTimer.Stop();
                dispatcherTimer = null;
            }
            SetProgressBarFrentistas("Lendo...");
            IniciarDataSetFrentistas();
            dtgFrentistas.DataContext = null;
            worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += worker_LerDadosFrentistas;
            worker.RunWorkerCompleted += worker_LerDadosFrentistasCompleted;
            worker.RunWorkerAsync();
        }

        private void SetTabWiTag()
        {
            // Refreshes all four WiTag bindings together, because each one depends on the same two
            // flags.
            OnPropertyChanged("LoadingWiTag");
            OnPropertyChanged("StartLoadWiTag");
            OnPropertyChanged("StopLoadWiTag");
            OnPropertyChanged("DeleteWiTag");
        }

        private void StartCadastroWiTag()
        {
            // Set before the command is sent, but it is not announced. The bindings refresh only
            // when worker_StartCadastroWiTag gets Sucesso.
            loadingWiTag = true;
            worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += worker_StartCadastroWiTag;
            // No completion handler is attached. The DoWork method raises the property changes
            // itself.
            worker.RunWorkerAsync();
        }

        private void StopCadastroWiTag()
        {
            // Cleared before the stop command is sent. The bindings refresh once the device
            // confirms.
            loadingWiTag = false;
            worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += worker_StopCadastroWiTag;
            worker.RunWorkerAsync();
        }

        private void CleanCadastroWiTag()
        {
            // Announced at once, so the tabs lock while the clean command is running.
            // worker_CleanCadastroWiTag clears the flag on success.
            deletingWiTag = true;
            SetTabWiTag();
            SetStatusTabs();
            worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += worker_CleanCadastroWiTag;
            worker.RunWorkerAsync();
        }

        #region BackgroundWorker methods

        /// <summary>
        /// Obtendo a lista de cartões
        /// </summary>
        private void worker_LerCadastroCartoes(object sender, DoWorkEventArgs e)
        {
            // Runs off the UI thread. If the device does not answer, the table stays empty and the
            // completion handler binds that empty table.
            try
            {
                if (Principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    SetDataGrid();
                }
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao buscar cadastro de cartões",
                                                            GetType().Namespace, GetType().ToString(),
                                                            "worker_LerCadastroCartoes");
                MessageBox.Show(Mensagem, "Ler cadastro de cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void worker_LerCadastroCartoesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Runs after DoWork ends, so the grid binds a table that is no longer being
                // filled.
                dtgCartoes.DataContext = dsCartoes.Tables["Cartoes"];
                stbStatusOperacao.Items.Clear();
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao executar operação",
                                                            GetType().Namespace, GetType().ToString(),
                                                            "worker_LerStatusCompleted");
                MessageBox.Show(Mensagem, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Outside the try, so the management panel is enabled again even when rebinding
            // failed.
            wrpGerenciar.IsEnabled = true;
        }

        /// <summary>
        /// Entrando no modo de configuração de leitura de cartões
        /// </summary>
        private void worker_StartConfiguracaoLeitor(object sender, DoWorkEventArgs e)
        {
            // Does nothing if the link test fails. loadingLeitor then stays false, and the
            // completion handler redraws the nozzle labels.
            try
            {
                if (Principal.Comunicacao.TestarComunicacao() != EStatusDaComunicacaoConcentrador.Comunicado) return;
                switch (Principal.Comunicacao.StartConfiguracaoDeLeitorDeCartoes(bomba.Bomba.Slot,
                                                                                 bomba.Bomba.Canal))
                {
                    case EStatusComando.Sucesso:
                        // Only a Sucesso answer sets configuration mode and locks the other tabs.
                        loadingLeitor = true;
                        SetTabLeitor();
                        SetStatusTabs();
                        break;
                    case EStatusComando.ErroParametro:
                        MessageBox.Show("Erro de parâmetro",
                                        "Configuração do leitor de cartões", MessageBoxButton.OK,
                                        MessageBoxImage.Error);
                        break;
                    case EStatusComando.ErroProcessamento:
                        MessageBox.Show("Erro no processamento", "Configuração do leitor de cartões",
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao entrar no modo de configuração do leitor de cartões",
                                                            GetType().Namespace, GetType().ToString(),
                                                            "worker_StartConfiguracaoLeitor");
                MessageBox.Show(
                    Mensagem, "Configuração do leitor de cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saindo do modo de configuração de leitura de cartões
        /// </summary>
        private void worker_EndConfiguracaoLeitor(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (Principal.Comunicacao.TestarComunicacao() != EStatusDaComunicacaoConcentrador.Comunicado) return;
                switch (Principal.Comunicacao.EndConfiguracaoDeLeitorDeCartoes())
                {
                    case EStatusComando.Sucesso:
                        // With HabRadio set, the steps are spaced by pauses of 1000, 1000, 1000
                        // and 500 ms, 3.5 s in all, on the worker thread.
                        if (principal.HabRadio) Thread.Sleep(1000);
                        loadingLeitor = false;
                        if (principal.HabRadio) Thread.Sleep(1000);
                        SetTabLeitor();
                        if (principal.HabRadio) Thread.Sleep(1000);
                        SetStatusTabs();
                        if (principal.HabRadio) Thread.Sleep(500);
                        break;
                    case EStatusComando.ErroParametro:
                        MessageBox.Show("Erro de parâmetro",
                                        "Configuração do leitor de cartões", MessageBoxButton.OK,
                                        MessageBoxImage.Error);
                        break;
                    case EStatusComando.ErroProcessamento:
                        MessageBox.Show("Erro no processamento", "Configuração do leitor de cartões",
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao sair do modo de configuração do leitor de cartões",
                                                            GetType().Namespace, GetType().ToString(),
                                                            "worker_EndConfiguracaoLeitor");
                MessageBox.Show(
                    Mensagem,
                    "Configuração do leitor de cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Após entrar ou sair do modo de configuração de leitura de cartões
        /// </summary>
        private void worker_ConfiguracaoLeitorCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // After a successful start the flag is true and the labels stay as they are. After
                // an end, or a start that failed, the nozzles of the selected channel are shown
                // again.
                if (!loadingLeitor)
                {
                    ShowBicos(cmbCanal.SelectedIndex + 1);
                }
            }
            catch (Exception ex)
            {
                string Mensagem = ex.Message.Contains("Erro:") ? ex.Message : (
                    operacoes.GetMensagemDeErro(ex, "Erro ao executar operação",
                                                    GetType().Namespace, GetType().ToString(),
                                                    "worker_ConfiguracaoLeitorCompleted"));
                MessageBox.Show(Mensagem, "Configuração de Leitores", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ler lista dos frentistas
        /// </summary>
        private void worker_LerDadosFrentistas(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (Principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    // Runs off the UI thread and only fills dsFrentistas. The completion handler
                    // does the binding.
                    SetDataGridFrentistas();
                }
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao buscar os dados dos frentistas",
                                                            GetType().Namespace, GetType().ToString(),
                                                            "worker_LerDadosFrentistas");
                MessageBox.Show(Mensagem, "Gerenciar Frentistas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Obter lista de dados de frentistas
        /// </summary>
        private void worker_LerDadosFrentistasCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                stbStatus.Items.Clear();
                // Binds the freshly filled table, then sets the matricula column by
                // MatriculaVisivel and column 2 by the firmware check.
                dtgFrentistas.DataContext = dsFrentistas.Tables["Frentistas"];
                dtgFrentistas.Columns[1].Visibility = MatriculaVisivel;
                dtgFrentistas.Columns[2].Visibility = FirmwareAceitaNome
                                                          ? Visibility.Visible
                                                          : Visibility.Hidden;
                dtgFrentistas.UpdateLayout();
                // Clears the re-entry guard, so the tab can reload again and a new save can start.
                bLoadingF = false;
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao buscar os dados dos frentistas",
                                                            GetType().Namespace, GetType().ToString(),
                                                            "worker_LerDadosFrentistasCompleted");
                MessageBox.Show(Mensagem, "Gerenciar Frentistas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Entrando no modo de configuração de cadastro de Wi-Tag
        /// </summary>
        private void worker_StartCadastroWiTag(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (Principal.Comunicacao.TestarComunicacao() != EStatusDaComunicacaoConcentrador.Comunicado) return;
                switch (Principal.Comunicacao.StartCadastroWiTag())
                {
                    case EStatusComando.Sucesso:
                        // A Sucesso answer confirms registration mode and locks the reader, cards
                        // and attendants tabs.
                        loadingWiTag = true;
                        SetTabWiTag();
                        SetStatusTabs();
                        break;
                    case EStatusComando.ErroParametro:
                        MessageBox.Show("Erro de parâmetro",
                            "Configuração de Wi-Tag", MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        break;
                    case EStatusComando.ErroProcessamento:
                        MessageBox.Show("Erro no processamento", "Configuração de Wi-Tag",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                string Mensagem = ex.Message.Contains("Erro:") ? ex.Message : (
                    operacoes.GetMensagemDeErro(ex, "Erro ao entrar no modo de configuração de Wi-Tag", 
                                                    GetType().Namespace, GetType().ToString(),
                                                    "worker_StartConfiguracaoWiTag"));
                MessageBox.Show(Mensagem, "Configuração de  Wi-Tag", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saindo do modo de configuração de cadastro de Wi-Tag
        /// </summary>
        private void worker_StopCadastroWiTag(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (Principal.Comunicacao.TestarComunicacao() != EStatusDaComunicacaoConcentrador.Comunicado) return;
                switch (Principal.Comunicacao.StopCadastroWiTag())
                {
                    case EStatusComando.Sucesso:
                        // A Sucesso answer confirms the stop and unlocks the other tabs.
                        loadingWiTag = false;
                        SetTabWiTag();
                        SetStatusTabs();
                        break;
                    case EStatusComando.ErroParametro:
                        MessageBox.Show("Erro de parâmetro",
                            "Configuração de Wi-Tag", MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        break;
                    case EStatusComando.ErroProcessamento:
                        MessageBox.Show("Erro no processamento", "Configuração de Wi-Tag",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                string Mensagem = ex.Message.Contains("Erro:") ? ex.Message : (
                    operacoes.GetMensagemDeErro(ex, "Erro ao sair do modo de configuração de Wi-Tag",
                                                    GetType().Namespace, GetType().ToString(),
                                                    "worker_StopConfiguracaoWiTag"));
                MessageBox.Show(Mensagem, "Configuração de  Wi-Tag", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Limpando a configuração de Wi-Tag no concentrador
        /// </summary>
        private void worker_CleanCadastroWiTag(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (Principal.Comunicacao.TestarComunicacao() != EStatusDaComunicacaoConcentrador.Comunicado) return;
                switch (Principal.Comunicacao.CleanCadastroWiTag())
                {
                    case EStatusComando.Sucesso:
                        // Only a Sucesso answer clears deletingWiTag. On any other answer the
                        // WiTag tab stays in its cleaning state.
                        deletingWiTag = false;
                        SetTabWiTag();
                        SetStatusTabs();
                        break;
                    case EStatusComando.ErroParametro:
                        MessageBox.Show("Erro de parâmetro",
                            "Configuração de Wi-Tag", MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        break;
                    case EStatusComando.ErroProcessamento:
                        MessageBox.Show("Erro no processamento", "Configuração de Wi-Tag",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                string Mensagem = ex.Message.Contains("Erro:") ? ex.Message : (
                    operacoes.GetMensagemDeErro(ex, "Erro ao limpar a configuração de Wi-Tag",
                                                    GetType().Namespace, GetType().ToString(),
                                                    "worker_CleanCadastroWiTag"));
                MessageBox.Show(Mensagem, "Configuração de  Wi-Tag", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Events

        #region All Events

        /// <summary>
        /// Ocorre quando uma propriedade do objeto é alterada
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Método que desperta o comando para alteração de propriedades de controles
        /// </summary>
        /// <param name="propertyName">Nome da propriedade</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local keeps a subscriber that leaves between the null check
            // and the call from causing a null invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Ocorre quando o form é carregado
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            dtgFrentistas.ColumnHeaderStyle = (Style)FindResource("AppColumnHeaderStyle");
            dtgFrentistas.AlternatingRowBackground = Brushes.LightBlue;
            cmbTipo.Items.Clear();
            Array values = Enum.GetValues(typeof(ETipoCartao));
            foreach (var value in values)
            {
                // Every card type is listed except value 100, which is added only when
                // TemCartaoDesconto is set and ModoTrocaPrecoCartao is 1. Because of the
                // short-circuit, Principal is not touched here when TemCartaoDesconto is false.
                if (Convert.ToInt32(value) != 100 || (TemCartaoDesconto && Principal.ModoTrocaPrecoCartao == 1)) cmbTipo.Items.Add(value);
            }
            IniciarDataSetCartoes();
            HideLabelsBicos();
            InicializarBotoes();
            // This is also the first access through the Principal property, and it fills the
            // principal field that the next line reads directly.
            Principal.Concentrador = null;
            if (!principal.Uses_WiTag)
            {
                // The attendants tab is hidden when Uses_WiTag is false. The WiTag tab item is
                // hidden in either case.
                tbiFrentistas.Visibility = Visibility.Hidden;
            }
            tbiWiTag.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Ocorre para cada intervalo de timer definido pelo usuário
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            DataRowView item;
            // Starts with the empty image. A successful row switches it to the confirm image and a
            // failed row to the cancel image.
            BitmapImage imgStatus = GetImagemStatusOperacao(0);
            try
            {
                // One row is handled per tick. The zero interval lets ticks follow each other as
                // fast as the dispatcher runs them, and the UI stays responsive between rows.
                if (intRowIndex < dtgFrentistas.Items.Count)
                {
                    item = (DataRowView)dtgFrentistas.Items[intRowIndex];
                    // Underscores are removed from the matricula before parsing, so "45_______"
                    // gives 45. The card level and NivelPreco come from column 4 only when
                    // TrocaPrecoCartao is on; otherwise they are 0.
                    Frentista frentista = new Frentista
                                              {
                                                  Matricula =
                                                      int.Parse(item.Row.ItemArray[1].ToString().Replace("_", string.Empty)),
                                                  Cartao = new Cartao
                                                               {
                                                                   Codigo = item.Row.ItemArray[0].ToString(),
                                                                   Tipo = ETipoCartao.Frentista,
                                                                   Nome = item.Row.ItemArray[3].ToString(),
                                                                   Nivel = Principal.TrocaPrecoCartao ? short.Parse(item.Row.ItemArray[4].ToString()) : (short)0
                                                               },
                                                  NivelPreco = Principal.TrocaPrecoCartao ? int.Parse(item.Row.ItemArray[4].ToString()) : 0
                                              };
                    // A row that throws above is not added, so the rebuilt registry holds only the
                    // rows that parsed.
                    Principal.Frentistas.Add(frentista);
                    imgStatus = GetImagemStatusOperacao(1);
                }
                else
                {
                    // After the last row, the timer stops, the registry is saved, cards are
                    // updated on firmware that accepts names, and the tab is reloaded; that reload
                    // also clears bLoadingF.
                    dispatcherTimer.Stop();
                    stbStatus.Items.Clear();
                    Principal.SalvarCadastroDeFrentistas();
                    if (FirmwareAceitaNome)
                    {
                        Principal.AtualizarCartoesFrentistas();
                    }

                    GetDadosFrentistas();
                }
            }
            catch
            {
                imgStatus = GetImagemStatusOperacao(2);
            }
            finally
            {
                // Skipped on the final tick, when the index has passed the last row.
                if (intRowIndex < dtgFrentistas.Items.Count)
                {
                    item = (DataRowView)dtgFrentistas.Items[intRowIndex];
                    // Underscores in the card code become zeros and the code is padded to 8
                    // characters. For example, "12_4" becomes "1204" and then "00001204".
                    dsFrentistas.Tables["Frentistas"].Rows[intRowIndex]["Cartao"] = item.Row.ItemArray[0].ToString().Replace('_', '0').PadLeft(8, '0');
                    dsFrentistas.Tables["Frentistas"].Rows[intRowIndex]["Matricula"] = item.Row.ItemArray[1].ToString().Replace('_', '0');
                    dsFrentistas.Tables["Frentistas"].Rows[intRowIndex]["Nome"] = item.Row.ItemArray[3].ToString().Replace('_', '0');
                    dsFrentistas.Tables["Frentistas"].Rows[intRowIndex]["Status"] = imgStatus;
                    dsFrentistas.Tables["Frentistas"].Rows[intRowIndex]["NivelPreco"] = item.Row.ItemArray[4].ToString();
                    // Detaching and then rebinding makes the grid repaint the updated status image
                    // and values before the index moves on.
                    dtgFrentistas.DataContext = null;
                    dtgFrentistas.DataContext = dsFrentistas.Tables["Frentistas"];
                    dtgFrentistas.UpdateLayout();
                    intRowIndex++;
                }
            }
        }

        /// <summary>
        /// Ocorre quando o botão atualizar é pressionado
        /// </summary>
        private void btnAtualizarFrentistas_Click(object sender, RoutedEventArgs e)
        {
            GetDadosFrentistas();
        }

        /// <summary>
        /// Ocorre quando o botão salvar frentistas é pressionado
        /// </summary>
        private void btnSalvarFrentistas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Ignored while a load or another save holds the guard.
                if (bLoadingF) return;
                bLoadingF = true;
                // Replaces the whole registry, so after the save it holds only what the grid rows
                // produce.
                Principal.Frentistas = new List<Frentista>();
                SetProgressBarFrentistas("Salvando");
                intRowIndex = 0;
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += dispatcherTimer_Tick;
                // An interval of zero makes each tick run as soon as the dispatcher is idle.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 0);
                dispatcherTimer.Start();
            }
            catch (Exception ex)
            {
                operacoes.GetMensagemDeErro(ex, "Erro ao setar o valor dos bicos.",
                                            GetType().Namespace, GetType().ToString(), "btnSalvarFrentistas_Click");
                MessageBox.Show("Erro ao salvar cadastro de frentistas.", "Gerenciar Frentistas", MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ocorre quando um item da guia principal é selecionado
        /// </summary>
        private void tbcOpcoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that bubbles up from selectors inside the tabs.
            // Changes from these combos and grids are ignored, so only a real tab switch gets past
            // this check.
            if (!(e.OriginalSource == cmbCanal ||
                e.OriginalSource == cmbTipo ||
                (e.OriginalSource is Control && ((Control)e.OriginalSource).Name == "cmbNivelPreco") ||
                e.OriginalSource == dtgFrentistas ||
                e.OriginalSource == dtgCartoes))
            {
                // Leaving or switching tabs stops any attendant save that is stepping through
                // rows.
                if (dispatcherTimer != null)
                {
                    dispatcherTimer.Stop();
                    dispatcherTimer = null;
                }
                switch (tbcOpcoes.SelectedIndex)
                {
                    case 1:
                        AtualizarForm(false);
                        tipoCartao = ETipoCartao.Frentista;
                        // Setting an index that is already selected raises no event. When index 1
                        // is already chosen, the type handler is called directly, with null event
                        // args.
                        if (cmbTipo.SelectedIndex == 1)
                        {
                            cmbTipo_SelectionChanged(cmbTipo, null);
                        }
                        else
                        {
                            cmbTipo.SelectedIndex = 0;
                        }
                        break;
                    // Column 3 of the attendants grid is shown only when TrocaPrecoCartao is on.
                    // bLoadingF is set before loading, so selecting the tab again does not start a
                    // second read.
                    case 3:
                        if (!bLoadingF)
                        {
                            dtgFrentistas.Tag = Principal.TrocaPrecoCartao ? "1" : "0";
                            dtgFrentistas.Columns[3].Visibility = dtgFrentistas.Tag.Equals("1")
                                                                  ? Visibility.Visible
                                                                  : Visibility.Hidden;
                            bLoadingF = true;
                            GetDadosFrentistas();
                        }
                        break;
                    default:
                        // Other tabs reset the channel, which fires cmbCanal_SelectionChanged with
                        // canal 0, and then hide all nozzle labels.
                        cmbCanal.SelectedIndex = -1;
                        HideLabelsBicos();
                        break;
                }
            }
        }

        /// <summary>
        /// Ocorre quando o tipo de cartão é selecionado
        /// </summary>
        private void cmbTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tipoCartao = (ETipoCartao)Convert.ToInt16(cmbTipo.SelectedItem);
            switch (tipoCartao)
            {
                case ETipoCartao.SmartCard:
                    dtgCartoes.Tag = "1";
                    btnRemoverTodos.IsEnabled = true;
                    btnMultiplos.IsEnabled = true;
                    dtgCartoes.Columns[0].Visibility = Visibility.Hidden;
                    dtgCartoes.Columns[2].Visibility = Visibility.Hidden;
                    dtgCartoes.Columns[3].Visibility = Visibility.Hidden;
                    break;
                case ETipoCartao.CEM:
                case ETipoCartao.DriveCarPetro:
                    dtgCartoes.Tag = "0";
                    MessageBox.Show("Recurso não está disponível.");
                    try
                    {
                        // These types are refused and the previous item is selected again. That
                        // fires this handler once more with the old type and reloads. With no
                        // previous item, or with null args, it falls back to index 0.
                        cmbTipo.SelectedItem = e.RemovedItems[0];
                    }
                    catch (Exception)
                    {
                        cmbTipo.SelectedIndex = 0;
                    }
                    return;
                case ETipoCartao.AbastecimentoInterno:
                    dtgCartoes.Tag = "0";
                    btnRemoverTodos.IsEnabled = true;
                    btnMultiplos.IsEnabled = true;
                    dtgCartoes.Columns[0].Visibility = Visibility.Hidden;
                    dtgCartoes.Columns[3].Visibility = Visibility.Visible;
                    break;
                case ETipoCartao.Frentista:
                    // For attendants the column-4 flag is "1" only when TrocaPrecoCartao is on and
                    // ModoTrocaPrecoCartao is 0. Any other combination gives "0".
                    dtgCartoes.Tag = principal.TrocaPrecoCartao ? (Principal.ModoTrocaPrecoCartao == 0 ? "1" : "0") : "0";
                    btnRemoverTodos.IsEnabled = true;
                    btnMultiplos.IsEnabled = true;
                    dtgCartoes.Columns[0].Visibility = Visibility.Hidden;
                    dtgCartoes.Columns[2].Visibility = MatriculaVisivel;
                    dtgCartoes.Columns[3].Visibility = Visibility.Visible;
                    break;
                default:
                    dtgCartoes.Tag = "0";
                    btnRemoverTodos.IsEnabled = false;
                    btnMultiplos.IsEnabled = false;
                    dtgCartoes.Columns[0].Visibility = Visibility.Visible;
                    dtgCartoes.Columns[2].Visibility = Visibility.Hidden;
                    dtgCartoes.Columns[3].Visibility = Visibility.Hidden;
                    break;
            }
            dtgCartoes.Columns[4].Visibility = (dtgCartoes.Tag.ToString().Equals("1"))
                                                                   ? Visibility.Visible
                                                                   : Visibility.Hidden;
            // Starts the background reload for the chosen type before the layout below is
            // adjusted.
            GetCadastroDeCartao();
            wrpNome.IsEnabled = false;
            wrpNome.Visibility = Visibility.Hidden;
            wrpMatricula.IsEnabled = false;
            wrpMatricula.Visibility = Visibility.Hidden;
            // Shows the matricula row only under DeveExibirMatricula, and changes the grid height
            // and panel margins so the panels do not overlap.
            if (DeveExibirMatricula)
            {
                wrpMatricula.IsEnabled = true;
                wrpMatricula.Visibility = Visibility.Visible;
                dtgCartoes.Height = 195;
                wrpMatricula.Margin = new Thickness(0, -27, 0, 0);
                wrpGerenciar.Margin = new Thickness(0, 0, 0, 0);
            }
            else
            {
                dtgCartoes.Height = 205;
                wrpMatricula.Margin = new Thickness(0, 0, 0, 0);
                wrpGerenciar.Margin = new Thickness(0, -50, 0, 0);
            }
        }

        /// <summary>
        /// Ocorre quando o botão salvar cartão é pressionado
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SalvarCartao();
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao efetuar a operação.",
                                                            GetType().Namespace, GetType().ToString(), "btnSalvar_Click");
                MessageBox.Show(Mensagem, "Gerenciamento de cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ocorre quando o botão cancelar é pressionado
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            AtualizarForm(false);
        }

        /// <summary>
        /// Ocorre quando o botão remover cartão é pressionado
        /// </summary>
        private void btnRemover_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RemoverCartao();
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao efetuar a operação.",
                                                            GetType().Namespace, GetType().ToString(), "btnRemover_Click");
                MessageBox.Show(Mensagem, "Gerenciamento de cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ocorre quando o botão remover todos é pressionado
        /// </summary>
        private void btnRemoverTodos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RemoverTodosCartoes();
            }
            catch (Exception ex)
            {
                string Mensagem;
                if (ex.Message.Contains("Erro:")) Mensagem = ex.Message;
                else Mensagem = operacoes.GetMensagemDeErro(ex,
                                                            "Erro ao efetuar a operação.",
                                                            GetType().Namespace, GetType().ToString(),
                                                            "btnRemoverTodos_Click");
                MessageBox.Show(Mensagem, "Gerenciamento de cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ocorre quando o botão ler cartões é pressionado
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Reads the type again from the combo, because other paths may have changed
            // tipoCartao, for example to Frentista.
            tipoCartao = (ETipoCartao)Convert.ToInt16(cmbTipo.SelectedItem);
            GetCadastroDeCartao();
        }

        /// <summary>
        /// Ocorre quando o botão carregar cartões é pressionado
        /// </summary>
        private void btnCarregarCartoes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                tipoCartao = (ETipoCartao)Convert.ToInt16(cmbTipo.SelectedItem);
                // Loads the file for the selected type into Principal, then refreshes the grid
                // through the normal background read.
                Principal.CarregarArquivoDeCartoes(tipoCartao);
                GetCadastroDeCartao();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Carregar arquivo de cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ocorre quando o botão Salvar cartões é pressionado
        /// </summary>
        private void btnSalvarCartoes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // false here and true in the TXT handler below select the output that
                // SalvarArquivoDeCartoes writes.
                Principal.SalvarArquivoDeCartoes((ETipoCartao)Convert.ToInt16(cmbTipo.SelectedItem), false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Salvar arquivo de cartões XML", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ocorre quando o botão Salvar cartões TXT é pressionado
        /// </summary>
        private void btnSalvarCartoesTXT_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Principal.SalvarArquivoDeCartoes((ETipoCartao)Convert.ToInt16(cmbTipo.SelectedItem), true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Salvar arquivo de cartões TXT", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ocorre quando o botão iniciar configuração de leitor de cartões é pressionado
        /// </summary>
        private void btnStartConfiguracaoDoLeitor_Click(object sender, RoutedEventArgs e)
        {
            StartModoConfiguracaoDeLeitorDeCartoes();

        }

        /// <summary>
        /// Ocorre quando o botão terminar configuração de leitor de cartões é pressionado
        /// </summary>
        private void btnEndConfiguracaoDoLeitor_Click(object sender, RoutedEventArgs e)
        {
            EndModoConfiguracaoDeLeitorDeCartoes();
        }

        /// <summary>
        /// Ocorre quando o canal é selecionado na guia leitor de cartões
        /// </summary>
        private void cmbCanal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex -1 gives canal 0. That happens whenever the default tab case clears
            // the combo.
            ShowBicos(cmbCanal.SelectedIndex + 1);
        }

        /// <summary>
        /// Ocorre quando uma linha da grid de cartões é selecionada
        /// </summary>
        private void dtgCartoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // O cartão selecionado é o que RemoverCartao remove.
            DataRowView linha = dtgCartoes.SelectedItem as DataRowView;
            // A cleared selection, for example after the grid is rebound, leaves the fields as
            // they are but still switches the buttons to edit mode.
            if (linha != null)
            {
                txtNumero.Text = linha["Numero"].ToString();
                txtMatricula.Text = linha["Matricula"].ToString();
            }
            ConfigurarBotoesParaEdicaoCartao();
        }

        /// <summary>
        /// Ocorre quando o botão novo cartão é pressionado
        /// </summary>
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            AtualizarForm(true);
        }

        /// <summary>
        /// Ocorre quando o botão adicionar múltiplos cartões é pressionado
        /// </summary>
        private void btnMultiplos_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal. When it returns, any exception from Close is ignored, and the
            // grid is reloaded to pick up cards it added.
            WinMultiploesCartoes janela = new WinMultiploesCartoes
            {
                TipoCartao = (ETipoCartao)Convert.ToInt16(cmbTipo.SelectedItem),
                TemCartaoDesconto = TemCartaoDesconto
            };
            janela.Owner = this;
            janela.ShowDialog();
            try
            {
                janela.Close();
            }
            catch
            {
            }
            GetCadastroDeCartao();
        }

        /// <summary>
        /// Ocorre quando o botão Iniciar dados Wi-Tag é pressionado
        /// </summary>
        private void btnStartCadastroWiTag_OnClick(object sender, RoutedEventArgs e)
        {
            StartCadastroWiTag();
        }

        /// <summary>
        /// Ocorre quando o botão Encerrar dados Wi-Tag é pressionado
        /// </summary>
        private void btnStopCadastroWiTag_Click(object sender, RoutedEventArgs e)
        {
            StopCadastroWiTag();
        }

        /// <summary>
        /// Ocorre quando o botão Excluir dados Wi-Tag é pressionado
        /// </summary>
        private void btnExcluirCadastroWiTag_Click(object sender, RoutedEventArgs e)
        {
            CleanCadastroWiTag();
        }

        private void txtField_KeyDown(object sender, KeyEventArgs e)
        {
            // Key handling for the input fields is shared with other windows through Utils.
            FensaZo.Classes.Utils.Controls_KeyDown(sender, e);
        }

        private void txtField_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus handling is likewise left to Utils.
            FensaZo.Classes.Utils.txtField_GotFocus(sender, e);
        }
        #endregion

        #region Helper methods

        private delegate void UpdateDataGrid(DataGrid dtgGrid);

        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);

        private delegate void CloseJanela(Window objeto);
    }
}
#endregion
