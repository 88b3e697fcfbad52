/*
 * Runs one concentrator operation, chosen by the EOperacao passed to the constructor, inside a
 * small progress window. Reading the pump map, reading the fuel table and cloning pumps are driven
 * by a zero-interval DispatcherTimer on the UI thread, one item per tick, with field counters
 * holding the position between ticks. Writing the pump map, fuel table and card table runs on a
 * BackgroundWorker. These workers push label and progress-bar updates back through a
 * reflection-based setter that marshals to the dispatcher. Inputs and results live on the shared
 * Principal.Current object, whose Bombas, Combustiveis and Cartoes lists are filled or sent
 * through its Comunicacao member. Closing the window stops the timer and requests worker
 * cancellation, and every worker closes the window from its finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Quadatix.Classes;
using Quadatix.Enumeracoes;
using FensaZo.Classes;
using Quadatix.Estruturas_de_Dados;
using FensaZo.Controls;
using FensaZo.Enumeracoes;
using Operacoes.Classes;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interação lógica para WinExecutarOperacao.xaml
    /// </summary>
    public partial class WinExecutarOperacao : Window
    {
        #region Eventos

        private delegate void AddStatusMessage(System.Windows.Controls.Primitives.StatusBar status, string strMensagem);
        /// <summary>
        /// CloseJanela and SetControlValueCallback match the signatures of EncerrarJanela and
        /// SetarValorDaPropriedadeDoControle, so those methods can wrap themselves in a delegate
        /// and re-enter through Dispatcher.Invoke when called off the UI thread.
        /// </summary>
        private delegate void CloseJanela(Window objeto);
        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);

        #endregion

        /// <summary>
        /// Shared application state: the pump list, fuel table, card table, the Comunicacao link to
        /// the concentrator and the AlteracaoBombas flag are all read or replaced through this
        /// reference, so whatever a read operation stores here is what the rest of the program sees
        /// after the window closes.
        /// </summary>
        private Principal principal;
        /// <summary>
        /// Created only for the three write operations; the read and clone paths set it to null, so
        /// Window_Closing and btnCancelar_Click skip the cancellation request for them.
        /// </summary>
        private BackgroundWorker backgroundWorker1;
        private Operacao operacoes;
        private Validacoes validador;
        private EOperacao operacao;
        /// <summary>
        /// Drives the one-item-per-tick loops for reading the pump map, reading the fuel table and
        /// cloning; which Tick handler is attached depends on the operation, and Window_Closing
        /// stops it.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        private Clone clone;
        /// <summary>
        /// Clones made so far, starting at 0; dispatcherClonarBomba_Tick compares it with
        /// clone.NumeroClones to know when to stop.
        /// </summary>
        private int quantClones;
        /// <summary>
        /// Next nozzle number and next fuel id to request from the concentrator; both start at 1 in
        /// the constructor and are only advanced by their Tick handlers, so a window instance walks
        /// each sequence once.
        /// </summary>
        private int numBico, idCombustivel;

        public WinExecutarOperacao(EOperacao operacao)
        {
            InitializeComponent();

            // Principal.Current is captured once, and every handler below works on this same
            // instance.
            this.principal = Principal.Current;
            this.operacoes = new Operacao();
            this.validador = new Validacoes();
            this.operacao = operacao;
            this.numBico = 1;
            this.idCombustivel = 1;
            this.quantClones = 0;
        }

        /// <summary>
        /// Sets a property on a WPF control by name from any thread. On the UI thread it scans the
        /// control's public properties and assigns the value to every one whose name matches
        /// ignoring case, so callers can pass "maximum", "value" or "content" for Maximum, Value
        /// and Content; a name with no match changes nothing. Off the UI thread it re-enters itself
        /// through Dispatcher.Invoke, which waits until the UI thread has run the call before the
        /// worker continues.
        /// </summary>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {
            if (ctrControl.Dispatcher.CheckAccess())
            {
                // Atualiza o controle a partir da thread do programa.
                Type tipo = ctrControl.GetType();
                System.Reflection.PropertyInfo[] propriedades = tipo.GetProperties();
                foreach (System.Reflection.PropertyInfo propriedade in propriedades)
                {
                    if (propriedade.Name.ToUpper() == strPropName.ToUpper())
                    {
                        // Propriedade encontrada, setar o objeto passado.
                        propriedade.SetValue(ctrControl, objPropValue, null);
                    }
                }
            }
            else
            {
                // Atualiza o controle a partir de outra thread.
                SetControlValueCallback stdel = new SetControlValueCallback(SetarValorDaPropriedadeDoControle);
                ctrControl.Dispatcher.Invoke(stdel, new object[] { ctrControl, strPropName, objPropValue });
            }
        }

        /// <summary>
        /// Closes the given window from any thread: on the UI thread it calls Close directly,
        /// otherwise it re-enters itself through Dispatcher.Invoke so the close runs on the
        /// window's own thread, which is what the workers' finally blocks rely on.
        /// </summary>
        private void EncerrarJanela(Window objeto)
        {
            if (objeto.Dispatcher.CheckAccess())
            {
                // Fecha a janela a partir da thread do programa.
                objeto.Close();
            }
            else
            {
                // Fecha a janela a partir de outra thread.
                CloseJanela cj = new CloseJanela(EncerrarJanela);
                objeto.Dispatcher.Invoke(cj, new Object[] { objeto });
            }
        }

        /// <summary>
        /// Copies the connection settings of a nozzle read from the concentrator onto the pump at
        /// index intBomba: channel, slot, decimal setting, model, operation mode and template. A
        /// nozzle whose Numero is 0 is ignored. Any exception, including an index outside Bombas,
        /// is swallowed, and the pump then keeps whatever values were already assigned.
        /// </summary>
        private void SetBomba(int intBomba, Bico bico)
        {
            try
            {
                if (bico.Numero == 0)
                    return;

                this.principal.Bombas[intBomba].Canal = bico.Canal;
                this.principal.Bombas[intBomba].Slot = bico.Slot;
                this.principal.Bombas[intBomba].VirgulaPU = bico.VirgulaPU;
                this.principal.Bombas[intBomba].Modelo = (EModelosBombas)bico.Modelo;
                this.principal.Bombas[intBomba].ModoOperacao = new ModoDeOperacao(bico.Modo);
                // Every '0' character is removed from the template, not only leading ones; for
                // example "0102" becomes "12".
                this.principal.Bombas[intBomba].TemplateUtilizado = bico.Template.Replace("0", "");
            }
            catch { }
        }

        /// <summary>
        /// Places a nozzle into the eight-slot Bicos list of the pump at intBomba. The first call
        /// for a pump builds the list with eight placeholder nozzles marked Invalid, so every index
        /// exists and unfilled positions stay recognisable. PosicaoFisica 1 to 8 selects index 0 to
        /// 7; any other position leaves the list unchanged, and exceptions are swallowed.
        /// </summary>
        private void AdicionarBico(int intBomba, Bico bico)
        {
            try
            {
                if (this.principal.Bombas[intBomba].Bicos == null)
                {
                    this.principal.Bombas[intBomba].Bicos = new List<Bico>();

                    // Eight placeholders are made because PosicaoFisica ranges over 1 to 8 below;
                    // the type count in dispatcherTimerLerMapa_Tick later ignores entries still
                    // marked Invalid.
                    for (int i = 0; i < 8; i++)
                    {
                        Bico bcVazio = new Bico();
                        bcVazio.Status = EStatusBico.Invalid;
                        this.principal.Bombas[intBomba].Bicos.Add(bcVazio);
                    }
                }

                // Position 3 lands in Bicos[2]; a later nozzle with the same position replaces the
                // earlier one.
                switch (bico.PosicaoFisica)
                {
                    case 1:
                        this.principal.Bombas[intBomba].Bicos[0] = bico;
                        break;
                    case 2:
                        this.principal.Bombas[intBomba].Bicos[1] = bico;
                        break;
                    case 3:
                        this.principal.Bombas[intBomba].Bicos[2] = bico;
                        break;
                    case 4:
                        this.principal.Bombas[intBomba].Bicos[3] = bico;
                        break;
                    case 5:
                        this.principal.Bombas[intBomba].Bicos[4] = bico;
                        break;
                    case 6:
                        this.principal.Bombas[intBomba].Bicos[5] = bico;
                        break;
                    case 7:
                        this.principal.Bombas[intBomba].Bicos[6] = bico;
                        break;
                    case 8:
                        this.principal.Bombas[intBomba].Bicos[7] = bico;
                        break;
                }
            }
            catch { }
        }

        #region Eventos

        /// <summary>
        /// Sets up the operation chosen in the constructor once the window is loaded, with the wait
        /// cursor on. Write operations start a BackgroundWorker whose DoWork handler does the whole
        /// job; read operations clear the target lists in Principal and start a DispatcherTimer;
        /// ClonarBomba only switches the window to its input layout and waits for
        /// btnConfirmarClones_Click. Setup errors are shown in a message box.
        /// </summary>
        private void WinExecutarOperacao_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Cursor = System.Windows.Input.Cursors.Wait;

                switch (this.operacao)
                {
                    case EOperacao.GravarMapaDeBombas:
                        // numBico is still 1 here, so the label starts at "Enviando bico 1 de
                        // 100..."; the worker rewrites the labels from then on.
                        lblAndamento.Content = String.Format("Enviando bico {0} de 100...", this.numBico);
                        this.backgroundWorker1 = new BackgroundWorker();
                        this.backgroundWorker1.WorkerSupportsCancellation = true;
                        this.backgroundWorker1.WorkerReportsProgress = true;
                        this.backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
                        this.backgroundWorker1.DoWork += new DoWorkEventHandler(worker_EnviarMapaDeBombas);
                        this.backgroundWorker1.RunWorkerAsync();
                        break;
                    case EOperacao.LerMapaDeBombas:
                        this.backgroundWorker1 = null;
                        // The pump list is replaced before reading so the ticks build it from
                        // scratch; a pump not reported by the concentrator is absent afterwards.
                        principal.Bombas = new List<Controls.Bomba>();
                        lblOperacao.Content = "Carregando mapa de bombas";
                        pgbOperacao.IsIndeterminate = true;
                        dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Tick += new EventHandler(dispatcherTimerLerMapa_Tick);
                        // A zero interval makes each tick fire as soon as the dispatcher is idle,
                        // so one nozzle is read per tick on the UI thread and the labels repaint
                        // between reads.
                        dispatcherTimer.Interval = new TimeSpan(0, 0, 0);
                        dispatcherTimer.Start();
                        break;
                    // Only the layout changes here: the window grows, the cancel button shows and
                    // the bar spins; no timer or worker is started for this operation in this
                    // window.
                    case EOperacao.LerAbastecimentos:
                        Height = 130;
                        btnCancelar.Visibility = System.Windows.Visibility.Visible;
                        pgbOperacao.IsIndeterminate = true;
                        lblOperacao.Content = "Lendo abastecimentos.";
                        break;
                    case EOperacao.LerTabelaDeCombustiveis:
                        // The fuel list and the pump list are both replaced; the ticks then append
                        // to Combustiveis in id order.
                        principal.Combustiveis = new List<SCombustivel>();
                        this.backgroundWorker1 = null;
                        principal.Bombas = new List<Controls.Bomba>();
                        lblOperacao.Content = "Carregando tabela de combustíveis";
                        pgbOperacao.IsIndeterminate = true;
                        dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Tick += new EventHandler(dispatcherTimerLerTabelaCombustiveis_Tick);
                        dispatcherTimer.Interval = new TimeSpan(0, 0, 0);
                        dispatcherTimer.Start();
                        break;
                    case EOperacao.GravarTabelaDeCombustiveis:
                        // Fixed text for the first step; worker_EnviarTabelaDeCombustiveis
                        // rewrites it as it goes.
                        lblAndamento.Content = "Enviando 1 de 15...";
                        this.backgroundWorker1 = new BackgroundWorker();
                        this.backgroundWorker1.WorkerSupportsCancellation = true;
                        this.backgroundWorker1.WorkerReportsProgress = true;
                        this.backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
                        this.backgroundWorker1.DoWork += new DoWorkEventHandler(worker_EnviarTabelaDeCombustiveis);
                        this.backgroundWorker1.RunWorkerAsync();
                        break;
                    case EOperacao.GravarCartoesNoConcentrador:
                        this.backgroundWorker1 = new BackgroundWorker();
                        this.backgroundWorker1.WorkerSupportsCancellation = true;
                        this.backgroundWorker1.WorkerReportsProgress = true;
                        this.backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
                        this.backgroundWorker1.DoWork += new DoWorkEventHandler(worker_GravarCartoesNoConcentrador);
                        this.backgroundWorker1.RunWorkerAsync();
                        break;
                    case EOperacao.ClonarBomba:
                        // Sixteen pumps is the limit applied here and in btnConfirmarClones_Click;
                        // with 13 pumps the prompt offers at most 3 copies.
                        int maxCopias = 16 - this.principal.Bombas.Count;
                        if (maxCopias <= 0)
                        {
                            MessageBox.Show("Já existem 16 bombas cadastradas, não é possível clonar a bomba.", "Executar operação", MessageBoxButton.OK, MessageBoxImage.Warning);
                            this.Close();
                        }

                        Height = 130;
                        Width = 260;
                        lblOperacao.Width = 230;
                        lblOperacao.Content = String.Format("Informe o número desejado. Máximo {0}.", maxCopias);
                        txtNumeroClones.Visibility = System.Windows.Visibility.Visible;
                        stpClonagem.Visibility = System.Windows.Visibility.Visible;
                        pgbOperacao.Visibility = System.Windows.Visibility.Hidden;
                        lblAndamento.Visibility = System.Windows.Visibility.Hidden;
                        // The Clone object becomes the DataContext and starts at 1;
                        // btnConfirmarClones_Click and the clone ticks read NumeroClones from this
                        // same instance.
                        clone = new Clone();
                        clone.NumeroClones = 1;
                        this.DataContext = clone;
                        break;
                }
            }
            catch (Exception exc)
            {
                // Messages that already contain "Erro:" are shown as they are; any other exception
                // is turned into a message by Operacao.GetMensagemDeErro from a default text plus
                // the namespace, type name and method name of the handler. Every catch block below
                // follows the same pattern.
                string strErro = exc.Message.Contains("Erro:") ? exc.Message : operacoes.GetMensagemDeErro(exc, "Erro ao executar a operação desejada.", this.GetType().Namespace, this.GetType().ToString(), "WinExecutarOperacao_Loaded");
                MessageBox.Show(strErro, "Executar operação", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stops the timer so no further tick runs after closing, and asks the worker to cancel.
        /// CancelAsync only sets CancellationPending, which a DoWork handler has to poll; it does
        /// not stop the handler by itself.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (dispatcherTimer != null)
            {
                dispatcherTimer.Stop();
            }

            if (backgroundWorker1 != null)
            {
                backgroundWorker1.CancelAsync();
            }
        }

        /// <summary>
        /// Requests cancellation if a worker exists and closes the window, which also runs
        /// Window_Closing and so stops any timer.
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            if (backgroundWorker1 != null)
            {
                backgroundWorker1.CancelAsync();
            }

            this.Close();
        }

        /// <summary>
        /// Checks the requested number of clones against the limit of 16 pumps. If it fits, swaps
        /// the input controls for the progress controls and starts a zero-interval timer that makes
        /// one clone per tick. For example, 12 pumps plus 5 clones gives 17, so the message reports
        /// room for 4 more and the window stays in input mode for another try.
        /// </summary>
        private void btnConfirmarClones_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((this.principal.Bombas.Count + this.clone.NumeroClones) > 16)
                {
                    StringBuilder sbdMensagem = new StringBuilder();
                    int espacoDisponivel = 16 - this.principal.Bombas.Count;
                    sbdMensagem.Append("O número de bombas informado excede o total de bombas permitido. ");
                    sbdMensagem.AppendFormat("Já existem {0} bombas na lista, você só pode adicionar mais {1} bombas.", this.principal.Bombas.Count, espacoDisponivel);

                    MessageBox.Show(sbdMensagem.ToString(), "Executar operação", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                txtNumeroClones.Visibility = System.Windows.Visibility.Hidden;
                stpClonagem.Visibility = System.Windows.Visibility.Hidden;
                pgbOperacao.Visibility = System.Windows.Visibility.Visible;
                lblAndamento.Visibility = System.Windows.Visibility.Visible;
                btnCancelar.Visibility = System.Windows.Visibility.Visible;
                Width = 300;
                lblOperacao.Width = 265;

                // Cloning runs on the timer, not a worker, so the field is cleared and the cancel
                // button only closes the window; Window_Closing then stops the timer.
                this.backgroundWorker1 = null;
                lblOperacao.Content = "Clonando Bomba.";
                pgbOperacao.IsIndeterminate = true;
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherClonarBomba_Tick);
                dispatcherTimer.Interval = new TimeSpan(0, 0, 0);
                dispatcherTimer.Start();
            }
            catch (Exception exc)
            {
                string strErro = exc.Message.Contains("Erro:") ? exc.Message : operacoes.GetMensagemDeErro(exc, "Erro ao efetuar a clonagem da bomba", this.GetType().Namespace, this.GetType().ToString(), "btnConfirmarClones_Click");
                // On an error during setup the shared pump list is replaced with an empty one
                // before the message is shown.
                principal.Bombas = new List<Controls.Bomba>();
                MessageBox.Show(strErro, "Executar operação", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// When the validator returns true the key is marked handled and never reaches the text
        /// box, which is how the validator filters what can be typed into the clone count.
        /// </summary>
        private void txtNumeroClones_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            e.Handled = validador.ValidaCaracterNumero(e);
        }

        #endregion

        #region Eventos do Time
        /// <summary>
        /// Reads one nozzle per tick from the concentrator and groups nozzles into pumps by slot
        /// and channel. A nozzle joins every existing pump with the same Slot and Canal; if none
        /// matches, a new pump is appended, takes its settings from this nozzle and receives it.
        /// When the counter reaches 100, each pump gets a type from its count of real nozzles and
        /// the window closes.
        /// </summary>
        private void dispatcherTimerLerMapa_Tick(object sender, EventArgs e)
        {
            bool bomba = false;

            try
            {
                lblAndamento.Content = String.Format("Lendo bico {0} de 100...", this.numBico);
                Bico bico = this.principal.Comunicacao.GetConfiguracaoBicoComLeitor(this.numBico);
                // A null reply leaves numBico unchanged, so the next tick requests the same nozzle
                // again; a reply with status Falha advances the counter but adds nothing.
                if (bico != null)
                {
                    this.numBico++;
                    if (bico.Status != EStatusBico.Falha)
                    {
                        int bombaSelecionada = 0;

                        // Verifica se a bomba existe para colocar os bicos de acordo.
                        foreach (Controls.Bomba b in principal.Bombas)
                        {
                            // bombaSelecionada is counted in step with the foreach, so it is the
                            // position of b in Bombas, which is the index AdicionarBico needs.
                            if (b.Slot == bico.Slot & b.Canal == bico.Canal)
                            {
                                bomba = true;
                                AdicionarBico(bombaSelecionada, bico);
                            }
                            bombaSelecionada++;
                        }

                        if (bomba == false)
                        {
                            this.principal.Bombas.Add(new Controls.Bomba());
                            // The new pump is last in the list, so its index is Count-1. SetBomba
                            // runs first so the pump carries this nozzle's slot and channel, which
                            // lets later nozzles match it.
                            SetBomba(this.principal.Bombas.Count-1, bico);
                            AdicionarBico(this.principal.Bombas.Count-1, bico);
                        }
                    }
                }

                // numBico starts at 1 and rises after each non-null reply, so nozzles 1 through 99
                // are requested; the reply for 99 raises it to 100 and this block runs in that
                // same tick.
                if (this.numBico >= 100)
                {
                    foreach (Controls.Bomba bpagbomba in principal.Bombas)
                    {
                        // Only nozzles whose status is neither Invalid nor Vazio are counted, so
                        // the placeholders from AdicionarBico do not add to the type. The count
                        // picks the type by range: 1 gives Simples, 2 gives Dupla, 3 or 4 give
                        // Quadrupla, 5 or 6 give Sextupla, and 7 or 8 give Octupla; a count of 0
                        // leaves Tipo as it was.
                        switch (bpagbomba.Bicos.Where(bicoNaoValido => bicoNaoValido.Status != EStatusBico.Invalid & bicoNaoValido.Status != EStatusBico.Vazio).Count())
                        {
                            case 1:
                                bpagbomba.Tipo = EtipoBomba.Simples;
                                break;
                            case 2:
                                bpagbomba.Tipo = EtipoBomba.Dupla;
                                break;
                            case 3:
                                bpagbomba.Tipo = EtipoBomba.Quadrupla;
                                break;
                            case 4:
                                bpagbomba.Tipo = EtipoBomba.Quadrupla;
                                break;
                            case 5:
                                bpagbomba.Tipo = EtipoBomba.Sextupla;
                                break;
                            case 6:
                                bpagbomba.Tipo = EtipoBomba.Sextupla;
                                break;
                            case 7:
                                bpagbomba.Tipo = EtipoBomba.Octupla;
                                break;
                            case 8:
                                bpagbomba.Tipo = EtipoBomba.Octupla;
                                break;
                        }
                    }

                    this.Close();
                }
            }
            catch (Exception exc)
            {
                string strErro = exc.Message.Contains("Erro:") ? exc.Message : operacoes.GetMensagemDeErro(exc, "Erro ao ler o mapa de bombas do concentrador", this.GetType().Namespace, this.GetType().ToString(), "dispatcherTimerLerMapa_Tick");
                // On failure the partial map is thrown away so that no half-read list remains. The
                // timer is then stopped, the error shown and the window closed.
                principal.Bombas = new List<Controls.Bomba>();
                dispatcherTimer.Stop();
                MessageBox.Show(strErro, "Executar operação", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
            }
        }

        /// <summary>
        /// Reads one fuel per tick, ids 1 to 15, appending each result to principal.Combustiveis in
        /// id order. After id 15 is stored the counter becomes 16 and the window closes. On failure
        /// the pump list is replaced with an empty one and a new exception carrying the built
        /// message is thrown out of the Tick handler.
        /// </summary>
        private void dispatcherTimerLerTabelaCombustiveis_Tick(object sender, EventArgs e)
        {
            try
            {
                lblAndamento.Content = String.Format("Lendo combustível {0} de 15...", this.idCombustivel);
                SCombustivel combustivel = this.principal.Comunicacao.GetTipoCombustivel(idCombustivel);
                principal.Combustiveis.Add(combustivel);
                this.idCombustivel++;

                if (this.idCombustivel == 16)
                {
                    this.Close();
                }
            }
            catch (Exception exc)
            {
                string strErro = exc.Message.Contains("Erro:") ? exc.Message : operacoes.GetMensagemDeErro(exc, "Erro ao ler a tabela de combustíveis do concentrador", this.GetType().Namespace, this.GetType().ToString(), "dispatcherTimerLerTabelaCombustiveis_Tick");
                principal.Bombas = new List<Controls.Bomba>();
                throw new Exception(strErro);
            }
        }

        /// <summary>
        /// Makes one clone per tick through principal.ClonarBomba until quantClones reaches
        /// clone.NumeroClones. The check at the top closes the window without cloning when the
        /// target is already met, which covers a requested count of 0. The check after the
        /// increment closes it in the same tick as the last clone. The label shows the count done
        /// before this tick, so with 3 clones it reads 0, 1 and 2 of 3.
        /// </summary>
        private void dispatcherClonarBomba_Tick(object sender, EventArgs e)
        {
            try
            {
                if (this.quantClones >= this.clone.NumeroClones)
                {
                    this.Close();
                    return;
                }
                lblAndamento.Content = String.Format("Clonando bomba {0} de {1}...", this.quantClones, this.clone.NumeroClones);
                this.principal.ClonarBomba();
                this.quantClones++;
                if (this.quantClones == this.clone.NumeroClones)
                {
                    this.Close();
                }
            }
            catch (Exception exc)
            {
                string strErro = string.Empty;
                strErro = exc.Message.Contains("Erro:") ? exc.Message : operacoes.GetMensagemDeErro(exc, "Erro ao efetuar a clonagem da bomba", this.GetType().Namespace, this.GetType().ToString(), "dispatcherClonarBomba_Tick");
                throw new Exception(strErro);
            }
        }
        #endregion

        #region BackGroundWorker

        /// <summary>
        /// Copies the reported percentage into the bar; it is attached to each of the three workers
        /// in WinExecutarOperacao_Loaded and runs on the UI thread.
        /// </summary>
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            pgbOperacao.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Sends the in-memory pump map to the concentrator from the worker thread. With no pumps,
        /// the user is asked whether to erase the concentrator's configuration, and answering no
        /// ends here. Otherwise ApagarConfiguracao runs first; when it reports success, each nozzle
        /// of each pump gets its pump's template, channel, slot, mode and decimal setting and is
        /// sent. The finally block closes the window in every outcome.
        /// </summary>
        private void worker_EnviarMapaDeBombas(object sender, DoWorkEventArgs e)
        {
            int x = 0;
            bool blBombas = true;

            SetarValorDaPropriedadeDoControle(pgbOperacao, "maximum", 100);
            SetarValorDaPropriedadeDoControle(pgbOperacao, "value", 0);
            SetarValorDaPropriedadeDoControle(lblOperacao, "content", "Enviando mapa de bombas");

            try
            {
                if (principal.Bombas == null || principal.Bombas.Count <= 0)
                {
                    blBombas = MessageBox.Show("Não existe nenhuma bomba configurada, deseja apagar a configuração existente no concentrador?", "Configuração do mapa de bombas.", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes ? true : false;
                }

                if (blBombas == false) { return; }

                if (this.principal.Comunicacao.ApagarConfiguracao())
                {
                    // With an empty list the erase above is the whole job: the method returns
                    // without the success message and without clearing AlteracaoBombas, and the
                    // finally block still closes the window.
                    if (principal.Bombas == null || principal.Bombas.Count <= 0) { return; }

                    foreach (Controls.Bomba b in principal.Bombas)
                    {
                        // Varrendo os bicos.
                        foreach (Bico bico in b.Bicos)
                        {
                            // x counts every entry of Bicos, placeholders included, and drives
                            // both the label and the bar, whose maximum was set to 100.
                            x++;
                            SetarValorDaPropriedadeDoControle(pgbOperacao, "value", x);
                            SetarValorDaPropriedadeDoControle(lblAndamento, "content", String.Format("Enviando {0} de 100", x));
                            // Pump-level settings are written onto each nozzle just before
                            // sending, so every nozzle goes out with the configuration of the pump
                            // it sits in.
                            bico.Template = b.TemplateUtilizado;
                            bico.Canal = b.Canal;
                            bico.Slot = b.Slot;
                            bico.Modo = b.ModoOperacao.Identificador;
                            bico.VirgulaPU = b.VirgulaPU;

                            EStatusComando retorno = principal.Comunicacao.SetConfiguracaoBicoComLeitor(bico);
                        }
                    }

                    //Completa o mapa do concentrador
                    for (int i = x; i < 100; i++)
                    {
                        // Both i and x start at the number already counted and rise together, so
                        // the loop runs 100 - x times and only moves the label and bar to 100;
                        // nothing more is sent. With 24 nozzles counted, it steps x from 25 to
                        // 100.
                        x++;
                        SetarValorDaPropriedadeDoControle(lblAndamento, "content", String.Format("Enviando {0} de 100", x));
                        SetarValorDaPropriedadeDoControle(pgbOperacao, "value", x);
                    }

                    // The shared AlteracaoBombas flag is reset only on this success path; the
                    // error paths leave it as it was.
                    principal.AlteracaoBombas = false;

                    MessageBox.Show("Mapa de bombas enviado com sucesso.", "Gravar Bombas", MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show("Erro ao enviar o mapa de bombas para o concentrador.", "Gravar Bombas", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                string strErro = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao enviar mapa de bombas para o concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_EnviarMapaDeBombas");
                MessageBox.Show(strErro, "Gravar Bombas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                EncerrarJanela(this);
            }
        }

        /// <summary>
        /// Sends the 15-entry fuel table to the concentrator from the worker thread after
        /// ApagarConfiguracao succeeds. Entries whose Codigo is 0 are skipped. Any other entry
        /// whose send does not return Sucesso throws, the catch turns that into an error message,
        /// and the remaining entries stay unsent. The list must hold at least 15 entries, or the
        /// index throws into the same catch. The window is closed in finally.
        /// </summary>
        private void worker_EnviarTabelaDeCombustiveis(object sender, DoWorkEventArgs e)
        {
            SetarValorDaPropriedadeDoControle(pgbOperacao, "maximum", 15);
            SetarValorDaPropriedadeDoControle(pgbOperacao, "value", 0);
            SetarValorDaPropriedadeDoControle(lblOperacao, "content", "Enviando tabela de combustíveis");

            try
            {
                if (this.principal.Comunicacao.ApagarConfiguracao())
                {
                    EStatusComando retorno;
                    // Varrendo os combustíveis.
                    for (int i = 0; i < 15; i++)
                    {
                        // The label and bar are set to i before the send, so they run from 0 to 14
                        // of 15.
                        SetarValorDaPropriedadeDoControle(lblAndamento, "content", String.Format("Enviando {0} de 15", i));
                        SetarValorDaPropriedadeDoControle(pgbOperacao, "value", i);
                        if (principal.Combustiveis[i].Codigo != 0)
                        {
                            retorno = principal.Comunicacao.SetTipoCombustivel(principal.Combustiveis[i]);
                            if (retorno != EStatusComando.Sucesso)
                                throw new Exception("Erro ao enviar a tabela de combustíveis para o concentrador.");
                        }
                    }

                    // On success the shared AlteracaoBombas flag is set to true.
                    principal.AlteracaoBombas = true;

                    MessageBox.Show("Tabela de combustíveis enviada com sucesso.", "Gravar Bombas", MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show("Erro ao enviar a tabela de combustíveis para o concentrador.", "Gravar Tabela de combustíveis", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;
                strErro = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao enviar a tabela de combustíveis para o concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_EnviarTabelaDeCombustiveis");
                MessageBox.Show(strErro, "Gravar Tabela de combustíveis", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                EncerrarJanela(this);
            }
        }

        /// <summary>
        /// Sends every card in principal.Cartoes from the worker thread, with the bar's maximum set
        /// to the card count. Null entries, entries with a null Codigo and entries whose Codigo is
        /// "0" are skipped; the others go through SetCadastroDeCartao with their Tipo and Codigo.
        /// An empty list skips the loop and still reports success. The window is closed in finally.
        /// </summary>
        private void worker_GravarCartoesNoConcentrador(object sender, DoWorkEventArgs e)
        {
            SetarValorDaPropriedadeDoControle(pgbOperacao, "maximum", principal.Cartoes.Count);
            SetarValorDaPropriedadeDoControle(pgbOperacao, "value", 0);
            SetarValorDaPropriedadeDoControle(lblOperacao, "content", "Enviando tabela de cartões");

            try
            {
                EStatusComando retorno;
                // Varrendo os cartões.
                for (int i = 0; i < principal.Cartoes.Count; i++)
                {
                    SetarValorDaPropriedadeDoControle(lblAndamento, "content", String.Format("Enviando {0} de {1}", i, principal.Cartoes.Count));
                    SetarValorDaPropriedadeDoControle(pgbOperacao, "value", i);
                    // The null checks come first and && short-circuits, so Equals is only called
                    // on a non-null Codigo.
                    if (principal.Cartoes[i] != null && principal.Cartoes[i].Codigo != null && !principal.Cartoes[i].Codigo.Equals("0"))
                    {
                        retorno = principal.Comunicacao.SetCadastroDeCartao(principal.Cartoes[i].Tipo, principal.Cartoes[i].Codigo);
                    }
                }

                principal.AlteracaoBombas = true;

                MessageBox.Show("Tabela de cartões enviada com sucesso.", "Gravar Cartões", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;
                strErro = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao enviar a tabela de cartões para o concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_GravarCartoesNoConcentrador");
                MessageBox.Show(strErro, "Gravar Cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                EncerrarJanela(this);
            }
        }

        #endregion
    }
}
