/*
 * Lets the user choose and save how the application talks to the device: serial port, USB or
 * TCP/IP. On load, SetarParametros fills the controls from principal.Comunicacao, and
 * ConfigurarWindow shows the panel that matches the combo index (0 serial, 1 USB, 2 TCP/IP) and
 * decides which IP fields can be edited. Slow work runs on BackgroundWorker threads: scanning COM
 * ports, testing a connection, reading the device's LAN setup and searching the network over three
 * candidate ports. Each job starts with a label and a progress bar in stbStatus, and a completion
 * handler restores the controls when it ends. The workers and the UI thread share the flags
 * bCancelar, blnBuscaOk and intPortaBusca.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FensaZo.Classes;
using Hiro.Enumeracoes;
using Hiro.Estruturas_de_Dados;
using Microsoft.Win32;
using Operacoes.Classes;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinComunicacao.xaml
    /// </summary>
    public partial class WinComunicacao : Window
    {
        /// <summary>
        /// GravarNoHiro sets this to true once it has sent a LAN setup to the device.
        /// btnGravar_Click assigns it on every save that reaches its switch: true when the saved
        /// type differs from the current one, and always true for TCP/IP.
        /// </summary>
        public bool ConfigChanged { get; set; }

        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds the AcessoExterno value. GetCnfExterno reads
        /// it and SetConfigExterno writes it.
        /// </summary>
        const string strPathRegistro = "SOFTWARE\\Hiro\\Comunicacao\\Parametros";

        /// <summary>
        /// Shared application object taken from Principal.Current. Its Comunicacao member is read
        /// fresh on each use, because a successful save replaces it with a new instance.
        /// </summary>
        private readonly Principal principal;
        private readonly Operacao operacoes;
        /// <summary>
        /// Port on which the last TCP/IP test or network search reached the device, or 0 if that
        /// attempt failed. The next test or search tries this port first: for example, 2001 gives
        /// the order 2001, 1771, 3001.
        /// </summary>
        private int intPortaBusca = 0;
        /// <summary>
        /// Index of the saved serial port, parsed in SetarParametros, and -1 until then.
        /// worker_RunWorkerCompletedT applies it again once the scanned list is long enough to hold
        /// it.
        /// </summary>
        private int intPortaSerial = -1;
        /// <summary>
        /// True while the network search runs. btnBuscaRede_Click uses it to switch between
        /// starting and stopping a search, and ConfigurarWindow disables the type combo while it is
        /// set.
        /// </summary>
        private bool blnBuscaTCP;
        /// <summary>
        /// The test and search workers set this when the device answers. When the advanced box is
        /// unchecked, ConfigurarWindow enables the IP mode radios only after this is true.
        /// </summary>
        private bool blnBuscaOk;
        /// <summary>
        /// LAN setup that Worker_BuscaRede reads from the device and worker_BuscaCompleta copies
        /// into the fields.
        /// </summary>
        private SConfiguracaoTCPIP CnfLanBusca;
        /// <summary>
        /// Cancel request that the serial scan and the network search poll. It is set by the cancel
        /// button, by window closing and by a second click on the search button, and the completion
        /// handlers clear it.
        /// </summary>
        private bool bCancelar;
        /// <summary>
        /// Controls whether selecting the serial type starts a COM port scan. It becomes false once
        /// a scan has filled all 21 entries, so later selections do not rebuild the list.
        /// </summary>
        private bool bBuscarSeriais;
        /// <summary>
        /// True during a serial scan. While it is set, the cancel button only asks the scan to stop
        /// and leaves the window open.
        /// </summary>
        private bool bProcurandoSerial;

        /// <summary>
        /// btnTestarComunicacao_Click builds these test parameters and the type code below on the
        /// UI thread, and Worker_TestarComunicacao reads them. Worker_BuscaRede also replaces
        /// parames with its own array.
        /// </summary>
        private string[] parames;
        private string tipo;

        /// <summary>
        /// Starts with serial scanning allowed and no search running. The controls are filled
        /// later, in Window_Loaded, not here.
        /// </summary>
        public WinComunicacao()
        {
            InitializeComponent();
            principal = Principal.Current;
            operacoes = new Operacao();
            bBuscarSeriais = true;
            bProcurandoSerial = false;
            blnBuscaTCP = false;
        }

        #region Métodos
        /// <summary>
        /// Shows the panel for the selected communication type and, for TCP/IP, works out which IP
        /// controls the user may edit. Example: with the advanced box checked and the external IP
        /// radio chosen, the mask, gateway and DNS wraps and the IP box are enabled. The mask,
        /// gateway and DNS text boxes stay disabled, because they are enabled only for a fixed IP.
        /// An index other than 0, 1 or 2 leaves every panel as it was, apart from hiding wrpAssist.
        /// </summary>
        private void ConfigurarWindow()
        {
            wrpAssist.Visibility = Visibility.Hidden;//regra temporaria para remover o aviso

            switch (cbxComunicacao.SelectedIndex)
            {
                case 0:
                    wrpModo.Visibility = Visibility.Hidden;
                    stpComunicacaoSerial.Visibility = Visibility.Visible;
                    stpComunicacaoUSB.Visibility = Visibility.Hidden;
                    stpComunicacaoTCP.Visibility = Visibility.Hidden;
                    break;
                case 1:
                    wrpModo.Visibility = Visibility.Hidden;
                    stpComunicacaoSerial.Visibility = Visibility.Hidden;
                    stpComunicacaoUSB.Visibility = Visibility.Visible;
                    stpComunicacaoTCP.Visibility = Visibility.Hidden;
                    break;
                case 2:
                    wrpModo.Visibility = Visibility.Visible;
                    stpComunicacaoSerial.Visibility = Visibility.Hidden;
                    stpComunicacaoUSB.Visibility = Visibility.Hidden;
                    stpComunicacaoTCP.Visibility = Visibility.Visible;
                    wrpAssist.Visibility = Visibility.Visible;
                    // IpCustomizado needs the advanced box plus a fixed or external address. The
                    // dynamic radio on its own never opens the address fields.
                    var IpCustomizado = chkAvancado.IsChecked == true && (rdIpFixo.IsChecked == true || rdIpExterno.IsChecked == true);
                    var IpExterno = rdIpExterno.IsChecked == true;
                    wrpMascara.IsEnabled = IpCustomizado;
                    wrpGateWay.IsEnabled = IpCustomizado;
                    wrpDNS.IsEnabled = IpCustomizado;
                    rdIpDinamico.IsEnabled = chkAvancado.IsChecked == true || blnBuscaOk;
                    rdIpFixo.IsEnabled = chkAvancado.IsChecked == true || blnBuscaOk;
                    rdIpExterno.IsEnabled = chkAvancado.IsChecked == true || blnBuscaOk;
                    // After a successful search or test, the IP box can be edited in fixed or
                    // external mode even with the advanced box unchecked.
                    txtIP.IsEnabled = IpCustomizado || (blnBuscaOk && (rdIpFixo.IsChecked == true || rdIpExterno.IsChecked == true));
                    btngetConfiguracao.Visibility = chkAvancado.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
                    btnGravarHiro.Visibility = Visibility.Hidden;
                    txtGateWay.IsEnabled = IpCustomizado && !IpExterno;
                    txtDNS.IsEnabled = IpCustomizado && !IpExterno;
                    txtMascara.IsEnabled = IpCustomizado && !IpExterno;
                    if (principal.Comunicacao.TipoComunicacao != ETipoComunicacao.TCPIP) { cbxComunicacao.SelectedIndex = 2; }
                    // Locks the type combo during a network search, so the TCP/IP panel stays in
                    // view until worker_BuscaCompleta calls this method again.
                    cbxComunicacao.IsEnabled = !blnBuscaTCP;
                    break;
            }
        }

        /// <summary>
        /// Resets every field to its default first, then overwrites the fields that belong to the
        /// stored communication type and selects the matching combo index, which can raise
        /// cbxComunicacao_SelectionChanged. Any exception, such as an index past the end of the
        /// stored list or a serial name that does not parse, is rethrown as a plain Exception. Its
        /// message is kept as is when it already contains "Erro:", and is otherwise built by
        /// GetMensagemDeErro; Window_Loaded shows it.
        /// </summary>
        private void SetarParametros()
        {
            try
            {
                txtDNS.Text = string.Empty;
                txtGateWay.Text = string.Empty;
                txtIP.Text = string.Empty;
                txtMascara.Text = string.Empty;
                txtPID.Text = "5893";
                cmbPorta.Text = "3001";
                txtVID.Text = "49745";
                cmbPortaComm.SelectedIndex = 0;

                // For TCP/IP the list is read at positions 0 to 5 as IP, port, mask, DNS, gateway
                // and a DHCP flag. For USB the first two entries fill txtPID and txtVID.
                List<string> vParamentros = principal.Comunicacao.Parametros;

                switch (principal.Comunicacao.TipoComunicacao)
                {
                    case ETipoComunicacao.TCPIP:
                        txtIP.Text = vParamentros[0];
                        try
                        {
                            // Only the port read has its own try, so a failure there falls back to
                            // 3001 instead of stopping the whole load.
                            cmbPorta.Text = vParamentros[1];
                        }
                        catch
                        {
                            cmbPorta.Text = "3001";
                        }
                        txtMascara.Text = vParamentros[2];
                        txtDNS.Text = vParamentros[3];
                        txtGateWay.Text = vParamentros[4];
                        // A flag of "1" selects the dynamic radio. Any other value, including an
                        // empty one, selects the fixed radio.
                        rdIpDinamico.IsChecked = vParamentros[5].Equals("1");
                        rdIpFixo.IsChecked = !vParamentros[5].Equals("1");
                        // Called directly to refresh which IP controls are enabled after code has
                        // set the radios.
                        rdIpDinFixo_Click(rdIpDinamico, new RoutedEventArgs());
                        cbxComunicacao.SelectedIndex = 2;
                        break;
                    case ETipoComunicacao.USB:
                        txtPID.Text = vParamentros[0];
                        txtVID.Text = vParamentros[1];
                        cbxComunicacao.SelectedIndex = 1;
                        break;
                    case ETipoComunicacao.USBPlus:
                        // USBPlus ignores the stored list and always shows the default pair.
                        txtPID.Text = "5893";
                        txtVID.Text = "49745";
                        cbxComunicacao.SelectedIndex = 1;
                        break;
                    default:
                        // Drops the first three characters of the stored port name and parses the
                        // rest, so "Com4" gives 4. This matches the "Com{index}" form that
                        // btnGravar_Click saves.
                        intPortaSerial = int.Parse(vParamentros[0].Remove(0, 3));
                        // The COM list can still be empty at this point, which is why
                        // worker_RunWorkerCompletedT selects this index again after the scan.
                        cmbPortaComm.SelectedIndex = intPortaSerial;
                        cbxComunicacao.SelectedIndex = 0;
                        break;
                }
            }
            catch (Exception e)
            {
                string msg;
                if (e.Message.Contains("Erro:"))
                {
                    msg = e.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao carregar configuração", GetType().Namespace, GetType().ToString(),
                                                      "SetarParametros");
                }
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Runs on the worker thread started by Worker_BuscarSeriais, so every control access goes
        /// through that control's Dispatcher when CheckAccess is false. It tries Com0 to Com20 in
        /// order and advances the progress bar for each one. It adds "Comunicando" when the port
        /// opened, or "Sem comunicando" when opening threw, so a full run keeps list position i
        /// matched to Com{i}. It returns as soon as bCancelar is set, which leaves a shorter list.
        /// </summary>
        private void VerificarPortasCOMDisponiveis()
        {
            // Matches the progress bar Maximum of 21 set in cbxComunicacao_SelectionChanged and
            // the Count < 21 checks in the completion handlers.
            const int COM_MAX_PORTS = 21;
            string strPorta;

            if (cmbPortaComm.Dispatcher.CheckAccess())
                cmbPortaComm.Items.Clear();
            else
                cmbPortaComm.Dispatcher.Invoke(new Action(() => cmbPortaComm.Items.Clear()));


            for (int i = 0; i < COM_MAX_PORTS; i++)
            {
                if (bCancelar)
                    return;

                // stbStatus.Items[1] must be the ProgressBar added by
                // cbxComunicacao_SelectionChanged. Its value runs from 1 to 21.
                if (stbStatus.Dispatcher.CheckAccess())
                    ((ProgressBar)stbStatus.Items[1]).Value = (i + 1);
                else
                    stbStatus.Dispatcher.Invoke(new Action(() => ((ProgressBar)stbStatus.Items[1]).Value = (i + 1)));

                strPorta = string.Format("Com{0}", i);
                try
                {
                    var serialPort = new SerialPort(strPorta);
                    serialPort.Open();

                    if (bCancelar)
                        return;

                    // Reached only when Open did not throw; a port that fails to open goes to the
                    // catch block instead.
                    if (serialPort.IsOpen)
                    {
                        if (cmbPortaComm.Dispatcher.CheckAccess())
                            cmbPortaComm.Items.Add(string.Format("{0} - Comunicando", strPorta));
                        else
                            cmbPortaComm.Dispatcher.Invoke(new Action(() => cmbPortaComm.Items.Add(string.Format("{0} - Comunicando", strPorta))));

                        serialPort.Close();
                    }
                    else
                    {
                        serialPort.Close();
                    }
                }
                catch
                {
                    if (cmbPortaComm.Dispatcher.CheckAccess())
                        cmbPortaComm.Items.Add(string.Format("{0} - Sem comunicando", strPorta));
                    else
                        cmbPortaComm.Dispatcher.Invoke(new Action(() => cmbPortaComm.Items.Add(string.Format("{0} - Sem comunicando", strPorta))));
                }
            }
        }

        private bool GravarNoHiro()
        {
            bool comOk = false;
            //gravar a configuração no Hiro primeiro
            bool DHCP = rdIpDinamico.IsChecked.Value;
            // ReSharper disable SpecifyACultureInStringConversionExplicitly
            SConfiguracaoTCPIP cnfLanHiro;
            if (DHCP)
            {
                cnfLanHiro = new SConfiguracaoTCPIP
                {
                    EnderecoIP = "0.0.0.0",
                    Porta = "3001", //só funciona nessa porta
                    Mascara = "255.255.255.0",
                    DNS = "0.0.0.0",
                    Gateway = "0.0.0.0",
                    DHCP = DHCP
                };
            }
            else
            {
                cnfLanHiro = new SConfiguracaoTCPIP
                {
                    EnderecoIP = txtIP.Text,
                    Porta = "3001", //só funciona nessa porta
                    Mascara = txtMascara.Text,
                    DNS = txtDNS.Text,
                    Gateway = txtGateWay.Text,
                    DHCP = DHCP
                };
            }
            int i = 0;
            if (cnfLanHiro.DHCP || int.TryParse(cnfLanHiro.EnderecoIP.Substring(0, cnfLanHiro.EnderecoIP.IndexOf(".")), out i))
            {
                principal.Comunicacao.StartComm();
                comOk = principal.Comunicacao.SetConfiguracaoLan(cnfLanHiro) == EStatusComando.Sucesso;
                principal.Comunicacao.StopComm();
                // Set as soon as the command has been sent, whatever its result.
                ConfigChanged = true;
            }
            // ReSharper restore SpecifyACultureInStringConversionExplicitly
            if (comOk)
            {
                principal.Comunicacao = new Hiro.Classes.Comunicacao();
            }
            else
            {
                MessageBox.Show("Erro ao gravar a configuração no Hiro.", "Comunicação", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return comOk;
        }

        /// <summary>
        /// CreateSubKey makes sure the key exists, and the key is then reopened for reading. A
        /// missing AcessoExterno value reads as "0", which leaves the external radio unchecked.
        /// Errors are rethrown under the same "Erro:" rule as SetarParametros.
        /// </summary>
        private void GetCnfExterno()
        {
            try
            {
                var key = Registry.CurrentUser.CreateSubKey(strPathRegistro);
                key.Close();
                key = Registry.CurrentUser.OpenSubKey(strPathRegistro);

                rdIpExterno.IsChecked = key.GetValue("AcessoExterno", "0").ToString().Equals("1");
                key.Close();
            }
            catch (Exception e)
            {
                string msg;
                if (e.Message.Contains("Erro:"))
                {
                    msg = e.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao ler as configurações no registro", GetType().Namespace, GetType().ToString(),
                                                      "GetCnfExterno");
                }
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Stores the external radio as "1" or "0". It either returns true or throws, so in
        /// btnGravar_Click its return value cannot turn cmd2 false.
        /// </summary>
        private bool SetConfigExterno()
        {
            try
            {
                var key = Registry.CurrentUser.CreateSubKey(strPathRegistro);
                if (key != null)
                {
                    key.SetValue("AcessoExterno", rdIpExterno.IsChecked.Value ? "1" : "0");
                    key.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                string msg;
                if (e.Message.Contains("Erro:"))
                {
                    msg = e.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao salvar as configurações no registro", GetType().Namespace, GetType().ToString(),
                                                      "SetConfigExterno");
                }
                throw new Exception(msg);
            }
        }
        #endregion

        #region Eventos Controles

        /// <summary>
        /// The advanced box and the DHCP radio are reset before SetarParametros, so stored TCP/IP
        /// values can override them. GetCnfExterno runs only for TCP/IP. ConfigurarWindow runs
        /// last, so the enabled state reflects every loaded value. Errors are shown in a message
        /// box rather than rethrown, and the window stays open.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                chkAvancado.IsChecked = false;
                rdIpDinamico.IsChecked = true;
                SetarParametros();
                if (principal.Comunicacao.TipoComunicacao == ETipoComunicacao.TCPIP) GetCnfExterno();
                ConfigurarWindow();
                cbxComunicacao.Focus();
            }
            catch (Exception ex)
            {
                string msg;
                if (ex.Message.Contains("Erro:"))
                {
                    msg = ex.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(ex, "Erro ao carregar janela", GetType().Namespace, GetType().ToString(), "Window_Loaded");
                }
                MessageBox.Show(msg, "Carregar janela", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Refreshes the panels and, when serial is chosen and a scan is still allowed, starts
        /// Worker_BuscarSeriais. The type and port combos stay disabled until
        /// worker_RunWorkerCompletedT enables them again.
        /// </summary>
        private void cbxComunicacao_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ConfigurarWindow();
                if (cbxComunicacao.SelectedIndex == 0 && bBuscarSeriais)
                {
                    bProcurandoSerial = true;
                    cbxComunicacao.IsEnabled = false;
                    cmbPortaComm.IsEnabled = false;
                    bCancelar = false;

                    BackgroundWorker worker = new BackgroundWorker();

                    // The order matters: the label must be Items[0] and the progress bar Items[1],
                    // because the scan casts Items[1] to ProgressBar.
                    stbStatus.Items.Clear();
                    var lblStatus = new Label { Content = "Procurando Serial..." };
                    stbStatus.Items.Add(lblStatus);
                    var pBar = new ProgressBar { Width = 85, Height = 15, IsIndeterminate = false, Minimum = 0, Maximum = 21, Value = 0 };
                    stbStatus.Items.Add(pBar);

                    worker.WorkerSupportsCancellation = true;
                    worker.DoWork += Worker_BuscarSeriais;
                    worker.RunWorkerCompleted += worker_RunWorkerCompletedT;
                    worker.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                string msg;
                if (ex.Message.Contains("Erro:"))
                {
                    msg = ex.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(ex, "Erro ao configurar janela", GetType().Namespace, GetType().ToString(),
                                                      "cbxComunicacao_SelectionChanged");
                }
                MessageBox.Show(msg, "Configurar janela", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Saves the chosen type. For TCP/IP without external access, GravarNoHiro configures the
        /// device first. The port is then closed and SetConfiguracoesNoRegistro writes nine slots:
        /// slot 0 for the serial port, slots 1 and 2 for PID and VID, and slots 3 to 8 for IP,
        /// port, mask, DNS, gateway and the DHCP flag. On full success principal.Comunicacao is
        /// replaced. When only cmd1 fails, no extra box appears, because GravarNoHiro has already
        /// shown its own error.
        /// </summary>
        private void btnGravar_Click(object sender, RoutedEventArgs e)
        {
            bool cmd1 = false;
            bool cmd2 = false;
            bool config = false;
            try
            {
                // With external access, nothing is written to the device and cmd1 counts as done.
                if (cbxComunicacao.SelectedIndex == 2 && rdIpExterno.IsChecked != true)
                    cmd1 = GravarNoHiro();
                else
                    cmd1 = true;

                principal.Comunicacao.FecharComunicacaoPorta();

                switch (cbxComunicacao.SelectedIndex)
                {
                    case 0:
                        // config marks a change of type. For TCP/IP it is always true.
                        if (principal.Comunicacao.TipoComunicacao != ETipoComunicacao.SERIAL) config = true;

                        // The serial slot is built from the combo position: position 3 saves
                        // "Com3", which SetarParametros later turns back into index 3.
                        cmd2 = principal.Comunicacao.SetConfiguracoesNoRegistro(
                            ETipoComunicacao.SERIAL,
                            new string[] {
                                string.Format("Com{0}", cmbPortaComm.SelectedIndex),
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty
                            });
                        break;
                    case 1:
                        if (principal.Comunicacao.TipoComunicacao != ETipoComunicacao.USB) config = true;

                        cmd2 = principal.Comunicacao.SetConfiguracoesNoRegistro(
                            ETipoComunicacao.USB,
                            new string[] {
                                string.Empty,
                                txtPID.Text,
                                txtVID.Text,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty
                            });
                        break;
                    case 2:
                        config = true;
                        cmd2 = principal.Comunicacao.SetConfiguracoesNoRegistro(
                            ETipoComunicacao.TCPIP,
                            new[] {
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                txtIP.Text,
                                cmbPorta.Text,
                                txtMascara.Text,
                                txtDNS.Text,
                                txtGateWay.Text,
                                (rdIpDinamico.IsChecked == true) ? "1" : "0"
                            });

                        // The external flag is stored only after the main registry write has
                        // succeeded.
                        if (cmd2) cmd2 = SetConfigExterno();

                        // Keeps the saved LAN values on the shared object as well as in the
                        // registry.
                        principal.ConfiguracaoLAN = new SConfiguracaoTCPIP
                        {
                            EnderecoIP = txtIP.Text,
                            Porta = cmbPorta.Text,
                            Mascara = txtMascara.Text,
                            DNS = txtDNS.Text,
                            Gateway = txtGateWay.Text,
                            DHCP = rdIpDinamico.IsChecked == true
                        };
                        break;
                }

                ConfigChanged = config;

                // The single & evaluates both flags, which have already been computed.
                if (cmd1 & cmd2)
                {
                    principal.Comunicacao = new Hiro.Classes.Comunicacao();
                    MessageBox.Show("Configuração efetuada com sucesso.", "Comunicação", MessageBoxButton.OK, MessageBoxImage.None);
                }
                else if (!cmd2)
                {
                    MessageBox.Show("Erro ao gravar a configuração no software.", "Comunicação", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                string msg = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    msg = ex.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(ex, "Erro ao gravar configuração", GetType().Namespace, GetType().ToString(),
                                                      "btnGravar_Click");
                }
                MessageBox.Show(msg, "Salvando Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnGravarHiro_Click(object sender, RoutedEventArgs e)
        {
            GravarNoHiro();
        }

        /// <summary>
        /// During a serial scan, a click only sets bCancelar. The scan returns at its next check,
        /// worker_RunWorkerCompletedT clears the flag, and a later click closes the window.
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            bCancelar = true;
            if (!bProcurandoSerial) Close();

        }

        /// <summary>
        /// Lets a running scan or search stop at its next check of bCancelar once the window starts
        /// closing.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            bCancelar = true;
        }

        /// <summary>
        /// Picks a type code and a parameter array from the selected combo index, then runs
        /// Worker_TestarComunicacao. Index 0 and no selection both fall to the serial default. For
        /// TCP/IP the port slot starts as intPortaBusca, but the worker overwrites it with each
        /// candidate port.
        /// </summary>
        private void btnTestarComunicacao_Click(object sender, RoutedEventArgs e)
        {
            BackgroundWorker worker = new BackgroundWorker();
            try
            {
                switch (cbxComunicacao.SelectedIndex)
                {
                    default:
                        tipo = "1";
                        parames = new[] { string.Format("Com{0}", cmbPortaComm.SelectedIndex), "115200", "None", "8", "1" };
                        break;
                    case 1:
                        tipo = "3";
                        // The USB test uses the default pair, not the values typed into txtPID and
                        // txtVID.
                        parames = new[] { "5893", "49745" };
                        break;
                    case 2:
                        tipo = "2";
                        parames = new[] { txtIP.Text, intPortaBusca.ToString(), txtMascara.Text, txtDNS.Text, txtGateWay.Text, (rdIpDinamico.IsChecked == true) ? "1" : "0" };
                        break;
                }

                worker.WorkerSupportsCancellation = true;
                worker.DoWork += Worker_TestarComunicacao;
                worker.RunWorkerCompleted += worker_RunWorkerCompletedT;

                stbStatus.Items.Clear();
                var lblStatus = new Label { Content = "Conectando..." };
                stbStatus.Items.Add(lblStatus);
                var pBar = new ProgressBar { Width = 85, Height = 15, IsIndeterminate = true };
                stbStatus.Items.Add(pBar);

                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                string msg;
                if (ex.Message.Contains("Erro:"))
                {
                    msg = ex.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(ex, "Erro na comunicação com o concetrador", GetType().Namespace, GetType().ToString(),
                                                      "btnTestarComunicacao_Click");
                }
                MessageBox.Show(msg, "Verificando Comunicação", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void cmbPortaComm_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void txt_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Reads the device's LAN setup on a worker thread. worker_RunWorkerCompleted then copies
        /// principal.ConfiguracaoLAN into the fields.
        /// </summary>
        private void btngetConfiguracao_Click(object sender, RoutedEventArgs e)
        {
            BackgroundWorker worker = new BackgroundWorker();
            try
            {
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += Worker_GetConfiguracaoLAN;
                worker.RunWorkerCompleted += worker_RunWorkerCompleted;
                stbStatus.Items.Clear();
                var lblStatus = new Label { Content = "Conectando..." };
                stbStatus.Items.Add(lblStatus);
                var pBar = new ProgressBar { Width = 85, Height = 15, IsIndeterminate = true };
                stbStatus.Items.Add(pBar);
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                string msg;
                if (ex.Message.Contains("Erro:"))
                {
                    msg = ex.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(ex, "Erro na comunicação com o concetrador", GetType().Namespace, GetType().ToString(),
                                                      "btngetConfiguracao_Click");
                }
                MessageBox.Show(msg, "Buscar configuração LAN do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Both IP mode radios are routed here. The handler only recomputes which controls are
        /// enabled, so code can call it with a new RoutedEventArgs.
        /// </summary>
        private void rdIpDinFixo_Click(object sender, RoutedEventArgs e)
        {
            ConfigurarWindow();
        }

        /// <summary>
        /// Clears the search flag before the refresh so the type combo becomes enabled again.
        /// </summary>
        private void chkAvancado_Click(object sender, RoutedEventArgs e)
        {
            blnBuscaTCP = false;
            ConfigurarWindow();
        }

        /// <summary>
        /// Works as a toggle: a click during a search only requests cancellation, and
        /// worker_BuscaCompleta restores the button text. Starting a search unchecks and locks the
        /// advanced box and clears bCancelar before the worker starts.
        /// </summary>
        private void btnBuscaRede_Click(object sender, RoutedEventArgs e)
        {
            if (blnBuscaTCP)
            {
                bCancelar = true;
            }
            else
            {
                chkAvancado.IsChecked = false;
                ConfigurarWindow();
                chkAvancado.IsEnabled = false;
                blnBuscaTCP = true;
                btnBuscaRede.Content = "Parar Busca";
                bProcurandoSerial = false;
                bCancelar = false;

                BackgroundWorker worker = new BackgroundWorker();

                stbStatus.Items.Clear();
                var lblStatus = new Label { Content = "Procurando Hiro na Rede..." };
                stbStatus.Items.Add(lblStatus);
                var pBar = new ProgressBar { Width = 85, Height = 15, IsIndeterminate = true };
                stbStatus.Items.Add(pBar);

                worker.WorkerSupportsCancellation = true;
                worker.DoWork += Worker_BuscaRede;
                worker.RunWorkerCompleted += worker_BuscaCompleta;
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Key handling is passed on to Utils, as is focus handling in txtField_GotFocus.
        /// </summary>
        private void Controls_KeyDown(object sender, KeyEventArgs e)
        {
            Utils.Controls_KeyDown(sender, e);
        }

        private void txtField_GotFocus(object sender, RoutedEventArgs e)
        {
            Utils.txtField_GotFocus(sender, e);
        }

        #endregion

        #region Threads Eventos

        /// <summary>
        /// For TCP/IP, it tries up to three ports, starting with the last port that worked. For
        /// each one it sets the test parameters and calls StartComm, and it stops at the first
        /// Comunicado answer. The port that answered goes to intPortaBusca and the success flag to
        /// blnBuscaOk. Example: an intPortaBusca of 1771 tries 1771, then 2001, then 3001. Other
        /// types get a single attempt. Either way, the port is closed and the test parameters are
        /// cleared at the end.
        /// </summary>
        public void Worker_TestarComunicacao(object sender, DoWorkEventArgs e)
        {
            if (tipo.Equals("2"))
            {
                // ReSharper disable SpecifyACultureInStringConversionExplicitly
                int[] aPortas;
                switch (intPortaBusca)
                {
                    case 1771: aPortas = new[] { 1771, 2001, 3001 }; break;
                    case 2001: aPortas = new[] { 2001, 1771, 3001 }; break;
                    default: aPortas = new[] { 3001, 1771, 2001 }; break;
                }
                // ReSharper restore SpecifyACultureInStringConversionExplicitly

                intPortaBusca = 0;
                // Reset before the attempts, so a failed test leaves both the port and the flag
                // cleared.
                blnBuscaOk = false;

                EStatusDaComunicacaoConcentrador comOk;
                for (var np = 0; np < 3; np++)
                {
                    try
                    {
                        // Invoke runs synchronously, so the lambda reads np before the loop
                        // advances it.
                        if (stbStatus.Dispatcher.CheckAccess())
                            ((Label)stbStatus.Items[0]).Content = string.Format("Conectando...{0}/3", np + 1);
                        else
                            // ReSharper disable AccessToModifiedClosure
                            stbStatus.Dispatcher.Invoke(new Action(() => ((Label)stbStatus.Items[0]).Content = string.Format("Conectando...{0}/3", np + 1)));
                        // ReSharper restore AccessToModifiedClosure

                        parames[1] = aPortas[np].ToString();

                        principal.Comunicacao.SetTestParams(tipo, parames);
                        principal.Comunicacao.StartComm();
                        comOk = EStatusDaComunicacaoConcentrador.Comunicado;
                        comOk = principal.Comunicacao.TestarComunicacao();
                        if (comOk == EStatusDaComunicacaoConcentrador.Comunicado)
                        {
                            intPortaBusca = aPortas[np];
                            blnBuscaOk = true;
                            break;
                        }
                    }
                    catch
                    {

                    }

                    // Reached after an attempt that failed or threw; a successful attempt has
                    // already left the loop by break.
                    principal.Comunicacao.StopComm();
                }

                if (blnBuscaOk)
                    MessageBox.Show("Comunicação efetuada com sucesso.", "Comunicação com o concentrador", MessageBoxButton.OK);
                else
                    MessageBox.Show("Falha na comunicação.", "Comunicação com o concentrador", MessageBoxButton.OK);
            }
            else
            {
                try
                {
                    principal.Comunicacao.SetTestParams(tipo, parames);
                    principal.Comunicacao.StartComm();
                    EStatusDaComunicacaoConcentrador comOk = EStatusDaComunicacaoConcentrador.Comunicado;
                    comOk = principal.Comunicacao.TestarComunicacao();
                    if (comOk == EStatusDaComunicacaoConcentrador.Comunicado)
                        MessageBox.Show("Comunicação efetuada com sucesso.", "Comunicação com o concentrador", MessageBoxButton.OK);
                    else
                        MessageBox.Show("Falha na comunicação.", "Comunicação com o concentrador", MessageBoxButton.OK);
                }
                catch
                {
                    MessageBox.Show("Falha na comunicação.", "Comunicação com o concentrador", MessageBoxButton.OK);
                }
            }

            principal.Comunicacao.FecharComunicacaoPorta();
            principal.Comunicacao.ClearTestParams();
        }

        /// <summary>
        /// Any failure, or a reply without an IP address, shows the same message. The StopComm call
        /// in finally runs on every path.
        /// </summary>
        public void Worker_GetConfiguracaoLAN(object sender, DoWorkEventArgs e)
        {
            try
            {
                principal.Comunicacao.StartComm();
                principal.ConfiguracaoLAN = principal.Comunicacao.GetConfiguracaoLan();
                if (string.IsNullOrEmpty(principal.ConfiguracaoLAN.EnderecoIP))
                {
                    MessageBox.Show("Falha ao carregar a configuração.", "Ler Configuração da LAN", MessageBoxButton.OK);
                }
            }
            catch
            {
                MessageBox.Show("Falha ao carregar a configuração.", "Ler Configuração da LAN", MessageBoxButton.OK);
            }
            finally
            {
                principal.Comunicacao.StopComm();
            }
        }

        /// <summary>
        /// Searches with fixed zero addresses and a DHCP flag of "1", trying the three ports in the
        /// same order as Worker_TestarComunicacao. A port counts as found only if the test answers
        /// Comunicado and GetConfiguracaoLan returns a non-empty IP. That setup is kept in
        /// CnfLanBusca for worker_BuscaCompleta. An exception in one attempt is ignored and the
        /// next port is tried. bCancelar is checked before the wait and again after StartComm.
        /// </summary>
        public void Worker_BuscaRede(object sender, DoWorkEventArgs e)
        {
            // ReSharper disable SpecifyACultureInStringConversionExplicitly
            int[] aPortas;
            switch (intPortaBusca)
            {
                case 1771: aPortas = new[] { 1771, 2001, 3001 }; break;
                case 2001: aPortas = new[] { 2001, 1771, 3001 }; break;
                default: aPortas = new[] { 3001, 1771, 2001 }; break;
            }
            // ReSharper restore SpecifyACultureInStringConversionExplicitly

            intPortaBusca = 0;

            EStatusDaComunicacaoConcentrador comOk;
            for (var np = 0; np < 3; np++)
            {
                try
                {
                    // Cleared on each pass, so an answer without an IP on one port does not count
                    // as success.
                    blnBuscaOk = false;

                    if (bCancelar)
                        return;

                    parames = new[] { "0.0.0.0", aPortas[np].ToString(), "255.255.255.0", "0.0.0.0", "0.0.0.0", "1" };

                    principal.Comunicacao.SetTestParams("2", parames);

                    Thread.Sleep(1200); //tempo de espera para localizar módulo fisico

                    if (stbStatus.Dispatcher.CheckAccess())
                        ((Label)stbStatus.Items[0]).Content = string.Format("Procurando Hiro na Rede...P:{0}", aPortas[np]);
                    else
                        // ReSharper disable AccessToModifiedClosure
                        stbStatus.Dispatcher.Invoke(new Action(() => ((Label)stbStatus.Items[0]).Content = string.Format("Procurando Hiro na Rede...P:{0}", aPortas[np])));
                    // ReSharper restore AccessToModifiedClosure

                    principal.Comunicacao.StartComm();

                    // Checked again after StartComm, because the 1200 ms wait and the connection
                    // take time. The open connection is stopped before returning.
                    if (bCancelar)
                    {
                        principal.Comunicacao.StopComm();
                        return;
                    }

                    comOk = EStatusDaComunicacaoConcentrador.SemEncontrarModulos;
                    comOk = principal.Comunicacao.TestarComunicacao();
                    if (comOk == EStatusDaComunicacaoConcentrador.Comunicado)
                    {
                        CnfLanBusca = principal.Comunicacao.GetConfiguracaoLan();
                        if (!string.IsNullOrEmpty(CnfLanBusca.EnderecoIP))
                        {
                            intPortaBusca = aPortas[np];
                            blnBuscaOk = true;
                            break;
                        }
                    }
                }
                catch
                {
                }

                principal.Comunicacao.StopComm();
                principal.Comunicacao.ClearTestParams();
            }
        }

        /// <summary>
        /// Restores the controls the search locked, then reports in this priority order: cancelled,
        /// found, not found. A cancel requested while the search was finishing still reports "Busca
        /// cancelada." even if a port was found. Only a found result copies CnfLanBusca into the
        /// fields. bCancelar is cleared last, so the next search starts clean.
        /// </summary>
        private void worker_BuscaCompleta(object sender, RunWorkerCompletedEventArgs e)
        {
            stbStatus.Items.Clear();
            cbxComunicacao.IsEnabled = true;
            cmbPortaComm.IsEnabled = true;
            bProcurandoSerial = false;
            btnBuscaRede.Content = "Buscar na Rede";
            blnBuscaTCP = false;
            chkAvancado.IsEnabled = true;
            ConfigurarWindow();

            string strMsg;
            if (bCancelar)
                strMsg = "Busca cancelada.";
            else if (blnBuscaOk)
            {
                strMsg = string.Format("HIRO encontrado P:{0}.", intPortaBusca);
                txtIP.Text = CnfLanBusca.EnderecoIP;
                try
                {
                    // The port text is set in its own try with 3001 as the fallback, as in
                    // SetarParametros.
                    cmbPorta.Text = CnfLanBusca.Porta;
                }
                catch
                {
                    cmbPorta.Text = "3001";
                }
                txtMascara.Text = CnfLanBusca.Mascara;
                txtDNS.Text = CnfLanBusca.DNS;
                txtGateWay.Text = CnfLanBusca.Gateway;
                rdIpDinamico.IsChecked = CnfLanBusca.DHCP;
                rdIpFixo.IsChecked = !CnfLanBusca.DHCP;
                rdIpDinFixo_Click(rdIpDinamico, new RoutedEventArgs());
            }
            else
                strMsg = "HIRO não localizado.";

            var lblStatus = new Label { Content = strMsg };
            stbStatus.Items.Add(lblStatus);
            bCancelar = false;
        }

        /// <summary>
        /// Stops and closes the current connection before the modal assistant opens. ShowDialog
        /// blocks until the assistant, owned by this window, is closed.
        /// </summary>
        private void btnAssistente_Click(object sender, RoutedEventArgs e)
        {
            principal.Comunicacao.StopComm();
            principal.Comunicacao.FecharComunicacaoPorta();
            WinAssistTCP win = new WinAssistTCP { Owner = this };
            win.ShowDialog();
        }

        /// <summary>
        /// Errors from the scan are shown here rather than passed on to the completion handler.
        /// </summary>
        public void Worker_BuscarSeriais(object sender, DoWorkEventArgs e)
        {
            try
            {
                VerificarPortasCOMDisponiveis();
            }
            catch (Exception ex)
            {
                string msg;
                if (ex.Message.Contains("Erro:"))
                {
                    msg = ex.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(ex, "Erro na comunicação com as seriais", GetType().Namespace, GetType().ToString(),
                                                      "Worker_BuscarSeriais");
                }
                MessageBox.Show(msg, "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Completion handler for the LAN read. It enables the controls again, recomputes
        /// bBuscarSeriais, and copies principal.ConfiguracaoLAN into the fields only when it holds
        /// an IP address. A null or empty address leaves the fields as they were.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            stbStatus.Items.Clear();
            cbxComunicacao.IsEnabled = true;
            cmbPortaComm.IsEnabled = true;
            bProcurandoSerial = false;
            bCancelar = false;
            // 21 entries means a full Com0 to Com20 scan, so selecting serial again will not
            // rescan. A shorter list keeps scanning allowed.
            bBuscarSeriais = cmbPortaComm.Items.Count < 21;

            if (principal.ConfiguracaoLAN.EnderecoIP == null || principal.ConfiguracaoLAN.EnderecoIP.Equals(string.Empty))
                return;

            txtIP.Text = principal.ConfiguracaoLAN.EnderecoIP;
            try
            {
                cmbPorta.Text = principal.ConfiguracaoLAN.Porta;
            }
            catch
            {
                cmbPorta.Text = "3001";
            }
            txtMascara.Text = principal.ConfiguracaoLAN.Mascara;
            txtDNS.Text = principal.ConfiguracaoLAN.DNS;
            txtGateWay.Text = principal.ConfiguracaoLAN.Gateway;
            rdIpDinamico.IsChecked = principal.ConfiguracaoLAN.DHCP;
            rdIpFixo.IsChecked = !principal.ConfiguracaoLAN.DHCP;
            rdIpDinFixo_Click(rdIpDinamico, new RoutedEventArgs());
        }

        /// <summary>
        /// Completion handler shared by the serial scan and the connection test, so it resets the
        /// same controls and flags for both.
        /// </summary>
        private void worker_RunWorkerCompletedT(object sender, RunWorkerCompletedEventArgs e)
        {
            stbStatus.Items.Clear();
            cbxComunicacao.IsEnabled = true;
            cmbPortaComm.IsEnabled = true;
            bProcurandoSerial = false;
            bCancelar = false;
            bBuscarSeriais = cmbPortaComm.Items.Count < 21;
            // A porta serial gravada só pode ser selecionada depois que a lista foi preenchida.
            if (cmbPortaComm.SelectedIndex == -1 && intPortaSerial >= 0 && intPortaSerial < cmbPortaComm.Items.Count)
                cmbPortaComm.SelectedIndex = intPortaSerial;
        }
        #endregion
    }
}
