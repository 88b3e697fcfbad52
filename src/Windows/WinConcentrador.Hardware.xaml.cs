/*
 * Reads and writes the concentrator's hardware settings (radio, ticket layout, ID, serial number,
 * block server, printer links) and builds the window's fuel, e-mail, recipient and schedule
 * structures from its controls. Each device operation comes in two forms. The plain method puts a
 * label and an indeterminate progress bar in the status bar and starts a BackgroundWorker. The
 * method suffixed "2" calls principal.Comunicacao directly, after BloquearJanelaConcentrador.
 * Fields such as concentrador, habRadio, iCanalRadio and the Ticket* values carry data between
 * these steps and are copied into principal once the device accepts them. GetRadio2 reads
 * concentrador, so the hardware read has to fill it first.
 */
using FensaZo.Classes;
using Hiro.Estruturas_de_Dados;
using Hiro.Enumeracoes;
using Operacoes.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Hiro.Classes;
using System.ComponentModel;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinConcentrador.xaml
    /// </summary>
    public partial class WinConcentrador : Window
    {
        #region Métodos

        /// <summary>
        /// Retorna as listas de horários para o envio de totais para o usuário
        /// </summary>
        private void InicializarHorarios()
        {
            // Each combo gets "--" at index 0 as the "no time" choice, followed by the integers
            // 0..23 for hours or 0..59 for minutes. An item's index is therefore its value plus
            // one (hour 5 sits at index 6). CarregarHorariosEnvioTotais finds the "--" choice by
            // comparing the selected value's text.
            cmbHora1.Items.Clear();
            cmbHora1.Items.Add("--");
            for (int i = 0; i < 24; i++)
            {
                cmbHora1.Items.Add(i);
            }
            cmbMinuto1.Items.Clear();
            cmbMinuto1.Items.Add("--");
            for (int i = 0; i < 60; i++)
            {
                cmbMinuto1.Items.Add(i);
            }
            cmbHora2.Items.Clear();
            cmbHora2.Items.Add("--");
            for (int i = 0; i < 24; i++)
            {
                cmbHora2.Items.Add(i);
            }
            cmbMinuto2.Items.Clear();
            cmbMinuto2.Items.Add("--");
            for (int i = 0; i < 60; i++)
            {
                cmbMinuto2.Items.Add(i);
            }
            cmbHora3.Items.Clear();
            cmbHora3.Items.Add("--");
            for (int i = 0; i < 24; i++)
            {
                cmbHora3.Items.Add(i);
            }
            cmbMinuto3.Items.Clear();
            cmbMinuto3.Items.Add("--");
            for (int i = 0; i < 60; i++)
            {
                cmbMinuto3.Items.Add(i);
            }
            cmbHora4.Items.Clear();
            cmbHora4.Items.Add("--");
            for (int i = 0; i < 24; i++)
            {
                cmbHora4.Items.Add(i);
            }
            cmbMinuto4.Items.Clear();
            cmbMinuto4.Items.Add("--");
            for (int i = 0; i < 60; i++)
            {
                cmbMinuto4.Items.Add(i);
            }
            // Index 0 selects "--" in all eight combos, so a freshly initialized form turns every
            // one of the four slots into the disabled 24:60 entry.
            cmbHora1.SelectedIndex = 0;
            cmbHora2.SelectedIndex = 0;
            cmbHora3.SelectedIndex = 0;
            cmbHora4.SelectedIndex = 0;
            cmbMinuto1.SelectedIndex = 0;
            cmbMinuto2.SelectedIndex = 0;
            cmbMinuto3.SelectedIndex = 0;
            cmbMinuto4.SelectedIndex = 0;
        }

        /// <summary>
        /// Carrega a estrutura da tabela de combustiveis com base nos dados escritos
        /// </summary>
        private void CarregarTabelaCombustiveis()
        {
            // The list is cleared and rebuilt on each call, so it always ends with exactly 15
            // entries, codes 1..15 in text-box order. Blank descriptions still produce an entry.
            // Grupo takes the combo's SelectedIndex, which is -1 when no group is chosen.
            this.principal.Combustiveis.Clear();
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 1, Descricao = txtCombustivel1.Text, Grupo = cbGrpCb1.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 2, Descricao = txtCombustivel2.Text, Grupo = cbGrpCb2.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 3, Descricao = txtCombustivel3.Text, Grupo = cbGrpCb3.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 4, Descricao = txtCombustivel4.Text, Grupo = cbGrpCb4.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 5, Descricao = txtCombustivel5.Text, Grupo = cbGrpCb5.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 6, Descricao = txtCombustivel6.Text, Grupo = cbGrpCb6.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 7, Descricao = txtCombustivel7.Text, Grupo = cbGrpCb7.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 8, Descricao = txtCombustivel8.Text, Grupo = cbGrpCb8.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 9, Descricao = txtCombustivel9.Text, Grupo = cbGrpCb9.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 10, Descricao = txtCombustivel10.Text, Grupo = cbGrpCb10.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 11, Descricao = txtCombustivel11.Text, Grupo = cbGrpCb11.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 12, Descricao = txtCombustivel12.Text, Grupo = cbGrpCb12.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 13, Descricao = txtCombustivel13.Text, Grupo = cbGrpCb13.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 14, Descricao = txtCombustivel14.Text, Grupo = cbGrpCb14.SelectedIndex });
            this.principal.Combustiveis.Add(new SCombustivel { Codigo = 15, Descricao = txtCombustivel15.Text, Grupo = cbGrpCb15.SelectedIndex });
            // This flag records in principal that fuel or pump data has been changed from this
            // window.
            this.principal.AlteracaoBombas = true;

        }

        /// <summary>
        /// Verificação da configuração de email a ser utilizada
        /// </summary>
        private void CarregarConfiguracaoEmail()
        {
            // A new object replaces the previous configuration on each call. The port text is
            // prefixed with "0", so an empty box gives "0" instead of an empty string, and "587"
            // becomes "0587". Autenticacao is true only when the checkbox is definitely checked;
            // an indeterminate (null) state counts as false.
            configuracaoEmail = new SConfiguracaoEmail
            {
                Endereco = txtEnderecoServidor.Text,
                Porta = "0" + txtPortaServidor.Text,
                Usuario = txtUsuarioServidor.Text,
                Senha = txtSenhaServidor.Text,
                Autenticacao = (chbAutenticacao.IsChecked.HasValue && ((bool)chbAutenticacao.IsChecked)),
                IdentificacaoPosto = txtIdentificacaoPosto.Text
            };
        }

        /// <summary>
        /// Verificação da lista de destinatários para o posto
        /// </summary>
        private void CarregarDestinatariosPosto()
        {
            // An existing list is cleared in place and keeps the same instance; a new one is made
            // only when the field is still null.
            if (lstDestinatariosPosto != null)
            {
                lstDestinatariosPosto.Clear();
            }
            else
            {
                lstDestinatariosPosto = new List<SDestinatarioSMTP>();
            }

            // Exactly four entries are added, codes 1..4 and type 'P', one per text box. An empty
            // e-mail box still yields an entry with empty text.
            SDestinatarioSMTP destinatario = new SDestinatarioSMTP
            {
                Codigo = 1,
                Tipo = 'P',
                Email = txtDestinatarioPosto1.Text
            };
            lstDestinatariosPosto.Add(destinatario);

            destinatario = new SDestinatarioSMTP
            {
                Codigo = 2,
                Tipo = 'P',
                Email = txtDestinatarioPosto2.Text
            };
            lstDestinatariosPosto.Add(destinatario);

            destinatario = new SDestinatarioSMTP
            {
                Codigo = 3,
                Tipo = 'P',
                Email = txtDestinatarioPosto3.Text
            };
            lstDestinatariosPosto.Add(destinatario);

            destinatario = new SDestinatarioSMTP
            {
                Codigo = 4,
                Tipo = 'P',
                Email = txtDestinatarioPosto4.Text
            };
            lstDestinatariosPosto.Add(destinatario);
        }

        /// <summary>
        /// Verificação da lista de destinatários para técnico
        /// </summary>
        private void CarregarDestinatariosTecnica()
        {
            // Follows the same rules as the station recipients: the list is reused if it exists,
            // and four entries with codes 1..4 are added, here with type 'T'.
            if (lstDestinatariosTecnica != null)
            {
                lstDestinatariosTecnica.Clear();
            }
            else
            {
                lstDestinatariosTecnica = new List<SDestinatarioSMTP>();
            }

            // Empty technical e-mail boxes still produce entries, so the list always holds four
            // items.
            SDestinatarioSMTP destinatario = new SDestinatarioSMTP
            {
                Codigo = 1,
                Tipo = 'T',
                Email = txtDestinatarioTecnica1.Text
            };
            lstDestinatariosTecnica.Add(destinatario);

            destinatario = new SDestinatarioSMTP
            {
                Codigo = 2,
                Tipo = 'T',
                Email = txtDestinatarioTecnica2.Text
            };
            lstDestinatariosTecnica.Add(destinatario);

            destinatario = new SDestinatarioSMTP
            {
                Codigo = 3,
                Tipo = 'T',
                Email = txtDestinatarioTecnica3.Text
            };
            lstDestinatariosTecnica.Add(destinatario);

            destinatario = new SDestinatarioSMTP
            {
                Codigo = 4,
                Tipo = 'T',
                Email = txtDestinatarioTecnica4.Text
            };
            lstDestinatariosTecnica.Add(destinatario);
        }

        /// <summary>
        /// Verificação da lista de horários para envio de totais automático
        /// </summary>
        private void CarregarHorariosEnvioTotais()
        {
            // A fresh list is built on every call, unlike the recipient lists, which are reused.
            lstHorarioEnvioTotais = new List<SHorarioEnvioTotais>();

            SHorarioEnvioTotais horarioEnvioTotais;

            horarioEnvioTotais = new SHorarioEnvioTotais();
            horarioEnvioTotais.Codigo = 1;
            // SelectedValue is the chosen item itself, so a combo with no selection gives null and
            // ToString throws; InicializarHorarios has to run first. When the hour is "--", the
            // slot is stored as 24:60, outside any real time, and the minute combo is ignored.
            if (this.cmbHora1.SelectedValue.ToString().Equals("--"))
            {
                horarioEnvioTotais.Hora = 24;
                horarioEnvioTotais.Minuto = 60;
            }
            else
            {
                
                // Hour items are ints, so their text always parses. If the hour is 7 and the
                // minute is "--", the slot becomes 07:00.
                horarioEnvioTotais.Hora = int.Parse(cmbHora1.SelectedValue.ToString());
                if(cmbMinuto1.SelectedValue.ToString().Equals("--"))
                {
                    horarioEnvioTotais.Minuto = 0;
                }
                else
                {
                    horarioEnvioTotais.Minuto = int.Parse(cmbMinuto1.SelectedValue.ToString());
                }
            }
            this.lstHorarioEnvioTotais.Add(horarioEnvioTotais);

            // Slot 2 follows the same rules: "--" in the hour gives 24:60, and "--" in the minute
            // with a real hour gives minute 0.
            horarioEnvioTotais = new SHorarioEnvioTotais();
            horarioEnvioTotais.Codigo = 2;
            if (this.cmbHora2.SelectedValue.ToString().Equals("--"))
            {
                horarioEnvioTotais.Hora = 24;
                horarioEnvioTotais.Minuto = 60;
            }
            else
            {
                horarioEnvioTotais.Hora = int.Parse(cmbHora2.SelectedValue.ToString());
                if (cmbMinuto2.SelectedValue.ToString().Equals("--"))
                {
                    horarioEnvioTotais.Minuto = 0;
                }
                else
                {
                    horarioEnvioTotais.Minuto = int.Parse(cmbMinuto2.SelectedValue.ToString());
                }
            }
            this.lstHorarioEnvioTotais.Add(horarioEnvioTotais);

            // Slot 3 repeats the same hour/minute handling.
            horarioEnvioTotais = new SHorarioEnvioTotais();
            horarioEnvioTotais.Codigo = 3;
            if (this.cmbHora3.SelectedValue.ToString().Equals("--"))
            {
                horarioEnvioTotais.Hora = 24;
                horarioEnvioTotais.Minuto = 60;
            }
            else
            {
                horarioEnvioTotais.Hora = int.Parse(cmbHora3.SelectedValue.ToString());
                if (cmbMinuto3.SelectedValue.ToString().Equals("--"))
                {
                    horarioEnvioTotais.Minuto = 0;
                }
                else
                {
                    horarioEnvioTotais.Minuto = int.Parse(cmbMinuto3.SelectedValue.ToString());
                }
            }
            this.lstHorarioEnvioTotais.Add(horarioEnvioTotais);

            // Slot 4 repeats the same handling. The list always ends with four entries, codes 1..4
            // in order.
            horarioEnvioTotais = new SHorarioEnvioTotais();
            horarioEnvioTotais.Codigo = 4;
            if (this.cmbHora4.SelectedValue.ToString().Equals("--"))
            {
                horarioEnvioTotais.Hora = 24;
                horarioEnvioTotais.Minuto = 60;
            }
            else
            {
                horarioEnvioTotais.Hora = int.Parse(cmbHora4.SelectedValue.ToString());
                if (cmbMinuto4.SelectedValue.ToString().Equals("--"))
                {
                    horarioEnvioTotais.Minuto = 0;
                }
                else
                {
                    horarioEnvioTotais.Minuto = int.Parse(cmbMinuto4.SelectedValue.ToString());
                }
            }
            this.lstHorarioEnvioTotais.Add(horarioEnvioTotais);
        }

        /// <summary>
        /// Busca a configuração do Radio.
        /// </summary>
        private void GetRadio2()
        {
            try
            {
                // The window is blocked before any device call, on every path through the method.
                BloquearJanelaConcentrador();
                // The radio is queried only when the formatted protocol string compares at or
                // above "1.45.0" and the application firmware converts to an integer of at least
                // 233. The comparison is by text, not by number: "1.50.0" passes and "1.44.9" does
                // not. A non-numeric firmware string makes Convert.ToInt32 throw, and a null
                // concentrador throws too. Both go through the catch below. When the check fails,
                // nothing is read and the fields keep their values.
                if (concentrador.FmtProtocolo.CompareTo("1.45.0") >= 0 && Convert.ToInt32(concentrador.FirmwareAplicativo) >= 233)
                {
                    short iCanal = 11;
                    string habSemFio = principal.Comunicacao.GetAtivacaoRadio();
                    // A null or empty activation reply is treated as a communication failure. Only
                    // the exact text "1" means the radio is enabled; any other value means
                    // disabled.
                    if (!string.IsNullOrEmpty(habSemFio))
                    {
                        // The chained assignment updates the local field and principal in one
                        // step, so both agree on the radio state.
                        principal.HabRadio = habRadio = habSemFio.Equals("1");
                        iCanal = principal.Comunicacao.GetRadioCanal();
                        principal.CanalRadio = iCanal;
                        iCanalRadio = iCanal;
                        // The ticket layout is applied only when exactly three values come back:
                        // [0] is the ticket type as a short, [1] equal to 1 means print liters,
                        // and [2] is the phrase. Any other count leaves the previous ticket values
                        // in place.
                        List<Object> layoutTicket = principal.Comunicacao.GetLayoutTicket();
                        if (layoutTicket.Count == 3)
                        {
                            TicketTipo = Convert.ToInt16(layoutTicket[0]);
                            TicketComLitros = (Convert.ToInt32(layoutTicket[1]) == 1);
                            TicketFrase = Convert.ToString(layoutTicket[2]);
                            principal.TicketTipo = TicketTipo;
                            principal.TicketComLitros = TicketComLitros;
                            principal.TicketFrase = TicketFrase;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception err)
            {
                // While the window is closing, errors are dropped silently so no message appears
                // for a window that is going away.
                if (isFechando)
                    return;
                string mensagem = String.Empty;
                // Messages that already contain "Erro:" are passed on unchanged so they are not
                // wrapped a second time. Others are formatted with this class and method name.
                // Either way the caller gets a plain Exception that carries only the text.
                if (err.Message.Contains("Erro:"))
                {
                    mensagem = err.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(err, "Erro ao ler as configurações de rádio do concentrador", GetType().Namespace, GetType().ToString(), "GetRadio2");
                }
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Método responsável por pedir o rádio para o concentrador com thread e progressBar
        /// </summary>
        private void GetRadio()
        {
            try
            {
                // The status bar's current contents are replaced by a message and an indeterminate
                // bar, which stay until the completion handler acts.
                stbStatusOperacao.Items.Clear();
                Label lblMensagem = new Label() { FontSize = 8, Content = "Lendo Rádio..." };
                stbStatusOperacao.Items.Add(lblMensagem);
                ProgressBar progressBar = new ProgressBar() { Width = 220, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(progressBar);

                // DoWork runs on a pool thread. When started from the UI thread,
                // RunWorkerCompleted is raised back on it. This method uses its own completion
                // handler, worker_RunWorkerGetRdCompleted, not the shared
                // worker_RunWorkerGetCompleted.
                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker()
                {
                    WorkerSupportsCancellation = true
                };

                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerGetRadio);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerGetRdCompleted);
                // RunWorkerAsync returns at once. Errors inside DoWork never reach this catch,
                // which covers only the setup steps above.
                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem;
                if (err.Message.Contains("Erro:"))
                {
                    mensagem = err.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(err, "Erro ao ler as configurações de rádio do concentrador", GetType().Namespace, GetType().ToString(), "GetRadio");
                }
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Removes the nozzle-to-printer links on the concentrator and, only if the device reports
        /// success, clears principal's local copy so the two stay in step. Any other status shows
        /// the communication warning and leaves the local data untouched.
        /// </summary>
        private void LimpaImpressora()
        {
            try
            {
                BloquearJanelaConcentrador();
                if (principal.Comunicacao.DeleteBicosImpressoras() != EStatusComando.Sucesso)
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                    principal.ClearBicosImpressoras();
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem = String.Empty;
                if (err.Message.Contains("Erro:"))
                {
                    mensagem = err.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(err, "Erro ao limpar associações das impressoras", GetType().Namespace, GetType().ToString(), "LimpaImpressora");
                }
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Método responsável por gravar o rádio para o concentrador
        /// </summary>
        private void SetRadio2()
        {
            try
            {
                BloquearJanelaConcentrador();
                // Activation is sent first. The channel is sent only when activation succeeded and
                // the radio is being enabled. When disabling, no channel is sent and ok reflects
                // only the activation write.
                bool ok = (principal.Comunicacao.SetAtivacaoRadio(habRadio) == EStatusComando.Sucesso);
                if(ok && habRadio)
                    ok = (principal.Comunicacao.SetRadioCanal(iCanalRadio) == EStatusComando.Sucesso);
                // A failure at either write shows the warning and updates nothing in principal.
                if (!ok )
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if(habRadio)
                {
                    // The ticket layout is written only when the radio is enabled, using the
                    // Ticket* values captured by SetRadio on the UI thread. principal receives all
                    // five values together only after this last write succeeds.
                    ok = principal.Comunicacao.SetLayoutTicket(TicketTipo, TicketComLitros, TicketFrase) == EStatusComando.Sucesso;
                    if (ok)
                    {
                        
                        principal.HabRadio = habRadio;
                        principal.CanalRadio = iCanalRadio;
                        principal.TicketTipo = TicketTipo;
                        principal.TicketComLitros = TicketComLitros;
                        principal.TicketFrase = TicketFrase;
                    }
                    else
                        MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Configuração do Ticket", MessageBoxButton.OK, MessageBoxImage.Warning);

                }
                else
                {
                    // When the radio is disabled, only HabRadio changes in principal; its stored
                    // channel and ticket settings are kept as they were.
                    principal.HabRadio = habRadio;
                }
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem = String.Empty;
                if (err.Message.Contains("Erro:"))
                {
                    mensagem = err.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(err, "Erro ao gravar as configurações de rádio para o concentrador", GetType().Namespace, GetType().ToString(), "SetRadio2");
                }
                throw new Exception(mensagem);
            }
        }

        private void LimpezaImpressoraBicos()
        {
            try
            {
                // Same pattern as the other worker launchers. Its completion goes to the shared
                // worker_RunWorkerGetCompleted handler, and the status bar says printers are being
                // cleared.
                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker()
                {
                    WorkerSupportsCancellation = true
                };
                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerLimpaImpressora);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerGetCompleted);
                stbStatusOperacao.Items.Clear();
                Label lblMensagem = new Label() { FontSize = 9, Content = "Limpando impressoras..." };
                stbStatusOperacao.Items.Add(lblMensagem);
                ProgressBar progressBar = new ProgressBar() { Width = 220, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(progressBar);
                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem;
                if (err.Message.Contains("Erro:"))
                {
                    mensagem = err.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(err, "Erro ao limpar associações das impressoras", GetType().Namespace, GetType().ToString(), "LimpezaImpressoraBicos");
                }
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Método responsável por gravar o rádio para o concentrador com thread e progressBar
        /// </summary>
        private void SetRadio()
        {
            try
            {
                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker()
                {
                    WorkerSupportsCancellation = true
                };
                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerSetRadio);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerGetCompleted);
                stbStatusOperacao.Items.Clear();
                Label lblMensagem = new Label() { FontSize = 8, Content = "Gravando configuração..." };
                stbStatusOperacao.Items.Add(lblMensagem);
                ProgressBar progressBar = new ProgressBar() { Width = 220, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(progressBar);
                // The ticket values are read from the controls here, on the UI thread, before the
                // worker starts, so the background write only needs the fields. GetValueOrDefault
                // treats an indeterminate checkbox as false: an unchecked or indeterminate QR code
                // option gives type 1, otherwise type 0.
                TicketComLitros = ckImpLitros.IsChecked.GetValueOrDefault();
                TicketFrase = txtFrase.Text;
                TicketTipo = (short)(rdQrCode.IsChecked.GetValueOrDefault() ? 0 : 1);
                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem;
                if (err.Message.Contains("Erro:"))
                {
                    mensagem = err.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(err, "Erro ao enviar as configurações de rádio do para o concentrador", GetType().Namespace, GetType().ToString(), "SetRadio");
                }
                throw new Exception(mensagem);
            }
        }
        
        /// <summary>
        /// Método responsável por buscar os dados do hardware do concentrador com thread e progressBar
        /// </summary>
        private void GetHardwareConcentrador()
        {
            try
            {
                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker()
                {
                    WorkerSupportsCancellation = true
                };
                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerGetHardwareConcentrador);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerGetCompleted);
                stbStatusOperacao.Items.Clear();
                Label lblMensagem = new Label() { FontSize = 8, Content = "Buscando hardware..." };
                stbStatusOperacao.Items.Add(lblMensagem);
                ProgressBar progressBar = new ProgressBar() { Width = 220, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(progressBar);
                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem;
                if (err.Message.Contains("Erro:"))
                {
                    mensagem = err.Message;
                }
                else
                {
                    // The context name passed here is "GetVersaoConcentrador", so errors from this
                    // launcher report under that name.
                    mensagem = operacoes.GetMensagemDeErro(err, "Erro ao ler as configurações de hardware do concentrador", GetType().Namespace, GetType().ToString(), "GetVersaoConcentrador");
                }
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Método responsável por buscar os dados do hardware do concentrador
        /// </summary>
        private void GetHardwareConcentrador2()
        {
            try
            {
                BloquearJanelaConcentrador();
                // A null reply triggers exactly one retry. If the second call also returns null,
                // the warning is shown and concentrador stays null, which a later GetRadio2 hits
                // when it reads its properties.
                concentrador = principal.Comunicacao.GetVersaoConcentrador();
                if (concentrador == null)
                    concentrador = principal.Comunicacao.GetVersaoConcentrador();
                if (concentrador != null)
                {
                    // The ID, serial number, hardware version and BIOS firmware boxes are always
                    // overwritten from the returned data.
                    SetarValorDaPropriedadeDoControle(txtIDConcentrador, "Text", concentrador.ID.ToString());
                    SetarValorDaPropriedadeDoControle(txtNumeroSerieConcentrador, "Text", concentrador.NumeroSerie);
                    SetarValorDaPropriedadeDoControle(txtVersaoHardware, "Text", concentrador.VersaoHardware);
                    SetarValorDaPropriedadeDoControle(txtFirmwareBios, "Text", concentrador.FmtFirmwareBIOS);
                    // The firmware and protocol boxes change only when the raw value is non-empty,
                    // otherwise they keep their earlier text. The check uses the raw field, while
                    // the box shows the formatted value.
                    if (!String.IsNullOrEmpty(concentrador.FirmwareAplicativo))
                    {
                        SetarValorDaPropriedadeDoControle(txtFirmwareAplicativo, "Text", concentrador.FmtFirmwareAplicativo);
                    }
                    if (!String.IsNullOrEmpty(concentrador.Protocolo))
                    {
                        SetarValorDaPropriedadeDoControle(txtProtocolo, "Text", concentrador.FmtProtocolo);
                    }
                    // Product id 2 collapses the recipients, schedules and e-mail tabs; any other
                    // id makes all three visible.
                    SetarValorDaPropriedadeDoControle(tbiDestinatarios, "Visibility", concentrador.Produto_Id != 2 ? Visibility.Visible : Visibility.Collapsed);
                    SetarValorDaPropriedadeDoControle(tbiHorarios, "Visibility", concentrador.Produto_Id != 2 ? Visibility.Visible : Visibility.Collapsed);
                    SetarValorDaPropriedadeDoControle(tbiEmail, "Visibility", concentrador.Produto_Id != 2 ? Visibility.Visible : Visibility.Collapsed);
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem = String.Empty;
                if (err.Message.Contains("Erro:"))
                {
                    mensagem = err.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(err, "Erro ao ler as configurações de hardware do concentrador", GetType().Namespace, GetType().ToString(), "GetHardwareConcentrador");
                }
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Método responsável por setar o ID do Concentrador
        /// </summary>
        private bool SetIDConcentrador()
        {
            try
            {
                BloquearJanelaConcentrador();
                // strID is parsed with Int32.Parse, so empty or non-numeric text throws
                // FormatException, which the catch wraps. The method returns true only on Sucesso.
                // Any other status returns false without a message, leaving the reaction to the
                // caller.
                EStatusComando status = principal.Comunicacao.SetIDConcentrador(Int32.Parse(strID));
                if (status == EStatusComando.Sucesso)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception err)
            {
                // During closing the error is swallowed and reported as false, the same as a
                // failed command.
                if (isFechando)
                    return false;
                string mensagem = String.Empty;
                if (err.Message.Contains("Erro:"))
                {
                    mensagem = err.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(err, "Erro ao setar o ID do concentrador", GetType().Namespace, GetType().ToString(), "SetIDConcentrador");
                }
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Método responsável por setar o numero de serie do concentrador
        /// </summary>
        private bool SetNumeroSerie()
        {
            try
            {
                BloquearJanelaConcentrador();
                // strNumeroSerie is sent as text with no local checks. The result is true only on
                // Sucesso.
                EStatusComando status = principal.Comunicacao.SetNumeroSerieConcentrador(strNumeroSerie);
                if (status == EStatusComando.Sucesso)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception err)
            {
                if (isFechando)
                    return false;
                // Same wrapping rule as the other methods, written as one expression: messages
                // containing "Erro:" pass through, and all others get context added.
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao setar o número de série do concentrador", GetType().Namespace, GetType().ToString(), "SetNumeroSerie");
                throw new Exception(mensagem);
            }
        }
        
        /// <summary>
        /// Método responsável por setar o endereço do servidor de bloqueio
        /// </summary>
        private bool SetServBloqueio()
        {
            try
            {
                BloquearJanelaConcentrador();
                // The block server address in strServBloqueio is sent through UpdateServidorDNS.
                // Only Sucesso yields true.
                EStatusComando status = principal.Comunicacao.UpdateServidorDNS(strServBloqueio);
                if (status == EStatusComando.Sucesso)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception err)
            {
                if (isFechando)
                    return false;
                // Returns false instead of throwing when the window is closing; otherwise the
                // message is wrapped and rethrown.
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao gravar servidor no concentrador", GetType().Namespace, GetType().ToString(), "SetServBloqueio");
                throw new Exception(mensagem);
            }
        }
        
        /// <summary>
        /// Método responsável por buscar os combustíveis do concentrador com thread e progressBar
        /// </summary>
        private void GetTabelaDeCombustiveis()
        {
            // isGetTab prevents a second fuel-table fetch from starting while one is pending. It
            // is set before the worker starts and is not cleared in this method, so later calls
            // return immediately until something else resets it.
            if (isGetTab)
                return;
            isGetTab = true;
            try
            {
                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker()
                {
                    WorkerSupportsCancellation = true
                };
                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerGetTabelaCombustiveis);
                // This launcher uses a third completion handler, worker_RunWorkerCompleted,
                // separate from the radio and hardware ones.
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                stbStatusOperacao.Items.Clear();
                Label lblMensagem = new Label() { FontSize = 8, Content = "Buscando combustíveis..." };
                stbStatusOperacao.Items.Add(lblMensagem);
                ProgressBar progressBar = new ProgressBar() { Width = 210, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(progressBar);
                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem;
                if (err.Message.Contains("Erro:"))
                {
                    mensagem = err.Message;
                }
                else
                {
                    mensagem = operacoes.GetMensagemDeErro(err, "Erro ao ler a tabela de combustíveis do concentrador", GetType().Namespace, GetType().ToString(), "GetTabelaDeCombustiveis");
                }
                throw new Exception(mensagem);
            }
        }
        #endregion
    }
}
