/*
 * Handles the concentrador configuration window's loading, closing, tab changes and button clicks,
 * plus the DoWork and completion callbacks of the BackgroundWorker jobs those clicks start. A
 * click handler that starts a job first copies any input into a field on the UI thread. It then
 * puts a label and an indeterminate progress bar in stbStatusOperacao and starts the worker. Each
 * DoWork method retries OcupeConcentrador every 20 ms until it returns true, then runs one read or
 * write against the concentrador. A completion handler then clears shared state such as isOcupado
 * and the status bar and calls LiberaJanela or ExecuteOperation(0). isFechando is set once a close
 * goes ahead and silences the error boxes of handlers still running, while the wasLoaded flags and
 * isOcupado make Window_Closing ask before closing.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Windows.Shell;
using System.Windows.Interop;


using Operacoes.Classes;
using FensaZo.Classes;
using FensaZo.Estruturas;
using FensaZo.Enumeracoes;

using Hiro.Classes;
using Hiro.Enumeracoes;
using System.ComponentModel;
using System.Windows.Controls.Primitives;

namespace FensaZo.Windows
{
    public partial class WinConcentrador : Window
    {
        /// <summary>
        /// Listeners receive this window as sender and the property name passed to
        /// OnPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // Copying the delegate to a local before the null check means a subscriber removed on
            // another thread between the check and the call cannot turn the call into a null
            // invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs the startup steps in a fixed sequence: LimparDados, CargaGrupoCmb,
        /// GetHardwareConcentrador, SalvarConfiguracoesDoConcentradorNoArquivo2 and GetRadio, then
        /// resets AlteracaoBombas and hides the tbiHiroFrota tab. A throw in any step skips every
        /// step after it, so the tab then stays visible and AlteracaoBombas keeps its value.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LimparDados();
                CargaGrupoCmb();
                GetHardwareConcentrador();
                SalvarConfiguracoesDoConcentradorNoArquivo2();
                GetRadio();
                principal.AlteracaoBombas = false;
                tbiHiroFrota.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                String strErro = string.Empty;
                // A message already containing "Erro:" is shown unchanged; any other exception is
                // turned into text by operacoes.GetMensagemDeErro from a description plus the
                // namespace, type and method name. Every catch in this file follows this rule.
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao carregar janela", this.GetType().Namespace, this.GetType().ToString(), "Window_Loaded");
                }
                MessageBox.Show(strErro, "Carregar janela", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Only the first flag that is set gets a question, checked in this order: default fuel
        /// table, default email settings, new firmware, busy concentrador. Answering No cancels the
        /// close. Example: with wasLoadedNewFirmware and isOcupado both true, only the firmware
        /// question appears. With no flag set, isCancelar stays false and the window closes without
        /// a prompt.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Boolean isCancelar = false;
            if (wasLoadedCombustiveisPadrao)
            {
                isCancelar = MessageBox.Show("Você configurou a tabela de combustiveis padrão e não salvou. \nDeseja sair sem gravar?", "Tabela de Combustíveis", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No ? true : false;
            }
            else if (wasLoadedConfiguracaoEmailPadrao)
            {
                isCancelar = MessageBox.Show("Você carregou as configurações de email padrão e não salvou. \nDeseja sair sem gravar?", "Configuração de Email", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No ? true : false;
            }
            else if (wasLoadedNewFirmware)
            {
                isCancelar = MessageBox.Show("Você carregou um novo firmware para o concentrador. \nDeseja sair sem iniciar o firmware?", "Gravar novo firmware", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No ? true : false;
            }
            else if (isOcupado)
            {
                isCancelar = MessageBox.Show("Tem certeza que deseja encerrar as operações com o concentrador?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No ? true : false;
            }
            // isFechando turns true as soon as the close goes ahead, and from then on the catch
            // blocks of handlers still running return without showing a message box.
            isFechando = !isCancelar;
            e.Cancel = isCancelar;
        }
        
        /// <summary>
        /// Evento de escolha do tipo de opção que será executada
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tbcOpcoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from the ComboBoxes inside the tabs. Changes from these
            // boxes are ignored, so picking an hour, minute, channel, mode, fuel group or printer
            // does not re-run the tab's operation.
            if (!(e.OriginalSource == cmbHora1 || e.OriginalSource == cmbHora2 || e.OriginalSource == cmbHora3 || 
                e.OriginalSource == cmbHora4 || e.OriginalSource == cmbMinuto1 || e.OriginalSource == cmbMinuto2 ||
                e.OriginalSource == cmbMinuto3 || e.OriginalSource == cmbMinuto4 ||
                e.OriginalSource == cmbCanalRadio || e.OriginalSource == cbVersaoAbs || e.OriginalSource == cbModoKm ||
                e.OriginalSource is ComboBox))
            {
                // The selected tab's index picks the operation. Several completion handlers below
                // call ExecuteOperation(0) to run the first tab's operation again once their job
                // ends.
                ExecuteOperation(tbcOpcoes.SelectedIndex);
            }
        }
        /// <summary>
        /// Evento de clique do botão configurar id do concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSetIDConcentrador_Click(object sender, RoutedEventArgs e)
        {
            // Only the setup and start of the worker sit inside this try. An exception thrown
            // later inside worker_RunWorkerSetID is captured by the BackgroundWorker and never
            // reaches this catch.
            try
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerSetID);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                // The ID text is copied into strID on the UI thread before RunWorkerAsync, because
                // DoWork runs on a pool thread that cannot read the TextBox.
                strID = txtIDConcentrador.Text;
                // The status bar is rebuilt as a small label plus an indeterminate progress bar,
                // which stays until something clears stbStatusOperacao.Items.
                stbStatusOperacao.Items.Clear();
                Label lbl = new Label() { FontSize = 8, Content = "Configurando ID..." };
                stbStatusOperacao.Items.Add(lbl);
                ProgressBar prgStatus = new ProgressBar() { Width = 230, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(prgStatus);
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // While the window is closing, the error is dropped instead of being shown over
                // it.
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao setar o ID do concentrador", this.GetType().Namespace, this.GetType().ToString(), "btnSetIDConcentrador_Click");
                }
                MessageBox.Show(strErro, "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Evento de clique do botão ler o número de série do concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnGetNumeroSerieConcentrador_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Called directly rather than through a BackgroundWorker, so any exception it
                // throws lands in the catch below.
                GetHardwareConcentrador();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = ex.Message.Contains("Erro:") ?
                    ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao ler as configurações de hardware do concentrador", this.GetType().Namespace, this.GetType().ToString(), "btnGetNumeroSerieConcentrador_Click");
                MessageBox.Show(strErro, "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Evento de clique do botão configurar o número de série
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSetNumeroSerieConcentrador_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ShowDialog blocks until the input dialog closes. A null or empty NumeroSerie
                // means nothing was entered, and the method returns with the status bar untouched.
                WinOperacao winNumeroSerie = new WinOperacao(EOperacao.GravarNumerodeSerie);
                winNumeroSerie.ShowDialog();
                if (string.IsNullOrEmpty(winNumeroSerie.NumeroSerie)) { return; }

                long result = 0;
                // The text must parse as a long and be at most 4294967295, the largest value an
                // unsigned 32-bit integer holds. Example: "4294967295" passes, while "4294967296"
                // and "12AB" both show the invalid-serial warning and stop before any worker is
                // created.
                if (!long.TryParse(winNumeroSerie.NumeroSerie, out result) || result > 4294967295)
                {
                    MessageBox.Show("NÚMERO DE SÉRIE INVÁLIDO!", "Atenção", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerSetNumeroSerie);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerSetNumeroSerieCompleted);
                // The worker receives the dialog's raw text through strNumeroSerie, not the parsed
                // long.
                strNumeroSerie = winNumeroSerie.NumeroSerie;
                stbStatusOperacao.Items.Clear();
                Label lbl = new Label() { FontSize = 8, Content = "Configurando Número de Série..." };
                stbStatusOperacao.Items.Add(lbl);
                ProgressBar prgStatus = new ProgressBar() { Width = 190, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(prgStatus);
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = ex.Message.Contains("Erro:") ?
                    ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao salvar o número de série do concentrador", this.GetType().Namespace, this.GetType().ToString(), "btnSetNumeroSerieConcentrador_Click");
                MessageBox.Show(strErro, "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Evento do botão ler tabela de combustíveis do concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnGetTabelaDeCombustiveis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Read directly without a worker or progress bar; failures are reported under the
                // "Configuração" caption.
                GetTabelaDeCombustiveis();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao ler a tabela de combustíveis do concentrador", this.GetType().Namespace, this.GetType().ToString(), "btnGetTabelaDeCombustiveis_Click");
                }
                MessageBox.Show(strErro, "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Evento do botão setar tabela de combustíveis do concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSetTabelaDeCombustiveis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerSetTabelaDeCombustiveis);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                // CarregarTabelaCombustiveis runs on the UI thread before the status bar changes.
                // If it throws, the catch reports it, the worker is never started and the status
                // bar keeps its previous contents.
                CarregarTabelaCombustiveis();
                stbStatusOperacao.Items.Clear();
                Label lbl = new Label() { FontSize = 8, Content = "Configurando combustíveis..." };
                stbStatusOperacao.Items.Add(lbl);
                ProgressBar prgStatus = new ProgressBar() { Width = 195, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(prgStatus);
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao setar tabela de combustíveis", this.GetType().Namespace, this.GetType().ToString(), "btnSetTabelaDeCombustiveis_Click");
                }
                MessageBox.Show(strErro, "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Evento do botão ler configurações de email do concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnGetConfiguracaoEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Read directly on the click, with no worker and no status-bar progress.
                GetConfiguracaoEmail();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao ler configuração de email do concentrador", this.GetType().Namespace, this.GetType().ToString(), "btnGetConfiguracaoEmail_Click");
                }
                MessageBox.Show(strErro, "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Funções Assincronas
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker
        /// Executa em segundo plano a funcionalidade de gravar o Integração Veeder no concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerSetIntegracaoTanque(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Every DoWork method in this region starts the same way: it polls
                // OcupeConcentrador every 20 ms until it returns true, and only then talks to the
                // concentrador.
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                // SetIntegracaoVeeder runs entirely on the worker thread once OcupeConcentrador
                // has returned true.
                SetIntegracaoVeeder();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao gravar integração Veeder Root", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetIntegracaoTanque");
                }
                MessageBox.Show(strErro, "Enviar dados ao concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker
        /// Executa em segundo plano a funcionalidade de ler o Integração Veeder no concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerGetIntegracaoTanque(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Same acquire-then-run pattern as the write above, here for reading the Veeder
                // integration.
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                GetIntegracaoVeeder();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao ler integração Veeder Root", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetIntegracaoTanque");
                }
                MessageBox.Show(strErro, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker
        /// Executa em segundo plano a funcionalidade de ler o Hiro Frota no concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerGetHiroFrota(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                // A fixed 2000 ms pause, found only in this worker, separates acquiring the
                // concentrador from the GetDadosHiroFrota request.
                Thread.Sleep(2000);
                GetDadosHiroFrota();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao ler Hiro Frota", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetHiroFrota");
                }
                MessageBox.Show(strErro, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker
        /// Executa em segundo plano a funcionalidade de testar os medidores
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerTesteMedidores(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                // TestarMedidores runs on the worker thread after the acquire loop. Its errors are
                // reported under the "Ler dados do concentrador" caption.
                TestarMedidores();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao testar medidores", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerTesteMedidores");
                }
                MessageBox.Show(strErro, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker
        /// Executa em segundo plano a funcionalidade de ler o Hiro Frota no concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerGetServHT(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                // Reads through GetServHT2 after the same acquire loop.
                GetServHT2();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao ler Hiro Frota", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetServHT");
                }
                MessageBox.Show(strErro, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker
        /// Executa em segundo plano a funcionalidade de gravar o Hiro Frota
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerSetServHT(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                // Writes through SetServHT once the concentrador has been acquired.
                SetServHT();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao gravar integração Veeder Root", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetServHT");
                }
                MessageBox.Show(strErro, "Enviar dados ao concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker
        /// Executa em segundo plano a funcionalidade de gravar o horário de envio dos totais
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerSetHorariosEnvioTotais(object sender, DoWorkEventArgs e)
        {
            String strRetorno = string.Empty;
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                // SetHorarioEnvioTotais returns a result text that is shown as-is in a plain box,
                // whether it reports success or failure. Only exceptions reach the error box.
                strRetorno = SetHorarioEnvioTotais();
                MessageBox.Show(strRetorno, "Resultado da operação", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao setar horário de envio de totais", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetHorariosEnvioTotais");
                }
                MessageBox.Show(strErro, "Setar horário de envio de totais", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker
        /// Executa em segundo plano a funcionalidade de ler todas as configurações do concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerGetTodasConfiguracoes(object sender, DoWorkEventArgs e)
        {
            try
            {
                // This loop also returns as soon as isFechando is set. A window closed while
                // another job holds the concentrador therefore does not leave this worker polling.
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                    if (isFechando) return;
                }
                // Each read is skipped once the window starts closing, so closing mid-sequence
                // stops at the next step instead of running all six reads.
                if (!isFechando) GetHardwareConcentrador2();
                if (!isFechando) GetConfiguracaoEmail2();
                if (!isFechando) GetDestinatariosPosto2();
                if (!isFechando) GetDestinatariosTecnica2();
                if (!isFechando) GetHorarioEnvioTotais2();
                if (!isFechando) GetTabelaDeCombustiveis2();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao ler todas as configurações do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetTodasConfiguracoes");
                }
                MessageBox.Show(strErro, "Ler todas as configurações", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Função chamada pelo backgroundworker quando a operação de ler todas as configurações termina
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerGetTodasConfiguracoesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The concentrador object is handed to principal before saving, so the file is written
            // from this window's copy. The bool result of
            // SalvarConfiguracoesDoConcentradorNoArquivo picks the success or error message. The
            // status bar is cleared and the window released either way.
            principal.Concentrador = concentrador;
            Boolean isSalvou = principal.SalvarConfiguracoesDoConcentradorNoArquivo();
            if (isSalvou)
            {
                MessageBox.Show("Configuração do concentrador salva com sucesso.", "Configuração do Concentrador", MessageBoxButton.OK, MessageBoxImage.None);
            }
            else
            {
                MessageBox.Show("Erro ao salvar a configuração do concentrador.", "Configuração do Concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            stbStatusOperacao.Items.Clear();
            LiberaJanela();
        }

        /// <summary>
        /// Same handoff as worker_RunWorkerGetTodasConfiguracoesCompleted, but it saves through
        /// SalvarConfiguracoesDoConcentradorNoArquivoH, ignores the result and shows no message.
        /// </summary>
        private void worker_RunWorkerGetTodasConfiguracoesCompleted2(object sender, RunWorkerCompletedEventArgs e)
        {
            principal.Concentrador = concentrador;
            principal.SalvarConfiguracoesDoConcentradorNoArquivoH();
            stbStatusOperacao.Items.Clear();
            LiberaJanela();
        }
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker
        /// Executa em segundo plano a funcionalidade de gravar todas as configurações do concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerSetTodasConfiguracoes(object sender, DoWorkEventArgs e)
        {
            StringBuilder sbRetorno = new StringBuilder();
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                // Each step adds one line to the summary. SetIDConcentrador's bool is turned into
                // a fixed text, and the other Set methods supply their own text. An exception in
                // any step skips the remaining steps and the summary box, and only the error is
                // shown.
                sbRetorno.AppendLine(SetIDConcentrador() ? "ID configurado com sucesso." : "Falha ao configurar o ID.");
                sbRetorno.AppendLine(SetTabelaDeCombustiveis());
                sbRetorno.AppendLine(SetConfiguracaoEmail());
                sbRetorno.AppendLine(SetDestinatarioTecnica());
                sbRetorno.AppendLine(SetDestinatarioPosto());
                sbRetorno.AppendLine(SetHorarioEnvioTotais());

                // The tank table is sent only when the product is not Pipe, tank integration is on
                // and more than five tanks are listed. Example: with six tanks the table is sent
                // and its line added; with exactly five nothing is sent and no line appears.
                if (concentrador.Produto_Id != (int)EProduto.Pipe && principal.IntegrarMedidorTanque && principal.Tanques.Count > 5)
                {
                    sbRetorno.AppendLine(principal.Comunicacao.SetTabelaTanques(principal.Tanques) == EStatusComando.Sucesso ?
                        "Tabela de Tanques enviada com sucesso." : "Falha ao enviar Tabela de Tanques");
                }

                MessageBox.Show(sbRetorno.ToString(), "Configurações", MessageBoxButton.OK);
                // isToBloquear is cleared only when the whole sequence finished without an
                // exception.
                isToBloquear = false;
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao setar as configurações do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetTodasConfiguracoes");
                }
                MessageBox.Show(strErro, "Setar configurações do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker que executa quando termina o processo de setar todas as configurações
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerSetTodasConfiguracoesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Clears isOcupado first, then reads the hardware again so the window shows the
            // concentrador's state after the writes.
            isOcupado = false;
            GetHardwareConcentrador();
        }
        /// <summary>
        /// Função executada ao término de qualquer DoWork das funções do bgWorker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Shared completion for the ID and fuel-table writes started by the buttons above: it
            // releases the window and then saves the concentrador settings to file.
            LiberaJanela();
            SalvarConfiguracoesDoConcentradorNoArquivo2();
        }
        /// <summary>
        /// Função que executa assíncrona ao bgWorker para importar as configurações HIRO
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerImportarConfiguracoesHiro(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                BloquearJanelaConcentrador();
                // Hiro Frota is forced off when a concentrador with a protocol is known and its
                // FmtProtocolo sorts before "1.33.0" as a string; tank integration is forced off
                // the same way below "1.31.0". Otherwise the principal settings apply, including
                // when concentrador is null. Example: "1.32.0" turns Hiro Frota off but keeps tank
                // integration.
                Boolean isHiroFrota = (concentrador != null && concentrador.Protocolo != null && concentrador.FmtProtocolo.CompareTo("1.33.0") < 0) ? false : principal.HiroFrota;
                Boolean isIntegracaoTanque = (concentrador != null && concentrador.Protocolo != null && concentrador.FmtProtocolo.CompareTo("1.31.0") < 0) ? false : principal.IntegrarMedidorTanque;
                // Resetting to default before the call means that, if ImportarHiro throws, the
                // completion handler cannot see the result of an earlier import.
                resultadoImportacao = default(ResultadoImportacao);
                resultadoImportacao = principal.ImportarHiro(true, true, true, true, true, isIntegracaoTanque, isHiroFrota);
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao importar as configurações selecionadas", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerImportarConfiguracoesHiro");
                }
                MessageBox.Show(strErro, "Importar Dados Hiro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The finally releases isOcupado even when the import fails, so the wait loops in
                // the completion handler can end.
                isOcupado = false;
            }
        }
        /// <summary>
        /// Função chamada quando a operação de importação dos dados do hiro é concluída
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerImportarConfiguracoesHiroCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            StringBuilder sbStrings = new StringBuilder();
            Boolean isConfigPronto = false;
            Boolean isBombaPronto = false;
            Boolean isCartaoPronto = false;
            try
            {
                // Both early returns still pass through the finally, which releases the window and
                // runs the first tab's operation.
                if (!resultadoImportacao.ArquivoSelecionado)
                {
                    MessageBox.Show("Nenhum arquivo foi selecionado, as configurações não puderam ser importadas.", "Importar Dados Hiro", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;

                }

                if (!resultadoImportacao.ArquivoTemDados)
                {
                    MessageBox.Show("O arquivo de importação não continha dados, as configurações não puderam ser importadas.", "Importar Dados Hiro", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Each wait loop calls AguardarProcessandoFila until isOcupado clears, letting the
                // dispatcher handle queued work between checks instead of freezing.
                while (isOcupado)
                {
                    AguardarProcessandoFila();
                }
                isConfigPronto = true;
                // The clone steps run in a fixed order, each after a wait: CloneConfiguracoesHiro,
                // CloneMapaDeBombas, CloneListaDeCartoes, CloneListaDeFrentistas, CloneMedidores,
                // CloneHiroFrota. The first result is followed by a 35-dash separator line. Empty
                // texts from the pump map and card list are left out of the summary.
                sbStrings.AppendLine(CloneConfiguracoesHiro());
                sbStrings.AppendLine(new String('-', 35));
                isConfigPronto = false;
                while (isConfigPronto || isOcupado) { AguardarProcessandoFila(); }
                isBombaPronto = true;
                String strRetorno = CloneMapaDeBombas();
                if (!strRetorno.Equals(string.Empty))
                {
                    sbStrings.AppendLine(strRetorno);
                }
                isBombaPronto = false;
                while (isConfigPronto | isBombaPronto || isOcupado) { AguardarProcessandoFila(); }
                isCartaoPronto = true;
                String strRetorno2 = CloneListaDeCartoes();
                if (!strRetorno2.Equals(string.Empty))
                {
                    sbStrings.AppendLine(strRetorno2);
                }
                isCartaoPronto = false;
                while (isCartaoPronto || isOcupado) { AguardarProcessandoFila(); }
                sbStrings.AppendLine(CloneListaDeFrentistas());
                while (isCartaoPronto || isOcupado) { AguardarProcessandoFila(); }
                sbStrings.AppendLine(CloneMedidores());
                while (isCartaoPronto || isOcupado) { AguardarProcessandoFila(); }
                sbStrings.AppendLine(CloneHiroFrota());

                // The summary box appears only after the window is released and the first tab's
                // operation has run.
                LiberaJanela();
                ExecuteOperation(0);
                MessageBox.Show(sbStrings.ToString(), "Importar Dados Hiro", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao importar todas as configurações do Hiro", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerImportarConfiguracoesHiroCompleted");
                }
                MessageBox.Show(strErro, "Importar Dados Hiro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LiberaJanela();
                ExecuteOperation(0);
            }
        }
        /// <summary>
        /// Processa as operações pendentes da fila do dispatcher e aguarda um breve intervalo
        /// </summary>
        private void AguardarProcessandoFila()
        {
            // Invoking an empty delegate at Background priority returns only after the dispatcher
            // has handled queued items of higher priority, such as input and rendering. The 20 ms
            // sleep then spaces out the caller's flag checks.
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
            Thread.Sleep(20);
        }
        /// <summary>
        /// Função que executa assíncrona ao bgWorker para exportar as configurações HIRO
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerExportarConfiguracoesHiro(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                BloquearJanelaConcentrador();
                // Same protocol gates as the import: Hiro Frota is off below "1.33.0" and tank
                // integration below "1.31.0", with FmtProtocolo compared as a string.
                Boolean isHiroFrota = (concentrador != null && concentrador.Protocolo != null && concentrador.FmtProtocolo.CompareTo("1.33.0") < 0) ? false : principal.HiroFrota;
                Boolean isIntegracaoTanque = (concentrador != null && concentrador.Protocolo != null && concentrador.FmtProtocolo.CompareTo("1.31.0") < 0) ? false : principal.IntegrarMedidorTanque;

                // ExportarHiro's bool decides which message is shown. The window is released by
                // the completion handler, not here.
                if (principal.ExportarHiro(true, true, true, true, true, isIntegracaoTanque, isHiroFrota, false))
                {
                    MessageBox.Show("Todas as configurações selecionadas foram salvas com sucesso.", "Exportar Dados Hiro", MessageBoxButton.OK, MessageBoxImage.None);
                }
                else
                {
                    MessageBox.Show("Erro ao exportar os dados do Hiro.", "Exportar Dados Hiro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao exportar as configurações selecionadas", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerExportarConfiguracoesHiro");
                }
                MessageBox.Show(strErro, "Exportar Dados Hiro.", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Função chamada quando a operação de exportar os dados do hiro é concluida.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerExportarConfiguracoesHiroCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            LiberaJanela();
            ExecuteOperation(0);
        }
        /// <summary>
        /// Função requerida pelo objeto Backgrounddworker
        /// Executa em segundo plano a funcionalidade de gravar o novo firmware no concentrador
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerSetFirmware(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                BloquearJanelaConcentrador();
                // After BloquearJanelaConcentrador, grbGravarFirmware is enabled again through
                // SetarValorDaPropriedadeDoControle, so the firmware group stays usable while the
                // rest of the window is blocked.
                SetarValorDaPropriedadeDoControle(grbGravarFirmware, "IsEnabled", true);
                // strFullPath must already hold the firmware file path when the worker starts.
                GravarFirmware(strFullPath);
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao gravar firmware do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetFirmware");
                }
                MessageBox.Show(strErro, "Gravar firmware", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// wasLoadedNewFirmware is copied from isSendingFirmware before that flag is reset. If
        /// sending was still flagged when the job ended, Window_Closing will ask before leaving
        /// without starting the firmware. btnExecutarFirmware is enabled and isOcupado cleared
        /// before ExecuteOperation(0) runs.
        /// </summary>
        private void worker_RunWorkerSetFirmwareCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            btnExecutarFirmware.IsEnabled = true;
            wasLoadedNewFirmware = isSendingFirmware;
            stbStatusOperacao.Items.Clear();
            isOcupado = false;
            isSendingFirmware = false;
            ExecuteOperation(0);
        }

        private void worker_RunWorkerExecuteFirmware(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                // ExecuteNewFirmware runs on the worker thread once the concentrador has been
                // acquired.
                ExecuteNewFirmware();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao iniciar o novo firmware", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerExecuteFirmware");
                }
                MessageBox.Show(strErro, "Gravar firmware", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears isOcupado before EncerrarGravarFirmware, so the flag is released even if that
        /// call throws. The error is then shown unless the window is closing.
        /// </summary>
        private void worker_RunWorkerExecuteFirmwareCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                isOcupado = false;
                EncerrarGravarFirmware();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao iniciar o novo firmware", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerExecuteFirmwareCompleted");
                }
                MessageBox.Show(strErro, "Gravar firmware", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the log on the worker thread after the acquire loop. Errors are reported under the
        /// "Leitura do Log" caption.
        /// </summary>
        private void worker_LerLogDoConcentrador(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }
                LeiaLogDoConcentrador();
            }
            catch (Exception ex)
            {
                if (isFechando) return;
                String strErro = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao iniciar o novo firmware", this.GetType().Namespace, this.GetType().ToString(), "worker_LerLogDoConcentrador");
                }
                MessageBox.Show(strErro, "Leitura do Log", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Clears isOcupado and the status bar; the window is neither released nor reloaded here.
        /// </summary>
        private void worker_LerLogDoConcentradorComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            isOcupado = false;
            stbStatusOperacao.Items.Clear();
        }
        #endregion
    }
}
