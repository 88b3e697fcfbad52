/*
 * Main window of a desktop tool that drives a fuel concentrador (the `principal.Comunicacao` link)
 * and shows its pumps, refuellings, clock and radio devices. Three paths share the link. The
 * one-second `dispatcherTimer_Tick` on the UI thread refreshes the screen and runs queued menu
 * actions. `worker_RunWorkerAtualizarTXRX` blinks the TX/RX lights and retests the connection. The
 * `WorkComTela` thread polls device registration, bico status and refuellings. Flags under
 * `objLock` coordinate them: `isLivre` is a token each path claims before using the link,
 * `isSetup` pauses polling while dialogs run, and `bDoClose` stops the loops. Connection attempts
 * run `worker_RunWorkerTentarComunicar` on a `BackgroundWorker`, then a completion handler
 * specific to the operation that started them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FensaZo.Classes;
using FensaZo.Controls;
using Hiro.Estruturas_de_Dados;
using Hiro.Classes;
using Hiro.Enumeracoes;
using FensaZo.Enumeracoes;
using System.Windows.Media;
using FensaZo.Windows;
using FensaZo.Resources;
using Operacoes.Classes;

namespace FensaZo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {  
        #region Constantes

        /// <summary>
        /// Tag values kept on `btnBuscaRadio` and in `tagBuscaRadio`. `changeRadioBtn` compares
        /// against `RADIO_TAG_END` to choose between scan mode and stop mode. While a search runs,
        /// `toggleRadioBtn` alternates the tag between `RADIO_TAG_END` and `RADIO_TAG_END2`, which
        /// swaps the button image on every `AtualizarTXRX` pass.
        /// </summary>
        private static string RADIO_TAG_START = "RadioStart";
        private static string RADIO_TAG_END = "RadioStop";
        private static string RADIO_TAG_END2 = "RadioStop2";
        #endregion

        #region Atributos

        /// <summary>
        /// Mirror of `chbApagarAbastecimentos`. The polling loops read it under `objLock` and pass
        /// it as `bApagar` to `VerificarLerAbastecimentos`, which also uses it to pick which
        /// `StatusFast` flag to test.
        /// </summary>
        private bool bApagarAbs;
        /// <summary>
        /// Shared application state taken from `Principal.Current`. It holds the pump, printer and
        /// repeater control lists, the refuelling list, the `Concentrador` version data and the
        /// `Comunicacao` link used by every path in this window.
        /// </summary>
        private Principal principal;
        /// <summary>
        /// Backing store for `dtgAbastecimentos`. `IniciarDataSetAbastecimentos` rebuilds it, and
        /// `GetAbastecimentos` appends one row per call by comparing its row count with
        /// `principal.Abastecimentos`.
        /// </summary>
        private DataSet dsAbastecimentos;
        /// <summary>
        /// One-second UI-thread timer. During a fast refuelling read,
        /// `worker_RunWorkerLerAbastecimentosCompleted` replaces it with a new timer bound to
        /// `dispatcherTimer_TickLerAbastecimentos`, and swaps a normal one back when the read ends.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        private Operacao operacoes;
        /// <summary>
        /// Created once by `InicializarWorkerTXRX`. Its loop runs until `bDoClose` is set.
        /// </summary>
        private BackgroundWorker workerTXRX;
        /// <summary>
        /// Polling thread running `WorkComTela`. It is started once by `InicializarWorkerTXRX`.
        /// </summary>
        private Thread threadWorkComTela;
        /// <summary>
        /// Fast-read dialog opened by `worker_RunWorkerLerAbastecimentosCompleted`.
        /// `GetAbastecimentos` closes it and sets it to null once the grid has caught up with the
        /// list.
        /// </summary>
        private WinOperacao operacao;
        /// <summary>
        /// Live switch that the polling loops test on every pass.
        /// `InterromperLeituraDeAbastecimentos` clears it and `IniciarLeituraDeAbastecimentos` sets
        /// it.
        /// </summary>
        private bool isToLerAbastecimentos;
        private bool isToLerStatusBicos;
        /// <summary>
        /// Restart intent, as opposed to the live flags above. The toggle buttons set it,
        /// `VerificarStatusAtualizacaoBombas` clears it, and `VerificarReiniciarLeitura` reads it
        /// under `objLock` to restart readings after an operation interrupted them.
        /// </summary>
        private bool isToLerAbastecimentos2;
        private bool isToLerStatusBicos2;
        private bool isToInterromperComunicacao;
        private bool isToEncerraForcado;
        /// <summary>
        /// Set true in the constructor. `MinimizarFormularioInativo` clears it after hiding the
        /// window and requires it to be true before hiding.
        /// </summary>
        private bool isInativo;
        /// <summary>
        /// True when `worker_RunWorkerTentarComunicar` finds a protocol below 31 on a serial link.
        /// While it is true, polling skips its work, the tick runs no queued operations and most
        /// menu buttons are disabled.
        /// </summary>
        private bool isBios;
        /// <summary>
        /// Link token shared by the UI thread and both background loops. A path claims it by
        /// testing it and setting it false in the same `objLock` block, and sets it back to true
        /// when done.
        /// </summary>
        private bool isLivre;
        /// <summary>
        /// Copied from `WindowState` by the tick. While it is true, `WorkComTela` only reads
        /// refuellings, and `worker_RunWorkerAtualizarTXRX` only sleeps.
        /// </summary>
        private bool isMinimized;
        /// <summary>
        /// Result of the last connection test. It is also cleared on purpose while long dialog
        /// sequences run, and set false when a refuelling read throws.
        /// </summary>
        private bool canComunicar;
        /// <summary>
        /// Round-robin index into `principal.BombasControl` for `VerificarLerStatusBicos`. It wraps
        /// to 0 once it reaches the list count.
        /// </summary>
        private int bomba;
        /// <summary>
        /// Call counter that spaces out radio signal queries in `VerificarLerStatusBicos`.
        /// </summary>
        private int roteador;
        /// <summary>
        /// Inactivity counter. The tick adds one per second, and mouse moves, focus and most
        /// actions reset it. Above 100 it triggers auto-minimise. While minimised, a value above 20
        /// allows one refuelling read.
        /// </summary>
        private int inativo;
        /// <summary>
        /// User on/off switch for the link, flipped by `StartStopComm`. Shutdown clears it, and
        /// every loop stops talking to the concentrador while it is false.
        /// </summary>
        private bool isCommAtiva;
        /// <summary>
        /// Re-entry guard for connection tests. `TentarComunicar` sets it, and its completion
        /// handlers or its own failure clear it. The TX/RX loop also raises it around its own
        /// `TestarComunicacao` call.
        /// </summary>
        private bool isTesting;
        /// <summary>
        /// Decides whether a reconnect reruns the full start-up load (`TentarComunicar(true)`) or
        /// only the status check.
        /// </summary>
        private bool isAlreadyConect;
        /// <summary>
        /// Shutdown signal set by `Window_Closing`. Both background loops break on it, and the tick
        /// calls `Close` again when it sees it.
        /// </summary>
        private bool bDoClose;

        /// <summary>
        /// Current tag of the radio search button, kept in a field so `toggleRadioBtn` can read it
        /// without going through the dispatcher.
        /// </summary>
        private string tagBuscaRadio = "";
        /// <summary>
        /// Single lock for every shared flag in this window. `Monitor` locks are re-entrant, so
        /// nested `lock (objLock)` blocks on the same thread, such as `Liberado` called inside one,
        /// do not block.
        /// </summary>
        private object objLock = new Object();

        /// <summary>
        /// While it is true, `Liberado` returns false and the TX/RX loop neither blinks nor tests.
        /// Handlers set it while dialogs or multi-step reads own the link.
        /// </summary>
        private bool isSetup = false;
        private bool isBuscaRadio = false;
        /// <summary>
        /// Tray icon. Its context menu item, double click and balloon click all call
        /// `icone_DoubleClick` to bring the window back.
        /// </summary>
        System.Windows.Forms.NotifyIcon icone = new System.Windows.Forms.NotifyIcon();
        private bool isToShowBalloonTip = true;
        /// <summary>
        /// Link description and firmware text, built by `SetStrMeioCom` and copied into the status
        /// bar by every `AtualizarStatus` call.
        /// </summary>
        private string strMeioCom = "";
        private string strFirmware;
        /// <summary>
        /// Time of the last tick that saw a good link. Retries wait until it is more than 12
        /// seconds old.
        /// </summary>
        private DateTime dtConex = DateTime.Now;
        /// <summary>
        /// Concentrador clock as last read. Its initial value equals `DateTime.MinValue`, and the
        /// tick treats that as "no clock yet" and greys the label.
        /// </summary>
        private DateTime dtConcentrador;
        /// <summary>
        /// Actions queued by menu buttons. The tick runs the queued one only when the link token is
        /// free, so a dialog never opens while a loop is using the link.
        /// </summary>
        private enum USER_OPERATION
        {
            NENHUMA,
            CARTOES,
            MEMORIA_ABS,
            TROCAR_PRECO,
            CONFIG_CONCENTRADOR,
            LER_ENCERRANTES,
            NIVEIS_TANQUES,
            APAGAR_ABS,
            LEITURA_RAPIDA_ABS,
            LIBERAR_ABS,
            LER_MAPABOMBAS,
            BUSCA_RADIO,
            FINAL_BUSCA_RADIO,
            ACERTAR_RELOGIO,
            ENVIAR_MAPABOMBAS,
            CONFIG_COMM,
            CAD_FROTA,
        }
        /// <summary>
        /// Single slot: a second click before the tick runs replaces the first queued action
        /// instead of adding to it.
        /// </summary>
        private USER_OPERATION pendOperation;

        /// <summary>
        /// Reply of `GetStatusFast` when `principal.HiroTemSG` is true. The code reads index 0 as
        /// the clock text, 1 and 2 as "1"/other flags for refuelling reads, 3 as all bico states
        /// and 4 as all reader states. Each use first checks `Count` so that a shorter list falls
        /// back to individual queries.
        /// </summary>
        private List<string> StatusFast;

        /// <summary>
        /// Signatures used to re-enter the same method on the control's dispatcher when it is
        /// called from a background thread.
        /// </summary>
        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);
        private delegate void SetImageValueCallback(Image imgControl, string strPropName, object objPropValue);
        private delegate void CloseJanela(Window objeto);
        private delegate void UpdateTXRX(bool blnLimpar, Image imgTX, Image imgRX);
        private delegate void AtualizaBombas_delegate();

        /// <summary>
        /// Name shown in the tray menu item and balloon text.
        /// </summary>
        public string Software
        {
            get
            {
                return "FensaZo";
            }
        }

        public bool EncerraForcado
        {
            get { return isToEncerraForcado; }
            set { isToEncerraForcado = value; }
        }

        #endregion

        /// <summary>
        /// Marks every unhandled UI-thread exception as handled, so an exception escaping an event
        /// handler does not end the process and nothing is shown for it.
        /// </summary>
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
        }

        #region Construtores

        public MainWindow()
        {
            // Must run first, because every later line touches controls created by the XAML.
            InitializeComponent();
            // Application-wide subscription, so it covers exceptions from child windows on the
            // same dispatcher too.
            System.Windows.Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            principal = Principal.Current;
            principal.VerificarBicosDisponiveis(); // Caso ocorra alguma falha no programa ou o usuário cancele a criação dos bicos, evita-se problemas se os bicos não forem criados na tela

            #region Inicializando principais atributos

            // `Loaded` does the first registry read and the optional auto-connect. `Activated`
            // frees the link token each time the window regains activation.
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
            this.Activated += new EventHandler(MainWindow_Activated);
            this.canComunicar = false;
            this.isToLerAbastecimentos = false;
            this.isToLerStatusBicos = false;
            // Starts true so the first `VerificarReiniciarLeitura` call after an operation turns
            // refuelling reading on even if the user never pressed its button.
            this.isToLerAbastecimentos2 = true;
            this.isToLerStatusBicos2 = false;
            // Created here but not started. `SetCommActive`, activation and the completion
            // handlers start it.
            this.dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // One-second interval, so `inativo` counts roughly seconds: the thresholds 100 and 20
            // become about 100 and 20 seconds.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            // Runs before `SetStrMeioCom` has ever been called, so the link and firmware labels
            // get the field defaults at this point.
            AtualizarStatus("Sem Comunicação...");
            this.operacoes = new Operacao();
            // The token starts free so the first tick can proceed.
            lock (objLock) { isLivre = true; }
            bomba = 0;
            roteador = 0;
            stpBombas.Children.Clear();
            IniciarDataSetAbastecimentos();
            dtgAbastecimentos.Cursor = Cursors.Hand;
            workerTXRX = null;
            // Set here and around dialogs elsewhere; none of the methods in this window read it.
            isToInterromperComunicacao = true;
            this.icone.Visible = true;
            this.icone.Icon = FensaZo.Resources.Icon.Icone256x256;
            this.icone.ContextMenu = new System.Windows.Forms.ContextMenu();
            this.icone.ContextMenu.MenuItems.Add("Abrir " + this.Software);
            this.icone.ContextMenu.MenuItems[0].Click += new EventHandler(icone_DoubleClick);
            this.icone.DoubleClick += new EventHandler(icone_DoubleClick);
            this.icone.BalloonTipClicked += new EventHandler(icone_DoubleClick);
            this.icone.Text = "Sistema para configuração do concentrador.";
            this.icone.BalloonTipClosed += new EventHandler(icone_BalloonTipClosed);
            inativo = 0;
            isInativo = true;
            this.principal.Usuario = null;
            isBios = false;
            this.pendOperation = USER_OPERATION.NENHUMA;
            // Parses to the same instant as `DateTime.MinValue`, the sentinel the tick compares
            // against before showing the clock.
            this.dtConcentrador = Convert.ToDateTime("01/01/0001 00:00:00");
            // Reads the checkbox's XAML default. `MainWindow_Loaded` later forces it to unchecked.
            bApagarAbs = chbApagarAbastecimentos.IsChecked == true;
            StatusFast = new List<string>();
            #endregion
        }
        #endregion

        #region Propriedades

        /// <summary>
        /// Exposes the panel that `AtualizarListaDeBombas` fills with pump, printer and repeater
        /// controls.
        /// </summary>
        public WrapPanel BombasControls
        {
            get { return this.stpBombas; }
            set { this.stpBombas = value; }
        }

        #endregion

        #region Métodos

        /// <summary>
        /// Deverá ser chamado por janelas filhas quando aconteceram alterações no mapa de bombas dentro de outra janela da aplicação.
        /// </summary>
        public void RefreshBombas()
        {
            // Uses the default `novosDisp = true`, so unregistered radio pumps keep their "new"
            // appearance.
            this.AtualizarListaDeBombas();
        }

        /// <summary>
        /// Verifica se a comunicação com o concentrador está ativa e a aplicação está autorizada a se comunicar.
        /// </summary>
        /// <returns></returns>
        public bool GetCommActive()
        {
            // Both must hold: the user switch `isCommAtiva` and a successful last test in
            // `canComunicar`.
            return canComunicar && isCommAtiva;
        }

        /// <summary>
        /// Ativa ou desativa funcionalidades para interação do usuário com a aplicação.
        /// </summary>
        /// <param name="Active"></param>
        public void SetCommActive(bool Active)
        {
            // On activation it resets inactivity, frees the token and clears `isSetup` before
            // starting the timer, so the first tick can proceed. On deactivation the order is
            // reversed: the timer stops first, so no tick runs against a disabled window.
            if (Active)
            {
                inativo = 0;
                lock (objLock) { isLivre = true; isSetup = false; }
                this.IsEnabled = true;
                dispatcherTimer.Start();
            }
            else
            {
                inativo = 0;
                dispatcherTimer.Stop();
                this.IsEnabled = false;
                // `isSetup` true also pauses the TX/RX loop and makes `Liberado` return false for
                // the polling thread.
                lock (objLock) { isLivre = false; isSetup = true; }
            }
        }

        /// <summary>
        /// Cria as colunas do DataSet de abastecimentos.
        /// </summary>
        private void IniciarDataSetAbastecimentos()
        {
            // Builds a new `DataSet` on every call. `btnApagarAbastecimentosDaGrid_Click` relies
            // on this to empty the grid.
            this.dsAbastecimentos = new DataSet();
            this.dsAbastecimentos.Tables.Add("Abastecimentos");
            // `Columns.Add(name)` creates string columns. Their order must match the object array
            // added in `GetAbastecimentos`, because rows are added by position.
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("ID");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Bico");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("ValorAbastecido");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Litros");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("ValorUnitario");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("EncerranteLitrosInicial");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("EncerranteLitros");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Data");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Funcionario");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Cliente");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Veiculo");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Motorista");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Endereco");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Status");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Combustivel");
            // Binding through `DataContext` means replacing the table here is enough to refresh
            // the grid.
            this.dtgAbastecimentos.DataContext = this.dsAbastecimentos.Tables["Abastecimentos"];
        }

        /// <summary>
        /// Atualiza a lista de bombas na janela.
        /// </summary>
        private void AtualizarListaDeBombas(bool novosDisp = true)
        {
            // Rebuilds the panel from scratch: pumps first, then printers, then repeaters. Errors
            // are rethrown with a formatted message instead of being shown.
            try
            {
                // Clearing first is required because a WPF element can belong to only one parent.
                // Adding a control that is still a child of the panel would throw.
                stpBombas.Children.Clear();
                if (principal.BombasControl != null)
                {
                    for (int i = 0; i < principal.BombasControl.Count; i++)
                    {
                        // Unregistered radio pumps only get their "new" look and signal bar. With
                        // `novosDisp` false they are treated like configured pumps and receive a
                        // code and bicos.
                        if (novosDisp && principal.BombasControl[i].Bomba.NovaBomba)
                        {
                            stpBombas.Children.Add(principal.BombasControl[i]);
                            principal.BombasControl[i].MostraNova();
                            principal.BombasControl[i].SetSinalRadio();
                            continue;
                        }
                        principal.BombasControl[i].LiberarOperacoesBicos = true;
                        // The code follows the position in the whole list, counting new entries
                        // too. For [new, A, B], A gets 1 and B gets 2.
                        principal.BombasControl[i].Bomba.Codigo = i;
                        stpBombas.Children.Add(principal.BombasControl[i]);
                        principal.BombasControl[i].SetBicos(false);
                        principal.BombasControl[i].SetLeitores();
                    }
                }

                if (principal.ImpressorasControl != null)
                {
                    for (int i = 0; i < principal.ImpressorasControl.Count; i++)
                    {
                        // New printers show data and signal but no bicos. Registered printers are
                        // also renumbered and show their bicos.
                        if (principal.ImpressorasControl[i].Impressora.NovaImpressora)
                        {
                            stpBombas.Children.Add(principal.ImpressorasControl[i]);
                            principal.ImpressorasControl[i].MostraDados();
                            principal.ImpressorasControl[i].SetSinalRadio();
                            continue;
                        }
                        principal.ImpressorasControl[i].Impressora.Codigo = i;
                        stpBombas.Children.Add(principal.ImpressorasControl[i]);
                        principal.ImpressorasControl[i].MostraDados();
                        principal.ImpressorasControl[i].SetSinalRadio();
                        principal.ImpressorasControl[i].MostraBicos();
                    }
                }

                if (principal.RepetidoresControl != null)
                {
                    for (int i = 0; i < principal.RepetidoresControl.Count; i++)
                    {
                        // Repeaters follow the same pattern without bicos.
                        if (principal.RepetidoresControl[i].Repetidor.NovoRepetidor)
                        {
                            stpBombas.Children.Add(principal.RepetidoresControl[i]);
                            principal.RepetidoresControl[i].MostraDados();
                            principal.RepetidoresControl[i].SetSinalRadio();
                            continue;
                        }
                        principal.RepetidoresControl[i].Repetidor.Codigo = i;
                        stpBombas.Children.Add(principal.RepetidoresControl[i]);
                        principal.RepetidoresControl[i].MostraDados();
                        principal.RepetidoresControl[i].SetSinalRadio();
                    }
                }
            }
            catch (Exception erro)
            {
                string strErro;
                // Shared error convention in this window: a message already containing "Erro:" is
                // treated as formatted and passed on unchanged. Anything else is wrapped by
                // `GetMensagemDeErro` with the operation text, namespace, type and method name.
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao atualizar a lista de bombas", this.GetType().Namespace, this.GetType().ToString(), "AtualizarListaDeBombas");

                // Rethrows instead of showing a box, so the caller's handler, or the global
                // dispatcher handler, decides what the user sees.
                throw new Exception(strErro);
            }

        }

        /// <summary>
        /// Adiciona na grid o próximo abastecimento lido do concentrador.
        /// </summary>
        private void GetAbastecimentos()
        {
            try
            {
                // Adds at most one refuelling per call: the next row index equals the current row
                // count. With 3 rows and 5 refuellings it adds index 3 now and index 4 on the next
                // call.
                if (this.dsAbastecimentos.Tables["Abastecimentos"].Rows.Count < this.principal.Abastecimentos.Count)
                {
                    int index = this.dsAbastecimentos.Tables["Abastecimentos"].Rows.Count;
                    // Custom formats pad the integer part to six digits because the leftmost
                    // placeholder is a 0. Value 12.5 becomes 000012.50, and litres use three
                    // decimals, so 12.5 becomes 000012.500.
                    string Valor = this.principal.Abastecimentos[index].ValorAbastecido.ToString("0#####.#0");
                    string Litros = this.principal.Abastecimentos[index].LitrosAbastecidos.ToString("0#####.##0");
                    string PreçoUnitario = this.principal.Abastecimentos[index].ValorPorLitro.ToString();
                    string EncerranteLitros = Convert.ToDecimal(this.principal.Abastecimentos[index].Bico.EncerranteLitro).ToString("0#####.#0");
                    // A dash marks a bico that has no initial reading.
                    string EncerranteLitroInicial = "-";
                    if (!string.IsNullOrEmpty(this.principal.Abastecimentos[index].Bico.EncerranteLitroInicial))
                        EncerranteLitroInicial = Convert.ToDecimal(this.principal.Abastecimentos[index].Bico.EncerranteLitroInicial).ToString("0#####.#0");
                    // Looks the bico up in the current map to get its fuel. When the map has no
                    // bico with that number, it falls back to the bico copy stored in the
                    // refuelling.
                    Bico bTemp = this.principal.GetBico(this.principal.Abastecimentos[index].Bico.Numero);
                    if (bTemp == null)
                        bTemp = this.principal.Abastecimentos[index].Bico;

                    // Values must stay in the same order as the columns created in
                    // `IniciarDataSetAbastecimentos`.
                    this.dsAbastecimentos.Tables["Abastecimentos"].Rows.Add(
                        new object[]{
                        this.principal.Abastecimentos[index].ID,
                        this.principal.Abastecimentos[index].Bico.Numero, 
                        Valor,
                        Litros,
                        PreçoUnitario,
                        EncerranteLitroInicial,
                        EncerranteLitros,
                        this.principal.Abastecimentos[index].DataHora, 
                        this.principal.Abastecimentos[index].CartaoFuncionario.Codigo,
                        this.principal.Abastecimentos[index].CartaoCliente.Codigo,
                        this.principal.Abastecimentos[index].CartaoVeiculo.Codigo,
                        this.principal.Abastecimentos[index].CartaoMotorista.Codigo,
                        this.principal.Abastecimentos[index].Endereco,
                        this.principal.Abastecimentos[index].Status,
                        bTemp.Combustivel.Descricao
                        });

                    // `UpdateLayout` before selecting lets the new row's container exist.
                    // `SelectedIndex` then marks the last row, and `ScrollIntoView` keeps it
                    // visible.
                    Action funcDispatchToAbs = new Action(() =>
                    {
                        this.dtgAbastecimentos.UpdateLayout();
                        this.dtgAbastecimentos.SelectedIndex = this.dsAbastecimentos.Tables["Abastecimentos"].Rows.Count - 1;
                        this.dtgAbastecimentos.ScrollIntoView(this.dtgAbastecimentos.SelectedItem);
                        this.dtgAbastecimentos.UpdateLayout();
                    }
                    );

                    // Runs inline on the UI thread and otherwise blocks on `Invoke` until the grid
                    // has updated.
                    if (dtgAbastecimentos.Dispatcher.CheckAccess())
                        funcDispatchToAbs();
                    else
                        dtgAbastecimentos.Dispatcher.Invoke(funcDispatchToAbs);

                    // Counts the grid's items, not the data list, so the label shows what is
                    // displayed.
                    SetarValorDaPropriedadeDoControle(lblQuantidadeAbastecimentos, "Content", string.Format("Abastecimentos: {0}", this.dtgAbastecimentos.Items.Count));
                }
                else
                {
                    // Grid caught up with the list. This closes the fast-read dialog, which
                    // returns from `ShowDialog` in `worker_RunWorkerLerAbastecimentosCompleted`.
                    if (this.operacao != null)
                    {
                        this.operacao.Close();
                        this.operacao = null;
                    }
                }
            }
            catch (Exception erro)
            {
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao fazer a leitura de abastecimentos", this.GetType().Namespace, this.GetType().ToString(), "GetAbastecimentos");

                throw new Exception(strErro);
            }

        }

        private void GetHorarioConcentrador()
        {
            try
            {
                // Prefers the clock already returned by `GetStatusFast`, parsed day-first with the
                // pt-BR culture. Without it, the clock is queried directly.
                if (this.principal.HiroTemSG && StatusFast.Count > 0)
                    this.dtConcentrador = Convert.ToDateTime(StatusFast[0], new CultureInfo("pt-BR"));
                else
                {
                    // `PAF_ECF_COMM` is raised only for the length of a query, the same bracket
                    // used around every status and refuelling call in this window.
                    this.principal.Comunicacao.PAF_ECF_COMM = true;
                    this.dtConcentrador = this.principal.Comunicacao.GetRelogioConcentrador();
                    this.principal.Comunicacao.PAF_ECF_COMM = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Called by `WorkComTela` during a radio search. Adds placeholder controls for new MACs,
        /// updates pumps whose flag changed, opens configuration for one pump the user picked, and
        /// removes placeholders the concentrador no longer reports. Errors are swallowed so the
        /// loop keeps running.
        /// </summary>
        private void GetNovosDispositivos()
        {
            try
            {
                List<Dispositivo> lDispositivos = principal.Comunicacao.GetNovosRadios();

                foreach (Dispositivo dsp in lDispositivos)
                {
                    // An undefined device type marks a failed reply. Processing stops at that
                    // entry, and the search restart runs only when this method is on
                    // `imgBuscaRadio`'s dispatcher thread.
                    if (dsp.Tipo == Hiro.Enumeracoes.ETipoDispositivo.Indefinido)
                    {
                        //Ocorreu um erro de comunicação, zerar novos dispositivos
                        if (imgBuscaRadio.Dispatcher.CheckAccess())
                        {
                            ope_BuscaRadio();
                        }
                        break;
                    }

                    // Devices whose MAC fails `Utils.TemMacDef` are ignored.
                    if (Classes.Utils.TemMacDef(dsp.MACBytes))
                    {
                        if (dsp.Tipo == Hiro.Enumeracoes.ETipoDispositivo.Bomba)
                        {
                            // An unknown MAC becomes a new placeholder. A known new pump whose
                            // `Flag` differs from the reply only gets its flag and signal
                            // refreshed by `UpdateDispNCad`.
                            if (!principal.BombasControl.Exists(bc => bc.Bomba.StringMAC.Equals(dsp.StrMAC)))
                                AddDispNCad(dsp);
                            else if (principal.BombasControl.Exists(bc => bc.Bomba.NovaBomba && bc.Bomba.StringMAC.Equals(dsp.StrMAC) && bc.Bomba.Flag != dsp.Flag))
                                UpdateDispNCad(dsp);
                        }
                        else if (dsp.Tipo == Hiro.Enumeracoes.ETipoDispositivo.Impressora)
                        {
                            if (!principal.ImpressorasControl.Exists(bc => bc.Impressora.StringMAC.Equals(dsp.StrMAC)))
                                AddDispNCad(dsp);
                        }
                        else
                        {//Repetidor
                            if (!principal.RepetidoresControl.Exists(bc => bc.Repetidor.StringMAC.Equals(dsp.StrMAC)))
                                AddDispNCad(dsp);
                        }
                    }
                }

                //Dispositivos novos que não aparecem na lista deverão ser removidos
                for (int i = 0; i < principal.BombasControl.Count; i++)
                {
                    // Only unregistered pumps are checked. One still reported and marked `UserAdd`
                    // opens the configuration dialog, and the loop stops after the first such
                    // pump. One no longer reported is removed.
                    if (principal.BombasControl[i].Bomba.NovaBomba)
                    {
                        if (lDispositivos.Exists(dsp => dsp.StrMAC.Equals(principal.BombasControl[i].Bomba.StringMAC)))
                        {
                            if (principal.BombasControl[i].UserAdd)
                            {
                                AddBombaRadio(principal.BombasControl[i]);
                                break;
                            }
                        }
                        else
                        {//Nova bomba e não está na lista, remove
                            RemoveDispNCad(principal.BombasControl[i].Bomba.StringMAC);
                        }
                    }
                }

                // Unregistered printers and repeaters are only removed when missing. They are
                // registered by `verURegistrar`, not here.
                for (int i = 0; i < principal.ImpressorasControl.Count; i++)
                {
                    if (principal.ImpressorasControl[i].Impressora.NovaImpressora)
                    {
                        if (!lDispositivos.Exists(dsp => dsp.StrMAC.Equals(principal.ImpressorasControl[i].Impressora.StringMAC)))
                        {//Nova impressora e não está na lista, remove
                            RemoveDispNCad(principal.ImpressorasControl[i].Impressora.StringMAC);
                        }
                    }
                }

                for (int i = 0; i < principal.RepetidoresControl.Count; i++)
                {
                    if (principal.RepetidoresControl[i].Repetidor.NovoRepetidor)
                    {
                        if (!lDispositivos.Exists(dsp => dsp.StrMAC.Equals(principal.RepetidoresControl[i].Repetidor.StringMAC)))
                        {//Novo repetidor e não está na lista, remove
                            RemoveDispNCad(principal.RepetidoresControl[i].Repetidor.StringMAC);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Testa a comunicação com o concentrador.
        /// </summary>
        private void TentarComunicar(bool blnStart)
        {
            // Only one test at a time. `isTesting` stays true until the chosen completion handler
            // clears it; if starting the worker throws, the `finally` clears it.
            if (isTesting)
                return;

            isTesting = true;
            bool blnRetorno = false;
            Label lblStatus = new Label();
            BackgroundWorker workerComunicacao = new BackgroundWorker();
            try
            {
                inativo = 0;
                // Menus are disabled and the token is taken before the worker starts. The
                // completion handler re-enables them and frees the token.
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", false);
                lock (objLock) { isLivre = false; }
                workerComunicacao.WorkerSupportsCancellation = true;
                workerComunicacao.DoWork += new DoWorkEventHandler(worker_RunWorkerTentarComunicar);

                // `true` leads to the full start-up load in
                // `worker_RunWorkerVerificarBiosCompleted`. `false` leads to
                // `worker_RunWorkerIniciarLeituraStatusCompleted`, which only refreshes the status
                // text.
                if (blnStart)
                    workerComunicacao.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerVerificarBiosCompleted);
                else
                    workerComunicacao.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerIniciarLeituraStatusCompleted);
                AtualizarStatus("Conectando...", true);
                workerComunicacao.RunWorkerAsync();
                // Marks success as soon as the worker starts, so the `finally` leaves `isTesting`
                // set for the handler to clear.
                blnRetorno = true;
            }
            catch (Exception erro)
            {
                workerComunicacao.CancelAsync();
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao tentar comunicar com o concentrador", this.GetType().Namespace, this.GetType().ToString(), "TentarComunicar");

                throw new Exception(strErro);
            }
            finally
            {
                inativo = 0;
                if (!blnRetorno)
                    isTesting = false;
            }
        }

        /// <summary>
        /// Altera uma propriedade de um controle de acordo com o nome desta através de reflection.
        /// </summary>
        /// <param name="ctrControl">Controle que será alterado.</param>
        /// <param name="strPropName">Nome da propriedade que será alterada.</param>
        /// <param name="objPropValue">Novo valor da propriedade.</param>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {
            // Faz o teste da necessidade de InvokeRequired
            if (ctrControl.Dispatcher.CheckAccess())
            {
                // Sets every public property whose name matches regardless of case, so "isenabled"
                // sets `IsEnabled`. A name with no match changes nothing.
                Type tipoDoControle = ctrControl.GetType();
                PropertyInfo[] properties = tipoDoControle.GetProperties();
                foreach (PropertyInfo propriedade in properties.Where(propriedade => propriedade.Name.ToUpper() == strPropName.ToUpper()))
                {
                    propriedade.SetValue(ctrControl, objPropValue, null);
                }
            }
            else // Configurando a partir de outra thread, neste caso chamamos novamente a função agora na thread principal
            {
                SetControlValueCallback d = new SetControlValueCallback(SetarValorDaPropriedadeDoControle);
                // `Invoke` is synchronous: the background caller waits until the UI thread has
                // applied the value.
                ctrControl.Dispatcher.Invoke(d, new object[] { ctrControl, strPropName, objPropValue });
            }
        }

        /// <summary>
        /// Altera uma propriedade de um controle de acordo com o nome desta através de reflection.
        /// </summary>
        /// <param name="imgControl">Controle que será alterado.</param>
        /// <param name="strPropName">Nome da propriedade que será alterada.</param>
        /// <param name="objPropValue">Novo valor da propriedade.</param>
        private void SetarValorDaPropriedadeDoControle(Image imgControl, string strPropName, object objPropValue)
        {
            // Faz o teste da necessidade de InvokeRequired
            if (imgControl.Dispatcher.CheckAccess())
            {
                // Overload for `Image`, which is not a `Control`. It uses the same reflection
                // lookup and marshalling.
                Type tipoDoControle = imgControl.GetType();
                PropertyInfo[] properties = tipoDoControle.GetProperties();
                foreach (PropertyInfo propriedade in properties.Where(propriedade => propriedade.Name.ToUpper() == strPropName.ToUpper()))
                {
                    propriedade.SetValue(imgControl, objPropValue, null);
                }
            }
            else // Configurando a partir de outra thread, neste caso chamamos novamente a função agora na thread principal
            {
                SetImageValueCallback d = new SetImageValueCallback(SetarValorDaPropriedadeDoControle);
                imgControl.Dispatcher.Invoke(d, new object[] { imgControl, strPropName, objPropValue });
            }
        }

        /// <summary>
        /// Encerra a janela a partir de outra thread.
        /// </summary>
        /// <param name="objeto">Janela a ser encerrada.</param>
        private void EncerrarJanela(Window objeto)
        {
            // Faz o teste da necessidade de InvokeRequired
            if (objeto.Dispatcher.CheckAccess())
            {
                // Closes on the owning thread; other threads wait on a synchronous `Invoke`.
                objeto.Close();
            }
            else
            {// Configurando a partir de outra thread, neste caso chamamos novamente a função agora na thread principal
                CloseJanela d = new CloseJanela(EncerrarJanela);
                objeto.Dispatcher.Invoke(d, new object[] { objeto });
            }
        }

        private void AtualizarTXRX(bool blnLimpar, Image imgTX, Image imgRX)
        {
            // During a radio search, each pass also swaps the search button image through
            // `toggleRadioBtn`. That only happens when already on `imgBuscaRadio`'s thread.
            if (isBuscaRadio && imgBuscaRadio.Dispatcher.CheckAccess()) toggleRadioBtn();

            if (imgTX.Dispatcher.CheckAccess())
            {
                try
                {
                    BitmapImage imageTX, imageRX;
                    // Clearing shows the blank images and resets `principal.TX`/`RX`. The TX/RX
                    // loop calls this with false, then true 70 ms later, which makes the lights
                    // flash.
                    if (blnLimpar)
                    {
                        imageTX = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\NadaTX.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                        imageRX = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\NadaRX.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                        principal.TX = false;
                        principal.RX = false;
                    }
                    else if (isBuscaRadio && imgBuscaRadio.Dispatcher.CheckAccess()) {
                        // During a search the lights always show success.
                        imageTX = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\SucessoTX.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                        imageRX = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\SucessoRX.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                    }
                    else
                    {
                        // Success images only when the link reports `Comunicado` and no
                        // communication error. Otherwise the failure images are shown.
                        imageTX = (principal.Comunicacao.StatusConnection() == EStatusDaComunicacaoConcentrador.Comunicado
                            && !principal.Comunicacao.ErroDeComunicacao) ? new BitmapImage(new Uri(string.Format(@"{0}\Imagens\SucessoTX.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute))
                                        : new BitmapImage(new Uri(string.Format(@"{0}\Imagens\FalhaTX.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                        imageRX = (principal.Comunicacao.StatusConnection() == EStatusDaComunicacaoConcentrador.Comunicado
                            && !principal.Comunicacao.ErroDeComunicacao) ? new BitmapImage(new Uri(string.Format(@"{0}\Imagens\SucessoRX.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute))
                                                : new BitmapImage(new Uri(string.Format(@"{0}\Imagens\FalhaRX.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                    }
                    this.imgTX.Source = imageTX;
                    this.imgRX.Source = imageRX;
                }
                catch (Exception erro)
                {
                    string strErro;
                    if (erro.Message.Contains("Erro:"))
                        strErro = erro.Message;
                    else
                        strErro = operacoes.GetMensagemDeErro(erro, "Erro ao setar o status da comunicação.", this.GetType().Namespace, this.GetType().ToString(), "AtualizarTXRX");

                    throw new Exception(strErro);
                }
            }
            else // Configurando a partir de outra thread, neste caso chamamos novamente a função agora na thread principal 
            {
                UpdateTXRX d = new UpdateTXRX(AtualizarTXRX);
                // Marshals the whole update to the images' dispatcher and waits for it.
                imgTX.Dispatcher.Invoke(d, new object[] { blnLimpar, imgTX, imgRX });
            }
        }

        private void InterromperLeituraDeStatusDosBicos()
        {
            BitmapImage pauseBitmapImage = new BitmapImage();

            try
            {
                // Clears the live flag only. The restart flag `isToLerStatusBicos2` is left for
                // the caller to manage.
                isToLerStatusBicos = false;
                btnLeituraStatusBicos.ToolTip = "Iniciar leitura de status dos bicos";
                pauseBitmapImage = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\PlayStatusBicos.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                imgPlayStatus.Source = pauseBitmapImage;
                lblStatusBicos.Content = "Status da leitura: OFF LINE";
                // Rebuilding the list calls `SetBicos(false)` on each configured pump, which drops
                // the live bico states from the screen.
                AtualizarListaDeBombas();
            }
            catch (Exception erro)
            {
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao interromper a leitura de status dos bicos.", this.GetType().Namespace, this.GetType().ToString(), "InterromperLeituraDeStatusDosBicos");

                throw new Exception(strErro);
            }
        }

        private void InterromperLeituraDeAbastecimentos()
        {
            BitmapImage imagePlayBitmapImage = new BitmapImage();

            try
            {
                // Clears only the live flag; the UI goes back to the "play" state.
                isToLerAbastecimentos = false;
                btnLeituraAbastecimentos.ToolTip = "Iniciar leitura de abastecimentos";
                lblStatusLeitura.Content = "Status da leitura: OFF LINE.";
                imagePlayBitmapImage = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\PlayAbastecimentos.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                imgPlayAbastecimentos.Source = imagePlayBitmapImage;
            }
            catch (Exception erro)
            {
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao interromper a leitura de abastecimentos.", this.GetType().Namespace, this.GetType().ToString(), "InterromperLeituraDeAbastecimentos");

                throw new Exception(strErro);
            }
        }

        private void IniciarLeituraDeAbastecimentos()
        {
            try
            {
                // A connection attempt is started when needed, but it runs asynchronously, so the
                // flag below is set before its outcome is known.
                if (!canComunicar)
                {
                    TentarComunicar(false);
                }
                isToLerAbastecimentos = true;
                btnLeituraAbastecimentos.ToolTip = "Encerrar leitura de abastecimentos";
                lblStatusLeitura.Content = "Status da leitura: ON LINE.";
                BitmapImage imagePauseBitmapImage = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\PauseAbastecimentos.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                imgPlayAbastecimentos.Source = imagePauseBitmapImage;
            }
            catch (Exception erro)
            {
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao iniciar a leitura de abastecimentos", this.GetType().Namespace, this.GetType().ToString(), "IniciarLeituraDeAbastecimentos");
                lblStatusLeitura.Content = "Status da leitura: OFF LINE.";
                MessageBox.Show(strErro, "Leitura de abastecimentos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void IniciarLeituraDeStatusDosBicos()
        {
            try
            {
                // Status reading refuses to start while the map has unsent changes.
                if (principal.AlteracaoBombas)
                {
                    MessageBox.Show("Você precisa gravar o mapa de bombas antes de iniciar a leitura do status dos bicos.", "Leitura de status dos bicos", MessageBoxButton.OK);
                }
                else
                {
                    // Same asynchronous connect as the refuelling start.
                    if (!canComunicar)
                    {
                        inativo = 0;
                        TentarComunicar(false);
                    }
                    isToLerStatusBicos = true;
                    btnLeituraStatusBicos.ToolTip = "Interromper leitura de status dos bicos";
                    lblStatusBicos.Content = "Status da leitura: ON LINE";
                    BitmapImage imagePauseBitmapImage = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\PauseStatusBicos.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                    imgPlayStatus.Source = imagePauseBitmapImage;
                }
            }
            catch (Exception erro)
            {
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao iniciar a leitura de status dos bicos", this.GetType().Namespace, this.GetType().ToString(), "IniciarLeituraDeStatusDosBicos");
                lblStatusBicos.Content = "Status da leitura: OFF LINE";
                MessageBox.Show(strErro, "Leitura de status dos bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SetStrMeioCom()
        {
            string strBuffer = "";
            // Builds the link text for the status bar. A serial link shows its protocol, as in
            // SERIAL/P. TCP/IP shows the port in brackets only when a user is logged in and the
            // port is above 0.
            switch (principal.Comunicacao.TipoComunicacao)
            {
                case ETipoComunicacao.SERIAL:
                    strBuffer = "SERIAL/" + principal.Comunicacao.ProtocoloSerial;
                    break;

                case ETipoComunicacao.TCPIP:
                    strBuffer = "TCP/IP";
                    if (principal.Usuario != null && principal.Comunicacao.PortaTCPConecta > 0)
                        strBuffer += string.Format("({0})", principal.Comunicacao.PortaTCPConecta);

                    break;

                case ETipoComunicacao.USB:
                    strBuffer = "USB";
                    break;
                case ETipoComunicacao.USBPlus:
                    strBuffer = "USB+";
                    break;
                default:
                    strBuffer = "-----";
                    break;
            }
            strMeioCom = strBuffer;

            // Without version data the firmware label shows dashes. Otherwise it shows the product
            // text followed by " FW:" and the formatted firmware.
            if (principal.Concentrador == null)
                strFirmware = "FW:- - -";
            else
            {
                string str = principal.Concentrador.StrProduto();
                strFirmware = string.Concat(str, " FW:", principal.Concentrador.FmtFirmwareAplicativo);
            }

        }

        /// <summary>
        /// Atualiza a barra de status do concentrador. Não depende do lock.
        /// </summary>
        /// <param name="strMensagem">Mensagem a ser apresentado na barra de status.</param>
        private void AtualizarStatus(string strMensagem, bool blnBarra = false)
        {
            // Refreshes the link and firmware labels from the cached strings. Call `SetStrMeioCom`
            // first when the link may have changed.
            lbMeioCom.Content = strMeioCom;
            lbFirm.Content = strFirmware;
            Label lblStatus = new Label();
            ProgressBar progressBarra = new ProgressBar();
            try
            {
                // Replaces the whole status bar with one small label, plus an indeterminate 200×12
                // bar when `blnBarra` is true. It touches controls directly, so callers must be on
                // the UI thread.
                stbStatus.Items.Clear();
                lblStatus.Content = strMensagem;
                lblStatus.FontSize = 9;
                stbStatus.Items.Add(lblStatus);
                if (blnBarra)
                {
                    progressBarra.Width = 200;
                    progressBarra.Height = 12;
                    progressBarra.IsIndeterminate = true;
                    stbStatus.Items.Add(progressBarra);
                }
            }
            catch (Exception erro)
            {
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao atualizar o status.", this.GetType().Namespace, this.GetType().ToString(), "AtualizarStatus");

                throw new Exception(strErro);
            }
        }

        /// <summary>
        /// Efetua o login do usuário conforme o tipo selecionado e a senha informada.
        /// </summary>
        private void EfetuarLogin(string strSenha, string strTipo)
        {
            // `strSenha` is the MD5 of the typed password, computed by the callers. The empty
            // check reads the box itself, not the argument.
            int tipo = 0;
            if (txtSenha.Password.Equals(string.Empty))
            {
                MessageBox.Show("Informe uma senha", "Erro de login", MessageBoxButton.OK, MessageBoxImage.Error);
                txtSenha.Focus();
                this.UsuarioDesconectado();
                return;
            }

            switch (strTipo)
            {
                case "Master":
                    tipo = 1;
                    string passMaster;
                    // Master: while `Pass_Default` is set, the hash is compared with the built-in
                    // constant. Otherwise the typed password is checked against the stored value
                    // by `Utils.ConferirSenha`.
                    if (this.principal.Pass_Default)
                        passMaster = "649EE343975058090286D451D00C3C40";
                    else passMaster = this.principal.Password;
                    // The default password is compared by its MD5; a stored one by its salted hash.
                    if (this.principal.Pass_Default ? !strSenha.Equals(passMaster) : !Classes.Utils.ConferirSenha(txtSenha.Password, passMaster))
                    {
                        MessageBox.Show("Erro ao efetuar o login. Tente novamente.", "Erro de login", MessageBoxButton.OK, MessageBoxImage.Error);
                        txtSenha.Password = "";
                        txtSenha.Focus();
                        this.UsuarioDesconectado();
                        return;
                    }
                    break;
                default:
                    // Other types must send the MD5 of the current hour times the current day as
                    // text. At hour 14 on day 3 the expected value is the hash of "42", so it
                    // changes every hour.
                    if (!strSenha.Equals(Classes.Utils.CreateMD5Hash((DateTime.Now.Hour * DateTime.Now.Day).ToString())))
                    {
                        MessageBox.Show("Erro ao efetuar o login. Tente novamente.", "Erro de login", MessageBoxButton.OK, MessageBoxImage.Error);
                        txtSenha.Password = "";
                        txtSenha.Focus();
                        this.UsuarioDesconectado();
                        return;
                    }
                    break;
            }
            stpGerenciarBombas.ToolTip = "";
            stpGerenciarBombas.ToolTip = null;
            // After a successful login the credential fields lock and the menus, pump panel and
            // monitoring area unlock.
            txtSenha.IsEnabled = false;
            cmbTipoUsuario.IsEnabled = false;
            btnConectar.IsEnabled = false;
            btnDesconectar.IsEnabled = true;
            stpMenus.IsEnabled = true;
            stpBombas.IsEnabled = true;
            wrpAcompanhamento.IsEnabled = true;
            // Inserir um novo login no dataset
            principal.Usuario = new Usuario(((FensaZo.Enumeracoes.ETipoUsuario)tipo).ToString(), (FensaZo.Enumeracoes.ETipoUsuario)tipo);

            // Only Master may erase refuellings on the concentrador.
            if (principal.Usuario.Tipo != FensaZo.Enumeracoes.ETipoUsuario.Master)
            {
                btnApagarAbastecimentosDoConcentrador.IsEnabled = false;
                btnApagarAbastecimentosDoConcentrador.ToolTip = "Operação não permitida para este usuário.";
            }
            else
            {
                btnApagarAbastecimentosDoConcentrador.IsEnabled = true;
                btnApagarAbastecimentosDoConcentrador.ToolTip = "Apagar todos abastecimentos existentes no concentrador.";
            }

            // The title shows Major.Minor.Revision; the build number is left out.
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            this.Title = string.Format("FensaZo v{0}.{1}.{2} - Bem vindo.", version.Major, version.Minor, version.Revision);
        }

        /// <summary>
        /// Adiciona todos os tipos de login disponíveis na combobox da interface e limpa a senha.
        /// </summary>
        private void UsuarioDesconectado()
        {
            // Reverse of a login. It also rebuilds the type list, offering "Instalador" only while
            // `Pass_Default` is set and "Master" always.
            stpGerenciarBombas.ToolTip = "Usuário desconectado";
            txtSenha.IsEnabled = true;
            cmbTipoUsuario.IsEnabled = true;
            stpMenus.IsEnabled = false;
            stpBombas.IsEnabled = false;
            wrpAcompanhamento.IsEnabled = false;
            btnConectar.IsEnabled = true;
            btnDesconectar.IsEnabled = false;
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            this.Title = string.Format("FensaZo v{0}.{1}.{2} - Usuário Desconectado.", version.Major, version.Minor, version.Revision);
            cmbTipoUsuario.Items.Clear();
            if (principal.Pass_Default)
                cmbTipoUsuario.Items.Add("Instalador");
            cmbTipoUsuario.Items.Add("Master");
        }

        /// <summary>
        /// Minimiza a janela para a bandeja se o programa estiver inativo por mais de 100 segundos.
        /// </summary>
        private void MinimizarFormularioInativo()
        {
            try
            {
                // Hides to the tray after more than 100 ticks without activity, only if the
                // setting allows it, no other window is open and the window has not been hidden
                // this way before.
                if (inativo > 100 && principal.MinimizarAutomatico)
                {
                    if (Application.Current.Windows.Count <= 1 && isInativo)
                    {
                        // When refuellings are being read, the token is freed before hiding so the
                        // minimised branch of `WorkComTela` can claim it.
                        if (isToLerAbastecimentos)
                        {
                            lock (objLock) { isLivre = true; }
                        }
                        this.WindowState = WindowState.Minimized;
                        lock (objLock) { isMinimized = true; }
                        this.Hide();
                        isInativo = false;
                    }
                    // Resets the counter whether or not the window was hidden, so the check
                    // repeats after another 100 ticks.
                    inativo = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Faz os campos de login piscarem em vermelho enquanto nenhum usuário estiver conectado.
        /// </summary>
        private void VerificarUsuarioConectado()
        {
            try
            {
                // Each tick toggles the red border, so while logged out the fields blink once per
                // second.
                if (btnConectar.IsEnabled) //Se o usuário não está conectado faz o cmbTipoUsuario e a txtSenha piscarem em vermelho
                {
                    if (cmbTipoUsuario.BorderBrush == Brushes.Red)
                    {
                        cmbTipoUsuario.ClearValue(Border.BorderBrushProperty);
                        txtSenha.ClearValue(Border.BorderBrushProperty);
                    }
                    else
                    {
                        cmbTipoUsuario.BorderBrush = Brushes.Red;
                        txtSenha.BorderBrush = Brushes.Red;
                    }
                }
                else
                {
                    cmbTipoUsuario.ClearValue(Border.BorderBrushProperty);
                    txtSenha.ClearValue(Border.BorderBrushProperty);
                }
            }
            catch { }
        }

        /// <summary>
        /// Executa os processos necessários para criar a thread de atualizar a ligação de TX/RX e inicia esta.
        /// </summary>
        private void InicializarWorkerTXRX()
        {
            try
            {
                // Null checks make repeated calls from every tick harmless: the worker and the
                // thread start once. The thread is not marked as background, so the process keeps
                // running until `WorkComTela` sees `bDoClose`.
                if (workerTXRX == null)
                {
                    workerTXRX = new BackgroundWorker();
                    workerTXRX.WorkerSupportsCancellation = true;
                    workerTXRX.DoWork += new DoWorkEventHandler(worker_RunWorkerAtualizarTXRX);
                    workerTXRX.RunWorkerAsync();
                }
            }
            catch { }

            try
            {
                if (threadWorkComTela == null)
                {
                    threadWorkComTela = new Thread(WorkComTela);
                    threadWorkComTela.Name = "CommTela";
                    threadWorkComTela.Priority = ThreadPriority.BelowNormal;
                    threadWorkComTela.Start();
                }
            }
            catch { }
        }
        /// <summary>
        /// Verifica se foram feitas alterações no mapa de bombas.
        /// </summary>
        private void VerificarStatusAtualizacaoBombas()
        {
            try
            {
                // Acts only when the map was changed, for example in a child window.
                if (!principal.AlteracaoBombas)
                    return;

                AtualizarListaDeBombas();

                if (!isToLerStatusBicos)
                    return;

                bool bToRestartComm = false;
                // The link is stopped by the `StartStopComm` toggle while the message box is open,
                // and toggled back afterwards only if it had been running.
                if (canComunicar && isCommAtiva && !isTesting)
                {
                    bToRestartComm = true;
                    lock (objLock)
                    {
                        StartStopComm();
                    }
                }
                MessageBox.Show("Você fez alterações no mapa de bombas ou tabela de combustíveis. \n" +
                                "A leitura de status dos bicos será interrompida. \n" +
                                "Faça o envio do mapa para o concentrador e reinicie a leitura.", "Leitura do status dos bicos", MessageBoxButton.OK);
                if (bToRestartComm) StartStopComm();
                // Both readings stop and both restart flags are cleared, so nothing resumes
                // automatically until the user sends the map and starts again.
                InterromperLeituraDeStatusDosBicos();
                InterromperLeituraDeAbastecimentos();
                lock (objLock)
                {
                    isToLerStatusBicos2 = false;
                    isToLerAbastecimentos2 = false;
                }
            }
            catch { }
        }

        private void VerificarBicosDisponiveis()
        {
            try
            {
                principal.VerificarBicosDisponiveis();
            }
            catch { }
        }

        /// <summary>
        /// Restores the readings the user last chose. The flags are read under `objLock` because
        /// the polling thread and the handlers also touch them.
        /// </summary>
        private void VerificarReiniciarLeitura()
        {
            bool isToReiniciar;
            lock (objLock) { isToReiniciar = isToLerAbastecimentos2; }
            if (isToReiniciar)
            {
                IniciarLeituraDeAbastecimentos();
            }
            lock (objLock) { isToReiniciar = isToLerStatusBicos2; }
            if (isToReiniciar)
            {
                IniciarLeituraDeStatusDosBicos();
            }
        }

        private void VerificarLerAbastecimentos(bool bApagar)
        {
            try
            {
                if (isToLerAbastecimentos)
                {
                    bool blnDispatch;
                    lock (objLock)
                    {
                        // While minimised, at most one read happens every 20 ticks. The counter is
                        // reset to 1, so it must climb past 20 again, about 20 seconds, before the
                        // next read.
                        blnDispatch = !isMinimized || inativo > 20;
                        if (blnDispatch && isMinimized)
                            inativo = 1;
                    }
                    if (blnDispatch)
                    {
                        // With `StatusFast`, the read runs only if the relevant flag is "1": index
                        // 1 when erasing after reading, index 2 otherwise. With bApagar false and
                        // index 2 equal to "1", the read happens.
                        if (principal.HiroTemSG && StatusFast.Count > 2)
                            blnDispatch = bApagar ? StatusFast[1].Equals("1") : StatusFast[2].Equals("1");
                        else
                            blnDispatch = true;
                    }
                    if (blnDispatch) {
                        principal.Comunicacao.PAF_ECF_COMM = true;
                        // Firmware 155 or newer changes the second argument of the read.
                        principal.GetAbastecimentos(bApagar, Convert.ToInt32(principal.Concentrador.FirmwareAplicativo) >= 155);
                        principal.Comunicacao.PAF_ECF_COMM = false;
                    }
                }
            }
            catch (Exception erro)
            {
                Debug.Write(erro.Message);
                // A failed read marks the link down, which lets the tick's 12-second retry take
                // over.
                canComunicar = false;
            }
        }

        private void VerificarLerStatusBicos()
        {
            try
            {
                if (principal.HabRadio)
                {
                    // Radio signal queries are spaced out: after the first, they happen once every
                    // six calls, because the counter restarts at 0 and is read again only when it
                    // passes 5.
                    if (roteador > 5)
                    {//A verificação envolve mais tráfego de comunicação => Menos freqüência
                        roteador = 0;
                        string strSinRadio = principal.Comunicacao.GetSinalRadio();
                        principal.SinaisRadio = strSinRadio;
                    }
                    roteador++;
                }
                // Also wraps `bomba` back to 0 at the end of the pump list and returns when the
                // list is empty.
                if (isToLerStatusBicos)
                {
                    //Se não houver mais bicos na lista
                    if (bomba >= principal.BombasControl.Count)
                        bomba = 0;

                    //Se não houver bombas em operação, encerra
                    if (principal.BombasControl.Count <= 0) return;

                    // With `StatusFast`, the bulk bico and reader states come from indices 3 and
                    // 4. Otherwise firmware 205 or newer queries all bicos at the start of each
                    // round, and an empty state becomes 100 'p' characters.
                    if (principal.HiroTemSG && StatusFast.Count > 4)
                    {
                        principal.StatusTodosBicos = StatusFast[3];
                        principal.StatusTodosLeitores = StatusFast[4];
                    }
                    else if (bomba == 0 && //no começo dos status de cada bico lê os status de todos, menos freq.
                        int.Parse(principal.Concentrador.FirmwareAplicativo) >= 205)
                    {
                        principal.Comunicacao.PAF_ECF_COMM = true;
                        string strStatusBicos = principal.Comunicacao.LeStatusTodosBicos();
                        principal.Comunicacao.PAF_ECF_COMM = false;
                        if (strStatusBicos.Length > 0)
                            principal.StatusTodosBicos = strStatusBicos;
                        if (principal.StatusTodosBicos.Length <= 0)
                            principal.StatusTodosBicos = new string('p', 100);
                    }

                    //Lê o status de um bico, escolhido pelo índice
                    if (int.Parse(principal.Concentrador.FirmwareAplicativo) < 205)//Se o FW antigo, só lê um bico
                    {
                        // Older firmware reads one pump per call on that control's thread.
                        // `Invoke` is synchronous, so the lambda sees `bomba` before the increment
                        // below.
                        principal.BombasControl[bomba].Dispatcher.Invoke(
                                                            new System.Action(() =>
                                                            {
                                                                principal.Comunicacao.PAF_ECF_COMM = true;
                                                                principal.BombasControl[bomba].SetBicos(isToLerStatusBicos);
                                                                principal.Comunicacao.PAF_ECF_COMM = false;
                                                            }),
                                                                DispatcherPriority.Normal);
                    }
                    bomba++;
                }
            }
            catch { }
        }

        private void ConfigurarMenuBiosFirmware()
        {
            // In BIOS mode only link and file configuration stay enabled; every map, reading and
            // clock control follows `!isBios`.
            SetarValorDaPropriedadeDoControle(btnConfigurarComunicacao, "IsEnabled", true);
            SetarValorDaPropriedadeDoControle(btnConfigurarArquivo, "IsEnabled", true);
            SetarValorDaPropriedadeDoControle(btnAdicionarBomba, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(btnGravarNoConcentrador, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(btnLerDoConcentrador, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(btnSalvarConfiguracao, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(btnCarregarConfiguracao, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(btnGerenciarTemplates, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(btnTrocarPreco, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(btnLerEncerrantes, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(btnCartoes, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(btnMemoriaAbastecimentos, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(btnAtualizarTemplates, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(grbLeituraStatusBicos, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(grbLeituraAbastecimentos, "IsEnabled", !isBios);
            SetarValorDaPropriedadeDoControle(grbRelogio, "IsEnabled", !isBios);
        }

        private void IniciarLeituraDoMapa()
        {
            // Stops the timer and takes the token before starting the connect worker.
            // `worker_RunWorkerLerMapaCompleted` restarts the timer and frees the token in its
            // `finally`.
            dispatcherTimer.Stop();
            inativo = 0;
            lock (objLock) { isLivre = false; }
            BackgroundWorker workerTentarComunicar = new BackgroundWorker();
            workerTentarComunicar.WorkerSupportsCancellation = true;
            workerTentarComunicar.DoWork += new DoWorkEventHandler(worker_RunWorkerTentarComunicar);
            workerTentarComunicar.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerLerMapaCompleted);
            SetStrMeioCom();
            AtualizarStatus("Conectando...", true);
            workerTentarComunicar.RunWorkerAsync();
        }

        private void EnvieMapaParaConcentrador()
        {
            dispatcherTimer.Stop();
            inativo = 0;
            // During a radio search the readings are left as they are.
            // `worker_RunWorkerGravarMapaCompleted` also skips restarting readings and the timer
            // in that case.
            if (!isBuscaRadio)
            {
                InterromperLeituraDeAbastecimentos();
                InterromperLeituraDeStatusDosBicos();
            }
            BackgroundWorker workerTentarComunicar = new BackgroundWorker {WorkerSupportsCancellation = true};
            workerTentarComunicar.DoWork += new DoWorkEventHandler(worker_RunWorkerTentarComunicar);
            workerTentarComunicar.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerGravarMapaCompleted);
            AtualizarStatus("Conectando...", true);
            workerTentarComunicar.RunWorkerAsync();
            // The token and `isSetup` are set after the worker starts. The completion handler
            // clears both.
            lock (objLock) { isLivre = false; isSetup = true; }
        }

        private void AtualizeListaDeTemplates()
        {
            dispatcherTimer.Stop();
            inativo = 0;
            lock (objLock) { isLivre = false; }
            InterromperLeituraDeAbastecimentos();
            InterromperLeituraDeStatusDosBicos();
            BackgroundWorker workerTentarComunicar = new BackgroundWorker();
            workerTentarComunicar.WorkerSupportsCancellation = true;
            workerTentarComunicar.DoWork += new DoWorkEventHandler(worker_RunWorkerTentarComunicar);
            workerTentarComunicar.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerAtualizarTemplatesCompleted);
            AtualizarStatus("Conectando...", true);
            workerTentarComunicar.RunWorkerAsync();
        }

        private void changeRadioBtn(string tag)
        {
            // `RADIO_TAG_END` puts the window in search mode: stop icon, search panels visible,
            // refuelling grid and legend hidden, map read and write disabled. Any other tag
            // restores the normal layout.
            String img = tag.Equals(RADIO_TAG_END) ? "wifi_stop" : "wifi_scan";
            String hlpText = tag.Equals(RADIO_TAG_END) ? "Encerrar busca de dispositivos Rádio" : "Iniciar busca de dispositivos Rádio";

            BitmapImage im = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\{1}.png", AppDomain.CurrentDomain.BaseDirectory, img), UriKind.Absolute));
            SetarValorDaPropriedadeDoControle(btnBuscaRadio, "Tag", tag);
            SetarValorDaPropriedadeDoControle(imgBuscaRadio, "Source", im);
            SetarValorDaPropriedadeDoControle(btnBuscaRadio, "ToolTip", hlpText);
            tagBuscaRadio = tag;
            brbBuscaRadio.Visibility = tag.Equals(RADIO_TAG_END) ? Visibility.Visible : Visibility.Collapsed;
            brbBtnBuscaRadio.Visibility = tag.Equals(RADIO_TAG_END) ? Visibility.Visible : Visibility.Collapsed;
            grbAbastecimentos.Visibility = tag.Equals(RADIO_TAG_END) ? Visibility.Collapsed : Visibility.Visible;
            stpLegendaStatusBico.Visibility = tag.Equals(RADIO_TAG_END) ? Visibility.Collapsed : Visibility.Visible;
            SetarValorDaPropriedadeDoControle(btnGravarNoConcentrador, "IsEnabled", !tag.Equals(RADIO_TAG_END));
            SetarValorDaPropriedadeDoControle(btnLerDoConcentrador, "IsEnabled", !tag.Equals(RADIO_TAG_END));
        }

        private void toggleRadioBtn()
        {
            // Alternates tags: from `RADIO_TAG_END` it moves to `RADIO_TAG_END2` with image
            // wifi_stop, and from any other tag it moves to `RADIO_TAG_END` with image wifi_stop2.
            string currTag = tagBuscaRadio;
            if (currTag.Equals("wifi_scan")) return;

            string img = currTag.Equals(RADIO_TAG_END) ? RADIO_TAG_END2 : RADIO_TAG_END;
            String newTag = currTag.Equals(RADIO_TAG_END) ? "wifi_stop" : "wifi_stop2";
            BitmapImage im = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\{1}.png", AppDomain.CurrentDomain.BaseDirectory, newTag), UriKind.Absolute));
            SetarValorDaPropriedadeDoControle(btnBuscaRadio, "Tag", img);
            tagBuscaRadio = img;
            SetarValorDaPropriedadeDoControle(imgBuscaRadio, "Source", im);
        }
        private bool Liberado()
        {
            // With the link off or down there is nothing to protect, so it reports free. Otherwise
            // it needs the token free and no setup or test in progress. Callers hold `objLock`,
            // which is re-entrant.
            bool blnRetorno = true;
            if (canComunicar && isCommAtiva)
            {
                try
                {
                    lock (objLock) { blnRetorno = isLivre && !isSetup && !isTesting; }
                }
                catch { }
            }
            return blnRetorno;
        }
        private void WorkComTela()
        {
            bool blnLivre = false;
            bool minimizado = false;
            // Polling loop, roughly every 200 ms when visible. It claims the token, runs one pass
            // and frees it, and ends when `bDoClose` is set. Exceptions are swallowed so the loop
            // survives link errors.
            while (true)
            {
                try
                {
                    // Verificando se o programa foi encerrado.
                    lock (objLock)
                    {
                        if (bDoClose) { break; }
                        minimizado = isMinimized;
                        blnLivre = !minimizado;
                    }
                    bool bApagar = false;

                    // Se o programa não estiver minimizado, realizar processamento de comunicação
                    if (blnLivre)
                    {
                        // During a radio search the pass only handles pending registrations and
                        // new devices.
                        if (this.isBuscaRadio)
                        {//Se estiver habilitado a busca por Radio executa essa parte
                            if (canComunicar && isCommAtiva)
                            {
                                try
                                {
                                    lock (objLock)
                                    {
                                        // The token is tested and taken in one locked step, so the
                                        // tick and this loop never both think they own the link.
                                        blnLivre = Liberado(); bApagar = bApagarAbs;
                                        if (blnLivre) isLivre = false;
                                    }
                                    if (blnLivre)
                                    {
                                        // The status is checked again before each step, so a link
                                        // that fails mid-pass skips the remaining steps.
                                        if (principal.Comunicacao.StatusConnection() == Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado)
                                            if (this.isBuscaRadio) verURegistrar();
                                        if (this.principal.Comunicacao.StatusConnection() == Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado)
                                            if (this.isBuscaRadio) GetNovosDispositivos();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    else if (!isCommAtiva || !(principal.Comunicacao.StatusConnection() == Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado))
                                    {
                                        // Link down or switched off: the clock label turns grey
                                        // instead of showing stale time as current.
                                        SetarValorDaPropriedadeDoControle(lblDataHora, "Foreground", Brushes.Gray);
                                    }
                                }
                                catch { }
                            }
                        }
                        else {//Se não estiver habilitado a busca por Rádio e houver comunicação com o concentrador executa essa parte
                            if (canComunicar && isCommAtiva)
                            {
                                try
                                {
                                    lock (objLock)
                                    {
                                        // Normal pass, in this order: device registration, fast
                                        // status and clock, bico status, refuellings.
                                        blnLivre = Liberado(); bApagar = bApagarAbs;
                                        if (blnLivre) isLivre = false;
                                    }

                                    if (blnLivre)
                                    {
                                        if (!isBios)
                                        {
                                            //verifica registro de dispositivos
                                            if (this.principal.Comunicacao.StatusConnection() == Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado)
                                                verURegistrar();

                                            if (this.principal.Comunicacao.StatusConnection() == Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado)
                                            {
                                                // `StatusFast` is replaced once per pass and read by
                                                // the later steps of the same pass.
                                                if (this.principal.HiroTemSG) this.StatusFast = this.principal.Comunicacao.GetStatusFast();
                                                GetHorarioConcentrador(); //Pega o horario/data do concentrador
                                            }
                                            if (this.principal.Comunicacao.StatusConnection() == Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado
                                                    && !principal.Comunicacao.ErroDeComunicacao)
                                                VerificarLerStatusBicos();
                                            if (this.principal.Comunicacao.StatusConnection() == Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado
                                                    && !principal.Comunicacao.ErroDeComunicacao)
                                                VerificarLerAbastecimentos(bApagar);
                                        }
                                        // Frees the token before the 90 ms pause so the tick can
                                        // run queued operations in that gap.
                                        lock (objLock) { isLivre = true; }
                                        {//pequena pausa entre consultas grandes
                                            if (!isBios) Thread.Sleep(90);
                                        }
                                    }
                                    else if (!isCommAtiva || !(principal.Comunicacao.StatusConnection() == Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado))
                                    {
                                        SetarValorDaPropriedadeDoControle(lblDataHora, "Foreground", Brushes.Gray);
                                    }
                                }
                                catch { }
                            }
                        }

                        // This sleep comes on top of the 100 ms at the end of the loop.
                        Thread.Sleep(100);
                    }
                    else if (minimizado && !isBuscaRadio)
                    {
                        // Minimised branch: only refuellings are read, and
                        // `VerificarLerAbastecimentos` limits these reads to one about every 20
                        // seconds.
                        if (canComunicar && isCommAtiva)
                        {
                            try
                            {
                                lock (objLock)
                                {
                                    blnLivre = Liberado(); bApagar = bApagarAbs;
                                    if (blnLivre) isLivre = false;
                                }

                                if (blnLivre)
                                {

                                    if (!isBios && this.principal.Comunicacao.StatusConnection() == Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado
                                            && !principal.Comunicacao.ErroDeComunicacao)
                                        VerificarLerAbastecimentos(bApagar);

                                    lock (objLock) { isLivre = true; }
                                }
                            }
                            catch { }
                        }
                    }
                    Thread.Sleep(100);
                }
                catch (ThreadAbortException)
                {
                    // Thread abort ends the loop without setting `bDoClose`.
                    break;
                }

                catch { }
            }
            // Clears the user switch only on a real shutdown.
            lock (objLock) { if (bDoClose) isCommAtiva = false; }
        }

        #endregion

        #region WorkersThreads

        private void worker_RunWorkerAtualizarTXRX(object sender, DoWorkEventArgs e)
        {
            bool blnLivre = false;
            bool minimizado = false;
            // TX/RX loop. Connected and not in setup: flash the lights. Enabled but not connected
            // and token free: fetch the version if missing, then retest. Switched off outside
            // setup on a non-TCP link: close the port. It runs roughly every 90 ms plus any flash
            // time.
            while (true)
            {
                // Verificando se o programa foi encerrado.
                lock (objLock)
                {
                    if (bDoClose) { break; }
                }

                lock (objLock)
                {
                    minimizado = isMinimized;
                }
                // Se o programa não estiver minimizado, realizar processamento de comunicação
                if (!minimizado)
                {
                    if (canComunicar && isCommAtiva)
                    {
                        // Atualizando o status de comunicação
                        try
                        {
                            // `minimizado` is reused here to hold `isSetup`. No flashing happens
                            // while a setup owns the link.
                            lock (objLock)
                            {
                                blnLivre = isLivre;
                                minimizado = isSetup;
                            }
                            if (!minimizado)
                            {
                                AtualizarTXRX(false, imgTX, imgRX);
                                Thread.Sleep(70);
                                AtualizarTXRX(true, imgTX, imgRX);
                                Thread.Sleep(50);
                            }
                        }
                        catch { }
                    }
                    else if (isCommAtiva)
                    {
                        // Retesting needs the token free and no setup, the same rule `Liberado`
                        // applies, apart from the test flag handled below.
                        lock (objLock) { blnLivre = isLivre && !isSetup; }
                        if (blnLivre)
                        {
                            try
                            {
                                // Obtendo versão do concentrador
                                if (principal.Concentrador == null && canComunicar)
                                    principal.Concentrador = principal.Comunicacao.GetVersaoConcentrador();
                                else
                                    Thread.Sleep(40);

                                // Testando a comunicação
                                if (!isTesting)
                                {
                                    // `isTesting` is raised around the test so `TentarComunicar`
                                    // and the tick do not start another one. A serial port named
                                    // COM0 is never tested, and `canComunicar` keeps its value.
                                    AtualizarTXRX(true, imgTX, imgRX);
                                    isTesting = true;
                                    if (principal.Comunicacao.TipoComunicacao != ETipoComunicacao.SERIAL ||
                                        !principal.Comunicacao.Parametros[0].ToUpper().Equals("COM0"))
                                        canComunicar = principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado;
                                    isTesting = false;
                                }
                            }
                            catch
                            {
                                // Any failure marks the link down and clears the test flag so a
                                // later pass can retry.
                                canComunicar = false;
                                isTesting = false;
                            }
                            finally
                            {
                                AtualizarTXRX(false, imgTX, imgRX);
                                Thread.Sleep(70);
                                AtualizarTXRX(true, imgTX, imgRX);
                                Thread.Sleep(50);
                            }
                        }
                    }
                    else if (!isCommAtiva && !isSetup && !(principal.Comunicacao.TipoComunicacao == ETipoComunicacao.TCPIP))
                        principal.Comunicacao.FecharComunicacaoPorta();

                    // Suspenso por 0,09 segundos.
                    Thread.Sleep(90);
                }
                else
                    Thread.Sleep(90);
            }
            lock (objLock) { if (bDoClose) isCommAtiva = false; }
        }

        /// <summary>
        /// Tenta comunicar com o concentrador e lê a versão e as configurações do mesmo.
        /// </summary>
        private void worker_RunWorkerTentarComunicar(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Runs on a pool thread. The whole probe is skipped during a radio search, but the
                // completion handler still runs.
                if (!isBuscaRadio)
                {
                    inativo = 0;
                    SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", false);
                    SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", false);

                    // A serial port named COM0 counts as unable to communicate without any test.
                    if (principal.Comunicacao.TipoComunicacao == ETipoComunicacao.SERIAL &&
                                        principal.Comunicacao.Parametros[0].ToUpper().Equals("COM0"))
                        canComunicar = false;
                    else
                        canComunicar = principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado;

                    if (canComunicar)
                    {
                        principal.Concentrador = principal.Comunicacao.GetVersaoConcentrador();
                        if (principal.Concentrador != null)
                        {
                            // A protocol below 31 on a serial link means BIOS mode, and the
                            // fast-status feature is turned off.
                            if (principal.Concentrador.Protocolo != null && !principal.Concentrador.IsMinProtocolo(31)
                                && principal.Comunicacao.TipoComunicacao == ETipoComunicacao.SERIAL)
                            {
                                isBios = true;
                                principal.HiroTemSG = false;
                            }
                            else
                            {
                                isBios = false;
                                // Lock state is read only with firmware 236 or newer and protocol
                                // 1.48.0 or newer; otherwise it is reported as not locked.
                                // Versions are compared as strings, character by character:
                                // "1.61.0" is above "1.48.0" because '6' is after '4'.
                                if (int.Parse(principal.Concentrador.FirmwareAplicativo) >= 236 &&
                                    principal.Concentrador.FmtProtocolo.CompareTo("1.48.0") >= 0)
                                {// Lê o estado do bloqueio do hiro
                                    principal.VerEstadoHiroBloqueio();
                                }
                                else
                                    principal.HiroBloqueado = false;

                                //Tem suporte ao leitor de SG
                                if (principal.Concentrador.FmtProtocolo.CompareTo("1.61.0") >= 0)
                                {
                                    // `isSetup` pauses the TX/RX loop while reader versions are
                                    // fetched, then turns fast status on.
                                    lock (objLock) { isSetup = true; }
                                    principal.Leitores = principal.Comunicacao.GetVersaoLeitores();
                                    principal.HiroTemSG = true;
                                    lock (objLock) { isSetup = false; }
                                }
                                else
                                {
                                    principal.HiroTemSG = false;
                                    principal.Leitores = new Dictionary<int, List<string>>();
                                }

                                // Radio support needs protocol 1.45.0 or newer and firmware 233 or
                                // newer. Then the concentrador's own setting must read "1". An
                                // empty reply leaves `HabRadio` as it was.
                                if (principal.Concentrador.FmtProtocolo.CompareTo("1.45.0") < 0
                                    || Convert.ToInt32(principal.Concentrador.FirmwareAplicativo) < 233)
                                    principal.HabRadio = false;
                                else
                                {//Versão específica com suporte a Radio
                                    string strHabRadio = principal.Comunicacao.GetAtivacaoRadio();
                                    if (!string.IsNullOrEmpty(strHabRadio))
                                        principal.HabRadio = strHabRadio.Equals("1");
                                }

                                SetarValorDaPropriedadeDoControle(btnBuscaRadio, "IsEnabled", principal.HabRadio);

                                if (principal.Concentrador.FmtProtocolo.CompareTo("1.46.0") >= 0 &&
                                    principal.Concentrador.Produto_Id != 1)
                                {
                                    //Modo de troca de preço
                                    string cModoTroca = principal.Comunicacao.GetModoPrecoPorCartao();
                                    // The reply must be two characters: the first is "1" for on,
                                    // the second is the mode digit. "13" gives on with mode 3, and
                                    // any other length turns the feature off.
                                    if (cModoTroca.Length == 2)
                                    {
                                        principal.TrocaPrecoCartao = cModoTroca.Substring(0, 1).Equals("1");
                                        principal.ModoTrocaPrecoCartao = Convert.ToInt16(cModoTroca.Substring(1, 1));
                                    }
                                    else
                                    {
                                        principal.TrocaPrecoCartao = false;
                                        principal.ModoTrocaPrecoCartao = 0;
                                    }
                                }
                                else
                                {
                                    // Older protocols, or product id 1, always disable
                                    // price-by-card.
                                    principal.TrocaPrecoCartao = false;
                                    principal.ModoTrocaPrecoCartao = 0;
                                }
                            }
                        }
                    }
                    // Refreshes the link text and BIOS-dependent menus from the values just
                    // probed.
                    SetStrMeioCom();
                    ConfigurarMenuBiosFirmware();
                }
            }
            catch (Exception erro)
            {
                // On failure the token is freed here, and the error box is shown from this worker
                // thread.
                lock (objLock) { isLivre = true; }
                canComunicar = false;
                string strMensagemDeErro;
                if (erro.Message.Contains("Erro:"))
                    strMensagemDeErro = erro.Message;
                else
                    strMensagemDeErro = operacoes.GetMensagemDeErro(erro, "Erro na comunicação com o concetrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerTentarComunicar");
                MessageBox.Show(strMensagemDeErro, "Gerenciar comunicação", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
            }
        }

        /// <summary>
        /// Termina o processo iniciado pela tarefa de tentar comunicar com o concentrador na inicialização. Atualiza a barra de status do programa com a mensagem de comunicando ou sem comunicação.
        /// </summary>
        private void worker_RunWorkerVerificarBiosCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Start-up completion on the UI thread. It reloads registry settings, shows the
                // maximised window, turns off features the protocol lacks, and with a good
                // non-BIOS link reads the whole configuration through a chain of modal dialogs.
                dispatcherTimer.Stop();
                principal.GetConfiguracoesDoRegistro(true, true, true, true, true, true);
                inativo = 0;
                this.Show();
                this.WindowState = WindowState.Maximized;
                isToShowBalloonTip = true;
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", true);
                // Each missing version turns a feature off: tank gauge under 1.31.0, fleet under
                // 1.33.0, thousands adjustment under 1.40.0, and bulk bico status under firmware
                // 205.
                if (principal.Concentrador == null || principal.Concentrador.FmtProtocolo.CompareTo("1.31.0") < 0)
                    principal.IntegrarMedidorTanque = false;
                if (principal.Concentrador == null || principal.Concentrador.FmtProtocolo.CompareTo("1.33.0") < 0)
                    principal.HiroFrota = false;
                if (principal.Concentrador == null || principal.Concentrador.FmtProtocolo.CompareTo("1.40.0") < 0)
                    principal.HabAjusteMilhar = false;
                if (principal.Concentrador == null || Convert.ToInt32(principal.Concentrador.FirmwareAplicativo) < 205)
                    principal.StatusTodosBicos = "";
                if (principal.Concentrador == null || Convert.ToInt32(principal.Concentrador.FirmwareAplicativo) < 205)
                    SetarValorDaPropriedadeDoControle(btnVerNiveisTanques, "IsEnabled", principal.IntegrarMedidorTanque);
                // The radio button stays off below protocol 1.39.0 and in BIOS mode.
                if (principal.Concentrador == null || principal.Concentrador.FmtProtocolo.CompareTo("1.39.0") < 0)
                    SetarValorDaPropriedadeDoControle(btnBuscaRadio, "IsEnabled", false);
                else //Verificar o que fazer de acordo com a versão do protocolo
                    SetarValorDaPropriedadeDoControle(btnBuscaRadio, "IsEnabled", principal.HabRadio && !isBios);
                // Leaves the radio button and panels in the start, not-searching state.
                changeRadioBtn(RADIO_TAG_END);
                changeRadioBtn(RADIO_TAG_START);
                // Takes the token and sets setup so both loops stay away from the link while the
                // dialogs read.
                lock (objLock) { isLivre = false; isSetup = true; }
                if (canComunicar)
                {
                    if (!isBios)
                    {
                        SetStrMeioCom();
                        AtualizarStatus("Comunicando...");
                        isToInterromperComunicacao = false;
                        // A new pump list is created before the map dialog fills it.
                        principal.BombasControl = new List<BombaControl>();
                        InterromperLeituraDeStatusDosBicos();
                        InterromperLeituraDeAbastecimentos();
                        principal.AlteracaoBombas = false;
                        SetarValorDaPropriedadeDoControle(lblDataHora, "Foreground", Brushes.Gray);
                        // `canComunicar` is kept false during the dialogs and restored afterwards,
                        // so the tick's display and retry logic stay idle meanwhile.
                        canComunicar = false;
                        WinOperacao winOperacao;
                        // The fuel table is read first, except on protocol 1.50.0 or newer with
                        // product id 5. That product reads its tank tables, then bico-tank links,
                        // and only then the fuel table.
                        if (principal.Concentrador != null &&
                            (principal.Concentrador.FmtProtocolo.CompareTo("1.50.0") < 0 ||
                            principal.Concentrador.Produto_Id != 5))
                        {
                            winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerTabelaDeCombustiveis);
                            winOperacao.Owner = this;
                            winOperacao.ShowDialog();
                        }
                        winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerMapaDeBombas);
                        winOperacao.Owner = this;
                        winOperacao.ShowDialog();
                        if (principal.HabRadio)
                        {
                            winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerDispositivos);
                            winOperacao.Owner = this;
                            winOperacao.ShowDialog();
                        }
                        if (principal.Concentrador != null &&
                            principal.Concentrador.FmtProtocolo.CompareTo("1.50.0") >= 0 && principal.Concentrador.Produto_Id == 5)
                        {
                            winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerTabelaDeTanquesHT);
                            winOperacao.Owner = this;
                            winOperacao.ShowDialog();
                            winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerBicoTanques);
                            winOperacao.Owner = this;
                            winOperacao.ShowDialog();
                            winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerTabelaDeCombustiveis);
                            winOperacao.Owner = this;
                            winOperacao.ShowDialog();
                        }
                        else if (principal.IntegrarMedidorTanque && principal.Concentrador != null
                            && principal.Concentrador.FmtProtocolo.CompareTo("1.31.0") >= 0)
                        {
                            winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerTabelaDeTanques);
                            winOperacao.Owner = this;
                            winOperacao.ShowDialog();
                            winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerBicoTanques);
                            winOperacao.Owner = this;
                            winOperacao.ShowDialog();
                        }
                        AtualizarListaDeBombas();
                        principal.SalvarMapaDeBombasNoArquivoH();
                        string f = string.Format(@"{0}\{2}-{1}",
                            principal.diretorio_configs,
                            principal.arquivo_cartoes + ".Todos.xml",
                            principal.Concentrador.NumeroSerie);
                        if (!File.Exists(f))
                        {//Primeira execução após a atualização
                            principal.ExportarHiro(false, false, true, false, false, false, false, true);
                        }
                        f = string.Format(@"{0}\{2}-{1}",
                            principal.diretorio_configs,
                            principal.arquivo_concentrador + ".xml",
                            principal.Concentrador.NumeroSerie);
                        // Same check for the concentrador configuration file; when missing, that
                        // configuration is exported.
                        if (!File.Exists(f))
                        {//Primeira execução após a atualização
                            principal.ExportarHiro(true, false, false, false, false, false, false, true);
                        }
                        canComunicar = true;
                        isToInterromperComunicacao = true;
                        principal.AlteracaoBombas = false;
                        // When refuellings are written to a file, both readings start at once and
                        // the erase-after-read box mirrors that setting.
                        if (principal.GravarEmArquivo)
                        {
                            IniciarLeituraDeAbastecimentos();
                            IniciarLeituraDeStatusDosBicos();
                        }
                        principal.CarregarCadastroDeFrentistas();
                        chbApagarAbastecimentos.IsChecked = principal.GravarEmArquivo;
                        bApagarAbs = principal.GravarEmArquivo;
                    }
                }
                else
                {
                    lock (objLock)
                    {
                        // Nothing is shown if the window is closing. Otherwise it warns, unless
                        // the port is COM0, and still shows the window with BIOS-aware menus.
                        if (!this.bDoClose)
                        {
                            AtualizarStatus("Sem Comunicação...");
                            if (principal.Comunicacao.TipoComunicacao != ETipoComunicacao.SERIAL ||
                                                    !principal.Comunicacao.Parametros[0].ToUpper().Equals("COM0"))
                                MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Comunicação com o concentrador",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        if (!this.bDoClose)
                        {
                            ConfigurarMenuBiosFirmware();
                            inativo = 0;
                            this.Show();
                            this.WindowState = WindowState.Maximized;
                            isToShowBalloonTip = true;
                            SetStrMeioCom();
                        }
                    }
                }
            }
            catch (Exception erro)
            {
                AtualizarStatus("Sem Comunicação...");
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", true);
                lock (objLock) { isLivre = true; }
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao comunicar com o concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetarRelogioCompleted");
                MessageBox.Show(strErro, "Leitura do Hiro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Always frees the token, clears setup, restarts the timer and clears the
                // `isTesting` flag that `TentarComunicar` left set.
                lock (objLock) { isLivre = true; isSetup = false; }
                inativo = 0;
                dispatcherTimer.Start();
                this.isTesting = false;
                try
                {
                    // Shows the lock label from the state read during the probe.
                    lbHiroBloq.Visibility = (this.principal.HiroBloqueado ? Visibility.Visible : Visibility.Collapsed);
                }
                catch { }
            }
        }

        /// <summary>
        /// Termina o processo iniciado pela tarefa de iniciar a leitura da comunicação. Atualiza a barra de status do programa com a mensagem de comunicando ou sem comunicação.
        /// </summary>
        private void worker_RunWorkerIniciarLeituraStatusCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                inativo = 0;
                // Connected shows "Comunicando". Enabled but not connected shows "Sem Comunicação"
                // only if the token is free. Switched off shows "Comunicação Parada!".
                if (canComunicar && isCommAtiva)
                {
                    SetStrMeioCom();
                    AtualizarStatus("Comunicando...");
                }
                else if (isCommAtiva)
                {
                    lock (objLock) { if (isLivre) AtualizarStatus("Sem Comunicação..."); }
                }
                else
                {
                    AtualizarStatus("Comunicação Parada!");
                }
            }
            catch (Exception erro)
            {
                SetStrMeioCom();
                AtualizarStatus("Sem Comunicação...");
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao comunicar com o concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetarRelogioCompleted");

                MessageBox.Show(strErro, "Configurar data e hora", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", true);
                lock (objLock) { isLivre = true; }
                inativo = 0;
                dispatcherTimer.Start();
                // Clears the test flag raised by `TentarComunicar(false)`, which allows the next
                // retry.
                this.isTesting = false;
                try
                {
                    lbHiroBloq.Visibility = (this.principal.HiroBloqueado ? Visibility.Visible : Visibility.Collapsed);
                }
                catch { }
            }
        }

        /// <summary>
        /// Termina o processo iniciado pela tarefa de Gravar o Mapa de Bombas no Concentrador.
        /// </summary>
        private void worker_RunWorkerGravarMapaCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                inativo = 0;
                // Retests on the UI thread when the probe did not connect.
                if (!canComunicar) canComunicar = principal.Comunicacao.TestarComunicacao()
                    == EStatusDaComunicacaoConcentrador.Comunicado;
                if (canComunicar)
                {
                    AtualizarStatus("Gravando no Concentrador...");
                    // Nothing is sent unless `principal.ValidarCanaisEBicos()` passes. The version
                    // is refreshed before the write dialog and the map is saved to file after it.
                    if (principal.ValidarCanaisEBicos())
                    {
                        principal.Concentrador = principal.Comunicacao.GetVersaoConcentrador();
                        isToInterromperComunicacao = false;
                        WinOperacao winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.GravarMapaDeBombas);
                        winOperacao.Owner = this;
                        winOperacao.ShowDialog();
                        isToInterromperComunicacao = true;
                        System.Threading.Thread.Sleep(200);
                        principal.SalvarMapaDeBombasNoArquivoH();
                        System.Threading.Thread.Sleep(100);
                    }
                    // Resets the round-robin counters so status polling starts again from the
                    // first pump and waits again for the radio query.
                    bomba = 0;
                    roteador = 0;
                    stbStatus.Items.Clear();
                    SetStrMeioCom();
                    AtualizarStatus("Comunicando...");
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Configuração",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    SetStrMeioCom();
                    AtualizarStatus("Sem Comunicação...");

                    // When the write cannot start, status reading is switched off and the user is
                    // told.
                    if (isToLerStatusBicos)
                    {
                        MessageBox.Show("Por motivo de segurança a leitura de status dos bicos será interrompida.",
                            "Leitura de status dos bicos", MessageBoxButton.OK, MessageBoxImage.Warning);
                        isToLerStatusBicos = false;
                    }
                }
            }
            catch (Exception erro)
            {
                AtualizarStatus("Sem Comunicação...");
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro na comunicação com o concetrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGravarMapaCompleted");
                MessageBox.Show(strErro, "Gerenciar comunicação", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", true);
                lock (objLock) { isLivre = true; isSetup = false; }
                inativo = 0;
                // During a radio search neither the readings nor the timer are restarted here.
                if (!isBuscaRadio)
                {
                    VerificarReiniciarLeitura();
                    dispatcherTimer.Start();
                }
            }
        }
        /// <summary>
        /// Termina o processo iniciado pela tarefa de ler o Mapa de Bombas do Concentrador.
        /// </summary>
        private void worker_RunWorkerLerMapaCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                stbStatus.Items.Clear();
                if (!canComunicar) canComunicar = principal.Comunicacao.TestarComunicacao()
                    == EStatusDaComunicacaoConcentrador.Comunicado;
                if (canComunicar)
                {
                    SetStrMeioCom();
                    AtualizarStatus("Lendo Mapa do Concentrador...");
                    isToInterromperComunicacao = false;
                    // A new pump list is created before reading. Setup and token are taken again
                    // after each dialog group so the loops stay away until `finally`.
                    principal.BombasControl = new List<BombaControl>();
                    InterromperLeituraDeStatusDosBicos();
                    principal.AlteracaoBombas = false;
                    lock (objLock) { isLivre = false; isSetup = true; }
                    WinOperacao winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerTabelaDeCombustiveis);
                    winOperacao.Owner = this;
                    winOperacao.ShowDialog();
                    winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerMapaDeBombas);
                    winOperacao.Owner = this;
                    // Status reading is stopped again just before the map dialog opens.
                    InterromperLeituraDeStatusDosBicos();
                    winOperacao.ShowDialog();
                    // Se encontrou dispositivos Radios
                    if (principal.HabRadio)
                    {
                        winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerDispositivos);
                        winOperacao.Owner = this;
                        winOperacao.ShowDialog();
                    }
                    lock (objLock) { isLivre = false; isSetup = true; }

                    // Se fez a integração dos tanques
                    if (principal.IntegrarMedidorTanque)
                    {
                        winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerTabelaDeTanques);
                        winOperacao.Owner = this;
                        winOperacao.ShowDialog();
                        winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerBicoTanques);
                        winOperacao.Owner = this;
                        winOperacao.ShowDialog();
                    }
                    lock (objLock) { isLivre = false; isSetup = true; }
                    isToInterromperComunicacao = true;
                    AtualizarListaDeBombas();
                    principal.AlteracaoBombas = false;
                    stbStatus.Items.Clear();
                    SetStrMeioCom();
                    principal.SalvarMapaDeBombasNoArquivoH();
                    AtualizarStatus("Comunicando...");
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Configuração",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    SetStrMeioCom();
                    AtualizarStatus("Sem Comunicação...");
                }
            }
            catch (Exception erro)
            {
                AtualizarStatus("Sem Comunicação...");
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro na comunicação com o concetrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerLerMapaCompleted");
                MessageBox.Show(strErro, "Gerenciar comunicação", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally {
                // Readings are restarted according to the restart flags before the groups and the
                // token are released.
                VerificarReiniciarLeitura();
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", true);
                lock (objLock) { isLivre = true; isSetup = false; }
                inativo = 0;
                dispatcherTimer.Start();
            }

        }

        private void worker_RunWorkerSetarRelogioCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                inativo = 0;
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", false);
                stbStatus.Items.Clear();
                if (canComunicar)
                {
                    // Clears cached culture and time zone data so `DateTime.Now` follows the
                    // current system settings.
                    System.Globalization.CultureInfo.CurrentCulture.ClearCachedData();
                    EStatusComando statusComando;
                    AtualizarStatus("Gravando Data e Hora...");
                    DateTime dt = DateTime.Now;
                    //Formatação como os bytes que a biblioteca de comunicação espera
                    string strDataHora;
                    // Twelve digits in the order YYMMDDhhmmss: two year digits, then month, day,
                    // hour, minute and second, each zero-padded, so month 3 becomes 03.
                    strDataHora = dt.Year.ToString().Substring(2, 2);
                    strDataHora += dt.Month.ToString().PadLeft(2, '0');
                    strDataHora += dt.Day.ToString().PadLeft(2, '0');
                    strDataHora += dt.Hour.ToString().PadLeft(2, '0');
                    strDataHora += dt.Minute.ToString().PadLeft(2, '0');
                    strDataHora += dt.Second.ToString().PadLeft(2, '0');

                    statusComando = principal.Comunicacao.SetRelogioConcentrador(strDataHora);

                    if (statusComando == Hiro.Enumeracoes.EStatusComando.Sucesso)
                    {//Configuração efetuada com sucesso
                        MessageBox.Show("Configuração efetuada com sucesso", "Configuração", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                    else
                    {
                        MessageBox.Show(string.Format("Erro ao setar relógio do concentrador. \nErro: {0}", statusComando), "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    stbStatus.Items.Clear();
                    AtualizarStatus("Comunicando...");
                }
                else
                {
                    AtualizarStatus("Sem Comunicação...");
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Configuração",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception erro)
            {
                AtualizarStatus("Sem Comunicação...");
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao setar relógio do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetarRelogioCompleted");

                MessageBox.Show(strErro, "Configurar data e hora", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", true);
                lock (objLock) { isLivre = true; isSetup = false; }
                inativo = 0;
                dispatcherTimer.Start();
            }
        }

        private void worker_RunWorkerLerAbastecimentosCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                inativo = 0;
                stbStatus.Items.Clear();
                if (canComunicar)
                {
                    SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", false);
                    SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", false);
                    AtualizarStatus("Lendo Abastecimentos do Concentrador...");
                    // Swaps in a new timer driving `dispatcherTimer_TickLerAbastecimentos`. It
                    // keeps ticking during `ShowDialog` because the modal loop pumps the
                    // dispatcher, and `GetAbastecimentos` closes the dialog once the grid has
                    // caught up.
                    dispatcherTimer.Stop();
                    dispatcherTimer = new DispatcherTimer();
                    dispatcherTimer.Tick += new EventHandler(dispatcherTimer_TickLerAbastecimentos);
                    dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                    inativo = 0;
                    dispatcherTimer.Start();
                    isToInterromperComunicacao = false;
                    operacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.LerAbastecimentos);
                    operacao.Owner = this;
                    operacao.ShowDialog();
                    isToInterromperComunicacao = true;
                    MessageBox.Show("Leitura de abastecimentos encerrada.", "Leitura de abastecimentos", MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Configuração",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    AtualizarStatus("Sem Comunicação...");
                }
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                AtualizarStatus("Sem Comunicação...");
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro na leitura dos abastecimentos", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerLerAbastecimentosCompleted");
                MessageBox.Show(strErro, "Gerenciar comunicação", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                VerificarReiniciarLeitura();
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", true);
                // Restores a new timer with the normal tick, whatever happened during the fast
                // read.
                dispatcherTimer.Stop();
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                inativo = 0;
                dispatcherTimer.Start();
                stbStatus.Items.Clear();
                AtualizarStatus("Comunicando...");
                lock (objLock) { isLivre = true; }
            }
        }
        private void worker_RunWorkerApagarAbastecimentosCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                inativo = 0;
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", false);
                stbStatus.Items.Clear();
                if (canComunicar)
                {
                    AtualizarStatus("Apagando Abastecimentos...");
                    // Erases through the link and reports the result.
                    if (principal.Comunicacao.ApagarAbastecimentos())
                    {
                        MessageBox.Show("Abastecimentos apagados.", "Configuração", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                    else
                    {
                        MessageBox.Show("Erro ao apagar os abastecimentos.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    stbStatus.Items.Clear();
                    AtualizarStatus("Comunicando...");
                }
                else
                {
                    AtualizarStatus("Sem Comunicação...");
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Configuração",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                AtualizarStatus("Sem Comunicação...");
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao apagar abastecimentos.", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetarRelogioCompleted");

                MessageBox.Show(strErro, "Apagar abastecimentos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                VerificarReiniciarLeitura();
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", true);
                lock (objLock) { isLivre = true; isSetup = false; }
                inativo = 0;
                dispatcherTimer.Start();
            }
        }

        private void worker_RunWorkerAtualizarTemplatesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                inativo = 0;
                if (canComunicar)
                {
                    AtualizarStatus("Atualizando lista de templates...");
                    isToInterromperComunicacao = false;
                    WinOperacao winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.AtualizarTemplates);
                    winOperacao.Owner = this;
                    winOperacao.ShowDialog();
                    isToInterromperComunicacao = true;
                    stbStatus.Items.Clear();
                    AtualizarStatus("Comunicando...");
                }
                else
                {
                    AtualizarStatus("Sem Comunicação...");
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Atualizar Templates",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception erro)
            {
                AtualizarStatus("Sem Comunicação...");
                // On failure, `finally` still chains into sending the map.
                string strErro = erro.Message.Contains("Erro:") ? erro.Message : operacoes.GetMensagemDeErro(erro, "Erro na comunicação com o concetrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerAtualizarTemplatesCompleted");
                MessageBox.Show(strErro, "Atualizar Templates", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", true);
                lock (objLock) { isLivre = true; isSetup = false; }
                inativo = 0;
                // The map is always sent after a template update, as the confirmation box in
                // `btnAtualizarTemplates_Click` warns.
                EnvieMapaParaConcentrador();
            }
        }

        #endregion

        #region Eventos

        /// <summary>
        /// Configurações necessárias após o programa ser carregado.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                inativo = 0;

                // Registry settings are loaded before anything below reads them, including
                // `ConectaIniciar` and `Pass_Default`.
                principal.GetConfiguracoesDoRegistro(true, true, true, true, true, true);

                Version version = Assembly.GetEntryAssembly().GetName().Version;
                this.Title = string.Format("FensaZo v{0}.{1}.{2} - Usuário Desconectado.", version.Major, version.Minor, version.Revision);

                btnCadastros.Visibility = Visibility.Collapsed;
                btnCartoes.Visibility = Visibility.Visible;
                dtgAbastecimentos.ColumnHeaderStyle = (Style)this.FindResource("AppColumnHeaderStyle");
                dtgAbastecimentos.AlternatingRowBackground = Brushes.LightBlue;
                grdTopo.Background = Brushes.Transparent;
                this.Cursor = Cursors.AppStarting;

                #region Carregando imagens dos botões de leitura de ações.

                lblStatusBicos.Content = "Status da leitura: OFF LINE";
                principal.CarregarArquivoModeloBombas();
                BitmapImage playBitmapImageStatusBicos = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\PlayStatusBicos.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                imgPlayStatus.Source = playBitmapImageStatusBicos;
                BitmapImage playBitmapImageAbastecimentos = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\PlayAbastecimentos.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                imgPlayAbastecimentos.Source = playBitmapImageAbastecimentos;
                BitmapImage bitmapImageComunicacao = new BitmapImage();
                SetStrMeioCom();
                // With auto-connect, the full start-up probe starts and the switch is turned on.
                // The worker is already running when `isCommAtiva` becomes true.
                if (principal.ConectaIniciar)
                {
                    TentarComunicar(true);
                    this.isCommAtiva = true;
                    bitmapImageComunicacao = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\comm_stop.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                    this.isAlreadyConect = true;
                }
                else
                {
                    this.isCommAtiva = false;
                    this.Cursor = Cursors.Arrow;
                    bitmapImageComunicacao = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\comm_play.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                    this.isAlreadyConect = false;
                }
                imgStop.Source = bitmapImageComunicacao;
                #endregion
                // Always starts logged out.
                UsuarioDesconectado();
                // Under a debugger with `Pass_Default` set, it fills a non-empty password and logs
                // in as Master, passing the same constant the Master branch compares against.
                if (Debugger.IsAttached && principal.Pass_Default)
                {
                    txtSenha.Password = "x";
                    cmbTipoUsuario.SelectedItem = "Master";
                    EfetuarLogin("649EE343975058090286D451D00C3C40", cmbTipoUsuario.SelectedValue.ToString());
                }
                // The erase-after-read box always starts unchecked.
                // `worker_RunWorkerVerificarBiosCompleted` may set it later.
                chbApagarAbastecimentos.IsChecked = false;
                bApagarAbs = (bool)chbApagarAbastecimentos.IsChecked == true;
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao carregar janela", this.GetType().Namespace, this.GetType().ToString(), "MainWindow_Loaded");
                MessageBox.Show(strErro, "Carregar janela", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ajusta a altura dos painéis de acordo com o redimensionamento da janela.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The panels fill 95.74% of the window height. At 1000 units that is 957.4: the
            // monitoring panel gets 948.4, and the grid gets what is left after the pumps box,
            // tracking area and 22 units.
            double valorAjustado = 95.74 * this.ActualHeight / 100;
            stpMonitoramento.Height = valorAjustado - 9;
            dtgAbastecimentos.Height = valorAjustado - grbBombas.ActualHeight - wrpAcompanhamento.ActualHeight - 22;
        }

        /// <summary>
        /// Evento executado quando a janela for ativada (após do carregamento).
        /// </summary>
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            try
            {
                // The first activation only marks the counter as 1 and suppresses the balloon.
                // Later activations restart the timer.
                if (inativo == 0)
                {
                    inativo = 1;
                    isToShowBalloonTip = false;
                }
                else
                    dispatcherTimer.Start();
                this.Cursor = Cursors.Arrow;
                // Every activation frees the token, for example after a child dialog closes.
                lock (objLock) { isLivre = true; }
                isToInterromperComunicacao = true;
                principal.ConfigurarBico = false;
            }
            catch (Exception erro)
            {

                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao ativar janela", this.GetType().Namespace, this.GetType().ToString(), "MainWindow_Activated");
                MessageBox.Show(strErro, "Ativar janela", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            // Leaving the window counts as activity, except during a radio search.
            if (!this.isBuscaRadio) inativo = 0;
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Disposing removes the tray icon when the window closes.
            icone.Dispose();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            bool bCancel = false;
            lock (objLock)
            {
                // A close with the link switched off is cancelled the first time, while `bDoClose`
                // is set. The next tick then calls `Close` again, and that second close passes
                // because `bDoClose` is already true. A close with the link on goes through at
                // once.
                bCancel = !bDoClose && !isCommAtiva;
                isCommAtiva = false;
                principal.Comunicacao.StopComm();
                bDoClose = true;
            }
            // The pauses give both loops time to see `bDoClose` and leave.
            System.Threading.Thread.Sleep(100);
            System.Threading.Thread.Yield();
            System.Threading.Thread.Sleep(100);
            e.Cancel = bCancel;
        }

        private void MainWindow_MouseMove(object sender, MouseEventArgs e)
        {
            inativo = 0;
        }

        private void MainWindow_GotFocus(object sender, RoutedEventArgs e)
        {
            inativo = 0;
            // Focus inside the window allows bico configuration; activation clears it again.
            principal.ConfigurarBico = true;
        }

        private void MainWindow_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void icone_DoubleClick(object sender, EventArgs e)
        {
            this.Show();
            this.WindowState = WindowState.Maximized;
            isToShowBalloonTip = true;
        }

        private void icone_ShowBalloonTip(object sender, EventArgs e)
        {
            // Shows the balloon once, then waits for `icone_BalloonTipClosed` to allow the next
            // one.
            if (isToShowBalloonTip)
            {
                this.icone.ShowBalloonTip(1000, "Sistema para configuração do concentrador.", "Abrir " + this.Software + ".", System.Windows.Forms.ToolTipIcon.Info);
                isToShowBalloonTip = false;
            }
        }

        private void icone_BalloonTipClosed(object sender, EventArgs e)
        {
            isToShowBalloonTip = true;
        }

        /// <summary>        
        /// Timer que dispara a cada 1 segundo. Faz a atualização da hora e do status online do buffer de recebimento.
        /// </summary>        
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // When closing, it calls `Close` again unless a test is still running. This completes
            // a close that `Window_Closing` cancelled.
            lock (objLock)
            {
                if (bDoClose)
                {
                    isCommAtiva = false;
                    if (isTesting) return;
                    Close();
                    return;
                }
            }

            // Inactivity counting, auto-minimise and the login blink run on every tick, even when
            // the token is busy.
            inativo++;
            MinimizarFormularioInativo();
            VerificarUsuarioConectado();
            lock (objLock)
            {
                // The rest of the tick needs the token free. A busy link skips display updates and
                // queued actions for this second.
                if (!isLivre) return;
            }

            // BIOS mode keeps the status message and an empty pump panel.
            if (isBios)
            {
                AtualizarStatus("O Hiro se encontra em modo BIOS, é necessário fazer a gravação do firmware.");
                if (stpBombas.Children.Count > 0)
                    stpBombas.Children.Clear();
            }
            if (WindowState == WindowState.Minimized) { lock (objLock) { isMinimized = true; } }
            else
            {
                // Visible: the background loops are started, if not already, and map changes are
                // checked unless in BIOS, testing or searching.
                lock (objLock) { isMinimized = false; }
                InicializarWorkerTXRX();
                if (!isBios && !isTesting && !isBuscaRadio)
                {
                    VerificarStatusAtualizacaoBombas();
                    VerificarBicosDisponiveis();
                }

                if (!isBios && isCommAtiva && !isTesting)
                {
                    bool blnLivre = false;

                    // Runs the queued action only if the token is free and can be taken. A queued
                    // action waits for the next tick otherwise.
                    if (pendOperation != USER_OPERATION.NENHUMA)
                    {
                        lock (objLock) { blnLivre = isLivre; if (blnLivre) isLivre = false; }
                        if (blnLivre)
                        {
                            switch (pendOperation)
                            {
                                // Each case clears the queue before running, so a click made
                                // during the action is kept for the next tick. The token is freed
                                // when the action returns.
                                case USER_OPERATION.APAGAR_ABS:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ApagarAbs();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.ACERTAR_RELOGIO:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_AcertoRelogio();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.CARTOES:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_CartoesWin();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.CONFIG_CONCENTRADOR:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_ConfigConcentradorWin();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.CONFIG_COMM:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ConfigurarComunicacao();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.ENVIAR_MAPABOMBAS:
                                    {
                                        // This case clears the queue only after the action
                                        // returns.
                                        ope_EnviaMapa();
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.LEITURA_RAPIDA_ABS:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        LeituraRapidaAbs();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.LER_ENCERRANTES:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_LerEncerrantesWin();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.LER_MAPABOMBAS:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_LerDoConcentradorWin();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.MEMORIA_ABS:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_MemoriaAbsWin();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.NIVEIS_TANQUES:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_VerNiveisTanquesWin();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.TROCAR_PRECO:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_TrocarPrecoWin();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.LIBERAR_ABS:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_LiberarAbsWin();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.BUSCA_RADIO:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_BuscaRadio();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.FINAL_BUSCA_RADIO:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_FinalBuscaRadio();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                                case USER_OPERATION.CAD_FROTA:
                                    {
                                        pendOperation = USER_OPERATION.NENHUMA;
                                        ope_Cad_FrotaWin();
                                        lock (objLock) { isLivre = true; }
                                    }
                                    break;
                            }
                        }
                    }
                    if (canComunicar)
                    {
                        if (!isBios)
                        {
                            AtualizarStatus("Comunicando...");
                            // When the link status is `Comunicado` outside a search, it records
                            // the time as good, adds one refuelling to the grid and shows the
                            // clock.
                            if (!isBuscaRadio && principal.Concentrador != null &&
                                //Se está com Comunicado é porque não houve falha
                                principal.Comunicacao.StatusConnection() == Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado)
                            {
                                dtConex = DateTime.Now;
                                GetAbastecimentos();
                                string buff;
                                // The clock is shown in black only if it differs from the initial
                                // sentinel. Otherwise a zero placeholder is shown in grey.
                                if (!this.dtConcentrador.ToString(CultureInfo.CurrentCulture).Equals("01/01/0001 00:00:00"))
                                {
                                    buff = this.dtConcentrador.ToString(CultureInfo.CurrentCulture);
                                    blnLivre = true;
                                }
                                else
                                {
                                    buff = "00/00/0001 00:00:00";
                                    blnLivre = false;
                                }
                                SetarValorDaPropriedadeDoControle(lblDataHora, "Content", buff);
                                SetarValorDaPropriedadeDoControle(lblDataHora, "Foreground", blnLivre ? Brushes.Black : Brushes.Gray);
                                //Aqui os bicos foram lidos com sucesso
                                if (principal.Concentrador != null)
                                {
                                    // Signal bars are refreshed on every tick. The controls change
                                    // only when new valid data arrived.
                                    if (principal.HabRadio && principal.SinaisRadio.Length > 0)
                                    {
                                        for (int i = 0; i < principal.BombasControl.Count; i++)
                                        {//Não verifica se a bomba está configurada, pois o SET apenas quando tem dados novos válidos
                                            principal.BombasControl[i].SetSinalRadio();
                                        }

                                        for (int i = 0; i < principal.ImpressorasControl.Count; i++)
                                        {//Não verifica se a impressora está configurada, pois o SET apenas quando tem dados novos válidos
                                            principal.ImpressorasControl[i].SetSinalRadio();
                                        }

                                        for (int i = 0; i < principal.RepetidoresControl.Count; i++)
                                        {//Não verifica se o repetidor está configurado, pois o SET apenas quando tem dados novos válidos
                                            principal.RepetidoresControl[i].SetSinalRadio();
                                        }
                                    }

                                    // With firmware 205 or newer and bulk status available, every
                                    // pump redraws its bicos from the shared state string.
                                    if (int.Parse(principal.Concentrador.FirmwareAplicativo) >= 205
                                        && principal.StatusTodosBicos.Length > 0)
                                    {
                                        for (int i = 0; i < principal.BombasControl.Count; i++)
                                        {//Não verifica se a bomba está configurada, pois o SET apenas quando tem dados novos válidos
                                            principal.BombasControl[i].SetBicos(isToLerStatusBicos);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            SetarValorDaPropriedadeDoControle(lblDataHora, "Foreground", Brushes.Gray);
                        }
                        // A failed link triggers a reconnect at most every 12 seconds. If
                        // `dtConex` was last set at t, the first retry comes on the first tick
                        // after t+12.
                        if ((principal.Comunicacao.StatusConnection() != Hiro.Enumeracoes.EStatusDaComunicacaoConcentrador.Comunicado
                                || principal.Comunicacao.ErroDeComunicacao) &&
                            isCommAtiva && !isTesting && !isBuscaRadio)
                        {
                            if (dtConex.AddSeconds(12) < DateTime.Now && isLivre)
                            {
                                this.TentarComunicar(false);
                                dtConex = DateTime.Now;
                            }
                        }
                    }
                }
                else if (!isCommAtiva)
                {
                    // Switched off: the port is closed unless a setup owns it.
                    AtualizarStatus("Comunicação Interrompida!");
                    if (!isSetup) principal.Comunicacao.FecharComunicacaoPorta();
                }
                else
                {
                    // Switched on but not connected: the same 12-second retry runs, under the
                    // lock, and only outside BIOS mode.
                    lock (objLock)
                    {
                        if (isLivre && !isTesting)
                        {
                            if (!isBios)
                            {
                                AtualizarStatus("Sem Comunicação...");
                                if (dtConex.AddSeconds(12) < DateTime.Now && isLivre &&
                                    !isBuscaRadio)
                                {
                                    this.TentarComunicar(false);
                                    dtConex = DateTime.Now;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void FalhaComm()
        {
            lock (objLock)
            {
                AtualizarStatus("Falha de comunicação!");
                AtualizarStatus("Falha de comunicação!");
                // Same 12-second retry throttle as the tick, driven by `dtConex`.
                if (dtConex.AddSeconds(12) < DateTime.Now && isLivre && !isBuscaRadio)
                {
                    this.TentarComunicar(false);
                    dtConex = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Timer que dispara a cada 1 segundo durante a leitura rápida de abastecimentos. Lê os abastecimentos do concentrador
        /// e os adiciona na grid.
        /// </summary>        
        private void dispatcherTimer_TickLerAbastecimentos(object sender, EventArgs e)
        {
            try
            {
                // Each tick of the fast read reads from the concentrador, with erase-after-read
                // taken from the checkbox, then adds one row. Any error stops both readings.
                if (!Liberado()) return;
                principal.GetAbastecimentos(
                    chbApagarAbastecimentos.IsChecked == true,
                    Convert.ToInt32(principal.Concentrador.FirmwareAplicativo) >= 155);
                GetAbastecimentos();
            }
            catch
            {
                AtualizarStatus("Sem Comunicação...");
                InterromperLeituraDeAbastecimentos();
                InterromperLeituraDeStatusDosBicos();
            }
        }

        #endregion

        #region Ações para os botões do menu
        private void ope_ConfigConcentradorWin()
        {
            try
            {
                // Needs the link switched on. The token and setup are held while the dialog is
                // open.
                if (VerifiCommAtiva())
                {
                    lock (objLock) { isLivre = false; isSetup = true; }
                    inativo = 0;
                    System.Threading.Thread.Sleep(250);
                    WinConcentrador win = new WinConcentrador();
                    win.Owner = this;
                    win.setIsBios(isBios);
                    win.ShowDialog();
                    // Clearing the switch and then calling the toggle restarts the link with the
                    // new settings. `finally` repeats the same restart, which also covers the
                    // error path.
                    lock (objLock) { isCommAtiva = false; }
                    StartStopComm();
                    // Reloads the version if it is missing or has no protocol, then re-evaluates
                    // the radio button.
                    if (principal.Concentrador == null || String.IsNullOrEmpty(principal.Concentrador.Protocolo))
                        principal.Concentrador = principal.Comunicacao.GetVersaoConcentrador();
                    if (principal.Concentrador == null || principal.Concentrador.FmtProtocolo.CompareTo("1.39.0") < 0)
                        SetarValorDaPropriedadeDoControle(btnBuscaRadio, "IsEnabled", false);
                    else //Verificar o que fazer de acordo com a versão do protocolo
                        SetarValorDaPropriedadeDoControle(btnBuscaRadio, "IsEnabled", principal.HabRadio && !isBios);

                    System.Threading.Thread.Sleep(300);
                    // A map changed in the dialog is read back from the concentrador.
                    if (principal.AlteracaoBombas)
                    {
                        System.Threading.Thread.Sleep(350);
                        IniciarLeituraDoMapa();
                    }

                    if (principal.HabRadio && principal.DictBicosImpressoras.Count == 0)
                    {
                        if (principal.ImpressorasControl.Count > 0)
                        {
                            System.Threading.Thread.Sleep(300);
                            AtualizarListaDeBombas();
                        }
                    }
                }
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao abrir a janela com as configurações do concentrador", this.GetType().Namespace, this.GetType().ToString(), "ope_ConfigConcentradorWin");
                MessageBox.Show(strErro, "Configurar concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally {
                lock (objLock) { isLivre = true; isSetup = false; isCommAtiva = false; }
                StartStopComm();
                inativo = 0;
                SetStrMeioCom();
            }
        }

        private void btnConfigurarConcentrador_Click(object sender, RoutedEventArgs e)
        {
            // In BIOS mode the dialog opens at once, because the tick never runs queued actions
            // while `isBios` is set.
            if (isBios)
                ope_ConfigConcentradorWin();
            else
                lock (objLock) { pendOperation = USER_OPERATION.CONFIG_CONCENTRADOR; }
        }

        private void btnConfigurarComunicacao_Click(object sender, RoutedEventArgs e)
        {
            bool blnLivre = false;
            lock (objLock)
            {
                // Runs at once only when the token is free and the link is off. Otherwise it waits
                // in the queue.
                blnLivre = isLivre && !isCommAtiva;
                if (!blnLivre) pendOperation = USER_OPERATION.CONFIG_COMM;
            }
            if (blnLivre) ConfigurarComunicacao();
        }

        private void ConfigurarComunicacao()
        {
            bool bNeedConnect = false;
            try
            {
                lock (objLock) { isLivre = false; isSetup = true; }
                inativo = 0;
                // The port is closed before editing, except on TCP/IP.
                if(this.principal.Comunicacao.TipoComunicacao != ETipoComunicacao.TCPIP) principal.Comunicacao.FecharComunicacaoPorta();

                WinComunicacao win = new WinComunicacao();
                win.Owner = this;
                win.ShowDialog();

                lock (objLock) { isLivre = true; isSetup = false; }
                bNeedConnect = true;
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao abrir a janela com as configurações da comunicação", this.GetType().Namespace, this.GetType().ToString(), "ConfigurarComunicacao");
                MessageBox.Show(strErro, "Configurar comunicação", MessageBoxButton.OK, MessageBoxImage.Error);
            }            

            try
            {
                SetStrMeioCom();
                // When the link is switched on, it reconnects: reconnect dialog, cleared version
                // data, `StartComm`, then a full probe if never connected or in BIOS mode.
                if (isCommAtiva & bNeedConnect)
                {
                    lock (objLock) { isLivre = false; isSetup = true; }
                    WinOperacao winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.Reconectar);
                    winOperacao.Owner = this;
                    winOperacao.ShowDialog();
                    principal.Concentrador = null;
                    principal.Comunicacao.StartComm();
                    TentarComunicar(!isAlreadyConect || isBios);
                    isAlreadyConect = true;
                }
            }
            catch { }
            lock (objLock) { isLivre = true; isSetup = false; }
            inativo = 0;
        }

        private void btnSalvarConfiguracao_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stops the timer and takes the token while the file is written. `finally`
                // restores both.
                dispatcherTimer.Stop();
                lock (objLock) { isLivre = false; }
                inativo = 0;
                if (principal.ValidarCanaisEBicos())
                {
                    if (principal.SalvarMapaDeBombasNoArquivo())
                    {
                        dispatcherTimer.Stop();
                        MessageBox.Show("O arquivo de configuração foi salvo com sucesso.", "Salvar Configuração", MessageBoxButton.OK);
                    }
                    else
                    {
                        dispatcherTimer.Stop();
                        MessageBox.Show("Erro ao salvar o arquivo de configuração.\n Mensagem de Erro:A configuração não estava em um formato correto.", "Salvar Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao salvar o mapa de bombas no arquivo", this.GetType().Namespace, this.GetType().ToString(), "btnSalvarConfiguracao_Click");
                MessageBox.Show(strErro, "Salvar arquivo de configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                lock (objLock) { isLivre = true; }
                inativo = 0;
                dispatcherTimer.Start();
            }
        }

        private void btnCarregarConfiguracao_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                dispatcherTimer.Stop();
                lock (objLock) { isLivre = false; }
                inativo = 0;
                if (principal.CarregarMapaDeBombasDoArquivo())
                {
                    dispatcherTimer.Stop();
                    MessageBox.Show("O arquivo de configuração foi carregado com sucesso.", "Carregar Configuração", MessageBoxButton.OK);
                }
                else
                    MessageBox.Show("O arquivo de configuração não pôde ser carregado.", "Carregar Configuração", MessageBoxButton.OK);
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao carregar o mapa de bombas do arquivo", this.GetType().Namespace, this.GetType().ToString(), "btnCarregarConfiguracao_Click");
                MessageBox.Show(strErro, "Carregar arquivo de configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                lock (objLock) { isLivre = true; }
                inativo = 0;
                dispatcherTimer.Start();
            }
        }

        private void btnTemplates_Click(object sender, RoutedEventArgs e)
        {
            bool bTest = false;
            try
            {
                // `bTest` remembers whether the link was on. The toggle in `finally` restarts it
                // only in that case.
                lock (objLock) { isLivre = false; isSetup = true; bTest = isCommAtiva; }
                inativo = 0;
                WinBomba j = new WinBomba();
                j.StayRadio = false;
                j.InicializarJanela(1);
                j.Bomba.Bomba.InicializarBicos();
                j.Owner = this;
                j.ShowDialog();
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao abrir janela para configuração de templates", this.GetType().Namespace, this.GetType().ToString(), "btnTemplates_Click");
                MessageBox.Show(strErro, "Configurar templates", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
                lock (objLock) { isSetup = false; isLivre = true; isCommAtiva = false; }
                if (bTest) StartStopComm();
            }
        }
        private void btnAdicionarBomba_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                inativo = 0;
                WinBomba j = new WinBomba();
                j.Modo = 0;
                j.Operacao = 0;
                j.StayRadio = false;
                j.InicializarJanela(0);
                j.Bomba.Bomba.InicializarBicos();
                j.Owner = this;
                j.ShowDialog();

                //Se OperacaoOK é verdadeiro porque foi solicitada a adição de uma nova bomba ou a carga de uma bomba do concentrador  
                if (j.OperacaoOK)
                {
                    BombaControl buffer = j.GetBomba();                    
                    // The pump-level settings from the dialog are copied onto every bico before
                    // the pump joins the list. The model code becomes a char.
                    foreach (Bico b in buffer.Bomba.Bicos)
                    {
                        b.Modelo = (char)buffer.Bomba.Modelo.Codigo;
                        b.Template = buffer.TemplateUtilizado;
                        b.Canal = buffer.Bomba.Canal;
                        b.Slot = buffer.Bomba.Slot;
                        b.Modo = buffer.Bomba.ModoOperacao.Identificador;
                        b.VirgulaPU = buffer.Bomba.VirgulaPU;
                    }                    
                    principal.BombasControl.Add(buffer);
                }
                AtualizarListaDeBombas();
                principal.VerificarBicosDisponiveis();
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao abrir janela para adicionar uma nova bomba", this.GetType().Namespace, this.GetType().ToString(), "btnAdicionarBomba_Click");
                MessageBox.Show(strErro, "Adicionar bombas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally {
                inativo = 0;
            }
        }

        delegate void AddDispNCad_delegate(Hiro.Estruturas_de_Dados.Dispositivo novoDispositivo);
        private void AddDispNCad(Hiro.Estruturas_de_Dados.Dispositivo novoDispositivo)
        {// Caso a chamada seja realizada por uma thread diferente.
            // Creates a placeholder control for an unregistered radio device and redraws the list.
            // Calls from other threads are marshalled and wait.
            if (stpBombas.Dispatcher.CheckAccess())
            {// Início da criação do controle
                bool flag = novoDispositivo.Flag;
                if (novoDispositivo.Tipo == Hiro.Enumeracoes.ETipoDispositivo.Bomba)
                {
                    Bomba bomba = new Bomba
                    {
                        MAC = novoDispositivo.MACBytes,
                        SinalRadio = novoDispositivo.SinalRadio,
                        Canal = 0,
                        Flag = flag,
                        NovaBomba = true,
                    };

                    BombaControl bombaControl = new BombaControl
                    {
                        Bomba = bomba
                    };
                    bombaControl.Bomba.InicializarBicos();
                    // Puts the new pump on a free channel; a result below 1, such as 0, falls back
                    // to channel 1.
                    int iCanalLivre = principal.GetCanalLivre();
                    if (iCanalLivre < 1) iCanalLivre = 1; // Default
                    bombaControl.Bomba.SetSlotCanal(iCanalLivre);
                    principal.BombasControl.Add(bombaControl);
                    AtualizarListaDeBombas();
                }
                else if (novoDispositivo.Tipo == Hiro.Enumeracoes.ETipoDispositivo.Impressora)
                {
                    // Printers and repeaters keep the channel reported by the device.
                    Classes.Impressora impressora = new Classes.Impressora
                    {
                        MAC = novoDispositivo.MACBytes,
                        SinalRadio = novoDispositivo.SinalRadio,
                        Nome = "",
                        Canal = novoDispositivo.Canal,
                        NovaImpressora = true
                    };
                    ImpressoraControl impressoraControl = new ImpressoraControl { Impressora = impressora };
                    principal.ImpressorasControl.Add(impressoraControl);
                    AtualizarListaDeBombas();
                }
                else
                {//Repetidor
                    Repetidor repetidor = new Repetidor
                    {
                        MAC = novoDispositivo.MACBytes,
                        SinalRadio = novoDispositivo.SinalRadio,
                        Canal = novoDispositivo.Canal,
                        NovoRepetidor = true
                    };
                    RepetidorControl repetidorControl = new RepetidorControl { Repetidor = repetidor };
                    principal.RepetidoresControl.Add(repetidorControl);
                    AtualizarListaDeBombas();
                }
            }
            else
            {
                AddDispNCad_delegate d = new AddDispNCad_delegate(AddDispNCad);
                stpBombas.Dispatcher.Invoke(d, new object[] { novoDispositivo });
            }
        }

        delegate void RemoveDispNCad_delegate(string StrMAC);
        private void RemoveDispNCad(string StrMAC)
        {// Caso a chamada seja realizada por uma thread diferente.
            // Looks for the MAC in all three lists, because the caller does not say which type it
            // was, and redraws after each removal.
            if (stpBombas.Dispatcher.CheckAccess())
            {
                int index = principal.BombasControl.FindIndex(bc => bc.Bomba.StringMAC.Equals(StrMAC));
                if (index >= 0)
                {
                    principal.BombasControl.RemoveAt(index);
                    AtualizarListaDeBombas();
                }
                index = principal.ImpressorasControl.FindIndex(prn => prn.Impressora.StringMAC.Equals(StrMAC));
                if (index >= 0)
                {
                    principal.ImpressorasControl.RemoveAt(index);
                    AtualizarListaDeBombas();
                }
                index = principal.RepetidoresControl.FindIndex(rep => rep.Repetidor.StringMAC.Equals(StrMAC));
                if (index >= 0)
                {
                    principal.RepetidoresControl.RemoveAt(index);
                    AtualizarListaDeBombas();
                }
            }
            else
            {
                RemoveDispNCad_delegate d = new RemoveDispNCad_delegate(RemoveDispNCad);
                stpBombas.Dispatcher.Invoke(d, new object[] { StrMAC });
            }
        }

        delegate void UpdateDispNCad_delegate(Dispositivo dispositivo);
        private void UpdateDispNCad(Dispositivo dispositivo)
        {// Caso a chamada seja realizada por uma thread diferente.
            if (stpBombas.Dispatcher.CheckAccess())
            {
                BombaControl bc = null; // Bomba a ser atualizada
                // Only the flag and signal are updated; the control keeps its "new" appearance.
                bc = principal.BombasControl.Find(b => b.Bomba.StringMAC.Equals(dispositivo.StrMAC));

                if (bc != null)
                {
                    bc.Bomba.Flag = dispositivo.Flag;
                    bc.Bomba.SinalRadio = dispositivo.SinalRadio;
                    bc.MostraNova();
                }
            }
            else
            {
                UpdateDispNCad_delegate d = new UpdateDispNCad_delegate(UpdateDispNCad);
                stpBombas.Dispatcher.Invoke(d, new object[] { dispositivo });
            }
        }

        delegate void AddBombaRadio_delegate(BombaControl novaBombaRadio);
        private void AddBombaRadio(BombaControl novaBombaRadio)
        {
            // Called from the polling thread, so it usually goes through `Invoke`, and that thread
            // waits until the dialog closes.
            if (this.Dispatcher.CheckAccess())
            {
                try
                {
                    inativo = 0;
                    // Clears `UserAdd` and `Flag` first so the next polling pass does not open the
                    // dialog again for the same pump.
                    novaBombaRadio.UserAdd = false;
                    novaBombaRadio.Bomba.Flag = false;
                    WinBomba j = new WinBomba();
                    j.Modo = 0;
                    j.Operacao = 0;
                    j.StayRadio = true;
                    j.InicializarJanela(0);
                    j.Bomba.Bomba.InicializarBicos();
                    j.Owner = this;
                    // The dialog is preloaded with the radio pump's channel, slot, MAC and signal.
                    j.Bomba.Bomba.Canal = novaBombaRadio.Bomba.Canal;
                    j.Bomba.Bomba.Slot = novaBombaRadio.Bomba.Slot;
                    j.Bomba.Bomba.MAC = novaBombaRadio.Bomba.MAC;
                    j.Bomba.Bomba.SinalRadio = novaBombaRadio.Bomba.SinalRadio;
                    j.ShowDialog();
                    j.StayRadio = false;
                    //Se OperacaoOK é verdadeiro porque foi solicitada a adição de uma nova bomba ou a carga de uma bomba do concentrador  
                    BombaControl buffer = null;
                    // On OK, the placeholder is replaced by the configured pump, marked
                    // registered, with its settings and MAC copied onto every bico.
                    if (j.OperacaoOK)
                    {
                        buffer = j.GetBomba();
                        buffer.Bomba.MAC = novaBombaRadio.Bomba.MAC;
                        buffer.Bomba.SinalRadio = novaBombaRadio.Bomba.SinalRadio;
                        buffer.Bomba.NovaBomba = false;
                        foreach (Bico b in buffer.Bomba.Bicos)
                        {//Duplica a config em todos bicos
                            b.Template = buffer.TemplateUtilizado;
                            b.Canal = buffer.Bomba.Canal;
                            b.Slot = buffer.Bomba.Slot;
                            b.Modo = buffer.Bomba.ModoOperacao.Identificador;
                            b.VirgulaPU = buffer.Bomba.VirgulaPU;
                            b.MAC = buffer.Bomba.MAC;
                        }

                        //Troca a bomba pela configurada
                        principal.BombasControl.Remove(novaBombaRadio);
                        principal.BombasControl.Add(buffer);
                    }
                    if (j.OperacaoOK)
                    {
                        // Redraws without the "new" handling, then sends the map right away.
                        AtualizarListaDeBombas(false);
                        principal.VerificarBicosDisponiveis();
                        EnvieMapaParaConcentrador();
                    }
                }
                catch (Exception erro)
                {
                    string strErro;
                    if (erro.Message.Contains("Erro:"))
                        strErro = erro.Message;
                    else
                        strErro = operacoes.GetMensagemDeErro(erro, "Erro ao abrir janela para adicionar uma nova bomba", this.GetType().Namespace, this.GetType().ToString(), "AddBombaRadio");
                    MessageBox.Show(strErro, "Adicionar bombas", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    inativo = 0;
                }
            }
            else
            {
                AddBombaRadio_delegate d = new AddBombaRadio_delegate(AddBombaRadio);
                this.Dispatcher.Invoke(d, new object[] { novaBombaRadio });
            }
        }

        delegate void verURegistrar_delegate();
        private void verURegistrar()
        {
            // Handles one pending printer or repeater action per list per pass: the loops stop
            // after the first success. It runs on the UI thread while the polling thread holds the
            // token.
            if (stpBombas.Dispatcher.CheckAccess())
            {
                for (int i = 0; i < principal.ImpressorasControl.Count; i++)
                {
                    //Modo de alteração do nome da impressora
                    if (principal.ImpressorasControl[i].UConfigurar)
                    {
                        principal.ImpressorasControl[i].AbrirConfiguracao();
                    }
                    //Modo de registro da impressora
                    if (principal.ImpressorasControl[i].URegistrar)
                    {
                        // Registers on a free printer channel. On success the printer stops being
                        // new, takes that channel, redraws, and `UConfigurar` is set so the next
                        // pass opens its configuration.
                        Hiro.Estruturas_de_Dados.Dispositivo regDispST = new Hiro.Estruturas_de_Dados.Dispositivo
                        {
                            Canal = principal.GetImpressoraCanalLivre(),
                            Tipo = Hiro.Enumeracoes.ETipoDispositivo.Impressora,
                            MACBytes = principal.ImpressorasControl[i].Impressora.MAC
                        };

                        bool statusInstrução = principal.Comunicacao.RegistrarDispositivo(regDispST) == Hiro.Enumeracoes.EStatusComando.Sucesso;

                        if (statusInstrução)
                        {
                            principal.ImpressorasControl[i].URegistrar = false;
                            principal.ImpressorasControl[i].Impressora.NovaImpressora = false;
                            principal.ImpressorasControl[i].Impressora.Canal = regDispST.Canal;
                            principal.ImpressorasControl[i].MostraNormal();
                            principal.ImpressorasControl[i].MostraDados();//Atualiza dados na tela
                            AtualizarListaDeBombas();//Retira a linha verde!
                            principal.ImpressorasControl[i].UConfigurar = true;
                            principal.ImpressorasControl[i].MostraBicos();
                            break;
                        }
                    }
                    else if (principal.ImpressorasControl[i].UExcluir)
                    {
                        Hiro.Estruturas_de_Dados.Dispositivo regDispST = new Hiro.Estruturas_de_Dados.Dispositivo();
                        regDispST.Canal = principal.ImpressorasControl[i].Impressora.Canal;
                        regDispST.Tipo =  Hiro.Enumeracoes.ETipoDispositivo.Impressora;
                        regDispST.MACBytes = principal.ImpressorasControl[i].Impressora.MAC;

                        // Removes the control only after the concentrador confirms the deletion.
                        if (principal.Comunicacao.ExcluirDispositivo(regDispST) == Hiro.Enumeracoes.EStatusComando.Sucesso)
                        {
                            principal.ImpressorasControl.RemoveAt(i);
                            AtualizarListaDeBombas();//Retira a linha vermelha!
                            break;
                        }
                    }
                }
                for (int i = 0; i < principal.RepetidoresControl.Count; i++)
                {
                    //Modo de registro do repetidor
                    if (principal.RepetidoresControl[i].URegistrar)
                    {
                        // Repeaters follow the same register and delete steps without a
                        // configuration dialog.
                        Hiro.Estruturas_de_Dados.Dispositivo regDispST = new Hiro.Estruturas_de_Dados.Dispositivo
                        {
                            Canal = principal.GetRepetidorCanalLivre(),
                            Tipo = Hiro.Enumeracoes.ETipoDispositivo.Repetidor,
                            MACBytes = principal.RepetidoresControl[i].Repetidor.MAC
                        };

                        bool statusInstrução = principal.Comunicacao.RegistrarDispositivo(regDispST) == Hiro.Enumeracoes.EStatusComando.Sucesso;
                        if (statusInstrução)
                        {
                            principal.RepetidoresControl[i].URegistrar = false;
                            principal.RepetidoresControl[i].Repetidor.NovoRepetidor = false;
                            principal.RepetidoresControl[i].Repetidor.Canal = regDispST.Canal;
                            principal.RepetidoresControl[i].MostraNormal();
                            principal.RepetidoresControl[i].MostraDados();
                            AtualizarListaDeBombas();
                            break;
                        }
                    }
                    else if (principal.RepetidoresControl[i].UExcluir)
                    {
                        Hiro.Estruturas_de_Dados.Dispositivo regDispST = new Hiro.Estruturas_de_Dados.Dispositivo();
                        regDispST.Canal = principal.RepetidoresControl[i].Repetidor.Canal;
                        regDispST.Tipo = Hiro.Enumeracoes.ETipoDispositivo.Repetidor;
                        regDispST.MACBytes = principal.RepetidoresControl[i].Repetidor.MAC;

                        if (principal.Comunicacao.ExcluirDispositivo(regDispST) == Hiro.Enumeracoes.EStatusComando.Sucesso)
                        {
                            principal.RepetidoresControl.RemoveAt(i);
                            AtualizarListaDeBombas();
                            break;
                        }
                    }
                }
            }
            else
            {
                verURegistrar_delegate d = new verURegistrar_delegate(verURegistrar);
                stpBombas.Dispatcher.Invoke(d, new object[] { });
            }
        }

        private void btnLeituraStatusBicos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                dispatcherTimer.Stop();
                inativo = 0;
                // Changes the live flag and the restart flag together, so later interruptions
                // restore what the user chose here.
                if (isToLerStatusBicos)
                {
                    InterromperLeituraDeStatusDosBicos();
                    lock (objLock) { isToLerStatusBicos2 = false; }
                }
                else
                {
                    IniciarLeituraDeStatusDosBicos();
                    lock (objLock) { isToLerStatusBicos2 = true; }
                }
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao mudar o status da leitura do status dos bicos", this.GetType().Namespace, this.GetType().ToString(), "btnLeituraStatusBicos_Click");
                MessageBox.Show(strErro, "Leitura de status dos bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
                dispatcherTimer.Start();
            }
        }

        private void btnSetarRelogioConcentrador_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.ACERTAR_RELOGIO; }
        }
        private void AcertoRelogio()
        {
            try
            {
                stbStatus.Items.Clear();
                if (canComunicar)
                {
                    // Same YYMMDDhhmmss text as the clock handler. It runs directly on the UI
                    // thread from the queued action.
                    System.Globalization.CultureInfo.CurrentCulture.ClearCachedData();
                    EStatusComando statusComando;
                    AtualizarStatus("Gravando Data e Hora...");
                    DateTime dt = DateTime.Now;
                    //Formatação como os bytes que a biblioteca de comunicação espera
                    string strDataHora;
                    strDataHora = dt.Year.ToString().Substring(2, 2);
                    strDataHora += dt.Month.ToString().PadLeft(2, '0');
                    strDataHora += dt.Day.ToString().PadLeft(2, '0');
                    strDataHora += dt.Hour.ToString().PadLeft(2, '0');
                    strDataHora += dt.Minute.ToString().PadLeft(2, '0');
                    strDataHora += dt.Second.ToString().PadLeft(2, '0');

                    statusComando = principal.Comunicacao.SetRelogioConcentrador(strDataHora);

                    if (statusComando == Hiro.Enumeracoes.EStatusComando.Sucesso)
                    {//Configuração efetuada com sucesso
                        MessageBox.Show("Configuração do relógio efetuada com sucesso", "Configuração", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                    else
                    {
                        MessageBox.Show(string.Format("Erro ao setar relógio do concentrador. \nErro: {0}", statusComando), "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    stbStatus.Items.Clear();
                    AtualizarStatus("Comunicando...");
                }
                else
                {
                    AtualizarStatus("Sem Comunicação...");
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Configuração",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception erro)
            {
                AtualizarStatus("Sem Comunicação...");
                string strErro;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao setar relógio do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetarRelogioCompleted");

                MessageBox.Show(strErro, "Configurar data e hora", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void btnGravarNoConcentrador_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.ENVIAR_MAPABOMBAS; }
        }
        private void ope_EnviaMapa()
        {
            try {
                // Only the first step runs here; the connect worker finishes the send.
                if (VerifiCommAtiva())
                {
                    EnvieMapaParaConcentrador();
                }
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao gravar mapa de bombas no concetrador", this.GetType().Namespace, this.GetType().ToString(), "ope_EnviaMapa");
                MessageBox.Show(strErro, "Gravar mapa de bombas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
            }
        }

        private void ope_AcertoRelogio()
        {
            try
            {
                if (VerifiCommAtiva())
                {
                    AcertoRelogio();
                }
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao ler mapa de bombas no concetrador", this.GetType().Namespace, this.GetType().ToString(), "ope_LerDoConcentradorWin");
                MessageBox.Show(strErro, "Ler mapa de bombas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
            }
        }

        private void ope_LerDoConcentradorWin()
        {
            try
            {
                if (VerifiCommAtiva())
                {
                    IniciarLeituraDoMapa();
                }
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao ler mapa de bombas no concetrador", this.GetType().Namespace, this.GetType().ToString(), "ope_LerDoConcentradorWin");
                MessageBox.Show(strErro, "Ler mapa de bombas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
            }
        }

        private void btnLerDoConcentrador_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.LER_MAPABOMBAS; }
        }

        private void btnLeituraDeAbastecimentos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                dispatcherTimer.Stop();
                inativo = 0;
                // Same pairing of the live flag and the restart flag as the status button.
                if (isToLerAbastecimentos)
                {
                    InterromperLeituraDeAbastecimentos();
                    lock (objLock) { isToLerAbastecimentos2 = false; }
                }
                else
                {
                    IniciarLeituraDeAbastecimentos();
                    lock (objLock) { isToLerAbastecimentos2 = true; }
                }
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao alterar o status da leitura de abastecimentos", this.GetType().Namespace, this.GetType().ToString(), "btnStartLeituraAbastecimentos_Click");
                lblStatusLeitura.Content = "Status da leitura: OFF LINE.";
                MessageBox.Show(strErro, "Leitura de abastecimentos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
                dispatcherTimer.Start();
            }
        }

        private void btnConfigurarArquivo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                inativo = 0;
                dispatcherTimer.Stop();
                lock (objLock) { isLivre = false; }
                // The settings window is told whether the user is Master.
                WinConfiguracoes win = new WinConfiguracoes(); win.isMaster = principal.Usuario.Tipo == FensaZo.Enumeracoes.ETipoUsuario.Master;
                win.Owner = this;
                win.ShowDialog();
                SetarValorDaPropriedadeDoControle(btnVerNiveisTanques, "IsEnabled", principal.IntegrarMedidorTanque);
                // Unless `Pass_Default` is set, closing the settings window logs the user out.
                if (!this.principal.Pass_Default) UsuarioDesconectado();
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao abrir janela para configurar o arquivo de leitura de abastecimentos", this.GetType().Namespace, this.GetType().ToString(), "btnConfigurarArquivo_Click");
                MessageBox.Show(strErro, "Configurar arquivo de leitura de abastecimentos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
                dispatcherTimer.Start();
                lock (objLock) { isLivre = true; }
            }
        }

        /// <summary>
        /// Função utilizada pelo botão de leitura rápida dos abastecimentos.
        /// </summary>
        private void LeituraRapidaAbs()
        {
            try
            {
                dispatcherTimer.Stop();
                inativo = 0;
                lock (objLock) { isLivre = false; }
                // Starts the connect worker, whose completion runs the fast read. `finally`
                // re-enables the groups as soon as the worker has started.
                BackgroundWorker workerTentarComunicar = new BackgroundWorker();
                workerTentarComunicar.WorkerSupportsCancellation = true;
                workerTentarComunicar.DoWork += new DoWorkEventHandler(worker_RunWorkerTentarComunicar);
                workerTentarComunicar.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerLerAbastecimentosCompleted);
                AtualizarStatus("Conectando...", true);
                workerTentarComunicar.RunWorkerAsync();
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao ler abastecimentos do concetrador", this.GetType().Namespace, this.GetType().ToString(), "LeituraRapidaAbs");
                MessageBox.Show(strErro, "Ler abastecimentos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetarValorDaPropriedadeDoControle(grbBombas, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbMenus, "IsEnabled", true);
                SetarValorDaPropriedadeDoControle(grbAbastecimentos, "IsEnabled", true);
                inativo = 0;
            }
        }
        private void btnLeituraRapidaDeAbastecimentos_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.LEITURA_RAPIDA_ABS; }
        }

        private void ope_LiberarAbsWin()
        {
            try
            {
                inativo = 0;
                dispatcherTimer.Stop();
                // Takes the token. The tick frees it when this method returns.
                lock (objLock) { isLivre = false; }
                WinAbsLibera win = new WinAbsLibera();
                win.Owner = this;
                win.ShowDialog();
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao abrir a janela para liberação de abastecimento.", this.GetType().Namespace, this.GetType().ToString(), "ope_LiberarAbsWin");
                MessageBox.Show(strErro, "Trocar Preço dos Bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
                dispatcherTimer.Start();
            }
        }
        private void ApagarAbs()
        {
            try
            {
                dispatcherTimer.Stop();
                inativo = 0;
                lock (objLock) { isLivre = false; }
                // Both readings stop before erasing. The completion handler restarts them from the
                // restart flags.
                InterromperLeituraDeAbastecimentos();
                InterromperLeituraDeStatusDosBicos();
                BackgroundWorker workerTentarComunicar = new BackgroundWorker();
                workerTentarComunicar.WorkerSupportsCancellation = true;
                workerTentarComunicar.DoWork += new DoWorkEventHandler(worker_RunWorkerTentarComunicar);
                workerTentarComunicar.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerApagarAbastecimentosCompleted);
                AtualizarStatus("Conectando...", true);
                workerTentarComunicar.RunWorkerAsync();
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao gravar mapa de bombas no concetrador", this.GetType().Namespace, this.GetType().ToString(), "ApagarAbs");
                MessageBox.Show(strErro, "Apagar abastecimentos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
            }
        }

        private void btnApagarAbastecimentosDoConcentrador_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.APAGAR_ABS; }
        }

        private void btnApagarAbastecimentosDaGrid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                inativo = 0;
                // The list and the grid are cleared together, because `GetAbastecimentos` adds
                // rows by comparing their counts.
                this.principal.Abastecimentos.Clear();
                dtgAbastecimentos.DataContext = null;
                IniciarDataSetAbastecimentos();
                this.lblQuantidadeAbastecimentos.Content = "Abastecimentos: 0";
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao apagar abastecimentos da grid", this.GetType().Namespace, this.GetType().ToString(), "btnApagarAbastecimentosDaGrid_Click");
                MessageBox.Show(strErro, "Apagar abastecimentos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
            }
        }

        private void ope_TrocarPrecoWin()
        {
            try
            {
                inativo = 0;
                dispatcherTimer.Stop();
                lock (objLock) { isLivre = false; }
                WinConfigurarPrecos win = new WinConfigurarPrecos();
                win.Owner = this;
                win.ShowDialog();
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao abrir a janela para gerenciamento de preços.", this.GetType().Namespace, this.GetType().ToString(), "ope_TrocarPrecoWin");
                MessageBox.Show(strErro, "Trocar Preço dos Bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
                dispatcherTimer.Start();
            }
        }
        private void btnTrocarPreco_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.TROCAR_PRECO; }
        }

        private void ope_LerEncerrantesWin()
        {
            try
            {
                inativo = 0;
                dispatcherTimer.Stop();
                WinLerEncerrantes win = new WinLerEncerrantes();
                // The main window stays disabled until the dialog closes, and `finally` re-enables
                // it.
                this.IsEnabled = false;
                win.Owner = this;
                win.ShowDialog();
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao abrir a janela para leitura de encerrantes.", this.GetType().Namespace, this.GetType().ToString(), "ope_LerEncerrantesWin");
                MessageBox.Show(strErro, "Ler encerrantes", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
                dispatcherTimer.Start();
                this.IsEnabled = true;
            }
        }
        private void btnLerEncerrantes_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.LER_ENCERRANTES; }
        }

        private void ope_Cad_FrotaWin()
        {
            try
            {
                inativo = 0;
                dispatcherTimer.Stop();
                this.IsEnabled = false;
                // Holds the token and setup while the fleet dialog is open; `finally` frees them.
                lock (objLock) { isLivre = false; isSetup = true; }
                WinCadFrota1 win = new WinCadFrota1();
                win.Owner = this;
                System.Threading.Thread.Sleep(300);
                win.ShowDialog();
            }
            catch (Exception erro)
            {
                string strErro = erro.Message.Contains("Erro:") ? erro.Message : operacoes.GetMensagemDeErro(erro, "Erro ao abrir a janela para gerenciamento de cartões.", this.GetType().Namespace, this.GetType().ToString(), "ope_Cad_FrotaWin");
                MessageBox.Show(strErro, "Cadastros Hiro Frota", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                lock (objLock) { isLivre = true; isSetup = false; }
                inativo = 0;
                this.IsEnabled = true;
                dispatcherTimer.Start();
            }
        }

        private void ope_CartoesWin()
        {
            try
            {
                // Needs a live link: it refreshes the version, or tells the user and stops.
                if (canComunicar)
                {//atualiza a versão do concentrador
                    principal.Concentrador = principal.Comunicacao.GetVersaoConcentrador();
                }
                else { MessageBox.Show("Concentrador não conectado.", "Atenção"); return; }
                inativo = 0;
                dispatcherTimer.Stop();
                this.IsEnabled = false;
                // Cards are written to file before and after the editing dialog.
                WinOperacao winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.GravarCartoesEmArquivo);
                winOperacao.Owner = this;
                winOperacao.ShowDialog();
                winOperacao = null;

                inativo = 0;
                dispatcherTimer.Stop();
                this.IsEnabled = false;
                lock (objLock) { isLivre = false; isSetup = true; }
                WinCadastroDeCartao win = new WinCadastroDeCartao();
                // Discount cards are offered only on protocol 1.46.0 or newer with price-by-card
                // on.
                win.TemCartaoDesconto = principal.Concentrador.FmtProtocolo.CompareTo("1.46.0") >= 0
                        && principal.TrocaPrecoCartao;
                win.Owner = this;
                System.Threading.Thread.Sleep(300);
                win.ShowDialog();

                winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.GravarCartoesEmArquivo);
                winOperacao.Owner = this;
                winOperacao.ShowDialog();
            }
            catch (Exception erro)
            {
                string strErro = erro.Message.Contains("Erro:") ? erro.Message : operacoes.GetMensagemDeErro(erro, "Erro ao abrir a janela para gerenciamento de cartões.", this.GetType().Namespace, this.GetType().ToString(), "ope_CartoesWin");
                MessageBox.Show(strErro, "Gerenciamento de cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                lock (objLock) { isLivre = true; isSetup = false; }
                inativo = 0;
                this.IsEnabled = true;
                dispatcherTimer.Start();
            }
        }

        private void btnCartoes_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.CARTOES; }
        }

        private void btnCadastros_Click(object sender, RoutedEventArgs e)
        {
            bool blnLivre = false;
            lock (objLock)
            {
                // Opens at once only outside BIOS, with the link off, no test running and the
                // token free. Otherwise it queues the action.
                blnLivre = !isBios && !isCommAtiva && !isTesting;
            }
            if (blnLivre)
            {
                lock (objLock) { blnLivre = isLivre; if (blnLivre) isLivre = false; }
                if (blnLivre)
                {
                    lock (objLock) { pendOperation = USER_OPERATION.NENHUMA; }
                    ope_Cad_FrotaWin();
                    return;
                }
            }
            lock (objLock) { pendOperation = USER_OPERATION.CAD_FROTA; }
        }

        private void ope_MemoriaAbsWin()
        {
            try
            {
                inativo = 0;
                dispatcherTimer.Stop();
                WinLerMemoria win = new WinLerMemoria();
                win.Owner = this;
                win.ShowDialog();
            }
            catch (Exception erro)
            {
                string strErro = string.Empty;
                if (erro.Message.Contains("Erro:"))
                    strErro = erro.Message;
                else
                    strErro = operacoes.GetMensagemDeErro(erro, "Erro ao abrir a janela para leitura de memória de abastecimentos.", this.GetType().Namespace, this.GetType().ToString(), "ope_MemoriaAbsWin");
                MessageBox.Show(strErro, "Leitura de memória de abastecimentos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
                dispatcherTimer.Start();
            }
        }

        private void ope_FinalBuscaRadio()
        {
            System.Threading.Thread.Sleep(100);
            bool t = false;
            // Tries to stop the search at most twice: i is 1, then 2.
            for (int i = 1; i < 3; i++)
            {
                if (principal.Comunicacao.SetBuscaRadio(false) ==
                                Hiro.Enumeracoes.EStatusComando.Sucesso)
                {
                    t = true;
                    break;
                }
            }
            if (t)
            {
                isBuscaRadio = false;
                changeRadioBtn(RADIO_TAG_START);
                bool temRadio = false;
                // Walks backwards so `RemoveAt` never shifts an index not yet visited. It drops
                // every unregistered placeholder and notes whether any remaining pump has a radio.
                for (int i = principal.BombasControl.Count - 1; i >= 0; i--)
                {//Desloca dos index saindo do fim pra frente
                    if (principal.BombasControl[i].Bomba.NovaBomba)
                        principal.BombasControl.RemoveAt(i);
                    else
                        if (principal.BombasControl[i].Bomba.TemRadio) temRadio = true;
                }

                for (int i = principal.ImpressorasControl.Count - 1; i >= 0; i--)
                {//Desloca dos index saindo do fim pra frente
                    if (principal.ImpressorasControl[i].Impressora.NovaImpressora)
                        principal.ImpressorasControl.RemoveAt(i);
                }

                for (int i = principal.RepetidoresControl.Count - 1; i >= 0; i--)
                {//Desloca dos index saindo do fim pra frente
                    if (principal.RepetidoresControl[i].Repetidor.NovoRepetidor)
                        principal.RepetidoresControl.RemoveAt(i);
                }

                AtualizarListaDeBombas();
                isBuscaRadio = false;
                // When a radio pump remains, a dialog checks its channel.
                if (temRadio)
                {
                    //Verifica se o canal dos bicos estão configurados ou se precisa redefinir o canal por bico
                    WinOperacao winOperacao = new WinOperacao(FensaZo.Enumeracoes.EOperacao.ConexRadio);
                    winOperacao.Owner = this;
                    winOperacao.ShowDialog();
                }
            }
            else
            {
                MessageBox.Show("Não foi possível parar busca por rádio. Tente novamente.", "Atenção",
                                            MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ope_BuscaRadio()
        {
            bool isOK = false;
            if (VerifiCommAtiva())
            {
                if (canComunicar)
                {//atualiza a versão do concentrador 
                    principal.Concentrador = principal.Comunicacao.GetVersaoConcentrador();
                    if (principal.Concentrador != null)
                    {
                        // A search needs a configured serial: formatted as 8 hex digits it must
                        // differ from FFFFFFFF. Serial 4294967295 formats as FFFFFFFF and is
                        // refused.
                        isOK = (string.Format("{0:X8}", Convert.ToInt64(principal.Concentrador.NumeroSerie)) != "FFFFFFFF");
                        if (!isOK) MessageBox.Show("O Número de Série do Concentrador precisa ser configurado antes de configurar o rádio.", "Atenção");
                    }
                }
                else MessageBox.Show("Concentrador não conectado.", "Atenção");
            }
            if (isOK)
            {
                System.Threading.Thread.Sleep(100);
                // On success the button switches to its stop state; polling then runs the search
                // branch of `WorkComTela`.
                if (this.principal.Comunicacao.SetBuscaRadio(true) ==
                            Hiro.Enumeracoes.EStatusComando.Sucesso)
                {
                    isBuscaRadio = true;
                    changeRadioBtn(RADIO_TAG_END);
                }
                else
                {
                    MessageBox.Show("Não foi possível ativar busca por rádio.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }        

        private void btnMemoriaAbastecimentos_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.MEMORIA_ABS; }
        }

        private void btnConectar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Hashes the typed password before login. Any exception, such as no type selected,
                // shows the generic error and resets the login fields.
                EfetuarLogin(Classes.Utils.CreateMD5Hash(txtSenha.Password), cmbTipoUsuario.SelectedValue.ToString());
            }
            catch
            {
                MessageBox.Show("Erro ao efetuar o login. Tente novamente.", "Erro de login", MessageBoxButton.OK, MessageBoxImage.Error);
                UsuarioDesconectado();
            }
        }

        private void txtSenha_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                try
                {
                    EfetuarLogin(Classes.Utils.CreateMD5Hash(txtSenha.Password), cmbTipoUsuario.SelectedValue.ToString());
                }
                catch
                {
                    MessageBox.Show("Erro ao efetuar o login. Tente novamente.", "Erro de login", MessageBoxButton.OK, MessageBoxImage.Error);
                    UsuarioDesconectado();
                }
            }
        }

        private void btnDesconectar_Click(object sender, RoutedEventArgs e)
        {
            principal.Usuario = null;
            txtSenha.Password = string.Empty;
            // Clears the session and credentials, then rebuilds the logged-out layout.
            cmbTipoUsuario.SelectedIndex = 0;
            UsuarioDesconectado();
        }

        private void btnAtualizarTemplates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The update always ends by sending the map, so the user confirms first.
                bool canAtualizar = MessageBox.Show("ATENÇÂO: \nEsta operação requer o envio do mapa de bombas " +
                    "para o concentrador, isto irá interromper a comunicação por alguns minutos. \nDeseja continuar?",
                    "Atualização de Template", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
                if (canAtualizar)
                {
                    AtualizeListaDeTemplates();
                }
                else
                {
                    MessageBox.Show("A operação foi cancelada.", "Atualização de Template", MessageBoxButton.OK);
                }
            }
            catch (Exception erro)
            {
                string strErro = erro.Message.Contains("Erro:") ? erro.Message : operacoes.GetMensagemDeErro(erro, "Erro ao atualizar a lista de templates", this.GetType().Namespace, this.GetType().ToString(), "btnAtualizarTemplates_Click");
                MessageBox.Show(strErro, "Atualizar Templates", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
            }
        }

        private void StartStopComm()
        {
            BitmapImage bitmapImageComunicacao = new BitmapImage();
            // Switching off shows the play icon, stops the timer, asks the link to stop only if
            // connected or testing, and marks it down. The timer stays stopped until a later
            // start.
            if (isCommAtiva)
            {
                bitmapImageComunicacao = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\comm_play.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                isCommAtiva = false;
                dispatcherTimer.Stop();
                if (this.canComunicar || this.isTesting)
                {
                    principal.Comunicacao.StopComm();
                }
                canComunicar = false;
                AtualizarStatus("Aguardando Interrupção...", false);
                System.Threading.Thread.Sleep(250);
                AtualizarStatus("Comunicação Interrompida!");
                System.Threading.Thread.Sleep(250);
            }
            else
            {
                bitmapImageComunicacao = new BitmapImage(new Uri(string.Format(@"{0}\Imagens\comm_stop.png", AppDomain.CurrentDomain.BaseDirectory), UriKind.Absolute));
                // Switching on: if a test is running, a stop is requested and the method returns
                // without turning the switch on.
                if (!canComunicar)
                {
                    try
                    {
                        if (isTesting) { principal.Comunicacao.StopComm(); AtualizarStatus("Aguarde Interrupção...", false); return; }
                    }
                    catch { }
                    AtualizarStatus("Conectando...", true);
                    while (isTesting) Thread.Sleep(50);
                    for (int i = 0; i < 3; i++) { Thread.Sleep(50); AtualizarStatus("Conectando...", true); }
                    principal.Concentrador = null;
                    principal.Comunicacao.StartComm();
                    TentarComunicar(!isAlreadyConect || isBios);
                    isAlreadyConect = true;
                }
                // When the link is already up, switching on only sets the flag and icon.
                isCommAtiva = true;
            }
            imgStop.Source = bitmapImageComunicacao;
        }

        /// <summary>
        /// Botão de controle da comunicação serial/tcpip com o concentrador. 
        /// </summary>
        private void btnControleComm_Click(object sender, RoutedEventArgs e)
        {
            StartStopComm();
        }

        private void btnLiberarAbs_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.LIBERAR_ABS; }
        }

        /// <summary>
        /// Busca de Dispositivos Rádio.
        /// </summary>
        private void btnBuscaRadio_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock)
            {
                // The same button queues either the start or the end of a search, depending on the
                // current state.
                if (isBuscaRadio) pendOperation = USER_OPERATION.FINAL_BUSCA_RADIO;
                else pendOperation = USER_OPERATION.BUSCA_RADIO;
            }
        }

        private void chbApagarAbastecimentos_Checked(object sender, RoutedEventArgs e)
        {
            bApagarAbs = chbApagarAbastecimentos.IsChecked == true;
        }
        #endregion
        protected bool VerifiCommAtiva()
        {
            // Shared guard for queued actions that need the link on; it warns and returns false
            // otherwise.
            if (!isCommAtiva)
            {
                MessageBox.Show("A comunicação está interrompida.", "Configurar concentrador",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ajusta a barra de tarefas
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimised windows leave the taskbar; the tray icon is the way back.
            if (this.WindowState == WindowState.Minimized)
                this.ShowInTaskbar = false;
            else
                this.ShowInTaskbar = true;
        }

        private void ope_VerNiveisTanquesWin()
        {
            try
            {
                if (VerifiCommAtiva())
                {
                    // Without a link it warns but still opens the tank window.
                    if (canComunicar)
                    {
                        //atualiza a versão do concentrador
                        principal.Concentrador = principal.Comunicacao.GetVersaoConcentrador();
                    }
                    else
                        MessageBox.Show("Concentrador não conectado.", "Atenção");

                    inativo = 0;
                    dispatcherTimer.Stop();
                    WinLeituraTanques win = new WinLeituraTanques();
                    win.Owner = this;
                    win.ShowDialog();
                }                
                else return;
            }
            catch (Exception erro)
            {
                string strErro = erro.Message.Contains("Erro:") ? erro.Message : operacoes.GetMensagemDeErro(erro, "Erro ao abrir a janela para leitura dos tanques.", this.GetType().Namespace, this.GetType().ToString(), "ope_VerNiveisTanquesWin");
                MessageBox.Show(strErro, "Níveis dos Tanques", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                inativo = 0;
                dispatcherTimer.Start();
            }
        }

        private void btnVerNiveisTanques_Click(object sender, RoutedEventArgs e)
        {
            lock (objLock) { pendOperation = USER_OPERATION.NIVEIS_TANQUES; }
        }
    }
}
