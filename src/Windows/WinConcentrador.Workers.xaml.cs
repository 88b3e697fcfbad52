/*
 * Holds the background-worker bodies and completion handlers that run one controller operation at
 * a time for the configuration window, plus the two methods that lock and unlock the window.
 * Before it talks to the controller, each DoWork handler spins on OcupeConcentrador until it
 * claims the shared isOcupado flag. Only LiberaJanela clears that flag again, and the completion
 * handlers shown here call it. LiberaJanela also re-enables tabs and groups by the controller's
 * protocol, firmware, product and link type. BloquearJanelaConcentrador is its counterpart: it
 * shows the wait cursor and disables most configuration tabs and groups. Worker errors go to a
 * message box and are dropped once isFechando is set, while the two log methods rethrow instead.
 */
using Hiro.Enumeracoes;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FensaZo.Windows
{
    public partial class WinConcentrador : Window
    {
        #region Métodos Privados - Configuração

        /// <summary>
        /// Guards only the check-and-set in OcupeConcentrador. LiberaJanela writes isOcupado =
        /// false without taking this lock, so the lock only stops two workers from both seeing the
        /// flag free at the same moment.
        /// </summary>
        private readonly object travaOcupado = new object();

        /// <summary>
        /// Returns true when this caller has just claimed the busy flag and false when another
        /// operation still holds it. Callers retry every 20 ms with no timeout, so a flag that is
        /// never cleared makes them wait until the window closes or, in loops without a close
        /// check, for good.
        /// </summary>
        private bool OcupeConcentrador()
        {
            lock (travaOcupado)
            {
                // The flag is held: leave it untouched so the holder keeps ownership, and tell the
                // caller to retry.
                if (isOcupado) return false;
                // The claim is made under the lock, so of two workers polling at once only one
                // gets true.
                isOcupado = true;
                return true;
            }
        }

        /// <summary>
        /// Undoes BloquearJanelaConcentrador and recomputes which controls are usable from
        /// concentrador and principal. It writes control properties directly and clears the status
        /// bar, so it belongs on the UI thread, which is where RunWorkerCompleted handlers run for
        /// a worker started there. The order is enable rules first, then the busy flag release,
        /// then the cursor reset.
        /// </summary>
        private void LiberaJanela()
        {
            // isBios becomes true only when a protocol is known and it is below the minimum 30.
            // With no controller or no protocol it stays false.
            if (concentrador != null && concentrador.Protocolo != null && !concentrador.IsMinProtocolo(30))
                isBios = true;
            else
                isBios = false;

            // One variable is reused for each section below. Each section sets it before applying
            // it, so a value from an earlier section never reaches a later control.
            FontWeight fontWeight = new FontWeight();

            // Radio, printer and ticket controls need protocol 1.45.0 or later and firmware 233 or
            // later. The protocol is compared as a number. Convert.ToInt32 throws if
            // FirmwareAplicativo is not a number.
            if (concentrador != null && concentrador.Protocolo != null && (!concentrador.IsMinProtocolo(45) || Convert.ToInt32(concentrador.FirmwareAplicativo) < 233))
            {
                // Radio and ticket section blocked: every radio, printer-association,
                // ticket-format and test-print control is switched off and the group titles drop
                // to normal weight.
                grbRadio.IsEnabled = false;
                ckHabRadio.IsEnabled = false;
                btnLimparImpBicos.IsEnabled = false;
                cmbCanalRadio.IsEnabled = false;
                ckImpLitros.IsEnabled = false;
                rdQrCode.IsEnabled = false;
                rdBarCode.IsEnabled = false;
                lblFrase.IsEnabled = false;
                txtFrase.IsEnabled = false;
                btnTstPrint.IsEnabled = false;
                // Normal weight marks the radio section as unavailable for this controller.
                fontWeight = FontWeights.Normal;
            }
            else
            {
                // This branch also runs with no controller or no known protocol, because the
                // condition above needs both before it can block. In those cases the radio and
                // ticket controls end up enabled and bold.
                grbRadio.IsEnabled = true;
                ckHabRadio.IsEnabled = true;
                btnLimparImpBicos.IsEnabled = true;
                cmbCanalRadio.IsEnabled = true;
                ckImpLitros.IsEnabled = true;
                rdQrCode.IsEnabled = true;
                rdBarCode.IsEnabled = true;
                lblFrase.IsEnabled = true;
                txtFrase.IsEnabled = true;
                btnTstPrint.IsEnabled = true;
                fontWeight = FontWeights.Bold;
            }

            // HabilitaChkRadio runs after the enable flags above are set, so it sees their final
            // state.
            HabilitaChkRadio();
            // The group and its checkbox title share the weight chosen above, so both show bold or
            // both normal.
            grbRadio.FontWeight = fontWeight;
            ckHabRadio.FontWeight = fontWeight;

            // The status bar is cleared here, which also removes the label that
            // worker_RunWorkerRestartHiro reads at index 0.
            stbStatusOperacao.Items.Clear();

            // No controller or no protocol: only the tab is switched off. grbHiroFrota and the FTP
            // controls keep whatever state they had before.
            if (concentrador == null || concentrador.Protocolo == null)
            {
                tbiHiroFrota.IsEnabled = false;
                fontWeight = FontWeights.Normal;
            }
            else
            { 
                // With a known protocol both the tab and its group follow principal.HiroFrota. The
                // tab title is bold only when that setting is on.
                tbiHiroFrota.IsEnabled = principal.HiroFrota;
                grbHiroFrota.IsEnabled = principal.HiroFrota;
                fontWeight = tbiHiroFrota.IsEnabled ? FontWeights.Bold : FontWeights.Normal;

                // The FTP port applies only to Hydra on protocol 1.1.0 or later.
                if (concentrador != null && concentrador.Produto_Id == (int)EProduto.Hydra && !(concentrador.FmtProtocolo.CompareTo("1.1.0") < 0))
                {
                    // Example: a Hydra reporting 1.1.0 enables the FTP port, and a Hydra on 1.0.9
                    // or any other product disables it.
                    lblPortaFTP.IsEnabled = true;
                    txtPortaFTP.IsEnabled = true;
                }
                else
                {
                    // Any product other than Hydra lands here, whatever its protocol.
                    lblPortaFTP.IsEnabled = false;
                    txtPortaFTP.IsEnabled = false;
                }
            }
            // Applied after both branches, so the tab title reflects the tab's final enabled
            // state.
            tbiHiroFrota.FontWeight = fontWeight;

            // Meters are blocked only when a protocol is known and it is older than 1.31.0. With
            // no controller the tab is enabled and follows IntegrarMedidorTanque.
            if (concentrador != null && concentrador.Protocolo != null && concentrador.FmtProtocolo.CompareTo("1.31.0") < 0)
            {
                // In this branch grbVeederRoot and grbCadTanques are left untouched and keep their
                // earlier state. The tab's own disable is enough to block them.
                tbiMedidores.IsEnabled = false;
                fontWeight = FontWeights.Normal;
            }
            else
            {
                tbiMedidores.IsEnabled = true;
                // Both meter groups follow the tank-meter setting. Example: with
                // IntegrarMedidorTanque false the tab is open but both groups are off and the
                // title is normal weight.
                grbVeederRoot.IsEnabled = principal.IntegrarMedidorTanque;
                grbCadTanques.IsEnabled = principal.IntegrarMedidorTanque;
                fontWeight = principal.IntegrarMedidorTanque ? FontWeights.Bold : FontWeights.Normal;
            }

            // HiroTank starts disabled on every call, so only the Pipe check below can turn it on.
            grbHiroTank.IsEnabled = false;

            // A Pipe product on protocol 1.50.0 or later overrides the meter settings made just
            // above. It turns the tank group on and Veeder-Root off, whatever
            // principal.IntegrarMedidorTanque says.
            if (concentrador != null && 
                concentrador.Protocolo != null &&
                concentrador.FmtProtocolo.CompareTo("1.50.0") >= 0 &&
                concentrador.Produto_Id == (int)EProduto.Pipe)
            {
                // Example: a Pipe on 1.50.0 with IntegrarMedidorTanque false gets grbCadTanques on
                // and grbVeederRoot off. The tab title stays normal weight, because fontWeight was
                // already applied above only through the meter tab rule.
                grbHiroTank.IsEnabled = true;
                grbVeederRoot.IsEnabled = false;
                grbCadTanques.IsEnabled = true;
            }

            // A serial link to a controller below protocol 31 leaves only the controller tab and
            // firmware writing usable. Every configuration group is switched off.
            if (concentrador != null && concentrador.Protocolo != null &&
                !concentrador.IsMinProtocolo(31) && principal.Comunicacao.TipoComunicacao == ETipoComunicacao.SERIAL)
            {
                // The controller tab stays usable in both branches, so a serial user can still
                // reach firmware writing.
                tbiConcentrador.IsEnabled = true;
                tbiCombustiveis.IsEnabled = false;
                tbiEmail.IsEnabled = false;
                tbiDestinatarios.IsEnabled = false;
                tbiHorarios.IsEnabled = false;

                // The "old version" label is hidden here because the protocol is known, just below
                // 31.
                lblVersaoAntiga.Visibility = Visibility.Hidden;
                grbHardwareConcentrador.IsEnabled = false;
                grbID.IsEnabled = false;
                grbNumeroSerie.IsEnabled = false;
                grbConfiguracoes.IsEnabled = false;
                grbImportarExportar.IsEnabled = false;
                // Firmware writing is the one group left on for an old controller on a serial
                // link.
                grbGravarFirmware.IsEnabled = true;
            }
            else
            {
                // Reached for any controller on protocol 31 or later, for a network link on any
                // protocol, and when there is no controller or no protocol.
                tbiConcentrador.IsEnabled = true;
                tbiCombustiveis.IsEnabled = true;
                tbiEmail.IsEnabled = true;
                tbiDestinatarios.IsEnabled = true;
                tbiHorarios.IsEnabled = true;

                // The "old version" label shows only when a controller exists but reports no
                // protocol.
                lblVersaoAntiga.Visibility = (concentrador == null || concentrador.Protocolo != null) ? Visibility.Hidden : Visibility.Visible;
                // These five groups are switched off by BloquearJanelaConcentrador and are turned
                // back on only here and in the serial branch.
                grbHardwareConcentrador.IsEnabled = true;
                grbID.IsEnabled = true;
                grbNumeroSerie.IsEnabled = true;
                grbConfiguracoes.IsEnabled = true;
                grbImportarExportar.IsEnabled = true;
                // Example: a controller that reports no protocol shows the "old version" label,
                // and firmware writing is off. With no controller at all the label is hidden and
                // firmware writing is also off.
                grbGravarFirmware.IsEnabled = concentrador != null && concentrador.Protocolo != null;
                // The serial branch above does not set these five groups. It disables
                // tbiCombustiveis, tbiEmail, tbiDestinatarios and tbiHorarios instead, so the
                // groups keep their earlier state there.
                grbTabelaCombustiveis.IsEnabled = true;
                grbServidorSMTP.IsEnabled = true;
                grbDestinatariosPosto.IsEnabled = true;
                grbDestinatariosTecnica.IsEnabled = true;
                grbHorarioEnvioTotais.IsEnabled = true;
            }

            // Restart and the server button appear only for firmware 236 or later and protocol
            // 1.48.0 or later. There is no null check on Protocolo here, so int.Parse and
            // FmtProtocolo are used even when the other branches would treat the protocol as
            // unknown.
            bool reset = concentrador != null && int.Parse(concentrador.FirmwareAplicativo) >= 236 && !(concentrador.FmtProtocolo.CompareTo("1.48.0") < 0);
            // Both buttons share the one flag, so they are always shown or hidden together.
            btnRestart.Visibility = reset ? Visibility.Visible : Visibility.Hidden;
            btnServerHiro.Visibility = reset ? Visibility.Visible : Visibility.Hidden;            

            // Setting isOcupado to false here is what lets the next worker's wait loop go on.
            // Every worker's completion path must reach this method, or later workers wait
            // forever.
            isOcupado = false;
            // Called only after the busy flag is cleared, so whatever this enables can already
            // start a new operation.
            LiberarGerenciamentoHardware(true);
            // Both buttons are switched off on every release and stay off until other code enables
            // them again.
            btnSetTodasConfiguracoes.IsEnabled = false;
            btnCancelarTodasConfiguracoes.IsEnabled = false;

            // A null Cursor restores the default set in BloquearJanelaConcentrador.
            SetarValorDaPropriedadeDoControle(this, "Cursor", null);
        }        

        /// <summary>
        /// SetarValorDaPropriedadeDoControle is used so this can be called from a worker thread.
        /// LiberaJanela restores the state that is switched off here.
        /// </summary>
        private void BloquearJanelaConcentrador()
        {
            // The wait cursor is set on the window itself. LiberaJanela later clears it by setting
            // Cursor to null.
            SetarValorDaPropriedadeDoControle(this, "Cursor", Cursors.Wait);

            // Not switched off here: tbiConcentrador, the radio and ticket controls, the FTP port
            // and the restart and server buttons. They keep their state while an operation runs.
            // This method does not set isOcupado either, because the worker claims that flag
            // separately.
            SetarValorDaPropriedadeDoControle(tbiCombustiveis, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(tbiEmail, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(tbiDestinatarios, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(tbiHorarios, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(tbiMedidores, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(tbiHiroFrota, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(grbHardwareConcentrador, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(grbID, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(grbNumeroSerie, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(grbConfiguracoes, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(grbImportarExportar, "IsEnabled", false);
            SetarValorDaPropriedadeDoControle(grbGravarFirmware, "IsEnabled", false);            
        }

        /// <summary>
        /// This only starts the background read. worker_LerLogDoConcentradorComplete finishes it
        /// and must free the window.
        /// </summary>
        private void InicieLeituraLogDoConcentrador()
        {
            try
            {
                // Clearing first means the label goes in at index 0 and the progress bar at index
                // 1.
                stbStatusOperacao.Items.Clear();

                Label lblStatus = new Label();
                lblStatus.FontSize = 8;
                lblStatus.Content = "Lendo log do Hiro...";

                stbStatusOperacao.Items.Add(lblStatus);

                ProgressBar pbProgresso = new ProgressBar();
                pbProgresso.Width = 225;
                pbProgresso.Height = 15;
                // Indeterminate because the worker reports no progress. The bar only shows that
                // the read is still running.
                pbProgresso.IsIndeterminate = true;

                stbStatusOperacao.Items.Add(pbProgresso);

                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
                // Cancellation is off and no reference to the worker is kept, so once started the
                // read can't be stopped from here.
                worker.WorkerSupportsCancellation = false;

                // Both handlers are attached before RunWorkerAsync, so the completion event can't
                // be missed.
                worker.DoWork += new System.ComponentModel.DoWorkEventHandler(worker_LerLogDoConcentrador);
                worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(worker_LerLogDoConcentradorComplete);
                // RunWorkerAsync returns at once. The catch below only covers failures while
                // setting up the status bar and worker, not errors in the background read.
                worker.RunWorkerAsync();
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                // A message that already contains "Erro:" is passed on unchanged so it is not
                // wrapped twice. Every handler below follows the same rule.
                string mensagem = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao iniciar a leitura do log do concentrador", this.GetType().Namespace, this.GetType().ToString(), "InicieLeituraLogDoConcentrador");
                // The new exception carries only the message text, with no inner exception, so the
                // caller sees the formatted message and not the original type.
                throw new System.Exception(mensagem);
            }
        }

        /// <summary>
        /// SalveOLogDoConcentrador returns null when the user cancels the save, confirmed on
        /// success, and any other status on failure.
        /// </summary>
        private void LeiaLogDoConcentrador()
        {
            try
            {
                /*
                 * executa SalveOLogDoConcentrador
                */
                EStatusComando? resultado = principal.SalveOLogDoConcentrador();

                // Sucesso is the only status treated as success. Every other non-null status falls
                // to the failure message.
                EStatusComando confirmado = EStatusComando.Sucesso;
                // A null result never equals Sucesso, so a cancelled save skips this test and
                // reaches the null check below.
                if (resultado == confirmado)
                {
                    MessageBox.Show("O arquivo do log foi gravado com sucesso.", "Leitura do Log", MessageBoxButton.OK);
                }
                else if (resultado == null)
                {
                    MessageBox.Show("A gravação foi cancelada.", "Leitura do Log", MessageBoxButton.OK);
                }
                else
                {
                    // Example: any returned status other than Sucesso, even one that is not an
                    // error code, shows this error box.
                    MessageBox.Show("Não foi possível gravar o arquivo de log.", "Leitura do Log", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao ler o log do concentrador", this.GetType().Namespace, this.GetType().ToString(), "LeiaLogDoConcentrador");
                // Like InicieLeituraLogDoConcentrador, this rethrows instead of showing a message
                // box, so its caller handles the display.
                throw new System.Exception(mensagem);
            }
        }

        /// <summary>
        /// DoWork body, run on a worker thread. It claims the busy flag, calls LimpaImpressora and
        /// shows any error itself. Because the catch swallows the exception, the completion event
        /// sees a normal finish with no Error set.
        /// </summary>
        private void worker_RunWorkerLimpaImpressora(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // This wait loop and OcupeConcentrador form a busy flag shared by all workers. The
                // check and the set are made together under a lock. The flag is set there and
                // released only by LiberaJanela on the UI thread.
                while (!OcupeConcentrador())
                {
                    // This loop has no isFechando check, so a busy flag left set keeps the thread
                    // waiting after the window closes.
                    Thread.Sleep(20);
                }

                // Runs only while this worker holds the busy flag, so no other controller
                // operation from this window overlaps it.
                LimpaImpressora();
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                // Always replaced below. Either the message is passed on as it is or it is built
                // by GetMensagemDeErro.
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao limpar associações", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerLimpaImpressora");
                }
                MessageBox.Show(mensagem, "Limpar associações das impressoras", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the radio settings under the busy flag. Its wait loop has no close check, so it
        /// behaves like the printer-clearing worker.
        /// </summary>
        private void worker_RunWorkerSetRadio(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // Any exception here is shown in a message box with the write caption and is not
                // passed to the completion handler.
                SetRadio2();
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao enviar as configurações de rádio do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetRadio");
                }
                MessageBox.Show(mensagem, "Gravar dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the radio settings under the busy flag. worker_RunWorkerGetRdCompleted later
        /// copies habRadio, iCanalRadio, TicketComLitros, TicketTipo and TicketFrase to the
        /// controls.
        /// </summary>
        private void worker_RunWorkerGetRadio(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // If this throws, the error box is shown and the completion handler still copies
                // whatever those fields already hold.
                GetRadio2();
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao ler as configurações de rádio do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetRadio");
                }
                MessageBox.Show(mensagem, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the controller hardware data under the busy flag, and gives up waiting if the
        /// window starts closing.
        /// </summary>
        private void worker_RunWorkerGetHardwareConcentrador(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    // This loop stops waiting when the window is closing, so the worker does not
                    // stay blocked after close.
                    if (isFechando) return;
                    // The close check sits before the sleep, so a close is noticed within about 20
                    // ms.
                    Thread.Sleep(20);
                }

                // Only reached after the claim succeeds. The early return above leaves without
                // ever holding the flag.
                GetHardwareConcentrador2();
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao ler as configurações de hardware do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetHardwareConcentrador");
                }
                MessageBox.Show(mensagem, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks the controller to restart, closes the port on success and then waits about 3 s,
        /// checking isFechando every 500 ms so a close ends the worker early.
        /// </summary>
        private void worker_RunWorkerRestartHiro(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    // Leaving here means the flag was never claimed, so nothing has to be released
                    // for this worker.
                    if (isFechando) return;

                    Thread.Sleep(20);
                }

                // The port is closed only after the reset is confirmed, so a failed reset keeps
                // the link open.
                if (principal.Comunicacao.ResetHiro() == EStatusComando.Sucesso)
                {
                    // A status other than Sucesso skips this whole block and the worker ends with
                    // no message. When the reset succeeds there is a 500 ms pause before the port
                    // is closed.
                    Thread.Sleep(500);
                    if (isFechando) return;

                    // The connection is closed here and nothing in this method opens it again.
                    principal.Comunicacao.FecharComunicacaoPorta();
                    // Another 500 ms pass before the status text changes, so the total from reset
                    // to the message is about 1 s.
                    Thread.Sleep(500);

                    // This assumes the first status item is a Label. It throws if the status bar
                    // is empty or starts with something else.
                    SetarValorDaPropriedadeDoControle((Label)stbStatusOperacao.Items[0], "Content", "Aguardando Reinício...");
                    // The wait after restart is 6 × 500 ms = 3 s. It is split into short sleeps so
                    // closing the window is noticed within about half a second.
                    Thread.Sleep(500);
                    if (isFechando) return;
                    Thread.Sleep(500);
                    if (isFechando) return;
                    Thread.Sleep(500);
                    if (isFechando) return;
                    Thread.Sleep(500);
                    if (isFechando) return;
                    Thread.Sleep(500);
                    if (isFechando) return;
                    Thread.Sleep(500);
                    if (isFechando) return;
                }
            }
            catch (System.Exception ex)
            {
                // Unlike the other handlers, the close check here comes before any message work,
                // the same as elsewhere, so a close during restart shows nothing.
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao comunicar com concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerRestartHiro");
                }
                MessageBox.Show(mensagem, "Comunicação concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The test-print controls are hidden after every read completes.
        /// </summary>
        private void worker_RunWorkerGetCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Called first so the busy flag is released and the enable rules applied before the
            // test-print controls are hidden.
            LiberaJanela();

            lblImpressora.Visibility = Visibility.Collapsed;
            cmbImpressora.Visibility = Visibility.Collapsed;
            // Collapsed rather than Hidden, so the three controls also stop taking up layout
            // space.
            btnExecTstPrn.Visibility = Visibility.Collapsed;
        }

        private void worker_RunWorkerGetRdCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // LiberaJanela sets ckHabRadio.IsEnabled from protocol and firmware just before the
            // test below, so that test sees the current rule.
            LiberaJanela();

            // Radio values are copied to the UI only when LiberaJanela has enabled radio for this
            // firmware.
            if (ckHabRadio.IsEnabled)
            {
                // The checkbox is set from the read value before HabilitaChkRadio runs again
                // below.
                SetarValorDaPropriedadeDoControle(ckHabRadio, "IsChecked", habRadio);
                
                // Channels 11 and up map to combo index channel − 11, for example channel 15 →
                // index 4. Values below 11 leave the selection unchanged.
                if (!(iCanalRadio < 11))
                    SetarValorDaPropriedadeDoControle(cmbCanalRadio, "SelectedIndex", iCanalRadio - 11);

                // Called a second time because the call inside LiberaJanela ran before the
                // checkbox got the value read from the controller.
                HabilitaChkRadio();
                SetarValorDaPropriedadeDoControle(ckImpLitros, "IsChecked", TicketComLitros);
                // TicketTipo 0 selects QR code and 1 selects barcode. Any other value clears both.
                SetarValorDaPropriedadeDoControle(rdQrCode, "IsChecked", TicketTipo == 0);
                SetarValorDaPropriedadeDoControle(rdBarCode, "IsChecked", TicketTipo == 1);
                // The phrase is copied as read, including an empty string.
                SetarValorDaPropriedadeDoControle(txtFrase, "Text", TicketFrase);
            }
        }

        #endregion

        #region Métodos Privados - Identificador do Concentrador

        /// <summary>
        /// Writes the controller ID under the busy flag. SetIDConcentrador's boolean picks the
        /// success or error box, and an exception gets the formatted message instead.
        /// </summary>
        private void worker_RunWorkerSetID(object sender, System.ComponentModel.DoWorkEventArgs e)
        {            
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // False and an exception are reported separately: false shows a fixed error text,
                // and an exception shows the formatted message.
                if (SetIDConcentrador())
                {
                    MessageBox.Show("Configuração efetuada com sucesso", "Configuração", MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show("Erro ao setar o ID do concentrador", "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao setar o ID do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetID");
                }
                MessageBox.Show(mensagem, "Setar ID do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Métodos Privados - Número de Série

        /// <summary>
        /// Writes the serial number under the busy flag. An empty strNumeroSerie is rejected before
        /// anything is sent.
        /// </summary>
        private void worker_RunWorkerSetNumeroSerie(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // The check runs after the busy flag is set, so an early return still depends on
                // the completion handler to release the window.
                if (String.IsNullOrEmpty(strNumeroSerie))
                {
                    // Plain OK box with no error icon, although the write was refused.
                    MessageBox.Show("Falha na configuração. Informe um número de série", "Configuração", MessageBoxButton.OK);
                    return;
                }

                // Only reached with a non-empty number. The result picks success or error text,
                // the same as the ID write.
                if (SetNumeroSerie())
                {
                    MessageBox.Show("Configuração efetuada com sucesso", "Configuração", MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show("Erro ao setar o número de série do concentrador", "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao setar o número de série do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetNumeroSerie");
                MessageBox.Show(mensagem, "Setar número de série do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Métodos Privados - Serv Bloqueio

        /// <summary>
        /// The order matters. The window is freed first, then the file is saved, then the hardware
        /// read starts, and that read waits on the busy flag.
        /// </summary>
        private void worker_RunWorkerSetNumeroSerieCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Releasing first clears isOcupado, so the hardware read started at the end can claim
            // the flag instead of waiting.
            LiberaJanela();
            SalvarConfiguracoesDoConcentradorNoArquivo2();
            GetHardwareConcentrador();
        }

        /// <summary>
        /// Writes the server name under the busy flag. An empty strServBloqueio is refused with a
        /// plain message and no write.
        /// </summary>
        private void worker_RunWorkerSetServBloq(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // An empty server is rejected before anything is sent.
                if (String.IsNullOrEmpty(strServBloqueio))
                {
                    MessageBox.Show("Falha na configuração. Informe um Servidor Hiro", "Configuração", MessageBoxButton.OK);
                    return;
                }

                // True shows the success box and false the error box, and an exception falls
                // through to the catch.
                if (SetServBloqueio())
                {
                    MessageBox.Show("Configuração efetuada com sucesso", "Configuração", MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show("Erro ao gravar servidor no concentrador", "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao gravar servidor no concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetServBloq");
                // This caption reuses the serial-number text even though the operation writes the
                // server.
                MessageBox.Show(mensagem, "Setar número de série do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only releases the window. No read follows the server write, unlike after the serial
        /// number write.
        /// </summary>
        private void worker_RunWorkerSetServBloqCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            LiberaJanela();
        }

        #endregion

        #region Métodos Privados - Tabela de Combustíveis

        /// <summary>
        /// Reads the fuel table under the busy flag and clears isGetTab after a good read.
        /// </summary>
        private void worker_RunWorkerGetTabelaCombustiveis(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    // The fuel-table read also gives up waiting if the window closes.
                    if (isFechando) return;
                    Thread.Sleep(20);
                }

                // If this throws, isGetTab is left as it was and the catch shows the error.
                GetTabelaDeCombustiveis2();

                // isGetTab is cleared only when the read succeeds. After an exception it keeps its
                // previous value.
                isGetTab = false;
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao ler a tabela de combustíveis do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetTabelaCombustiveis");
                }
                MessageBox.Show(mensagem, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the fuel table under the busy flag. The text returned by SetTabelaDeCombustiveis
        /// is shown as it is, so success and failure wording both come from it.
        /// </summary>
        private void worker_RunWorkerSetTabelaDeCombustiveis(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                string result = SetTabelaDeCombustiveis();
                // Shown with no icon whatever the result, because this code does not tell success
                // from failure.
                MessageBox.Show(result, "Resultado da operação", MessageBoxButton.OK);
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao setar tabela de combustíveis", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetTabelaDeCombustiveis");
                }
                MessageBox.Show(mensagem, "Setar tabela de combustíveis", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Métodos Privados - Configurações de email

        /// <summary>
        /// Reads the email sending settings under the busy flag and shows only errors.
        /// </summary>
        private void worker_RunWorkerGetConfiguracaoEmail(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                GetConfiguracaoEmail2();
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao ler as configurações de envio de email do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetConfiguracaoEmail");
                }
                MessageBox.Show(mensagem, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks the controller to test the printer on PrnCanal and maps the one-letter reply to a
        /// message.
        /// </summary>
        private void worker_RunWorkerTestPrn(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // TestePrint codes: S means success, P means out of paper, N means no response, C
                // means no printer configured on the channel. Anything else is shown as a
                // communication error.
                string retorno = principal.Comunicacao.TestePrint(this.PrnCanal);
                // The matches are exact and case-sensitive. Example: "s" or "S " matches none of
                // them and falls to the generic communication error.
                if (retorno.Equals("S")) MessageBox.Show("Teste bem sucedido.", "Impressão de Ticket", MessageBoxButton.OK, MessageBoxImage.Information);
                else if (retorno.Equals("P")) MessageBox.Show("Impressora sem papel.", "Impressão de Ticket", MessageBoxButton.OK, MessageBoxImage.Warning);
                else if (retorno.Equals("N")) MessageBox.Show("Impressora não respondeu ao teste.", "Impressão de Ticket", MessageBoxButton.OK, MessageBoxImage.Warning);
                else if (retorno.Equals("C")) MessageBox.Show("O Canal não contém uma Impressora configurada.", "Impressão de Ticket", MessageBoxButton.OK, MessageBoxImage.Error);
                else MessageBox.Show("Erro de comunicação com Hiro/Impressora.");
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao testar impressora", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerTestPrn");
                }
                MessageBox.Show(mensagem, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the email settings under the busy flag and shows the returned text with no icon,
        /// whether it reports success or failure.
        /// </summary>
        private void worker_RunWorkerSetConfiguracaoEmail(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // This local is unused on the error path. The catch builds its own message in msg.
            string mensagem = string.Empty;
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // The returned text is stored in mensagem and shown just below. On an exception
                // mensagem keeps its earlier value.
                mensagem = SetConfiguracaoEmail();
                MessageBox.Show(mensagem, "Configuração de envio de email", MessageBoxButton.OK);
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string msg = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    msg = ex.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(ex, "Erro ao setar configurações de envio de email", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetConfiguracaoEmail");
                }
                MessageBox.Show(msg, "Setar configurações de envio de email", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Métodos Privados - Destinatários posto

        /// <summary>
        /// Reads the station recipients under the busy flag and shows only errors.
        /// </summary>
        private void worker_RunWorkerGetDestinatariosPosto(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                GetDestinatariosPosto2();
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao ler destinatários posto do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetDestinatariosPosto");
                }
                MessageBox.Show(mensagem, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the station recipients under the busy flag. The text returned by
        /// SetDestinatarioPosto is shown as the result.
        /// </summary>
        private void worker_RunWorkerSetDestinatariosPosto(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            string mensagem = string.Empty;
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // The wording comes entirely from SetDestinatarioPosto. This handler does not test
                // for success.
                mensagem = SetDestinatarioPosto();
                MessageBox.Show(mensagem, "Resultado da operação", MessageBoxButton.OK);
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string msg = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    msg = ex.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(ex, "Erro ao setar destinatários posto", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetDestinatariosPosto");
                }
                MessageBox.Show(msg, "Setar destinatários posto", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Métodos Privados - Destinatários técnica

        /// <summary>
        /// Reads the technical recipients under the busy flag and shows only errors.
        /// </summary>
        private void worker_RunWorkerGetDestinatariosTecnica(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                GetDestinatariosTecnica2();
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao ler destinatários técnicos do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetDestinatariosTecnica");
                }
                MessageBox.Show(mensagem, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the technical recipients under the busy flag and shows whatever text
        /// SetDestinatarioTecnica returns.
        /// </summary>
        private void worker_RunWorkerSetDestinatariosTecnica(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            string mensagem = string.Empty;
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // As with the station recipients, the shown text carries the outcome, and no icon
                // marks success or failure.
                mensagem = SetDestinatarioTecnica();
                MessageBox.Show(mensagem, "Resultado da operação", MessageBoxButton.OK);
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string msg = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    msg = ex.Message;
                }
                else
                {
                    msg = operacoes.GetMensagemDeErro(ex, "Erro ao setar destinatários técnicos", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetDestinatariosTecnica");
                }
                MessageBox.Show(msg, "Setar destinatários técnicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Métodos Privados - Horário envio totais

        /// <summary>
        /// Reads the send time for totals under the busy flag. Only a failure produces a message
        /// here.
        /// </summary>
        private void worker_RunWorkerGetHorarioEnvioTotais(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // An exception here gets the same caption, "Ler dados do concentrador", as the
                // other reads in this window.
                GetHorarioEnvioTotais2();
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao ler horário de envio de totais do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetHorarioEnvioTotais");
                }
                MessageBox.Show(mensagem, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Métodos Privados - Hiro Frota

        /// <summary>
        /// Sends the Hiro Frota data under the busy flag. Its wait loop has no close check, so it
        /// keeps polling like the other write workers.
        /// </summary>
        private void worker_RunWorkerSetHiroFrota(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                while (!OcupeConcentrador())
                {
                    Thread.Sleep(20);
                }

                // SetDadosHiroFrota gives no success message here. Only failures are reported.
                SetDadosHiroFrota();
            }
            catch (System.Exception ex)
            {
                /*
                 * trata erros
                */
                if (isFechando) return;
                string mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    mensagem = ex.Message;
                }
                else
                {
                    // The caption below names sending data to the controller, which matches the
                    // write done in this handler.
                    mensagem = operacoes.GetMensagemDeErro(ex, "Erro ao enviar Hiro Frota", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetHiroFrota");
                }
                MessageBox.Show(mensagem, "Enviar dados ao concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
