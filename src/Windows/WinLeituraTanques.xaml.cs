/*
 * Shows one gauge control per configured tank and refreshes their readings through the
 * communication layer on a background worker. On load, LoadTanques asks the controller for its
 * version to choose between the tank-gauge tank list and up to 16 entries of the standard list,
 * builds MedidorControl instances with placeholder readings, and adds them to stpTanques. One
 * second later a timer tick starts the first read; the button starts later ones. Each read runs
 * LerTanques on a BackgroundWorker, which copies every tank's status into its control and redraws
 * it on the control's dispatcher, while the status bar shows a busy indicator until completion
 * clears it.
 */
#region Using Directives
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using FensaZo.Controls;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Threading;
#endregion

namespace FensaZo.Windows
{
    /// <summary>
    /// Janela para leitura dos tanques
    /// </summary>
    public partial class WinLeituraTanques : Window
    {

        /// <summary>
        /// Set to true by the first background read.
        /// </summary>
        private bool bJaLeu = false;
        /// <summary>
        /// Built by LoadTanques in configuration order. The same controls are the children of
        /// stpTanques, and LerTanques walks this list, so it must exist before any read starts.
        /// </summary>
        private List<MedidorControl> lsMedidor;
        private MedidorControl medControl;
        /// <summary>
        /// Used as a one-shot delay: the tick handler stops it after starting the first read.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Selects TanquesHT instead of Tanques, forces water litres to zero and is copied to each
        /// control's HiroTank flag.
        /// </summary>
        private bool bHT = false;
        private readonly Operacoes.Classes.Operacao operacoes;
        /// <summary>
        /// Shared application state taken from Principal.Current: the communication object, the
        /// tank configuration and the fuel list.
        /// </summary>
        private FensaZo.Classes.Principal principal;

        /// <summary>
        /// Construtor da classe
        /// </summary>
        public WinLeituraTanques()
        {
            this.principal = FensaZo.Classes.Principal.Current;
            InitializeComponent();
            operacoes = new Operacoes.Classes.Operacao();
            // Removes any children declared in the markup so only the controls built by
            // LoadTanques appear.
            this.stpTanques.Children.Clear();
        }
        
        #region Events

