using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using System.IO;
using System.Windows.Interop;
using TAlex.WPF.Controls;
using FensaZo.Classes;
using FensaZo.Enumeracoes;
using Operacoes.Classes;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinConcentrador.xaml
    /// </summary>
    public partial class WinConcentrador : System.Windows.Window
    {
        #region Métodos
        /// <summary>
        /// Inicia a operação de importação dos dados do concentrador.
        /// </summary>       
        private void ImportarConfiguracoesHiro()
        {
            // The worker's handlers run the actual import. This method only wires them up and sets
            // the status bar. An exception whose message already contains "Erro:" is passed on
            // unchanged, so a message is not wrapped twice.
            try
            {
                //Cria um backgroundworker
                BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
                //Método a ser executado
                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerImportarConfiguracoesHiro);
                //Método a ser executado após DoWork finalizado
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerImportarConfiguracoesHiroCompleted);
                // The status bar is cleared before the label and bar are added, so it only ever
                // holds this operation's label at index 0 and its bar at index 1.
                stbStatusOperacao.Items.Clear();
                System.Windows.Controls.Label lbl = new System.Windows.Controls.Label { FontSize = 8, Content = "Importando dados..." };
                stbStatusOperacao.Items.Add(lbl);
                // Cria uma barra de progresso para demonstrar ser uma operação demorada
                System.Windows.Controls.ProgressBar pro = new System.Windows.Controls.ProgressBar { Width = 220, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(pro); // Mostra a barra de progresso
                // RunWorkerAsync returns immediately. Errors raised inside DoWork do not reach
                // this catch; they arrive in the completed handler.
                worker.RunWorkerAsync(); // Inicia a operação
            }
            catch (Exception e)
            {
                // While the window is closing, errors are swallowed so that no message is raised
                // against a window that is going away.
                if (isFechando)
                    return; //Não executa nada pois a tela foi fechada

                string msg;
                if (e.Message.Contains("Erro:"))
                    msg = e.Message;
                else
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao importar os dados do concentrador", this.GetType().Namespace, this.GetType().ToString(), "ImportarConfiguracoesHiro");
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Inicia a operação de exportação das configurações do Hiro.
        /// </summary>
        private void ExportarConfiguracoesHiro()
        {
            // This mirrors ImportarConfiguracoesHiro with the export handlers. The status bar
            // layout is the same: label at index 0, bar at index 1.
            try
            {
                //Cria um backgroundworker
                BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
                //Método a ser executado
                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerExportarConfiguracoesHiro);
                //Método a ser executado após DoWork finalizado
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerExportarConfiguracoesHiroCompleted);
                // Clearing first keeps the label and bar at fixed positions in the status bar.
                stbStatusOperacao.Items.Clear();
                System.Windows.Controls.Label lbl = new System.Windows.Controls.Label { FontSize = 8, Content = "Exportando dados..." };
                stbStatusOperacao.Items.Add(lbl);
                // Cria uma barra de progresso para demonstrar ser uma operação demorada
                System.Windows.Controls.ProgressBar pro = new System.Windows.Controls.ProgressBar { Width = 220, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(pro); // Mostra a barra de progresso
                worker.RunWorkerAsync(); // Inicia a operação
            }
            catch (Exception e)
            {
                if (isFechando)
                    return; //Não executa nada pois a tela foi fechada

                string msg;
                if (e.Message.Contains("Erro:"))
                    msg = e.Message;
                else
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao exportar os dados do concentrador", this.GetType().Namespace, this.GetType().ToString(), "ExportarConfiguracoesHiro");
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Estabelece as operações que serão realizadas de acordo com evento executado pelo usuario.
        /// </summary>
        /// <param name="operacao">Operação que será realizada</param>
        private void ExecuteOperation(int operacao)
        {
            // Zero and any unlisted value fall into default, which handles hardware information.
            // EncerrarGravarFirmware relies on this when it calls ExecuteOperation(0).
            switch (operacao)
            {
                default:
                    // Each case either loads its section and enables its set/get buttons, or
                    // disables them when isToBloquear is set. LimparDados always runs before a new
                    // section is loaded.
                    if (!isToBloquear)
                    {
                        LimparDados();
                        // Hardware management is the only section that clears isOcupado when it is
                        // opened.
                        isOcupado = false;

                        //Pega informações do equipamento
                        GetHardwareConcentrador();

                        //Permite o uso do gerenciamento de hardware
                        LiberarGerenciamentoHardware(true);
                    }
                    else
                        //Bloquear gerenciamento de hardware
                        LiberarGerenciamentoHardware(false);
                    break;
                case 1:
                    if (!isToBloquear)
                    {
                        LimparDados();

                        //Pega as configurações de combustíveis
                        GetTabelaDeCombustiveis();

                        //habilita os botões de set e get das configurações de Tabela de combustíveis
                        btnSetTabelaDeCombustiveis.IsEnabled = true;
                        btnGetTabelaDeCombustiveis.IsEnabled = true;
                    }
                    else
                    {
                        //Desabilita os botões de set e get das configurações de combustíveis
                        btnSetTabelaDeCombustiveis.IsEnabled = false;
                        btnGetTabelaDeCombustiveis.IsEnabled = false;
                    }
                    break;
                case 2:
                    if (!isToBloquear)
                    {
                        LimparDados();

                        //Pega as configurações do servidor SMTP
                        GetConfiguracaoEmail();

                        //Caso não seja master, impede que o usuario tenha acesso as configurações de SMTP
                        if (principal.Usuario.Tipo == Enumeracoes.ETipoUsuario.Master)
                        {
                            // Only a Master user may edit the SMTP server. Other users still get
                            // the configuration read but the panel stays disabled.
                            stpServidorSMTP.IsEnabled = true;
                            //habilita os botões de set e get das configurações do servidor SMTP
                            btnSetConfiguracoesSMTP.IsEnabled = true;
                            btnGetConfiguracoesSMTP.IsEnabled = true;
                        }
                        else
                            stpServidorSMTP.IsEnabled = false;
                    }
                    else
                    {
                        //Desabilita os botões de set e get das configurações do servidor SMTP
                        btnSetConfiguracoesSMTP.IsEnabled = false;
                        btnGetConfiguracoesSMTP.IsEnabled = false;
                    }
                    break;
                case 3:
                    if (!isToBloquear)
                    {
                        LimparDados();

                        //Pega os destinatários de emails do Posto
                        GetDestinatariosPosto();
                        //Pega os destinatários de emails da Técnica
                        GetDestinatariosTecnica();

                        //habilita os botões de set dos contatos da Técnica e do Posto
                        btnSetDestinatariosTecnica.IsEnabled = true;
                        btnSetDestinatariosPosto.IsEnabled = true;
                        //habilita os botões de get dos contatos da Técnica e do Posto
                        btnGetDestinatariosTecnica.IsEnabled = true;
                        btnGetDestinatariosPosto.IsEnabled = true;
                    }
                    else
                    {
                        //Desabilita os botões de set dos contatos da Técnica e do Posto
                        btnSetDestinatariosTecnica.IsEnabled = false;
                        btnSetDestinatariosPosto.IsEnabled = false;
                        //Desabilita os botões de get dos contatos da Técnica e do Posto
                        btnGetDestinatariosTecnica.IsEnabled = false;
                        btnGetDestinatariosPosto.IsEnabled = false;
                    }
                    break;
                case 4:
                    if (!isToBloquear)
                    {
                        LimparDados();

                        //Pega o horário de envio de totalizadores
                        GetHorarioEnvioTotais();

                        //habilita os botões de set e get do horário de envio de totalizadores
                        btnSetHorarioEnvioTotais.IsEnabled = true;
                        btnGetHorarioEnvioTotais.IsEnabled = true;
                    }
                    else
                    {
                        //Desabilita os botões de set e get do horário de envio de totalizadores
                        btnSetHorarioEnvioTotais.IsEnabled = false;
                        btnGetHorarioEnvioTotais.IsEnabled = false;
                    }
                    break;
                case 5:
                    // Tank gauge integration needs a protocol version of at least 1.31.0. The
                    // versions are compared as strings with CompareTo, not numerically.
                    if (!isToBloquear && concentrador != null && concentrador.Protocolo != null && concentrador.FmtProtocolo.CompareTo("1.31.0") >=0 )
                    {
                        LimparDados();

                        // When integration is turned off, the gauge buttons are disabled even
                        // though the protocol supports it.
                        if (principal.IntegrarMedidorTanque)
                        {
                            GetIntegracaoTanque();

                            //habilita os botões de set e get das configurações de medidores de tanque
                            btnSetIntegracao.IsEnabled = true;
                            btnGetIntegracao.IsEnabled = true;
                            btnCadastroTanques.IsEnabled = true;
                        }
                        else
                        {
                            btnSetIntegracao.IsEnabled = false;
                            btnGetIntegracao.IsEnabled = false;
                            btnCadastroTanques.IsEnabled = false;
                        }
                        // With protocol 1.50.0 or later and Produto_Id 5, the tank register button
                        // is enabled even when IntegrarMedidorTanque is off.
                        if (concentrador.FmtProtocolo.CompareTo("1.50.0") >= 0 && concentrador.Produto_Id == (int)Hiro.Enumeracoes.EProduto.Pipe)
                        {
                            btnCadastroTanques.IsEnabled = true;
                            GetServHT();
                        }
                    }
                    else
                    {
                        btnSetIntegracao.IsEnabled = false;
                        btnGetIntegracao.IsEnabled = false;
                        btnCadastroTanques.IsEnabled = false;
                    }
                    break;
                case 6:
                    // This case has no branch that disables the HiroFrota buttons when
                    // isToBloquear is set.
                    if (!isToBloquear)
                    {
                        LimparDados();

                        //Pega as configurações do serviço HiroFrota
                        GetHiroFrota();

                        btnSetHiroFrota.IsEnabled = true;
                        btnGetHiroFrota.IsEnabled = true;
                    }
                    break;

            }
        }

        /// <summary>
        /// Clona as configurações do Hiro.
        /// </summary>
        /// <returns>Mensagens com o resultado de cada configuração ou a mensagem de erro</returns>
        private string CloneConfiguracoesHiro()
        {
            // Each Set call appends its own line, so a failure in one section does not stop the
            // sections that follow it.
            StringBuilder strMessage = new StringBuilder();
            try
            {
                // A file without general settings resets the controller to the default fuel table,
                // SMTP, recipients and schedules, and assigns ID "1".
                if (!resultadoImportacao.ArquivoTemConfiguracao)//Caso o arquivo não tenha as configurações gerais do Hiro
                {
                    principal.IniciarConcentradorVazio();
                    principal.SetListaDeCombustiveisPadrao();
                    principal.SetConfiguraçõesSMTPPadrao();
                    principal.SetDestinatariosTecnicaPadrao();
                    principal.SetDestinatariosPostoPadrao();
                    principal.SetHorariosPadrao();
                    //Define o ID padrão
                    strID = "1";
                }
                else//Caso o arquivo contenha as configurações gerais do Hiro
                {
                    // The file claims to have settings but they could not be parsed. Nothing is
                    // written to the device in that case.
                    if (!resultadoImportacao.ConfiguracaoImportada)//Caso as configurações do Hiro não estejam setadas no arquivo.
                        return "Erro ao ler as configurações do concentrador do arquivo.";

                    //Salva o ID atual
                    strID = principal.Concentrador.ID.ToString();

                    // The radio and ticket options are copied from the file before SetRadio2
                    // applies them.
                    habRadio = principal.HabRadio;
                    TicketComLitros = principal.TicketComLitros;
                    TicketFrase = principal.TicketFrase;
                    TicketTipo = principal.TicketTipo;
                    SetRadio2();

                }
                // AlteracaoBombas marks that the device configuration has changed. isOcupado stays
                // true while the Set calls run.
                principal.AlteracaoBombas = true;
                isOcupado = true;
                // The auxiliary objects are filled here because the Set methods below read from
                // them, not from principal.
                concentrador.Combustiveis = principal.Combustiveis;

                //Cópia das configuração para objetos auxiliares
                configuracaoEmail = principal.Concentrador.ConfiguracaoEmail;
                lstDestinatariosTecnica = principal.Concentrador.DestinatariosTecnica;
                lstDestinatariosPosto = principal.Concentrador.DestinatariosPosto;
                lstHorarioEnvioTotais = principal.Concentrador.HorarioEnvioTotais;

                //Seta as configurações no equipamento
                strMessage.AppendLine(SetIDConcentrador() ? "ID configurado com sucesso." : "Falha ao configurar o ID.");
                strMessage.AppendLine(SetTabelaDeCombustiveis());
                strMessage.AppendLine(SetConfiguracaoEmail());
                strMessage.AppendLine(SetDestinatarioTecnica());
                strMessage.AppendLine(SetDestinatarioPosto());
                strMessage.AppendLine(SetHorarioEnvioTotais());

                isOcupado = false;
                return strMessage.ToString();
            }
            catch
            {
                // Any exception discards the messages gathered so far and returns this single line
                // instead. The busy flag is released, or the caller's waits would never end.
                isOcupado = false;
                return "Erro ao importar as configurações do Hiro.";
            }
        }

        private string CloneHiroFrota()
        {
            try
            {
                // With no fleet data in the file, the local data is reset to the default struct.
                // The empty string adds a blank line to the caller's summary.
                if (!resultadoImportacao.ArquivoTemFrota)
                {
                    principal.dadosHiroFrota = default(Hiro.Estruturas_de_Dados.SHiroFrota);
                    return "";
                }

                if (!resultadoImportacao.FrotaImportado)
                    return "Erro ao ler o registro de Hiro Frota.";

                // Only Sucesso counts as success. Any other device status is reported as a failure.
                if (principal.Comunicacao.SetHiroFrota(principal.dadosHiroFrota) != Hiro.Enumeracoes.EStatusComando.Sucesso)
                    return "Erro ao atualizar Hiro Frota no equipamento.";

                return "Hiro Frota salvo com sucesso.";
            }
            catch
            {
                return "Erro ao importar Hiro Frota.";
            }
        }

        /// <summary>
        /// Clona os medidores salvo em arquivo.
        /// </summary>
        /// <returns>Mensagem com o resultado da operação</returns>
        private string CloneMedidores()
        {
            // With no gauge record in the file, the tank list is emptied and Veeder integration is
            // turned off locally only; nothing is sent to the device.
            try
            {
                //Caso o arquivo não tenha o registro de integração de tanques
                if (!resultadoImportacao.ArquivoTemMedidor)
                {
                    principal.Tanques = new List<int>();
                    principal.bIntegraVeeder = false;
                    return "";
                }

                if (!resultadoImportacao.MedidorImportado)
                    return "Erro ao ler o registro de medidores do arquivo.";


                // The integration settings (interface and the four LAN IP octets) are sent before
                // the tank table. If they fail, the tank table is never sent.
                if (principal.Comunicacao.SetIntegracaoVeeder(principal.bIntegraVeeder, principal.iInterface, 
                    principal.iLanIP1, principal.iLanIP2, principal.iLanIP3, principal.iLanIP4) != Hiro.Enumeracoes.EStatusComando.Sucesso)
                    return "Erro ao enviar Medidores para o equipamento.";

                if (principal.Comunicacao.SetTabelaTanques(principal.Tanques) != Hiro.Enumeracoes.EStatusComando.Sucesso)
                    return "Erro ao enviar Tab.Tanques para o equipamento.";


                return "Medidores salvos com sucesso.";
            }
            catch
            {
                return "Erro ao importar os Medidores.";
            }
        }

        /// <summary>
        /// Clona o mapa de bombas salvo no arquivo.
        /// </summary>
        /// <returns>Mensagem com o resultado da operação</returns>
        private string CloneMapaDeBombas()
        {
            // A file without a pump map still proceeds with an empty list. The control is
            // refreshed from that empty list.
            try
            {
                //Caso o arquivo não tenha mapa de bombas cadastrados 
                if (!resultadoImportacao.ArquivoTemMapa)
                {
                    principal.Bombas = new List<Bomba>();
                }
                else if (!resultadoImportacao.MapaImportado)//Caso o mapa de bombas do arquivo esteja incorreto.
                    return "Erro ao ler o mapa de bombas do arquivo.";

                principal.SetBombasControl();

                // The map is written to the device only when the channels and nozzles validate.
                // Either way, the method reports success.
                if (principal.ValidarCanaisEBicos())
                {
                    // ShowDialog blocks until the write window closes, so the pump map is written
                    // before the next clone step begins.
                    WinOperacao winOperacao = new WinOperacao(Enumeracoes.EOperacao.GravarMapaDeBombasSemFeedBack);
                    winOperacao.ShowDialog();
                }

                principal.AlteracaoBombas = true;

                return "Mapa de bombas salvo com sucesso.";
            }
            catch
            {
                return "Erro ao importar o mapa de bombas.";
            }
        }
        /// <summary>
        /// Clona a lista de cartões salva no arquivo.
        /// </summary>
        /// <returns>Mensagem com o resultado da operação</returns>
        private string CloneListaDeCartoes()
        {
            // A file without cards clears the local list. The device registers are deleted below
            // in either case.
            try
            {
                //Caso o arquivo não tenha cartões cadastrados 
                if (!resultadoImportacao.ArquivoTemCartoes)
                {
                    principal.Cartoes.Clear();
                }
                else if (!resultadoImportacao.CartoesImportados)//Caso os cartões do arquivo esteja incorretos.
                    return "Erro ao ler o cadastro de cartões do arquivo.";

                // All four card types are deleted before writing, so the device ends up holding
                // only the cards from the file. The return values of these deletes are not
                // checked.
                principal.Comunicacao.DeletaRegistroDeCartao(Hiro.Enumeracoes.ETipoCartao.Apropriacao);
                principal.Comunicacao.DeletaRegistroDeCartao(Hiro.Enumeracoes.ETipoCartao.AtendimentoCartao);
                principal.Comunicacao.DeletaRegistroDeCartao(Hiro.Enumeracoes.ETipoCartao.Cortesia);
                principal.Comunicacao.DeletaRegistroDeCartao(Hiro.Enumeracoes.ETipoCartao.Bloqueio);

                // With an empty list, only the deletions above take effect and the device is left
                // without cards.
                if (principal.Cartoes != null && principal.Cartoes.Count > 0)
                {
                    WinOperacao winOperacao = new WinOperacao(Enumeracoes.EOperacao.GravarCartoesNoConcentradorSemFeedBack);
                    winOperacao.ShowDialog();
                }
                return "Lista de cartões salva com sucesso.";
            }
            catch
            {
                return "Erro ao importar a lista de cartões.";
            }
        }
        /// <summary>
        /// Clona a lista de frentistas salva no arquivo.
        /// </summary>
        /// <returns>Mensagem com o resultado da operação</returns>
        private string CloneListaDeFrentistas()
        {
            // A file without attendants clears the local list. The empty list is then saved, which
            // removes the attendants on the device.
            try
            {
                //Caso o arquivo não tenha frentistas cadastrados 
                if (!resultadoImportacao.ArquivoTemFrentistas)
                {
                    principal.Frentistas.Clear();
                }
                else if (!resultadoImportacao.FrentistasImportados)//Caso os frentistas do arquivo esteja incorretos.
                    return "Erro ao ler o cadastro de frentistas do arquivo.";

                //Salva os frentistas no equipamento.
                principal.SalvarCadastroDeFrentistas();

                return "Cadastro de frentistas salvo com sucesso.";
            }
            catch
            {
                return "Erro ao importar a lista de frentistas.";
            }
        }
        /// <summary>
        /// Janela para a seleção do arquivo a ser transferido para memória do concentrador.
        /// </summary>
        private void GetArquivoDeFirmware()
        {
            // Only .BIN files can be selected. Cancelling the dialog clears both the path and the
            // displayed name.
            try
            {
                //abre o diálogo do windows para selecionar o arquivo de firmware.
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                //filtra o tipo de arquivo selecionável
                dlg.Filter = "Arquivos de Firmware|*.BIN";
                //Mostra a janela para a seleção do arquivo de firmware
                if (dlg.ShowDialog().Value)
                {
                    //pega o caminho completo e o nome do arquivo de firmware selecionado
                    strFullPath = dlg.FileName;
                    // The full path is split on '\\' and the last segment is shown, so the text
                    // box holds only the file name.
                    string[] strName = strFullPath.Split(new char[] { '\\' });
                    //mostra somente o nome do arquivo de firmware selecionado
                    txtCaminhoDoArquivo.Text = strName[strName.Length - 1];
                }
                else//caso o usuário não selecione o arquivo de firmware mostra a mensagem e limpa o caminho completo.
                {
                    txtCaminhoDoArquivo.Text = string.Empty;
                    strFullPath = string.Empty;
                    MessageBox.Show("Nenhum arquivo selecionado.", "Gravar Firmware", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception e)
            {
                if (isFechando)
                    return; //Não executa nada pois a tela foi fechada

                string msg;
                if (e.Message.Contains("Erro:"))
                    msg = e.Message;
                else
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao localizar arquivo de firmware", this.GetType().Namespace, this.GetType().ToString(), "GetArquivoDeFirmware");
                // On error, the path is cleared so that a stale file cannot be sent later.
                txtCaminhoDoArquivo.Text = string.Empty;
                strFullPath = string.Empty;
                throw new Exception(msg);
            }
        }
        /// <summary>
        /// Prepara o ambiente para o envio do novo firmware.
        /// </summary>
        private void EncerrarGravarFirmware()
        {
            // Clearing isSendingFirmware ends the packet loop in SendPacoteFirmware at its next
            // check.
            isSendingFirmware = false;
            principal.AlteracaoBombas = false;
            wasLoadedNewFirmware = false;
            // Returns the window to the hardware management view, which is the default case.
            ExecuteOperation(0);
        }
        /// <summary>
        /// Realiza o download do firmware na memória do concentrador.
        /// </summary>
        private void ConfirmarDownloadFirmware()
        {
            try
            {
                // The file is opened here only to prove it exists and is readable before the UI
                // and worker are set up. The worker reopens it by path.
                using (FileStream fs = File.OpenRead(strFullPath))
                {
                    // The progress bar must be the second item in the status bar, because
                    // SendPacoteFirmware updates Items[1] by index.
                    stbStatusOperacao.Items.Clear();
                    System.Windows.Controls.Label lbl = new System.Windows.Controls.Label { FontSize = 8.0, Content = "Baixando firmware..." };
                    stbStatusOperacao.Items.Add(lbl);

                    int fileLength = (int)fs.Length;
                    // Cria uma barra de progresso 
                    System.Windows.Controls.ProgressBar pro = new System.Windows.Controls.ProgressBar { Width = 225, Height = 20, Minimum = 0, Maximum = 100, Value = 0, Foreground = System.Windows.Media.Brushes.Indigo, Background = System.Windows.Media.Brushes.White };
                    stbStatusOperacao.Items.Add(pro); // Mostra a barra de progresso
                    // This flag must be set before the worker starts, because the send loop runs
                    // only while it is true.
                    isSendingFirmware = true;

                    // workerFirmware is kept in a field, unlike the other workers, so it stays
                    // reachable while the firmware is being sent.
                    workerFirmware = new BackgroundWorker { WorkerSupportsCancellation = true };
                    workerFirmware.DoWork += new DoWorkEventHandler(worker_RunWorkerSetFirmware);
                    workerFirmware.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerSetFirmwareCompleted);
                    workerFirmware.RunWorkerAsync();

                }
            }
            catch (Exception e)
            {
                if (isFechando)
                    return; //Não executa nada pois a tela foi fechada

                string msg;
                if (e.Message.Contains("Erro:"))
                    msg = e.Message;
                else
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao gravar novo firmware.", this.GetType().Namespace, this.GetType().ToString(), "ConfirmarDownloadFirmware");
                throw new Exception(msg);
            }
        }
        /// <summary>
        /// Inicia a execução do novo firmware no concentrador.
        /// </summary>
        private void ExecuteFirmware()
        {
            try
            {
                stbStatusOperacao.Items.Clear();
                System.Windows.Controls.Label lbl = new System.Windows.Controls.Label { FontSize = 8.0, Content = "Iniciando firmware..." };
                stbStatusOperacao.Items.Add(lbl);

                // Cria uma barra de progresso caso a operação trave a tela
                System.Windows.Controls.ProgressBar pro = new System.Windows.Controls.ProgressBar { Width = 225, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(pro); // Mostra a barra de progresso

                // Cancellation is disabled; once the execute command has started, it runs to
                // completion.
                BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = false };
                //Método a ser executado
                worker.DoWork += new DoWorkEventHandler(worker_RunWorkerExecuteFirmware);
                //Método a ser executado após DoWork finalizado
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerExecuteFirmwareCompleted);
                worker.RunWorkerAsync();
            }
            catch (Exception e)
            {
                if (isFechando)
                    return; //Não executa nada pois a tela foi fechada

                string msg;
                if (e.Message.Contains("Erro:"))
                    msg = e.Message;
                else
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao gravar novo firmware.", this.GetType().Namespace, this.GetType().ToString(), "ExecuteFirmware");
                throw new Exception(msg);
            }
        }
        /// <summary>
        /// Verifica o resultado das operações desenvolvidas no equipamento.
        /// </summary>
        /// <param name="result">Resultado da operação</param>
        private bool VerificaResultado(Hiro.Enumeracoes.EStatusGravacaoFirmware result)
        {
            try
            {
                // Anything other than ACK_OK shows the mapped error text and returns false, so
                // callers only need to test the bool.
                if (result != Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK)
                {
                    MessageBox.Show(VerificaErro(result), "Gravar Firmware", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Verifica o erro retornado pelo equipamento
        /// </summary>
        /// <param name="result">Erro a ser analisado</param>
        /// <returns>mensagem de erro</returns>
        private string VerificaErro(Hiro.Enumeracoes.EStatusGravacaoFirmware result)
        {
            try
            {
                // Each known device status maps to a user message. Unknown statuses fall back to
                // the generic recording error.
                switch (result)
                {
                    case Hiro.Enumeracoes.EStatusGravacaoFirmware.TamanhoArquivoExcedido:
                        {
                            return "O tamanho do arquivo é maior do que o suportado pela memória. \nReinicie a operação.";
                        }
                    case Hiro.Enumeracoes.EStatusGravacaoFirmware.MemoriaNaoInicializada:
                        {
                            return "O ponteiro de memória não foi inicializado. \nReinicie a operação.";
                        }
                    case Hiro.Enumeracoes.EStatusGravacaoFirmware.MemoriaCheia:
                        {
                            return "A memória esta cheia. \nReinicie a operação.";
                        }
                    case Hiro.Enumeracoes.EStatusGravacaoFirmware.ErroDeContinuidade:
                        {
                            return "Houve perda de pacotes durante o envio. \nReinicie a operação.";
                        }
                    case Hiro.Enumeracoes.EStatusGravacaoFirmware.ErroGravacaoMemoria:
                        {
                            return "Erro ao efetuar a gravação do firmware na memória. \nReinicie a operação.";
                        }
                    case Hiro.Enumeracoes.EStatusGravacaoFirmware.MemoriaVazia:
                        {
                            return "Não existe aplicativo novo na memória. \nFaça o envio do novo firmware para o concentrador.";
                        }
                    case Hiro.Enumeracoes.EStatusGravacaoFirmware.TamanhoArquivoIncorreto:
                        {
                            return "O tamanho do arquivo recebido era diferente do tamanho inicialmente informado. \nReinicie a operação.";
                        }
                    default:
                        return "Erro durante a gravação do novo firmware. \nReinicie a operação.";
                }
            }
            catch (Exception e)
            {
                if (isFechando)
                    return ""; //Não executa nada pois a tela foi fechada

                throw e;
            }
        }

        /// <summary>
        /// Executa o procedimento para a gravação de firmware em memória no concentrador
        /// </summary>
        /// <param name="path">Caminho para localizar o arquivo de firmware </param>
        public Hiro.Enumeracoes.EStatusGravacaoFirmware GravarFirmware(string path)
        {
            try
            {
                // The pessimistic default is returned unless every stage reports ACK_OK.
                Hiro.Enumeracoes.EStatusGravacaoFirmware resultado = Hiro.Enumeracoes.EStatusGravacaoFirmware.ErroGravacaoMemoria;
                //Inicia a gravação de firmware
                if (VerificaResultado(StartGravacaoFirmware(path)))
                {
                    // The 5.5 s wait gives every controller time to prepare for incoming packets.
                    // Sending earlier may cause packets to be lost.
                    Thread.Sleep(5500); // Aguarda o encerramento da montagem do pacote de dados no concentrador em todos os seus controladores.
                    // A cancellation during the wait returns ACK_OK without sending any packets or
                    // showing a message.
                    if (!isSendingFirmware)
                        return Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK;
                    //Faz o envio dos pacotes de dados do firmware para o concentrador
                    if (VerificaResultado(SendPacoteFirmware(path)))
                    {
                        if (!isSendingFirmware)
                            return Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK;
                        // The 1 s wait lets the master controller finish assembling the last
                        // packet before the stop command is sent.
                        Thread.Sleep(1000); // Aguarda o encerramento da montagem do pacote de dados no concentrador em seu controlador mestre.
                        //Faz a tentativa de encerrar a comunicação
                        int i = 0;
                        // The stop command is tried up to four times and stops at the first
                        // ACK_OK. Only the last result is checked.
                        do
                        {
                            resultado = StopGravacaoFirmware();
                            i++;
                        } while ((resultado != Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK) && i < 4);
                        if (VerificaResultado(resultado))
                        {
                            // A successful upload leaves the new firmware stored but not running;
                            // it starts only through Executar Firmware.
                            MessageBox.Show("O novo firmware foi carregado com sucesso. \nPara iniciar o novo firmware clique no botão Executar Firmware.", "Gravar Firmware", MessageBoxButton.OK);
                            return Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK;
                        }
                    }
                }
                return Hiro.Enumeracoes.EStatusGravacaoFirmware.ErroGravacaoMemoria;
            }
            catch (Exception e)
            {
                if (isFechando)
                    return Hiro.Enumeracoes.EStatusGravacaoFirmware.CanceladoUsuario; //Não executa nada pois a tela foi fechada

                string msg;
                if (e.Message.Contains("Erro:"))
                    msg = e.Message;
                else
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao gravar firmware do concentrador", this.GetType().Namespace, this.GetType().ToString(), "GravarFirmware");
                throw new Exception(msg);
            }
        }
        /// <summary>
        /// Chama a função da DLL para iniciar a gravação do novo firmware
        /// </summary>
        /// <param name="strFullPath">Caminho para localizar o arquivo de firmware</param>
        /// <returns>resultado da operação realizada na DLL</returns>
        private Hiro.Enumeracoes.EStatusGravacaoFirmware StartGravacaoFirmware(string strFullPath)
        {
            try
            {
                // The file length is sent up front. The device compares it with the bytes it
                // receives, which is where TamanhoArquivoIncorreto comes from.
                FileInfo info = new FileInfo(strFullPath);
                return principal.Comunicacao.StartGravacaoFirmware(info.Length);
            }
            catch (Exception e)
            {
                if (isFechando)
                    return Hiro.Enumeracoes.EStatusGravacaoFirmware.CanceladoUsuario; //Não executa nada pois a tela foi fechada

                string msg;
                if (e.Message.Contains("Erro:"))
                    msg = e.Message;
                else
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao iniciar a gravação do novo firmware. Reinicie a operação", this.GetType().Namespace, this.GetType().ToString(), "StartGravacaoFirmware");
                // Errors here are shown to the user and turned into a status rather than thrown,
                // so GravarFirmware simply sees a failure.
                MessageBox.Show(msg, "Gravar firmware", MessageBoxButton.OK, MessageBoxImage.Error);
                return Hiro.Enumeracoes.EStatusGravacaoFirmware.ErroGravacaoMemoria;
            }
        }
        /// <summary>
        /// Realiza o envio do novo firmware para o concentrador atualizador.
        /// </summary>
        /// <param name="strFullPath">Caminho do arquivo .bin</param>
        private Hiro.Enumeracoes.EStatusGravacaoFirmware SendPacoteFirmware(string strFullPath)
        {
            try
            {
                // The port is opened once for the whole transfer. The finally block closes it on
                // every exit path.
                principal.Comunicacao.AbrirComunicacaoPorta();
                // Packet payload size depends on the link: 48 bytes on serial, 184 on GPRS or UDP,
                // and 200 otherwise (for example USB).
                int maxByte = 200;
                if (principal.Comunicacao.TipoComunicacao == Hiro.Enumeracoes.ETipoComunicacao.SERIAL)
                    maxByte = 48;
                else if (principal.Comunicacao.TipoComunicacao == Hiro.Enumeracoes.ETipoComunicacao.GPRS || principal.Comunicacao.TipoComunicacao == Hiro.Enumeracoes.ETipoComunicacao.UDP)
                    maxByte = 184;

                using (FileStream fs = File.OpenRead(strFullPath))
                {
                    // The length is cast to int, so the file must stay under 2 GB.
                    int fileLength = (int)fs.Length;
                    int bufferLength = maxByte;

                    int numeroPacote = 0;
                    int i = 0;
                    int j = 0;

                    int numTentativas;
                    // USB gets 3 attempts per packet; serial and all other links get 7.
                    switch (principal.Comunicacao.TipoComunicacao)
                    {
                        case Hiro.Enumeracoes.ETipoComunicacao.USB:
                            numTentativas = 3;
                            break;
                        case Hiro.Enumeracoes.ETipoComunicacao.SERIAL:
                            numTentativas = 7;
                            break;
                        default:
                            numTentativas = 7;
                            break;
                    }

                    //Define a quantidade de linhas serão exibidas ao usuario na ProgressBar.
                    int numLinhas = (fileLength / bufferLength) + (fileLength % bufferLength > 0 ? 1 : 0);
                    // This gives packets per one percent of the bar, also rounded up. For 209
                    // packets that is 2 + 1 = 3, so the bar advances every 3 packets.
                    int numLinhasParcial = (numLinhas / 100) + (numLinhas % 100 > 0 ? 1 : 0);

                    //envia para o equipamento enquanto existir bytes a serem transferidos
                    while (fileLength > 0 && isSendingFirmware)
                    {
                        //Limita a quantidade de bytes a serem transferidos
                        int size = fileLength > bufferLength ? bufferLength : fileLength;

                        //Carrega um pacote de dados do arquivo selecionado
                        byte[] buff = new byte[size];
                        // A zero-byte read before fileLength reaches zero means the file is
                        // shorter than its reported length, so the transfer aborts.
                        int read = fs.Read(buff, 0, size);
                        //Verifica se o arquivo encerrou
                        if (read == 0)
                        {
                            return Hiro.Enumeracoes.EStatusGravacaoFirmware.ErroGravacaoMemoria;
                        }
                        //Remove a quantidade de dados transferidos para o equipamento
                        fileLength = fileLength - read;

                        // Retries resend the same buffer with the same packet number, so the
                        // device can discard duplicates.
                        int tentativas = 0;
                        bool bReenvio = false;
                        Hiro.Enumeracoes.EStatusGravacaoFirmware resultado = Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK;
                        do
                        {
                            if (isFechando || !isSendingFirmware)
                                break;
                            // Cancellation is checked before each attempt, so a closing window or
                            // EncerrarGravarFirmware stops the retries at once.
                            resultado = principal.Comunicacao.SendPacoteFirmware(buff, numeroPacote, bReenvio);
                            tentativas++;
                            // The resend flag is cleared after each send and set again only for
                            // failures other than ACK_ERRO. That makes the next attempt go out
                            // marked as a resend.
                            bReenvio = false;
                            if (resultado == Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_ERRO)
                            {
                                //ACK erro
                            }
                            else if (resultado != Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK)
                            {
                                bReenvio = true;
                                // On GPRS or UDP, the device is reset once the attempts reach
                                // numTentativas - 1. With 7 attempts, the reset happens after the
                                // sixth failure, leaving one last try.
                                if ((tentativas >= numTentativas - 1) && (principal.Comunicacao.TipoComunicacao == Hiro.Enumeracoes.ETipoComunicacao.GPRS
                                    || principal.Comunicacao.TipoComunicacao == Hiro.Enumeracoes.ETipoComunicacao.UDP))
                                {
                                    principal.Comunicacao.ResetDevice();
                                }
                            }

                        } while (resultado != Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK && tentativas < numTentativas);

                        // A cancelled packet reports CanceladoUsuario, not an error, so no failure
                        // message is shown.
                        if (isFechando || !isSendingFirmware)
                            return Hiro.Enumeracoes.EStatusGravacaoFirmware.CanceladoUsuario; //Não executa nada pois a tela foi fechada
                        // A packet that is still not ACK_OK after all attempts ends the whole
                        // transfer with the device's status.
                        if (resultado != Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK)
                        {
                            return resultado;
                        }

                        //Atualiza a barra de progresso a cada 1% enviado.
                        if ((i = i + 1) == numLinhasParcial)
                        {
                            // j counts the percent steps and is capped by the final assignment of
                            // 100 below. Items[1] depends on the order in which
                            // ConfirmarDownloadFirmware added the controls.
                            SetarValorDaPropriedadeDoControle((System.Windows.Controls.ProgressBar)stbStatusOperacao.Items[1], "Value", ((j = j + 1)));
                            i = 0;
                        }

                        //Armazena o numero sequencial de pacotes do firmware
                        if ((numeroPacote = numeroPacote + 1) > 255)
                        {
                            numeroPacote = 0;
                        }

                    }
                    // The bar is forced to 100, because rounding up in numLinhasParcial can leave
                    // j short of 100.
                    SetarValorDaPropriedadeDoControle((System.Windows.Controls.ProgressBar)stbStatusOperacao.Items[1], "Value", (100));
                    return Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK;
                }
            }
            catch (Exception e)
            {
                if (isFechando)
                    return Hiro.Enumeracoes.EStatusGravacaoFirmware.CanceladoUsuario; //Não executa nada pois a tela foi fechada

                string msg;
                if (e.Message.Contains("Erro:"))
                    msg = e.Message;
                else
                    msg = operacoes.GetMensagemDeErro(e, "Erro durante a gravação do novo firmware. Reinicie a operação", this.GetType().Namespace, this.GetType().ToString(), "SendPacoteFirmware");
                MessageBox.Show(msg, "Gravar firmware", MessageBoxButton.OK, MessageBoxImage.Error);
                return Hiro.Enumeracoes.EStatusGravacaoFirmware.ErroGravacaoMemoria;
            }
            finally
            {
                // Runs on success, error and cancellation alike, so the port is never left open
                // after the transfer.
                principal.Comunicacao.FecharComunicacaoPorta();
            }
        }
        /// <summary>
        /// Chama a função da DLL para finalizar a gravação do novo firmware
        /// </summary>
        /// <returns>resultado da operação realizada na DLL</returns>
        private Hiro.Enumeracoes.EStatusGravacaoFirmware StopGravacaoFirmware()
        {
            try
            {
                // Failures come back as a status, so the retry loop in GravarFirmware can call
                // this again.
                return principal.Comunicacao.StopGravacaoFirmware();
            }
            catch (Exception e)
            {
                if (isFechando)
                    return Hiro.Enumeracoes.EStatusGravacaoFirmware.CanceladoUsuario; //Não executa nada pois a tela foi fechada

                string msg;
                if (e.Message.Contains("Erro:"))
                    msg = e.Message;
                else
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao encerrar a gravação do novo firmware. Reinicie a operação", this.GetType().Namespace, this.GetType().ToString(), "StopGravacaoFirmware");
                MessageBox.Show(msg, "Gravar firmware", MessageBoxButton.OK, MessageBoxImage.Error);
                return Hiro.Enumeracoes.EStatusGravacaoFirmware.ErroGravacaoMemoria;
            }
        }

        /// <summary>
        /// Chama a função da DLL para executar o novo firmware
        /// </summary>
        /// <returns>resultado da operação realizada na DLL</returns>
        private Hiro.Enumeracoes.EStatusGravacaoFirmware ExecuteNewFirmware()
        {
            try
            {
                // The 500 ms wait gives the device a pause before the execute command is sent.
                Thread.Sleep(500);
                bool repeat = true;
                int tentativa = 0;
                Hiro.Enumeracoes.EStatusGravacaoFirmware resultado = Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_ERRO;
                // The window is locked before execution because the controller restarts and cannot
                // be used meanwhile.
                BloquearJanelaConcentrador();
                do
                {
                    // The inner loop repeats only while the device answers ACK_ERRO. The outer
                    // loop allows up to three rounds for any other status that is not ACK_OK.
                    do
                    {
                        resultado = principal.Comunicacao.ExecuteFirmware();
                        if (resultado != Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_ERRO)
                        {
                            repeat = false;
                        }
                    } while (repeat);
                    tentativa++;
                } while (resultado != Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK && tentativa < 3);
                Thread.Sleep(500); //Delay para receber o ack do concentrador
                // The port is closed before the controller restarts under the new firmware.
                principal.Comunicacao.FecharComunicacaoPorta();
                Thread.Sleep(1000);
                if (VerificaResultado(resultado))
                {
                    // The 26 s wait covers the controller's reboot, so the success message appears
                    // only after the device is back.
                    Thread.Sleep(26000);//Delay para o concentrador reinicializar.
                    MessageBox.Show("O novo firmware foi inicializado com sucesso", "Inicializar Firmware", MessageBoxButton.OK);
                    return Hiro.Enumeracoes.EStatusGravacaoFirmware.ACK_OK;
                }
                return Hiro.Enumeracoes.EStatusGravacaoFirmware.ErroGravacaoMemoria;
            }
            catch (Exception e)
            {
                if (isFechando)
                    return Hiro.Enumeracoes.EStatusGravacaoFirmware.CanceladoUsuario; //Não executa nada pois a tela foi fechada

                string msg;
                if (e.Message.Contains("Erro:"))
                    msg = e.Message;
                else
                    msg = operacoes.GetMensagemDeErro(e, "Erro ao iniciar o novo firmware. Reinicie a operação", this.GetType().Namespace, this.GetType().ToString(), "ExecuteFirmwareTest");
                MessageBox.Show(msg, "Gravar firmware", MessageBoxButton.OK, MessageBoxImage.Error);
                return Hiro.Enumeracoes.EStatusGravacaoFirmware.ErroGravacaoMemoria;
            }
        }

        #endregion
    }
}
