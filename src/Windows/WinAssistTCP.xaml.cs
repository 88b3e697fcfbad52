/*
 * Runs a step-by-step WPF wizard that finds the device by network name, by a typed IP address,
 * over USB or over a serial port, reads its LAN settings, and writes new settings back. StepActual
 * selects the tab; the navigation buttons change it, and ExecuteStep starts the matching search on
 * a BackgroundWorker that reports progress through SetarValorDaPropriedadeDoControle and ends in
 * Worker_BuscaFinal. The search workers leave their outcome in shared fields (bConectado,
 * configLan, strIP, strCOM, portaTCP, bDHCP), and tipo_comm records which transport was searched.
 * GravarNoHiro reads those fields when btnModificar_Click runs it on another worker, and
 * ExecuteStep enables btnModificar only when a search left bConectado set. bOcupado blocks
 * navigation and closing while a worker runs, and qCancelar lets the user stop the name, IP and
 * serial searches between attempts.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using System.Threading;
using System.Reflection;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Configuration;
using FensaZo.Classes;
using Hiro.Classes;
using Hiro.Enumeracoes;
using Hiro.Estruturas_de_Dados;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinAssistTCP.xaml
    /// </summary>
    public partial class WinAssistTCP : Window
    {
        #region DECLARAÇÃO DE CONSTANTES
        /// <summary>
        /// Step indices held in StepActual. Values 0 to 5 map to tabs tbi_1 to tbi_6 in
        /// setTabEnable and setActive, and btnPróximo walks them in this order: introduction,
        /// search by network name, search by typed IP, USB, serial, configuration.
        /// </summary>
        private const int EN_STEPS_INTRODUCAO = 0;
        private const int EN_STEPS_BUSCA_DHCP = 1;
        private const int EN_STEPS_BUSCA_IP = 2;
        private const int EN_STEPS_BUSCA_USB = 3;
        private const int EN_STEPS_BUSCA_SERIAL = 4;
        private const int EN_STEPS_CONFIGURACAO = 5;
        private const int EN_STEPS_FINAL = 6;
        #endregion

        #region VARIÁVEIS
        // Nome do concentrador na rede (busca por DHCP), lido da configuração do programa (FensaZo.exe.config)
        private static readonly string strNomeHiro = ConfigurationManager.AppSettings["NomeHiroNaRede"] ?? "hiro";
        /// <summary>
        /// Shared application object taken from Principal.Current in the constructor. Its
        /// Comunicacao member carries every exchange with the device, and GravarNoHiro replaces
        /// that member after a successful write.
        /// </summary>
        private readonly Principal principal = null;
        /// <summary>
        /// qFechar, bOcupado and qCancelar are read and written by both the UI thread and the
        /// workers. bOcupado is true while a worker runs, and while it is set Window_Closing
        /// refuses to close and setActive disables navigation. qCancelar is set by saiFora when the
        /// user stops a search and is cleared again in Worker_BuscaFinal.
        /// </summary>
        bool qFechar = false;
        bool bOcupado = false;
        bool qCancelar = false;
        /// <summary>
        /// Current wizard step, one of the EN_STEPS constants. The navigation buttons change it
        /// without a range check of their own and rely on setActive disabling Anterior at the
        /// introduction and Próximo at the configuration step.
        /// </summary>
        int StepActual = 0;
        /// <summary>
        /// TCP port on which a network search last connected; GravarNoHiro sends it as the port
        /// parameter.
        /// </summary>
        int portaTCP = 0;

        /// <summary>
        /// Mirrors bConectado at the end of each search and, with bOcupado clear, enables
        /// btnFinalizar.
        /// </summary>
        bool bPodeFinalizar;
        /// <summary>
        /// True when the last search read a LAN configuration with a non-empty IP address; it
        /// unlocks the configuration step and btnModificar.
        /// </summary>
        bool bConectado;
        /// <summary>
        /// True after a successful search by network name, which makes GravarNoHiro address the
        /// device by strNomeHiro instead of strIP; the typed-IP search sets it to the opposite of
        /// its own result.
        /// </summary>
        bool bDHCP;
        /// <summary>
        /// Scratch values passed to SetTestParams. tipo "1" goes with serial, "2" with TCP and "3"
        /// with USB, as the switch in GravarNoHiro pairs them with ETipoComunicacao.
        /// </summary>
        string[] parames;
        string tipo;
        /// <summary>
        /// Holds the address typed for the IP search or read back from the device; strCOM holds the
        /// serial port name set by Worker_Serial.
        /// </summary>
        String strIP;
        String strCOM;
        /// <summary>
        /// Set by each Busca method before its worker starts; it picks the transport GravarNoHiro
        /// uses.
        /// </summary>
        ETipoComunicacao tipo_comm;
        /// <summary>
        /// The configuration read from the device by the last search, shown at the configuration
        /// step; newTcpConfig is the configuration built by btnModificar_Click to be written.
        /// </summary>
        SConfiguracaoTCPIP configLan;
        SConfiguracaoTCPIP newTcpConfig;
        #endregion

        public WinAssistTCP()
        {
            InitializeComponent();
            principal = Principal.Current;
            strIP = "";
        }

        #region MÉTODOS

        /// <summary>
        /// Starts the work for the step just entered. The name, USB and serial steps launch a
        /// worker. The typed-IP step starts nothing, because that search waits for
        /// btnIpBusca_Click, and the introduction has no case. At the configuration step the fields
        /// are filled from configLan, and btnModificar is enabled only when a search succeeded.
        /// </summary>
        private void ExecuteStep()
        {
            switch (StepActual)
            {
                case EN_STEPS_BUSCA_DHCP:
                    BuscaDHCP();
                    break;
                case EN_STEPS_BUSCA_IP:
                    break;
                case EN_STEPS_BUSCA_SERIAL:
                    BuscaSerial();
                    break;
                case EN_STEPS_BUSCA_USB:
                    BuscaUSB();
                    break;
                case EN_STEPS_CONFIGURACAO:
                    if (bConectado)
                    {
                        rdIpDinamico.IsChecked = configLan.DHCP;
                        rdIpFixo.IsChecked = !configLan.DHCP;
                        txtDNS.Text = configLan.DNS;
                        txtGateWay.Text = configLan.Gateway;
                        txtIP.Text = configLan.EnderecoIP;
                        txtMascara.Text = configLan.Mascara;
                        btnModificar.IsEnabled = true;
                    }
                    else
                    {
                        btnModificar.IsEnabled = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows the step's status panel and progress bar, marks the window busy, records TCP/IP as
        /// the transport and refreshes the buttons so navigation is locked. It then runs
        /// Worker_BuscaDHCP in the background, and Worker_BuscaFinal clears the busy flag when it
        /// ends. The other three Busca methods follow the same pattern with their own panels,
        /// transport and worker.
        /// </summary>
        private void BuscaDHCP()
        {
            stkPn2a.Visibility = Visibility.Visible;
            lblStat2a.Visibility = Visibility.Visible;
            // bOcupado must be set before setActive so the buttons stay disabled for the whole
            // search.
            bOcupado = true;
            tipo_comm = ETipoComunicacao.TCPIP;
            SetarValorDaPropriedadeDoControle(progBar2, "Visibility", System.Windows.Visibility.Visible);
            setActive();

            // Stopping goes through the qCancelar field polled inside the worker, not through the
            // BackgroundWorker's own cancellation request.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(Worker_BuscaDHCP);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_BuscaFinal);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Same sequence for the typed-IP step. strIP must already hold the address;
        /// btnIpBusca_Click sets it just before calling this.
        /// </summary>
        private void BuscaIP()
        {
            stkPn3a.Visibility = Visibility.Visible;
            lblStat3a.Visibility = Visibility.Visible;
            bOcupado = true;
            tipo_comm = ETipoComunicacao.TCPIP;
            SetarValorDaPropriedadeDoControle(progBar3, "Visibility", System.Windows.Visibility.Visible);
            setActive();

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(Worker_BuscaIP);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_BuscaFinal);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// USB search with the same pattern; Worker_USB makes a single attempt.
        /// </summary>
        private void BuscaUSB()
        {
            stkPn4a.Visibility = Visibility.Visible;
            lblStat4a.Visibility = Visibility.Visible;
            SetarValorDaPropriedadeDoControle(progBar4, "Visibility", System.Windows.Visibility.Visible);
            bOcupado = true;
            tipo_comm = ETipoComunicacao.USB;
            setActive();

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(Worker_USB);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_BuscaFinal);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Serial search with the same pattern; Worker_Serial probes port names one by one.
        /// </summary>
        private void BuscaSerial()
        {
            stkPn5a.Visibility = Visibility.Visible;
            lblStat5a.Visibility = Visibility.Visible;
            SetarValorDaPropriedadeDoControle(progBar5, "Visibility", System.Windows.Visibility.Visible);
            bOcupado = true;
            tipo_comm = ETipoComunicacao.SERIAL;
            setActive();

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(Worker_Serial);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_BuscaFinal);
            worker.RunWorkerAsync();
        }

        private bool GravarNoHiro()
        {
            bool resultado = false;
            int i;

            if (newTcpConfig.DHCP || (newTcpConfig.EnderecoIP.IndexOf(".") > 0 && int.TryParse(newTcpConfig.EnderecoIP.Substring(0, newTcpConfig.EnderecoIP.IndexOf(".")), out i)))
            {
                Thread.Sleep(900);
                switch (tipo_comm)
                {
                    // Uses the port name and line settings that Worker_Serial tested with.
                    case ETipoComunicacao.SERIAL:
                        tipo = "1";
                        parames = new string[] { strCOM, "115200", "None", "8", "1" };
                        principal.Comunicacao.SetTestParams(tipo, parames);
                        break;
                    case ETipoComunicacao.TCPIP:
                        tipo = "2";
                        // A device found by the network-name search is addressed again by the name
                        // strNomeHiro rather than by the IP it reported, so the write follows the name
                        // lookup; otherwise the address from the last search or typed by the user
                        // is used.
                        parames = new string[] { bDHCP?strNomeHiro:strIP, portaTCP.ToString(), "", "", "", "1" };
                        parames[1] = portaTCP.ToString();
                        principal.Comunicacao.SetTestParams(tipo, parames);
                        break;
                    // Uses the same fixed parameter pair as Worker_USB.
                    case ETipoComunicacao.USB:
                        tipo = "3";
                        parames = new string[] { "5893", "49745" };
                        principal.Comunicacao.SetTestParams(tipo, parames);
                        break;
                }
                // StartComm, SetConfiguracaoLan and StopComm run in this order on the worker
                // thread; only Sucesso counts as success, and any other status shows the error box.
                principal.Comunicacao.StartComm();
                resultado = principal.Comunicacao.SetConfiguracaoLan(newTcpConfig) == EStatusComando.Sucesso;
                principal.Comunicacao.StopComm();
             }

            if (resultado)
            {
                // After a successful write, the Comunicacao object that was configured above with
                // test parameters is replaced by a new instance.
                principal.Comunicacao = new Comunicacao();

                MessageBox.Show("Configuração do Hiro efetuada com sucesso.",
                                "Comunicação",
                                MessageBoxButton.OK);
            }
            else
            {
                MessageBox.Show("Erro ao gravar a configuração no Hiro.",
                                "Comunicação",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }

            return resultado;
        }

        /// <summary>
        /// Brings the tabs in line with StepActual. Of tabs 1 to 5, only the current one is
        /// enabled, and the current tab is selected, including tab 6 at the configuration step.
        /// Both navigation buttons are switched off first, and setActive then turns them back on as
        /// the step and bOcupado allow. For example, StepActual 2 selects tbi_3 and enables both
        /// buttons when no search is running.
        /// </summary>
        private void setTabEnable()
        {
            tbi_1.IsEnabled = StepActual == EN_STEPS_INTRODUCAO;
            tbi_2.IsEnabled = StepActual == EN_STEPS_BUSCA_DHCP;
            tbi_3.IsEnabled = StepActual == EN_STEPS_BUSCA_IP;
            tbi_4.IsEnabled = StepActual == EN_STEPS_BUSCA_USB;
            tbi_5.IsEnabled = StepActual == EN_STEPS_BUSCA_SERIAL;
            tbi_1.IsSelected = StepActual == EN_STEPS_INTRODUCAO;
            tbi_2.IsSelected = StepActual == EN_STEPS_BUSCA_DHCP;
            tbi_3.IsSelected = StepActual == EN_STEPS_BUSCA_IP;
            tbi_4.IsSelected = StepActual == EN_STEPS_BUSCA_USB;
            tbi_5.IsSelected = StepActual == EN_STEPS_BUSCA_SERIAL;
            tbi_6.IsSelected = StepActual == EN_STEPS_CONFIGURACAO;

            btnPróximo.IsEnabled = false;
            btnAnterior.IsEnabled = false;

            setActive();
        }

        /// <summary>
        /// Finalizar needs a successful search and no running worker. For Anterior and Próximo, the
        /// last matching selected tab wins. Each test compares StepActual with that tab's own step,
        /// so a button is on only while the selected tab matches the step and nothing is busy.
        /// </summary>
        private void setActive()
        {
            btnFinalizar.IsEnabled = bPodeFinalizar && !bOcupado;

            // Botão Anterior
            if (tbi_1.IsSelected) btnAnterior.IsEnabled = false;
            // The introduction tab has no previous step, so Anterior is on only from the name
            // search onward.
            if (tbi_2.IsSelected) btnAnterior.IsEnabled = (StepActual == EN_STEPS_BUSCA_DHCP) && !bOcupado;
            if (tbi_3.IsSelected) btnAnterior.IsEnabled = (StepActual == EN_STEPS_BUSCA_IP) && !bOcupado;
            if (tbi_4.IsSelected) btnAnterior.IsEnabled = (StepActual == EN_STEPS_BUSCA_USB) && !bOcupado;
            if (tbi_5.IsSelected) btnAnterior.IsEnabled = (StepActual == EN_STEPS_BUSCA_SERIAL) && !bOcupado;
            if (tbi_6.IsSelected) btnAnterior.IsEnabled = (StepActual == EN_STEPS_CONFIGURACAO) && !bOcupado;

            // Botão Próximo
            if (tbi_1.IsSelected) btnPróximo.IsEnabled = (StepActual == EN_STEPS_INTRODUCAO) && !bOcupado;
            if (tbi_2.IsSelected) btnPróximo.IsEnabled = (StepActual == EN_STEPS_BUSCA_DHCP) && !bOcupado;
            if (tbi_3.IsSelected) btnPróximo.IsEnabled = (StepActual == EN_STEPS_BUSCA_IP) && !bOcupado;
            if (tbi_4.IsSelected) btnPróximo.IsEnabled = (StepActual == EN_STEPS_BUSCA_USB) && !bOcupado;
            if (tbi_5.IsSelected) btnPróximo.IsEnabled = (StepActual == EN_STEPS_BUSCA_SERIAL) && !bOcupado;
            // At the configuration tab the comparison is inverted. When setTabEnable has selected
            // tbi_6 for step 5, Próximo stays off, which ends the wizard there.
            if (tbi_6.IsSelected) btnPróximo.IsEnabled = (StepActual != EN_STEPS_CONFIGURACAO) && !bOcupado; 
        }

        /// <summary>
        /// While a search runs, this only asks whether to stop it. A Yes sets qCancelar, which the
        /// worker reads between attempts, and the window stays open until Worker_BuscaFinal clears
        /// bOcupado. When idle, it sets qFechar and closes, and Window_Closing lets that through
        /// because bOcupado is false.
        /// </summary>
        private void saiFora()
        {
            if (bOcupado)
            {
                if (MessageBox.Show("Interromper busca?", "Cancelar", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    qCancelar = true;
                }
            }
            else
            {
                qFechar = true;
                Close();
            }
        }

        /// <summary>
        /// Configura a Tela
        /// </summary>
        private void ConfigurarWindow()
        {
            // bFlag is always true here, so ipfixo simply follows rdIpFixo and the radio buttons
            // stay enabled.
            bool bFlag = true;
            bool ipfixo = bFlag && rdIpFixo.IsChecked.Value;

            // The address, mask, gateway and DNS fields are editable only for a fixed address;
            // with dynamic addressing, btnModificar_Click does not read them.
            wrpMascara.IsEnabled = ipfixo;
            wrpGateWay.IsEnabled = ipfixo;
            wrpDNS.IsEnabled = ipfixo;

            rdIpDinamico.IsEnabled = bFlag;
            rdIpFixo.IsEnabled = bFlag;
            txtIP.IsEnabled = ipfixo || rdIpFixo.IsChecked.Value;
            txtGateWay.IsEnabled = ipfixo;
        }
        #endregion

        /// <summary>
        /// Runs on a worker thread. It pings strNomeHiro, then tries up to three TCP ports on that
        /// name until one yields a LAN configuration. The outcome stays in bConectado, bDHCP,
        /// configLan, strIP and portaTCP for Worker_BuscaFinal and the later steps, and every label
        /// update goes through SetarValorDaPropriedadeDoControle to reach the UI thread.
        /// </summary>
        public void Worker_BuscaDHCP(object sender, DoWorkEventArgs e)
        {
            int[] portas;
            // The try order rotates with the current clock second; for example, a search started
            // at second 30 tries 1771, then 2001, then 3001.
            if (DateTime.Now.Second < 25)
                portas = new int[] { 3001, 1771, 2001 };
            else if (DateTime.Now.Second < 40)
                portas = new int[] { 1771, 2001, 3001 };
            else
                portas = new int[] { 2001, 3001, 1771 };

            Ping pingSender = new Ping();
            PingOptions options = new PingOptions();
            options.DontFragment = true;

            SetarValorDaPropriedadeDoControle(lblStat2c, "Content", "");

            SetarValorDaPropriedadeDoControle(lblStat2b, "Content", "");
            try
            {
                // Sends a 32-byte ASCII payload with a 720 ms timeout and DontFragment set on the
                // options.
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
                int timeout = 720;

                // The ping outcome only changes the status text. The TCP attempts below run
                // whether it succeeds, fails or throws, for example when the name cannot be
                // resolved.
                PingReply reply = pingSender.Send(strNomeHiro, timeout, buffer, options);
                if (reply.Status == IPStatus.Success)
                {
                    Thread.Sleep(600);
                    SetarValorDaPropriedadeDoControle(lblStat2b, "Content", "Hiro encontrado! Tentando conexao...");
                }
                else
                {
                    SetarValorDaPropriedadeDoControle(lblStat2b, "Content", "Hiro não encontrado! Buscando conexão...");
                }
            }
            catch
            {
                SetarValorDaPropriedadeDoControle(lblStat2b, "Content", "Hiro não encontrado! Buscando conexão...");
            }

            // A cancel requested during the ping stops the search before any connection attempt.
            if (qCancelar)
            {
                SetarValorDaPropriedadeDoControle(lblStat2b, "Content", "Busca cancelada.");
                SetarValorDaPropriedadeDoControle(lblStat2c, "Content", "-=-");
                bConectado = false;
            }
            else if (qFechar)
            {
                e.Cancel = true;
            }
            else
            {
                Thread.Sleep(1600);
                tipo = "2";
                // The port at index 1 is replaced with the port that accepted the connection
                // before SetTestParams is called.
                parames = new string[] { strNomeHiro, "3001", "", "", "", "1" };
                int port = 0;
                bool bFoundTCPPort = false;
                TcpClient client = null;
                SetarValorDaPropriedadeDoControle(lblStat2c, "Content", "");


                // Each attempt opens a plain TcpClient to the name and port. The constructor
                // throws when nothing accepts, and the empty catch swallows that, so the loop
                // moves straight to the next port without the six-second wait or the cancel check.
                for (int gg = 0; gg < 3; gg++)
                {
                    port = portas[gg];
                    try
                    {
                        if (qFechar) { e.Cancel = true; return; }
                        if (gg > 0) SetarValorDaPropriedadeDoControle(lblStat2b, "Content", "Tentando nova conexão DHCP...");
                        client = new TcpClient(strNomeHiro, port);
                        if (client.Connected)
                        {
                            SetarValorDaPropriedadeDoControle(lblStat2b, "Content", "Conexão Ok. Verificando dados...");
                            // bFoundTCPPort becomes true as soon as the TCP connection opens, so
                            // the configuration read below runs whatever status TestarComunicacao
                            // reports. Success is finally decided by a non-empty EnderecoIP.
                            bFoundTCPPort = true;
                            // The probe connection is closed before StartComm opens the link
                            // through Comunicacao.
                            client.Close();
                            Thread.Sleep(1600);
                            parames[1] = port.ToString();
                            principal.Comunicacao.SetTestParams(tipo, parames);
                            principal.Comunicacao.StartComm();
                            EStatusDaComunicacaoConcentrador resultado = EStatusDaComunicacaoConcentrador.Comunicado;
                            resultado = principal.Comunicacao.TestarComunicacao();
                            if (resultado == EStatusDaComunicacaoConcentrador.Comunicado)
                            {
                                SetarValorDaPropriedadeDoControle(lblStat2b, "Content", "Verificação bem sucedida. Conexão DHCP encontrada.");
                                bFoundTCPPort = true;
                            }

                            if (bFoundTCPPort)
                            {
                                SetarValorDaPropriedadeDoControle(lblStat2c, "Content", "Lendo configuração...");
                                Thread.Sleep(600);
                                configLan = principal.Comunicacao.GetConfiguracaoLan();
                                bFoundTCPPort = !(string.IsNullOrEmpty(configLan.EnderecoIP));
                                SetarValorDaPropriedadeDoControle(lblStat2c, "Content", bFoundTCPPort ? "Configuração lida com sucesso." : "Falha ao ler configuração.");

                                // Only a successful read replaces strIP, which Worker_BuscaFinal
                                // then copies into txtIP3.
                                if (bFoundTCPPort) strIP = configLan.EnderecoIP;
                            }
                            
                            // These fields are written for each port that accepted a connection.
                            // After a failed read, bConectado and bDHCP are false but portaTCP
                            // still holds that port.
                            bConectado = bFoundTCPPort;
                            bDHCP = bFoundTCPPort;
                            portaTCP = port;
                            
                            // Closes the link opened by StartComm before the next attempt or step.
                            principal.Comunicacao.FecharComunicacaoPorta();
                        }

                        // The wait and the cancel check follow only an attempt whose connection
                        // opened; a cancel ends the search with bConectado false.
                        Thread.Sleep(6000);
                        if (qCancelar)
                        {
                            SetarValorDaPropriedadeDoControle(lblStat2b, "Content", "Busca cancelada.");
                            SetarValorDaPropriedadeDoControle(lblStat2c, "Content", "-=-");
                            bConectado = false;
                            return;
                        }
                    }
                    catch
                    {
                    }

                    // An exception thrown after bFoundTCPPort was set still ends the loop here.
                    if (bFoundTCPPort)
                    {
                        break;
                    }
                }

                if (!bFoundTCPPort)
                {
                    SetarValorDaPropriedadeDoControle(lblStat2b, "Content", "Hiro não encontrado por DHCP.");
                }
            }
        }

        /// <summary>
        /// Same ping and three-port search as Worker_BuscaDHCP, but against strIP, the address
        /// typed in txtIP3. It does not change strIP and waits one second after each opened
        /// connection instead of six. On success it sets bDHCP false, so GravarNoHiro later
        /// addresses the device by that IP.
        /// </summary>
        public void Worker_BuscaIP(object sender, DoWorkEventArgs e)
        {
            int[] portas;
            if (DateTime.Now.Second < 25)
                portas = new int[] { 3001, 1771, 2001 };
            else if (DateTime.Now.Second < 40)
                portas = new int[] { 1771, 2001, 3001 };
            else
                portas = new int[] { 2001, 3001, 1771 };

            Ping pingSender = new Ping();
            PingOptions options = new PingOptions();
            options.DontFragment = true;

            SetarValorDaPropriedadeDoControle(lblStat3c, "Content", "");

            SetarValorDaPropriedadeDoControle(lblStat3b, "Content", "");
            try
            {
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
                int timeout = 720;

                // Any exception from Send, as for an address that cannot be resolved, is treated
                // like a failed ping.
                PingReply reply = pingSender.Send(strIP, timeout, buffer, options);
                if (reply.Status == IPStatus.Success)
                {
                    Thread.Sleep(600);
                    SetarValorDaPropriedadeDoControle(lblStat3b, "Content", "IP encontrado! Tentando conexao...");
                }
                else
                {
                    SetarValorDaPropriedadeDoControle(lblStat3b, "Content", "IP não encontrado! Buscando conexão...");
                }
            }
            catch
            {
                SetarValorDaPropriedadeDoControle(lblStat3b, "Content", "IP não encontrado! Buscando conexão...");
            }

            if (qCancelar)
            {
                SetarValorDaPropriedadeDoControle(lblStat3b, "Content", "Busca cancelada.");
                SetarValorDaPropriedadeDoControle(lblStat3c, "Content", "-=-");
                bConectado = false;
            }
            else if (qFechar)
            {
                e.Cancel = true;
            }
            else
            {
                Thread.Sleep(1600);
                tipo = "2";
                parames = new string[] { strIP, "3001", "", "", "", "1" };
                int port = 0;
                bool bFoundTCPPort = false;
                TcpClient client = null;
                SetarValorDaPropriedadeDoControle(lblStat3c, "Content", "");

                for (int gg = 0; gg < 3; gg++)
                {
                    port = portas[gg];
                    try
                    {
                        if (qFechar) { e.Cancel = true; return; }
                        if (gg > 0) SetarValorDaPropriedadeDoControle(lblStat3b, "Content", "Tentando nova conexão IP...");
                        client = new TcpClient(strIP, port);
                        if (client.Connected)
                        {
                            SetarValorDaPropriedadeDoControle(lblStat3b, "Content", "Conexão Ok. Verificando dados...");
                            bFoundTCPPort = true;
                            client.Close();
                            Thread.Sleep(1600);
                            parames[1] = port.ToString();
                            principal.Comunicacao.SetTestParams(tipo, parames);
                            principal.Comunicacao.StartComm();
                            EStatusDaComunicacaoConcentrador resultado = EStatusDaComunicacaoConcentrador.Comunicado;
                            resultado = principal.Comunicacao.TestarComunicacao();
                            if (resultado == EStatusDaComunicacaoConcentrador.Comunicado)
                            {
                                SetarValorDaPropriedadeDoControle(lblStat3b, "Content", "Verificação bem sucedida. Conexão IP encontrada.");
                                bFoundTCPPort = true;
                            }

                            // Unlike the name search, this takes portaTCP as soon as a connection
                            // opens, before the configuration read.
                            portaTCP = port;

                            if (bFoundTCPPort)
                            {
                                SetarValorDaPropriedadeDoControle(lblStat3c, "Content", "Lendo configuração...");
                                Thread.Sleep(600);
                                configLan = principal.Comunicacao.GetConfiguracaoLan();
                                bFoundTCPPort = !(string.IsNullOrEmpty(configLan.EnderecoIP));
                                SetarValorDaPropriedadeDoControle(lblStat3c, "Content", bFoundTCPPort ? "Configuração lida com sucesso." : "Falha ao ler configuração.");
                            }
                            bConectado = bFoundTCPPort;
                            // bDHCP is the inverse of the read result, so a confirmed typed
                            // address is used by GravarNoHiro instead of strNomeHiro.
                            bDHCP = !bFoundTCPPort;
                            principal.Comunicacao.FecharComunicacaoPorta();
                        }

                        // The cancel check comes right after an opened connection and before the
                        // one-second pause.
                        if (qCancelar)
                        {
                            SetarValorDaPropriedadeDoControle(lblStat3b, "Content", "Busca cancelada.");
                            SetarValorDaPropriedadeDoControle(lblStat3c, "Content", "-=-");
                            bConectado = false;
                            return;
                        }
                        Thread.Sleep(1000);
                    }
                    catch
                    {
                    }

                    if (bFoundTCPPort)
                    {
                        break;
                    }
                }

                if (!bFoundTCPPort)
                {
                    SetarValorDaPropriedadeDoControle(lblStat3b, "Content", "Hiro não encontrado por IP.");
                }
            }
        }

        /// <summary>
        /// Makes a single USB attempt with a fixed parameter pair: it tests the link, then reads
        /// the LAN configuration if the test reports Comunicado. It has no cancel check. Any
        /// exception is swallowed and, like a failed test or an empty EnderecoIP, ends with the
        /// not-found message. strIP takes the device's address so the IP field can show it.
        /// </summary>
        public void Worker_USB(object sender, DoWorkEventArgs e)
        {
            bool bResultado = false;
            try
            {
                tipo = "3";
                parames = new string[] { "5893", "49745" };
                principal.Comunicacao.SetTestParams(tipo, parames);
                principal.Comunicacao.StartComm();
                EStatusDaComunicacaoConcentrador resultado = EStatusDaComunicacaoConcentrador.Comunicado;
                resultado = principal.Comunicacao.TestarComunicacao();
                if (resultado == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    Thread.Sleep(600);
                    SetarValorDaPropriedadeDoControle(lblStat4b, "Content", "Conexão USB bem sucedida.");
                    bResultado = true;
                }
                
                SetarValorDaPropriedadeDoControle(lblStat4c, "Content", "");
                if (bResultado)
                {
                    SetarValorDaPropriedadeDoControle(lblStat4c, "Content", "Lendo configuração...");
                    Thread.Sleep(600);
                    configLan = principal.Comunicacao.GetConfiguracaoLan();
                    bResultado = !(string.IsNullOrEmpty(configLan.EnderecoIP));
                    SetarValorDaPropriedadeDoControle(lblStat4c, "Content", bResultado ? "Configuração lida com sucesso." : "Falha ao ler configuração.");

                    if (bResultado) strIP = configLan.EnderecoIP;
                }
                // Set only when the attempt runs through without an exception.
                bConectado = bResultado;
                principal.Comunicacao.FecharComunicacaoPorta();
                Thread.Sleep(1000);
            }
            catch
            {
            }

            if (!bResultado)
            {
                SetarValorDaPropriedadeDoControle(lblStat4b, "Content", "Hiro não encontrado na USB.");
            }
        }

        /// <summary>
        /// Probes serial port names in turn. A port that opens is closed again and then tested
        /// through Comunicacao with the settings shown. The first port that yields a configuration
        /// with an IP address ends the search, and its name stays in strCOM for GravarNoHiro.
        /// </summary>
        public void Worker_Serial(object sender, DoWorkEventArgs e)
        {
            bool bResultado = false;
            try
            {
                tipo = "1";
                SetarValorDaPropriedadeDoControle(lblStat5c, "Content", "");
                // Tries 21 names, "Com0" through "Com20".
                for (int a = 0; a < 21; a++)
                {
                    SerialPort serial;
                    string porta = string.Format("Com{0}", a);

                    // Cancel is checked before each port. After the loop, the cancel branch
                    // returns before the not-found message so the cancelled text stays visible.
                    if (qCancelar) break;

                    try
                    {
                        SetarValorDaPropriedadeDoControle(lblStat5b, "Content", string.Format("Buscando Serial {0}...", porta));
                        
                        serial = new SerialPort(porta);
                        serial.Open();
                        // bResultado is already true once the port opens, so the configuration
                        // read runs whatever status TestarComunicacao reports; the outcome then
                        // rests on EnderecoIP being non-empty.
                        bResultado = serial.IsOpen;

                        if (bResultado)
                        {
                            SetarValorDaPropriedadeDoControle(lblStat5b, "Content", string.Format("Conectando Serial {0}...", porta));
                            // The probe handle is closed before StartComm so Comunicacao can open
                            // the same port.
                            serial.Close();
                            // strCOM is set for every port that opens, so when the search fails it
                            // keeps the last port that opened.
                            strCOM = porta;
                            parames = new string[] { porta, "115200", "None", "8", "1" };
                            principal.Comunicacao.SetTestParams(tipo, parames);
                            principal.Comunicacao.StartComm();
                            EStatusDaComunicacaoConcentrador resultado = EStatusDaComunicacaoConcentrador.Comunicado;
                            resultado = principal.Comunicacao.TestarComunicacao();
                            if (resultado == EStatusDaComunicacaoConcentrador.Comunicado)
                            {
                                Thread.Sleep(600);
                                SetarValorDaPropriedadeDoControle(lblStat5b, "Content", string.Format("Conexão Serial {0} bem sucedida.", porta));
                                bResultado = true;
                            }

                            if (bResultado)
                            {
                                SetarValorDaPropriedadeDoControle(lblStat5c, "Content", "Lendo configuração...");
                                Thread.Sleep(600);
                                configLan = principal.Comunicacao.GetConfiguracaoLan();
                                bResultado = !(string.IsNullOrEmpty(configLan.EnderecoIP));
                                SetarValorDaPropriedadeDoControle(lblStat5c, "Content", bResultado ? "Configuração lida com sucesso." : "Falha ao ler configuração.");
                                if (bResultado) strIP = configLan.EnderecoIP;
                            }
                            bConectado = bResultado;
                            Thread.Sleep(1000);
                            principal.Comunicacao.FecharComunicacaoPorta();
                        }
                        else
                            serial.Close();

                        if (bResultado)
                        {
                            break;
                        }
                    }
                    catch
                    {
                        // A port that does not exist or cannot be opened throws on Open. The
                        // attempt counts as failed, and the loop waits one second before the next
                        // name.
                        bResultado = false;
                        Thread.Sleep(1000);
                    }
                }
                if (qCancelar)
                {
                    SetarValorDaPropriedadeDoControle(lblStat5b, "Content", "Busca cancelada.");
                    SetarValorDaPropriedadeDoControle(lblStat5c, "Content", "-=-");
                    bConectado = false;
                    return;
                }
            }
            catch
            {
            }

            if (!bResultado)
            {
                SetarValorDaPropriedadeDoControle(lblStat5b, "Content", "Hiro não encontrado na Serial.");
            }
        }

        /// <summary>
        /// Completion handler for all four searches, raised on the UI thread that started the
        /// worker. It hides the step's busy indicators. For the name, USB and serial searches it
        /// copies the found address into txtIP3, so the typed-IP step shows it.
        /// </summary>
        public void Worker_BuscaFinal(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (StepActual)
            {
                case EN_STEPS_BUSCA_DHCP:
                    SetarValorDaPropriedadeDoControle(progBar2, "Visibility", System.Windows.Visibility.Hidden);
                    SetarValorDaPropriedadeDoControle(lblStat2a, "Visibility", System.Windows.Visibility.Hidden);
                    if (bConectado) SetarValorDaPropriedadeDoControle(txtIP3, "Text", strIP);
                    break;
                case EN_STEPS_BUSCA_IP:
                    SetarValorDaPropriedadeDoControle(lblStat3a, "Visibility", System.Windows.Visibility.Hidden);
                    SetarValorDaPropriedadeDoControle(progBar3, "Visibility", System.Windows.Visibility.Hidden);
                    break;
                case EN_STEPS_BUSCA_USB:
                    SetarValorDaPropriedadeDoControle(lblStat4a, "Visibility", System.Windows.Visibility.Hidden);
                    SetarValorDaPropriedadeDoControle(progBar4, "Visibility", System.Windows.Visibility.Hidden);
                    if (bConectado) SetarValorDaPropriedadeDoControle(txtIP3, "Text", strIP);
                    break;
                case EN_STEPS_BUSCA_SERIAL:
                    SetarValorDaPropriedadeDoControle(lblStat5a, "Visibility", System.Windows.Visibility.Hidden);
                    SetarValorDaPropriedadeDoControle(progBar5, "Visibility", System.Windows.Visibility.Hidden);
                    if (bConectado) SetarValorDaPropriedadeDoControle(txtIP3, "Text", strIP);
                    break;
                default:
                    break;
            }
            // bOcupado is cleared before Close; otherwise Window_Closing would cancel the close.
            bOcupado = false;
            if (qFechar) Close();
            // Finalizar becomes available only when this search succeeded. qCancelar is reset last
            // so the next search starts uncancelled.
            bPodeFinalizar = bConectado;
            
            setActive();
            qCancelar = false;
        }

        /// <summary>
        /// Runs the write and its pauses on a background thread, away from the window's thread.
        /// </summary>
        public void Worker_Gravacao(object sender, DoWorkEventArgs e)
        {
            GravarNoHiro();
        }

        /// <summary>
        /// Completion for the write: it re-enables the configuration panel, clears bOcupado and
        /// hides the write progress bar. As in Worker_BuscaFinal, bOcupado is cleared before a
        /// pending Close.
        /// </summary>
        public void Worker_Final2(object sender, RunWorkerCompletedEventArgs e)
        {

            wrpConfigLan.IsEnabled = true;
            bOcupado = false;
            if (qFechar) Close();

            SetarValorDaPropriedadeDoControle(progBarFinal, "Visibility", System.Windows.Visibility.Hidden);
        }

        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);
        /// <summary>
        /// Sets a property by name on a control from any thread. On the control's dispatcher
        /// thread, it matches public properties by case-insensitive name, so "visibility" still
        /// finds Visibility, and assigns the value by reflection; an unknown name does nothing.
        /// From another thread it calls itself again through Dispatcher.Invoke, which blocks the
        /// worker until the UI thread has applied the value.
        /// </summary>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {
            if (ctrControl.Dispatcher.CheckAccess() == true)
            {
                Type controleTipo = ctrControl.GetType();

                PropertyInfo[] props = controleTipo.GetProperties();

                foreach (PropertyInfo prop in props.Where(propriedade => propriedade.Name.ToUpper() == strPropName.ToUpper()))
                {
                    // The value must fit the property's type, such as a Visibility for
                    // "Visibility" or a string for "Content"; reflection throws otherwise.
                    prop.SetValue(ctrControl, objPropValue, null);
                }
            }
            else
            {
                SetControlValueCallback call = SetarValorDaPropriedadeDoControle;
                ctrControl.Dispatcher.Invoke(call, new object[] { ctrControl, strPropName, objPropValue });
            }
        }

        #region EVENTOS
        /// <summary>
        /// Starts at the introduction with no connection, so Finalizar stays off until a search
        /// succeeds.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StepActual = 0;
            setActive();

            bPodeFinalizar = false;
            bConectado = false;
            setTabEnable();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while a search or write runs; saiFora is the way to stop a search
            // first.
            e.Cancel = bOcupado;
        }

        private void Controls_KeyDown(object sender, KeyEventArgs e)
        {
            Utils.Controls_KeyDown(sender, e);
        }

        private void btnIpBusca_Click(object sender, RoutedEventArgs e)
        {
            // The typed address is trimmed and stored before the worker starts, because
            // Worker_BuscaIP reads strIP.
            strIP = txtIP3.Text.Trim();
            BuscaIP();
        }

        /// <summary>
        /// Builds newTcpConfig from the form and writes it in the background through
        /// Worker_Gravacao, with Worker_Final2 ending the busy state. Dynamic addressing sends
        /// fixed placeholder addresses with DHCP true. A fixed address sends the four text fields
        /// as typed, and GravarNoHiro checks only the IP's leading number. Both cases use port
        /// "3001".
        /// </summary>
        private void btnModificar_Click(object sender, RoutedEventArgs e)
        {
            wrpConfigLan.IsEnabled = false;
            bOcupado = true;

            SetarValorDaPropriedadeDoControle(progBarFinal, "Visibility", System.Windows.Visibility.Visible);

            bool ipdinamico = rdIpDinamico.IsChecked.Value;
            if (ipdinamico)
            {
                newTcpConfig = new SConfiguracaoTCPIP()
                {
                    EnderecoIP = "0.0.0.0",
                    Porta = "3001",
                    Mascara = "255.255.255.0",
                    DNS = "0.0.0.0",
                    Gateway = "0.0.0.0",
                    DHCP = ipdinamico
                };
            }
            else
            {
                newTcpConfig = new SConfiguracaoTCPIP()
                {
                    EnderecoIP = txtIP.Text,
                    Porta = "3001",
                    Mascara = txtMascara.Text,
                    DNS = txtDNS.Text,
                    Gateway = txtGateWay.Text,
                    DHCP = ipdinamico
                };
            }

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(Worker_Gravacao);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_Final2);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Passa o cursor do mouse para o TextBox focado atualmente.
        /// </summary>
        /// <param name="sender">O controle que disparou o evento.</param>
        /// <param name="e">Os argumentos do evento disparado pelo controle.</param>
        private void txtField_GotFocus(object sender, RoutedEventArgs e)
        {
            Utils.txtField_GotFocus(sender, e);
        }

        private void txt_TextChanged(object sender, TextChangedEventArgs e)
        {
        }


        private void rdIpDinFixo_Click(object sender, RoutedEventArgs e)
        {
            ConfigurarWindow();
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            saiFora();
        }

        private void btnAnterior_Click(object sender, RoutedEventArgs e)
        {
            // Going back runs ExecuteStep again, so returning to a search step starts that search
            // again.
            StepActual--;
            setTabEnable();
            ExecuteStep();
        }

        private void btnFinalizar_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while busy. With a connection, it first jumps to the configuration step and
            // closes only when pressed there; without one, it closes.
            if (bOcupado) return;

            if (bConectado)
            {
                if (StepActual == EN_STEPS_CONFIGURACAO)
                {
                    saiFora();
                }
                else
                {
                    StepActual = EN_STEPS_CONFIGURACAO;
                    setTabEnable();
                    ExecuteStep();
                }
            }
            else
                saiFora();
        }

        private void btnPróximo_Click(object sender, RoutedEventArgs e)
        {
            // After a successful search, Próximo skips the remaining searches and goes straight to
            // configuration. Otherwise it moves to the next search method, for example from a
            // failed name search (1) to the typed-IP step (2).
            if (bConectado) 
                StepActual = EN_STEPS_CONFIGURACAO;
            else
                StepActual++;

            setTabEnable();
            ExecuteStep();
        }

        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        #endregion
    }
}