        private void dispatcherTimerDisplay_Tick(object sender, EventArgs e)
        {
            StartLerTanques();
            // RunWorkerAsync returns at once, so the timer is stopped right after the first read
            // is started and never fires again.
            dispatcherTimer.Stop();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {

        }
        #endregion
                
        
        #region Methods


        private void StartLerTanques()
        {
            // Runs on the UI thread before the worker starts; worker_RunWorkerCompleted clears
            // this status again.
            SetBarraStatus("Lendo...");
            //Iniciar Thread para leitura do medidor
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(this.Worker_LerTanques);
            // Started from the UI thread, so the completed handler runs back on the UI thread and
            // may touch the status bar.
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Procedimento para leitura do medidor
        /// </summary>
        private void LerTanques()
        {
            // Runs on the worker thread. Tanks are queried one after another, so an exception on
            // one tank ends the loop and reaches the catch in Worker_LerTanques.
            foreach (MedidorControl medCtrl in this.lsMedidor)
            {
                // The tank number is the 1-based slot in standard mode or the configured Addr in
                // tank-gauge mode.
                Hiro.Estruturas_de_Dados.SMedidor tanqueMedidor = this.principal.Comunicacao.GetStatusMedidor(medCtrl.NumeroTanque);
                SetPropsTanque(medCtrl, tanqueMedidor);
                Thread.Sleep(10);
                // On the worker thread CheckAccess returns false, so the Invoke branch is the
                // usual path; the first branch serves a call made from the UI thread.
                if (medCtrl.Dispatcher.CheckAccess())
                {
                    medCtrl.DisplayTanque();
                    // The progress display is drawn only when the reading reports no error.
                    if (medCtrl.ObjMedidor.ErroLeitura == false) medCtrl.DisplayProgress();
                }
                else
                {
                    Action<MedidorControl> WorkAction = delegate(MedidorControl med)
                    {
                        med.DisplayTanque();
                        if (med.ObjMedidor.ErroLeitura == false) med.DisplayProgress();
                    };
                    // Invoke blocks until the UI thread has drawn this tank, so the next tank is
                    // read only after that.
                    medCtrl.Dispatcher.Invoke(WorkAction, medCtrl);

                }
            }


        }

        /// <summary>
        /// Simula leitura dos tanques no modo demo
        /// </summary>
        /// <param name="tanqueMedidor">tanque simulado</param>
        /// <returns></returns>
        private Hiro.Estruturas_de_Dados.SMedidor SimulaTanque(Hiro.Estruturas_de_Dados.SMedidor tanqueMedidor)
        {
            // Writes the same fixed values that LoadTanques uses as placeholders and returns the
            // result; the caller receives the changes through the return value.
            tanqueMedidor.AguaMilimetros = 5000;
            tanqueMedidor.CombustivelMilimetros = 95000;
            tanqueMedidor.TotalLitros = 95000;
            tanqueMedidor.AguaLitros = 500;
            tanqueMedidor.CombustivelLitros = 23000;
            tanqueMedidor.CombustivelTemperatura = 21.5;
            tanqueMedidor.EspacoLivre = 72000;

            return tanqueMedidor;
        }

        private void SetPropsTanque(MedidorControl ctrl, Hiro.Estruturas_de_Dados.SMedidor tanqueMedidor)
        {

            ctrl.HiroTank = this.bHT;

            // Takes the control's current value, overwrites only the reading fields and stores it
            // back. Combustivel and NumeroTanque are left untouched, so the fuel description set
            // by LoadTanques survives each read.
            Hiro.Estruturas_de_Dados.SMedidor med = ctrl.ObjMedidor;
            // In tank-gauge mode the water litres are shown as 0 whatever the gauge reported.
            if(this.bHT) med.AguaLitros = 0;
            else med.AguaLitros = tanqueMedidor.AguaLitros;
            med.CombustivelLitros = tanqueMedidor.CombustivelLitros;
            med.CombustivelTemperatura = tanqueMedidor.CombustivelTemperatura;
            med.ErroLeitura = tanqueMedidor.ErroLeitura;
            med.EspacoLivre = tanqueMedidor.EspacoLivre;
            med.AguaMilimetros = tanqueMedidor.AguaMilimetros;
            med.CombustivelMilimetros = tanqueMedidor.CombustivelMilimetros;
            med.TotalLitros = tanqueMedidor.TotalLitros;
            // Assigning through the setter stores the updated reading on the control.
            ctrl.ObjMedidor = med;
        }

        

        /// <summary>
        /// Procedimento para carregar nos controles
        /// </summary>        
        private void DisplayTanques()
        {
            
        }

        /// <summary>
        /// Carga dos medidores
        /// </summary>
        [STAThread]
        private void LoadTanques()
        {            

            // The version is kept on principal for use elsewhere; it is null when the controller
            // gives no answer.
            this.principal.Concentrador = this.principal.Comunicacao.GetVersaoConcentrador();
            // The tank-gauge mode needs protocol 1.50.0 or later, compared as a number. With no
            // controller answer, bHT keeps its previous value.
            if(this.principal.Concentrador != null) this.bHT = (this.principal.Concentrador.IsMinProtocolo(50) && this.principal.Concentrador.Produto_Id == (int)FensaZo.Classes.Principal.ProdutoId.HiroTank);

            this.lsMedidor = new List<MedidorControl>();
            int j = 0;
            int max = bHT ? this.principal.TanquesHT.Count : 16;
            for(int i = 0; i < max; i++)
            {
                bool hasTank = false;
                int tankIndex = 0;
                string fuelDesc = "";
                if (bHT)//--> HiroTank
                {
                    if (this.principal.TanquesHT.Count < i + 1) break;
                    // FuelType is a 1-based index into Combustiveis. The tank counts only if it is
                    // enabled, the index is in range and the fuel has a description. For example,
                    // FuelType 3 with two fuels configured gives no tank.
                    hasTank = this.principal.TanquesHT[i].Enabled && this.principal.TanquesHT[i].FuelType > 0 && this.principal.TanquesHT[i].FuelType <= this.principal.Combustiveis.Count && !string.IsNullOrEmpty(this.principal.Combustiveis[this.principal.TanquesHT[i].FuelType - 1].Descricao);
                    tankIndex = this.principal.TanquesHT[i].Addr;
                    if (hasTank) fuelDesc = this.principal.Combustiveis[this.principal.TanquesHT[i].FuelType - 1].Descricao;
                
                }
                else //--> HIRO Padrão
                {
                    if(this.principal.Tanques.Count < i + 1) break;
                    // Tanques[i] holds a 1-based fuel number, where 0 or less means no tank. A
                    // fuel number above Combustiveis.Count also means no tank.
                    hasTank = this.principal.Tanques[i] > 0 && this.principal.Tanques[i] <= principal.Combustiveis.Count && !(principal.Combustiveis[principal.Tanques[i] - 1].Descricao.Equals(string.Empty));
                    // Slot i becomes tank number i + 1, so the first slot is tank 1.
                    tankIndex = i + 1;
                    if (hasTank) fuelDesc = this.principal.Combustiveis[this.principal.Tanques[i] - 1].Descricao;
                }
 
                if (hasTank)
                {
                    // Placeholder readings shown until the first read replaces them.
                    Hiro.Estruturas_de_Dados.SMedidor tanqueVazio = new Hiro.Estruturas_de_Dados.SMedidor();

                    tanqueVazio.Combustivel = fuelDesc;
                    tanqueVazio.AguaMilimetros = 5000;
                    tanqueVazio.CombustivelMilimetros = 95000;
                    tanqueVazio.NumeroTanque = tankIndex;
                    tanqueVazio.TotalLitros = 95000;
                    tanqueVazio.AguaLitros = 500;
                    tanqueVazio.CombustivelLitros = 23000;
                    tanqueVazio.CombustivelTemperatura = 21.5;
                    tanqueVazio.EspacoLivre = 72000;
                                        
                    // Counts only the controls actually created, so names run mcControl1,
                    // mcControl2 and so on even when slots are skipped.
                    j++;
                    this.medControl = new MedidorControl
                    {
                        Name = String.Format("mcControl{0}", j),
                        NumeroTanque = tanqueVazio.NumeroTanque,
                        ObjMedidor = tanqueVazio,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top                        
                    };
                    
                    this.lsMedidor.Add(this.medControl);
                }
                
            }

            // With no tanks the panel stays empty; the timer still starts and the read loop simply
            // finds nothing.
            if (this.lsMedidor.Count == 0) MessageBox.Show("Nenhum tanque cadastrado.", "Medidores", MessageBoxButton.OK, MessageBoxImage.Exclamation);

            foreach (var medidor in this.lsMedidor )
            {
                this.stpTanques.Children.Add(medidor);
            }
        }

        #endregion
                
        #region Window Events

        /// <summary>
        /// LoadTanques runs synchronously here before the timer starts, so the list is complete
        /// when the tick fires one second later.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Iniciar Thread para leitura do medidor
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimerDisplay_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            LoadTanques();
            dispatcherTimer.Start();

        }

        /// <summary>
        /// Replaces all status bar items with a small label and an indeterminate progress bar.
        /// </summary>
        private void SetBarraStatus(string strMensagem)
        {
            //Limpar status
            this.stbStatusTanques.Items.Clear();

            //Adicionar nova mensagem
            Label objLabel = new Label();
            objLabel.FontSize = 8;
            objLabel.Content = strMensagem;
            this.stbStatusTanques.Items.Add(objLabel);

            //Adicionar progress bar
            ProgressBar objProgress = new ProgressBar();
            objProgress.Width = 182;
            objProgress.Height = 15;
            objProgress.IsIndeterminate = true;

            this.stbStatusTanques.Items.Add(objProgress);
        }

        private void btnLerTanques_Click(object sender, RoutedEventArgs e)
        {

            //Leitura do tanque
            StartLerTanques();
        }
        #endregion

        /// <summary>
        /// Also runs after a failed read, because Worker_LerTanques catches its own exceptions.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            DisplayTanques();

            //Limpar status
            this.stbStatusTanques.Items.Clear();
        }


        [STAThread]
        public void Worker_LerTanques(object sender, DoWorkEventArgs e)
        {

            try
            {
                if (this.bJaLeu == false)
                {
                    bJaLeu = true;
                }

                LerTanques();
            }
            catch (Exception ex)
            {
                string mensagem;
                // Messages that already contain "Erro:" are shown unchanged; any other exception
                // is formatted by GetMensagemDeErro, with the namespace, type and method name as
                // context.
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro na comunicação com os medidores", this.GetType().Namespace, this.GetType().ToString(), "Worker_LerTanques");
                }

                MessageBox.Show(mensagem, "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }


        private void window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps stpOperacoes 300 pixels from the right edge. For example, a width of 1000
            // gives a left margin of 700.
            stpOperacoes.Margin = new Thickness(this.ActualWidth - 300, 0, 5, 0);
        }

    }
}
