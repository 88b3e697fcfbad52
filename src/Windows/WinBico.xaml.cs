/*
 * A WPF window that edits one fuel nozzle (the Bico object the caller assigns) and lets the user
 * run live commands for it on the concentrator. The constructor fills the combo lists from
 * Principal.Current and sets which controls are enabled by mode. WinBico_Loaded then copies the
 * nozzle's values into those controls, so Bico must be set before the window loads.
 * btnGravar_Click and btnRemover_Click write the edits back into the nozzle and set
 * ConfirmarOperacao for the caller. Status reads, total reads and price changes each run on a
 * BackgroundWorker. These workers are kept one at a time by the shared blnOcupado flag, and each
 * hands its results to a completion handler on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using AC.AvalonControlsLibrary.Controls;
using Hiro.Classes;
using Hiro.Enumeracoes;
using FensaZo.Classes;
using Operacoes.Classes;

namespace FensaZo.Windows
{
    /// <summary>
    /// Lógica interna para WinBico.xaml
    /// </summary>
    public partial class WinBico : Window
    {
        /// <summary>
        /// Text of the "no tank" entry. The constructor adds it as an item, WinBico_Loaded sets it
        /// as the combo text, and btnGravar_Click checks for it by exact string match, so all three
        /// uses must keep the same text.
        /// </summary>
        private const string TEXTO_NENHUM_TANQUE = "(Nenhum Tanque)";
        #region Variaveis

        /// <summary>
        /// Shared application state, taken from Principal.Current in the constructor. It provides
        /// the concentrator, the fuel and tank tables, the nozzle/tank map and the Comunicacao
        /// object used for every live command.
        /// </summary>
        Principal principal;
        /// <summary>
        /// Set to true by Gravar and Remover and to false by Cancelar; the caller reads it through
        /// ConfirmarOperacao after the window closes to know whether the nozzle was changed.
        /// </summary>
        private bool blnConfirmarOperacao = false;
        private bool blnLiberarOperacoes;

        /// <summary>
        /// The nozzle being edited. WinBico_Loaded reads from it, and btnGravar_Click and
        /// btnRemover_Click write the user's edits into it.
        /// </summary>
        private Hiro.Classes.Bico bico;
        
        /// <summary>
        /// Mode 0 enables the live status, totals, operations and block groups and the nozzle
        /// number, while locking address and position; any other value does the reverse. The
        /// constructor applies this once, so changing Modo later only affects the check in
        /// WinBico_Loaded.
        /// </summary>
        private int intModo = 0;
        public Boolean ConfirmarOperacao
        {
            get { return blnConfirmarOperacao; }
            set { blnConfirmarOperacao = value; }
        }
        public int Modo
        {
            get { return intModo; }
            set { intModo = value; }
        }

        private Operacao operacoes;

        public Hiro.Classes.Bico Bico
        {
            get { return bico; }
            set { bico = value; }
        }

        /// <summary>
        /// -1 means the chosen number is free or no replacement was accepted; any other value is
        /// the pump index from principal.GetNumeroBomba, which btnGravar_Click uses to move the
        /// number off that pump.
        /// </summary>
        public int CodigoBomba
        {
            get { return intCodigoBomba; }
        }

        public bool LiberarOperacoes
        {
            get { return blnLiberarOperacoes; }
            set { blnLiberarOperacoes = value; }
        }

        /// <summary>
        /// Busy gate shared by the UI thread and the workers. It starts true so that nothing
        /// proceeds until the constructor ends, and the constructor then sets it false. A worker
        /// polls it every 300 ms until it is false, then sets it true, and the completion handlers
        /// set it back to false.
        /// </summary>
        private bool blnOcupado = true; 
        /// <summary>
        /// When false, the next SelectionChanged on cmbBico skips the duplicate-number check;
        /// cmbBico_SelectionChanged clears it just before it reverts the selection itself, so that
        /// the revert does not prompt again.
        /// </summary>
        private bool blnValidarNumero = true; 
        private int intCodigoBomba = -1;

        #endregion

        #region Construtores

        /// <summary>
        /// Builds the combo lists, applies the mode, refreshes the concentrator version and decides
        /// whether block/unblock is allowed. Any exception is shown in a message box instead of
        /// being thrown, so the window still exists, but the steps after the failure point have not
        /// run.
        /// </summary>
        public WinBico(int intModo)
        {
            try
            {
                InitializeComponent();
                principal = Principal.Current;

                bool blnConcentrador = false;

                #region Configuração do endereço/bico

                // Addresses are a fixed list 1..256 and nozzle numbers 1..100; WinBico_Loaded
                // later selects among these by setting the combos' Text.
                for (int i = 1; i <= 256; i++)
                    cmbEndereco.Items.Add(i);


                for (int i = 1; i <= 100; i++)
                    cmbBico.Items.Add(i);

                // A concentrator counts as present only when both Concentrador and its Protocolo
                // are non-null; without it the fuel combo is left empty.
                blnConcentrador = principal.Concentrador != null && principal.Concentrador.Protocolo != null;

                #endregion

                #region Configuração do Combustivel


                operacoes = new Operacao();

                if (blnConcentrador)
                {
                    if (principal.Combustiveis != null && principal.Combustiveis.Count > 0)
                    {
                        // Chooses one of three layouts for the fuel combo: protocol 1.50.0 or
                        // newer with Produto_Id 5 lists tanks from TanquesHT; otherwise
                        // IntegrarMedidorTanque lists the 16-slot Tanques map; otherwise fuels are
                        // listed directly as "Codigo- Descricao". The version test compares
                        // strings, not parsed version numbers.
                        if (principal.Concentrador.FmtProtocolo.CompareTo("1.50.0") >= 0 && principal.Concentrador.Produto_Id == 5)
                        {
                            // The "no tank" entry goes first so a nozzle can always be unlinked
                            // from every tank.
                            this.cmbCombustivel.Items.Add(TEXTO_NENHUM_TANQUE);
                            // Tanks whose TankType is None are left out. Each item is built
                            // as "Tanque {Addr}- {Name}"; btnGravar_Click takes the tank number
                            // back out of this text, so the two formats must stay in step.
                            for (int cnt = 0; cnt < this.principal.TanquesHT.Count; cnt++)
                            {
                                // A tank entry that throws while being read is written to debug
                                // output and skipped, so the list simply lacks that tank.
                                try
                                {
                                    if (this.principal.TanquesHT[cnt].TankType != ETankTypes.None)
                                        this.cmbCombustivel.Items.Add(String.Format("Tanque {0}- {1}", this.principal.TanquesHT[cnt].Addr, this.principal.TanquesHT[cnt].Name));
                                }
                                catch (Exception exLocal)
                                {
                                    System.Diagnostics.Debug.WriteLine(exLocal.Message);
                                }
                            }
                        }
                        else
                        {
                            // With tank integration, Tanques must hold exactly 16 slots; with any
                            // other count, only the "no tank" entry is offered.
                            if (principal.IntegrarMedidorTanque)
                            {
                                this.cmbCombustivel.Items.Add(TEXTO_NENHUM_TANQUE);
                                if (principal.Tanques.Count == 16)
                                {
                                    for (int cnt = 0; cnt < 16; cnt++)
                                    {
                                        try
                                        {
                                            // Tanques[cnt] holds a 1-based fuel index, or 0 for an
                                            // empty tank. For example, Tanques[2] = 4 adds "Tanque
                                            // 3- " followed by Combustiveis[3].Descricao. Empty
                                            // tanks and fuels with an empty description are
                                            // skipped, and an out-of-range fuel index throws and
                                            // is caught for that tank only.
                                            if (principal.Tanques[cnt] > 0 && principal.Combustiveis[principal.Tanques[cnt] - 1].Descricao.Equals(String.Empty) == false)
                                                this.cmbCombustivel.Items.Add(String.Format("Tanque {0}- {1}", cnt + 1, principal.Combustiveis[principal.Tanques[cnt] - 1].Descricao));
                                        }
                                        catch (Exception exLocal)
                                        {
                                            System.Diagnostics.Debug.WriteLine(exLocal.Message);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Only the first 15 fuels are scanned, and those without a
                                // description are skipped. btnGravar_Click turns the Codigo prefix
                                // back into the index Codigo - 1, so "3- X" must be
                                // Combustiveis[2]; this holds only while Codigo matches the
                                // 1-based list position.
                                for (int cnt = 0; cnt < 15; cnt++)
                                {
                                    if (principal.Combustiveis[cnt].Descricao.Equals(String.Empty) == false)
                                    {
                                        this.cmbCombustivel.Items.Add(String.Format("{0}- {1}",
                                                                                    principal.Combustiveis[cnt].Codigo,
                                                                                    principal.Combustiveis[cnt].Descricao));
                                    }
                                }
                            }
                        }
                    }
                }

                #endregion


                blnConfirmarOperacao = false;

                this.intModo = intModo;

                #region Leitor
                // Card reader ports 0, 1 and 2; because the list starts at 0, SelectedIndex equals
                // the port number, which btnGravar_Click relies on.
                for (int i = 0; i < 3; i++)
                    cmbPortaLeitor.Items.Add(i);
                #endregion



                // Mode 0 is live configuration against the concentrator; the other modes only edit
                // the nozzle's address and position.
                if(this.intModo == 0)
                {
                    this.grbStatus.IsEnabled = true;
                    this.grbEncerrantes.IsEnabled = true;
                    this.grbOperacoes.IsEnabled = true;
                    this.cmbBico.IsEnabled = true;
                    this.cmbEndereco.IsEnabled = false;
                    this.cmbPosicao.IsEnabled = false;
                    
                }
                else
                {
                    this.grbStatus.IsEnabled = false;
                    this.grbEncerrantes.IsEnabled = false;
                    this.grbOperacoes.IsEnabled = false;
                    this.cmbBico.IsEnabled = false;
                    this.cmbEndereco.IsEnabled = true;
                    this.cmbPosicao.IsEnabled = true;
                }

                // 1.3.6.0 - para  identificar a versão do concentrador antes de fazer as operações de bloqueio/desbloqueio
                if (principal.Concentrador != null)
                    principal.Concentrador = principal.Comunicacao.GetVersaoConcentrador();

                // Block and unblock need mode 0, a concentrator and FirmwareAplicativo parsed as
                // an integer of at least 205. Text that is not numeric makes Int32.Parse throw
                // FormatException, which the catch below shows; the rest of the setup, including
                // the Loaded subscription, is then skipped.
                bool blnBloqueio = this.intModo == 0;

                if(blnBloqueio)
                    blnBloqueio = principal.Concentrador != null && Int32.Parse(principal.Concentrador.FirmwareAplicativo) >= 205;

                this.grbBloqueio.IsEnabled = blnBloqueio;
                this.grbDesbloqueio.IsEnabled = blnBloqueio;
                this.btnBloquear.IsEnabled = blnBloqueio;
                this.btnDesbloquear.IsEnabled = blnBloqueio;

                // The visibility test uses blnConcentrador, computed before the version refresh
                // above, while the enabled state uses the refreshed Concentrador. Hidden keeps the
                // groups' layout space.
                this.grbBloqueio.Visibility = blnConcentrador && this.intModo == 0 ? Visibility.Visible : Visibility.Hidden;
                this.grbDesbloqueio.Visibility = blnConcentrador && this.intModo == 0 ? Visibility.Visible : Visibility.Hidden;

                // The fuel combo is editable only in mode 0; btnGravar_Click reads it only while
                // it is enabled and has a selection.
                this.lblCombustivel.IsEnabled = this.intModo == 0;
                this.cmbCombustivel.IsEnabled = this.intModo == 0;

                // Opens the busy gate; any worker started before this point would wait here.
                this.blnOcupado = false;


                // Subscribed near the end of the constructor, so if an earlier step fails, the
                // window opens without the nozzle's values filled in.
                this.Loaded += new RoutedEventHandler(WinBico_Loaded);

                blnLiberarOperacoes = false;
            }
            catch (Exception ex)
            {
                String strMensagem = string.Empty;

                // A message that already contains "Erro:" is treated as formatted and shown as is;
                // any other is built by GetMensagemDeErro from the context text and method name.
                // Every handler in this class follows the same rule.
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao abrir configurações do bico",
                        this.GetType().Namespace, this.GetType().ToString(), "WinBico");
                }

                MessageBox.Show(strMensagem, "Configurar bico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Métodos


        /// <summary>
        /// Sets a public property chosen by name, ignoring case (for example "isenabled" matches
        /// IsEnabled), through reflection. On the control's own thread it sets the value directly;
        /// on any other thread it marshals the call through the dispatcher. A name that matches
        /// nothing does nothing, and a value of the wrong type makes SetValue throw.
        /// </summary>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, String strPropName, Object objPropValue)
        {
            if (ctrControl.Dispatcher.CheckAccess())
            {
                Type ctrType = ctrControl.GetType();
                PropertyInfo[] propInfos = ctrType.GetProperties();

                foreach (PropertyInfo propInfo in propInfos)
                {
                    if (propInfo.Name.ToUpper() == strPropName.ToUpper())
                    {
                        propInfo.SetValue(ctrControl, objPropValue, null);
                    }
                }
            }
            else
            {
                SetControlValueCallback del = new SetControlValueCallback(SetarValorDaPropriedadeDoControle);
                // Dispatcher.Invoke blocks the worker until the UI thread has run the call; there
                // the same method runs again and takes the CheckAccess branch.
                ctrControl.Dispatcher.Invoke(del, new object[] { ctrControl, strPropName, objPropValue });
            }

        }


        private delegate void SetControlValueCallback(Control ctrControl, String strPropName, Object objPropValue);

        /// <summary>
        /// Closes the given window on its own dispatcher thread, marshalling the call with a
        /// blocking Invoke when it is called from elsewhere.
        /// </summary>
        private void EncerrarJanela(Window objeto)
        {
            if (objeto.Dispatcher.CheckAccess())
            {
                objeto.Close();
            }
            else
            {
                CloseJanela del = new CloseJanela(EncerrarJanela);
                objeto.Dispatcher.Invoke(del, new object[] { objeto });
            }
        }

        private delegate void CloseJanela(Window objeto);

        /// <summary>
        /// Shows a "reading" label and an indeterminate progress bar, then starts the status worker
        /// and returns at once. The values arrive in worker_LerStatusCompleted, which also clears
        /// this status bar. Only setup failures reach the catch, which reopens the busy gate and
        /// rethrows with a formatted message.
        /// </summary>
        private void GetStatusBico()
        {
            try
            {

                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += new DoWorkEventHandler(worker_LerStatus);
                worker.RunWorkerCompleted +=
                    new RunWorkerCompletedEventHandler(worker_LerStatusCompleted);

                stbStatusBico.Items.Clear();
                Label lbl = new Label();
                lbl.FontSize = 8;
                lbl.Content = "Lendo Status...";
                stbStatusBico.Items.Add(lbl);
                ProgressBar pgr = new ProgressBar();
                pgr.Width = 163;
                pgr.Height = 15;
                pgr.IsIndeterminate = true;
                stbStatusBico.Items.Add(pgr);

                worker.RunWorkerAsync();

                
            }
            catch(Exception ex)
            {
                String strMensagem = string.Empty;
                blnOcupado = false;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao buscar o status do bico",
                        this.GetType().Namespace, this.GetType().ToString(), "GetStatusBico");
                }

                throw new Exception(strMensagem);
            }
        }

        /// <summary>
        /// The same pattern as GetStatusBico, but for the nozzle's totals, with its own status bar
        /// and worker_LerEncerrantesCompleted as the completion handler.
        /// </summary>
        private void GetEncerrantesBico()
        {
            try
            {

                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += new DoWorkEventHandler(worker_LerEncerrantes);
                worker.RunWorkerCompleted +=
                    new RunWorkerCompletedEventHandler(worker_LerEncerrantesCompleted);

                stbStatusEncerrantesBico.Items.Clear();
                Label lbl = new Label();
                lbl.FontSize = 8;
                lbl.Content = "Lendo Encerrantes...";
                stbStatusEncerrantesBico.Items.Add(lbl);
                ProgressBar pgr = new ProgressBar();
                pgr.Width = 145;
                pgr.Height = 15;
                pgr.IsIndeterminate = true;
                stbStatusEncerrantesBico.Items.Add(pgr);
                
                worker.RunWorkerAsync();


            }
            catch (Exception ex)
            {
                String strMensagem = string.Empty;
                blnOcupado = false;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao buscar os encerrantes do bico",
                        this.GetType().Namespace, this.GetType().ToString(), "GetEncerrantesBico");
                }

                throw new Exception(strMensagem);
            }
        }

        #region Acesso ao concentrador
        /// <summary>
        /// Starts both the status worker and the totals worker back to back; the two then take
        /// turns through the blnOcupado gate rather than calling the concentrator at the same time.
        /// </summary>
        private void GetDadosBico()
        {
            try
            {
                this.GetStatusBico();

                this.GetEncerrantesBico();
            }
            catch (Exception ex)
            {
                String strMensagem = string.Empty;
                blnOcupado = false;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao buscar os dados do bico",
                        this.GetType().Namespace, this.GetType().ToString(), "GetDadosBico");
                }

                throw new Exception(strMensagem);
            }
        }

        /// <summary>
        /// Parses the price box with the current culture into bico.ValorPorLitro before any worker
        /// starts, so text that cannot be parsed throws here and nothing is sent. Completion reuses
        /// worker_LerStatusCompleted, which reopens the gate, clears the status bar and writes the
        /// stored price and status back into the boxes.
        /// </summary>
        private void SetValorBico()
        {
            try
            {
                this.bico.ValorPorLitro = Double.Parse(txtValorLitro.Text);

                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += new DoWorkEventHandler(worker_SetarValor);
                worker.RunWorkerCompleted +=
                    new RunWorkerCompletedEventHandler(worker_LerStatusCompleted);

                stbStatusBico.Items.Clear();
                Label lbl = new Label { FontSize = 8, Content = "Registrando valor..." };
                stbStatusBico.Items.Add(lbl);
                ProgressBar pgr = new ProgressBar { Width = 163, Height = 15, IsIndeterminate = true };
                stbStatusBico.Items.Add(pgr);

                worker.RunWorkerAsync();

            }
            catch (Exception ex)
            {
                blnOcupado = false;
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao setar o valor do bico",
                        this.GetType().Namespace, this.GetType().ToString(), "SetValorBico");
                }

                throw new Exception(strMensagem);
            }
        }
        #endregion



        #endregion

        #region Eventos

        /// <summary>
        /// Copies the nozzle into the controls. In mode 0 with a concentrator, it rebuilds the fuel
        /// text in the same format the constructor used for the items, so that setting Text selects
        /// the matching entry.
        /// </summary>
        private void WinBico_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Boolean blnConcentrador = intModo == 0;
                if (blnConcentrador)
                    blnConcentrador = principal.Concentrador != null && principal.Concentrador.Protocolo != null;

                cmbBico.Text = bico.Numero.ToString();
                cmbEndereco.Text = bico.EnderecoLogico.ToString();
                cmbPosicao.Text = bico.PosicaoLogica.ToString();

                if (blnConcentrador)
                {
                    if (principal.Concentrador.FmtProtocolo.CompareTo("1.50.0") >= 0 && principal.Concentrador.Produto_Id == 5)
                    {
                        if (principal.TanquesHT.Count > 0)
                        {
                            // A negative index means the tank is not in TanquesHT; that case, like
                            // a tank of type None, shows "no tank".
                            int idxTanque = this.principal.IndexTanqueHT(bico.Tanque);
                            if ((idxTanque < 0) || (this.principal.TanquesHT[idxTanque].TankType == ETankTypes.None))
                                this.cmbCombustivel.Text = TEXTO_NENHUM_TANQUE;
                            else
                                this.cmbCombustivel.Text = String.Format("Tanque {0}- {1}", this.principal.TanquesHT[idxTanque].Addr, this.principal.TanquesHT[idxTanque].Name);
                        }
                    }
                    else
                    {
                        if (principal.IntegrarMedidorTanque)
                        {
                            try
                            {
                                // bico.Tanque is 1-based: tank 3 reads Tanques[2]. Tank 0 or an
                                // empty tank shows "no tank", and any failed lookup, such as an
                                // index out of range, falls back to it as well.
                                if (principal.Tanques.Count > 0)
                                    if (bico.Tanque == 0 || principal.Tanques[bico.Tanque - 1] == 0)
                                        cmbCombustivel.Text = TEXTO_NENHUM_TANQUE;
                                    else
                                        cmbCombustivel.Text = String.Format("Tanque {0}- {1}", bico.Tanque, principal.Combustiveis[principal.Tanques[bico.Tanque - 1] - 1].Descricao);
                            }
                            catch
                            {
                                cmbCombustivel.Text = TEXTO_NENHUM_TANQUE;
                            }
                        }
                        else
                            cmbCombustivel.Text = String.Format("{0}- {1}", bico.Combustivel.Codigo, bico.Combustivel.Descricao);
                    }
                }

                // The card reader port is shown only when the nozzle has a reader.
                if (bico.LeitorDeCartao != null)
                {
                    cmbPortaLeitor.Text = bico.LeitorDeCartao.PortaCPU.ToString();
                }
            }
            catch (Exception ex)
            {
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao carregar janela",
                        this.GetType().Namespace, this.GetType().ToString(), "Window_Loaded");
                }

                MessageBox.Show(strMensagem, "Carregar janela", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears principal.ConfigurarBico when the window unloads.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            principal.ConfigurarBico = false;
        }

        #endregion
        #region botoões
        /// <summary>
        /// Validates the nozzle number, then copies the combos into the nozzle and updates the pump
        /// that held that number, the tank and fuel link and the reader port before closing.
        /// ConfirmarOperacao is set first, so it stays true even when the method returns early on
        /// an invalid number or fails later.
        /// </summary>
        private void btnGravar_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                this.blnConfirmarOperacao = true;
                // Convert.ToInt32 throws FormatException on empty or non-numeric text. A number of
                // 0 or less is rejected only while the combo is enabled, so in the other modes a
                // nozzle numbered 0 is saved.
                bico.Numero = Convert.ToInt32(cmbBico.Text);
                if (bico.Numero <= 0 && cmbBico.IsEnabled)
                {
                    MessageBox.Show("Bico selecionado inválido. Necessario selecionar um bico válido ou cancelar a operação.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                bico.EnderecoLogico = Convert.ToInt32(cmbEndereco.Text);
                bico.PosicaoLogica = Convert.ToInt32(cmbPosicao.Text);

                // Only a real pump index (not -1 or -2) makes that pump drop this number through
                // SubstituirNumeroBico.
                if (intCodigoBomba != -1 && intCodigoBomba != -2)
                {
                    principal.BombasControl[intCodigoBomba].SubstituirNumeroBico(bico.Numero);
                }

                if (cmbCombustivel.IsEnabled && cmbCombustivel.SelectedIndex > -1)
                {
                    if (principal.IntegrarMedidorTanque || (principal.Concentrador.FmtProtocolo.CompareTo("1.50.0") >= 0 && principal.Concentrador.Produto_Id == 5))
                    {
                        // "No tank" sets Tanque to 0 and falls back to the first fuel. If
                        // BicosTanques is shorter than the nozzle number, it is rebuilt through
                        // StartBicoTanques before slot Numero - 1 is written; nozzle 7, for
                        // example, writes BicosTanques[6].
                        if (this.cmbCombustivel.Text.Equals(TEXTO_NENHUM_TANQUE))
                        {
                            bico.Tanque = 0;
                            bico.Combustivel = principal.Combustiveis[0];
                            if (principal.BicosTanques.Count < bico.Numero)
                                principal.StartBicoTanques();
                            principal.BicosTanques[bico.Numero - 1] = bico.Tanque;
                        }
                        else
                        {
                            // Reads the tank number back out of "Tanque {n}- {name}": splitting on
                            // '-' keeps "Tanque 3", and splitting that on ' ' gives ["Tanque",
                            // "3"], so Tanque[1] is "3". A dash inside the name does not matter,
                            // because only the first part is used.
                            String[] Tanque = cmbCombustivel.Text.Split('-')[0].Split(' ');

                            bico.Tanque = Convert.ToInt32(Tanque[1]);
                            if (principal.Concentrador.FmtProtocolo.CompareTo("1.50.0") >= 0 && principal.Concentrador.Produto_Id == 5)
                            {
                                int idxTanque = this.principal.IndexTanqueHT(bico.Tanque);
                                // FuelType is a 1-based index into Combustiveis.
                                bico.Combustivel = principal.Combustiveis[this.principal.TanquesHT[idxTanque].FuelType - 1];
                            }
                            else
                            {
                                // Two 1-based lookups: tank 3 with Tanques[2] = 4 gives
                                // Combustiveis[3].
                                bico.Combustivel = principal.Combustiveis[principal.Tanques[bico.Tanque - 1] - 1];
                            }
                            if (principal.BicosTanques.Count < bico.Numero)
                                principal.StartBicoTanques();
                            principal.BicosTanques[bico.Numero - 1] = bico.Tanque;
                        }
                    }
                    else
                    {
                        // The text "3- X" splits into "3" and " X", so the fuel is
                        // Combustiveis[2].
                        String[] combustivel = cmbCombustivel.Text.Split('-');
                        bico.Combustivel = principal.Combustiveis[Convert.ToInt32(combustivel[0]) - 1];
                    }
                }

                if (bico.LeitorDeCartao != null)
                {
                    // SelectedIndex is -1 when no port is chosen, which stores port -1 and IDCPU
                    // 1; port 0 maps to IDCPU 0 and every other port to 1.
                    bico.LeitorDeCartao.PortaCPU = cmbPortaLeitor.SelectedIndex;
                    bico.LeitorDeCartao.IDCPU = bico.LeitorDeCartao.PortaCPU == 0 ? 0 : 1;
                }

                MessageBox.Show("Configuração salva com sucesso.","Salvar Configuração",MessageBoxButton.OK);
                this.Close();

            }
            catch (Exception ex)
            {
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao gravar as configurações", this.GetType().Namespace, this.GetType().ToString(), "btnGravar_Click");
                }

                MessageBox.Show(strMensagem, "Configurar bico", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }

        /// <summary>
        /// Signals no change to the caller and closes the window.
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.blnConfirmarOperacao = false;
            this.Close();
        }

        /// <summary>
        /// Marks the nozzle as removed by setting its number to 0 and confirms the change so the
        /// caller picks it up; its other fields are left as they were.
        /// </summary>
        private void btnRemover_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                cmbBico.Text = "0";
                this.bico.Numero = 0;

                this.blnConfirmarOperacao = true;
                MessageBox.Show("Configuração foi limpa.", "Salvar Configuração", MessageBoxButton.OK);
                this.Close();

            }
            catch (Exception ex)
            {
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao remover as configurações do bico", this.GetType().Namespace, this.GetType().ToString(), "btnRemover_Click");
                }

                MessageBox.Show(strMensagem, "Configurar bico", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }

        /// <summary>
        /// Runs SetValorBico and shows any failure, such as unparsable price text, in a message box
        /// instead of letting it propagate.
        /// </summary>
        private void btnSetValorLitro_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetValorBico();
            }
            catch (Exception ex)
            {
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao setar o valor por litro cobrado no bico",
                        this.GetType().Namespace, this.GetType().ToString(), "btnSetValorLitro_Click");
                }

                MessageBox.Show(strMensagem, "Configurar bico", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }

        /// <summary>
        /// Starts a fresh read of the totals; the worker waits its turn if another read is in
        /// progress.
        /// </summary>
        private void btnGetEncerrantes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.GetEncerrantesBico();
            }
            catch (Exception ex)
            {
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao buscar os encerrantes do bico", 
                        this.GetType().Namespace, this.GetType().ToString(), "btnGetEncerrantes_Click");
                }

                MessageBox.Show(strMensagem, "Configurar bico", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }

        /// <summary>
        /// Starts a fresh status read; the worker waits its turn if another read is in progress.
        /// </summary>
        private void btnGetStatus_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.GetStatusBico();
            }
            catch (Exception ex)
            {
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao buscar o status do bico",
                        this.GetType().Namespace, this.GetType().ToString(), "btnGetStatus_Click");
                }

                MessageBox.Show(strMensagem, "Configurar bico", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }
        #endregion
        #region Metodos worker

        /// <summary>
        /// BicosDisponiveis holds the free numbers, so a number missing from it already belongs to
        /// a nozzle and the user is asked whether to replace it. On No, the guard is cleared and
        /// the previous item is put back; that change raises this handler again, which skips the
        /// prompt and restores the guard to true, while the outer call returns early. On Yes, the
        /// owning pump is kept for btnGravar_Click; a free number resets it to -1.
        /// </summary>
        private void cmbBico_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (this.blnValidarNumero)
                {
                    if (cmbBico.SelectedValue != null)
                    {
                        if (!principal.BicosDisponiveis.Contains(Int32.Parse(cmbBico.SelectedValue.ToString())))
                        {
                            if (MessageBox.Show("Já existe um bico configurado com este número. \nDeseja substituir?", "Substituir bico.", MessageBoxButton.YesNo) == MessageBoxResult.No)
                            {
                                ComboBox cmbBico1 = (ComboBox)sender;

                                blnValidarNumero = false;

                                if (e.RemovedItems.Count > 0)
                                {
                                    cmbBico1.SelectedItem = e.RemovedItems[0];
                                }
                                else
                                {
                                    // When there is no previous item to return to, as on the first
                                    // selection, the text falls back to "0".
                                    cmbBico1.Text = "0";
                                }

                                return;
                            }
                            intCodigoBomba = principal.GetNumeroBomba(Int32.Parse(cmbBico.SelectedValue.ToString()));
                        }
                        else
                            intCodigoBomba = -1;
                    }
                }
                blnValidarNumero = true;
            }
            catch (Exception ex)
            {
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, 
                        "Erro ao selecionar o número do bico", this.GetType().Namespace,
                        this.GetType().ToString(), "cmbBico_SelectionChanged");
                }

                MessageBox.Show(strMensagem, "Configurar bico", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }

        /// <summary>
        /// Runs on a worker thread: it disables the groups through the dispatcher, waits for the
        /// busy gate, then lets bico.SetStatus fill the nozzle from the concentrator. Errors are
        /// shown here instead of rethrown, so worker_LerStatusCompleted still runs, re-enables the
        /// groups and displays whatever values the nozzle holds.
        /// </summary>
        private void worker_LerStatus(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.SetarValorDaPropriedadeDoControle(this.grbStatus, "IsEnabled", false);
                this.SetarValorDaPropriedadeDoControle(this.grbEncerrantes, "IsEnabled", false);
                this.SetarValorDaPropriedadeDoControle(this.grbOperacoes, "IsEnabled", false);

                while (blnOcupado)
                {
                    System.Threading.Thread.Sleep(300);
                }

                this.blnOcupado = true;
                bico.SetStatus(principal.Comunicacao);
            }
            catch (Exception ex)
            {
                String strMensagem = string.Empty;
                this.blnOcupado = false;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao buscar o status do bico",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_LerStatus");

                }

                MessageBox.Show(strMensagem, "Leitura de status dos bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Runs when the status worker ends; it re-enables the groups, writes the status values as
        /// strings, reopens the busy gate and clears the status bar. Any exception is rethrown with
        /// a formatted message, outside every handler in this class.
        /// </summary>
        private void worker_LerStatusCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.SetarValorDaPropriedadeDoControle(this.grbStatus, "IsEnabled", true);
                this.SetarValorDaPropriedadeDoControle(this.grbEncerrantes, "IsEnabled", true);
                this.SetarValorDaPropriedadeDoControle(this.grbOperacoes, "IsEnabled", true);

                this.SetarValorDaPropriedadeDoControle(this.txtLitrosBomba, "Text", bico.LitrosNaBomba.ToString());
                this.SetarValorDaPropriedadeDoControle(this.txtValorBomba, "Text", bico.ValorNaBomba.ToString());
                this.SetarValorDaPropriedadeDoControle(this.txtValorLitro, "Text", bico.ValorPorLitro.ToString());

                this.SetarValorDaPropriedadeDoControle(this.txtStatus, "Text", bico.Status.ToString());
                this.blnOcupado = false;
                this.stbStatusBico.Items.Clear();
            }
            catch(Exception ex)
            {
                String strMensagem = string.Empty;
                this.blnOcupado = false;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao buscar o status do bico",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_LerStatusCompleted");

                }

                throw new Exception(strMensagem);
            }
        }

        /// <summary>
        /// The same as worker_LerStatus, but bico.SetEncerrantes fills the nozzle's totals.
        /// </summary>
        private void worker_LerEncerrantes(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.SetarValorDaPropriedadeDoControle(this.grbStatus, "IsEnabled", false);
                this.SetarValorDaPropriedadeDoControle(this.grbEncerrantes, "IsEnabled", false);
                this.SetarValorDaPropriedadeDoControle(this.grbOperacoes, "IsEnabled", false);

                while (blnOcupado)
                {
                    System.Threading.Thread.Sleep(300);
                }

                this.blnOcupado = true;
                bico.SetEncerrantes(principal.Comunicacao);
            }
            catch (Exception ex)
            {
                String strMensagem = string.Empty;
                this.blnOcupado = false;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao buscar os encerrantes do bico",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_LerEncerrantes");

                }

                MessageBox.Show(strMensagem, "Leitura de encerrantes dos bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The totals are passed as they are, not through ToString as in the status handler, so
        /// setting Text works only if EncerranteLitro and EncerranteValor are strings.
        /// </summary>
        private void worker_LerEncerrantesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.SetarValorDaPropriedadeDoControle(this.grbStatus, "IsEnabled", true);
                this.SetarValorDaPropriedadeDoControle(this.grbEncerrantes, "IsEnabled", true);
                this.SetarValorDaPropriedadeDoControle(this.grbOperacoes, "IsEnabled", true);

                this.SetarValorDaPropriedadeDoControle(this.txtEncerrantesLitros, "Text", bico.EncerranteLitro);
                this.SetarValorDaPropriedadeDoControle(this.txtEncerrantesValor, "Text", bico.EncerranteValor);

                this.blnOcupado = false;
                this.stbStatusEncerrantesBico.Items.Clear();
            }
            catch (Exception ex)
            {
                String strMensagem = string.Empty;
                this.blnOcupado = false;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao buscar os encerrantes do bico",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_LerEncerrantesCompleted");

                }

                throw new Exception(strMensagem);
            }
        }

        /// <summary>
        /// Reads a fresh status for the nozzle number and sends the price only when that status is
        /// Liberado or Reg; any other status shows a message and sends nothing. The busy gate it
        /// takes is reopened by worker_LerStatusCompleted, which SetValorBico wires as this
        /// worker's completion handler.
        /// </summary>
        private void worker_SetarValor(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.SetarValorDaPropriedadeDoControle(this.grbStatus, "IsEnabled", false);
                this.SetarValorDaPropriedadeDoControle(this.grbEncerrantes, "IsEnabled", false);
                this.SetarValorDaPropriedadeDoControle(this.grbOperacoes, "IsEnabled", false);

                while (blnOcupado)
                {
                    System.Threading.Thread.Sleep(300);
                }

                this.blnOcupado = true;

                // This status is returned as a separate object; the edited nozzle itself is not
                // updated by this read.
                Hiro.Classes.Bico bcStatus = principal.Comunicacao.GetStatusBico(bico.Numero);

                if (bcStatus.Status == EStatusBico.Liberado ||
                    bcStatus.Status == EStatusBico.Reg)
                {
                    // The price is sent as digits only, with the nozzle's VirgulaPU decimal places:
                    // the decimal comma becomes a point and then every point is removed. With
                    // VirgulaPU 2, 5.49 is sent as "549" and 5.5 as "550".
                    EStatusComando stcRetorno = principal.Comunicacao.SetPrecoBico(bico.Numero,
                                  bico.StrFmtValorPorLitro(false).Replace(",", ".").Replace(".", ""));

                    if (stcRetorno == EStatusComando.Sucesso)
                    {
                        MessageBox.Show("Preço do bico configurado com sucesso.",
                                  "Preço do bico", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                    else
                    {
                        MessageBox.Show("Erro ao configurar o preço do bico.",
                                  "Preço do bico", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                
                }
                else
                {
                    MessageBox.Show("O bico precisa estar liberado para a execução desta operação.",
                                "Preço do bico", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                this.blnOcupado = false;
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao setar o valor cobrado no bico",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_SetarValor");
                }
                MessageBox.Show(strMensagem, "Setar valor cobrado no bico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        #endregion

        /// <summary>
        /// Sends the block command directly on the UI thread, without waiting on the workers' busy
        /// gate; a result other than success is shown by its enum name.
        /// </summary>
        private void btnBloquear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Hiro.Enumeracoes.EStatusComando result = principal.Comunicacao.BloquearBico(bico.Numero);

                if (result == Hiro.Enumeracoes.EStatusComando.Sucesso)
                {
                    MessageBox.Show("Bloqueio do bico efetuado com sucesso.");
                }
                else
                {
                    MessageBox.Show("Falha ao bloquear o bico: " + result.ToString());
                }
            }
            catch (Exception ex)
            {
                this.blnOcupado = false;
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao bloquear o bico",
                        this.GetType().Namespace, this.GetType().ToString(), "btnBloquear_Click");
                }
                MessageBox.Show(strMensagem, "Bloqueio do bico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the unblock command in the same way as btnBloquear_Click: directly on the UI
        /// thread, reporting any result other than success by its enum name.
        /// </summary>
        private void btnDesbloquear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Hiro.Enumeracoes.EStatusComando result = principal.Comunicacao.DesbloquearBico(bico.Numero);

                if (result == Hiro.Enumeracoes.EStatusComando.Sucesso)
                {
                    MessageBox.Show("Desbloqueio do bico efetuado com sucesso.");
                }
                else
                {
                    MessageBox.Show("Falha ao desbloquear o bico: " + result.ToString());
                }
            }
            catch (Exception ex)
            {
                this.blnOcupado = false;
                String strMensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    strMensagem = ex.Message;
                }
                else
                {
                    strMensagem = operacoes.GetMensagemDeErro(ex, "Erro ao desbloquear o bico",
                        this.GetType().Namespace, this.GetType().ToString(), "btnDesbloquear_Click");
                }
                MessageBox.Show(strMensagem, "Desbloqueio do bico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
