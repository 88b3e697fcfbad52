/*
 * Reads and writes the concentrador's settings for the configuration window: fuel table, e-mail
 * server, recipients, totals send times, tank gauges, Hiro Frota, radio and printer tests. Click
 * handlers on the UI thread copy control values into window fields, then start a BackgroundWorker
 * through IniciarLeitura or IniciarEnvio, which shows a status label and progress bar. The read
 * and write methods call principal.Comunicacao, fetch the concentrador object on first use with
 * GetVersaoConcentrador, store results in the window fields and in that object, and fill controls
 * through SetarValorDaPropriedadeDoControle. Failures are rethrown as one Exception and shown by
 * MostrarErro, and are dropped while isFechando is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FensaZo.Classes;
using FensaZo.Enumeracoes;
using Hiro.Classes;
using Hiro.Enumeracoes;
using Hiro.Estruturas_de_Dados;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinConcentrador.xaml
    /// </summary>
    public partial class WinConcentrador : Window
    {
        #region Métodos

        #region Tabela de Combustíveis

        /// <summary>
        /// Método responsável por buscar os combustíveis do concentrador
        /// </summary>
        private void GetTabelaDeCombustiveis2()
        {
            // The catch below turns any failure into one Exception. A message that already
            // contains "Erro:" is kept as is; any other message is built by
            // operacoes.GetMensagemDeErro from the operation text, namespace, type and method
            // name. While the window is closing (isFechando) the error is dropped and the method
            // just returns. The other read and write methods here repeat this pattern.
            try
            {
                BloquearJanelaConcentrador();
                // Caso não exista uma instância para o concentrador, executar o método GetVersaoConcentrador.
                if (concentrador == null)
                    concentrador = principal.Comunicacao.GetVersaoConcentrador();
                // concentrador stays null when GetVersaoConcentrador gets no answer, so the table
                // is read only inside this branch; otherwise the warning in the else branch is
                // shown and nothing changes.
                if (concentrador != null)
                {
                    // Entries are collected in a new list and published only after all of them
                    // have been read.
                    List<SCombustivel> combustiveis = new List<SCombustivel>();
                    // Codes 1 to 15 are read, giving exactly 15 entries, one for each text box and
                    // group combo filled below; index i - 1 of the list holds code i.
                    for (int i = 1; i < 16; i++)
                    {
                        // Tabela de combustível HT somente se for XE HT
                        SCombustivel combustivel = concentrador.Produto_Id == (int)EProduto.Pipe ? principal.Comunicacao.GetTipoCombustivelHT(i) : principal.Comunicacao.GetTipoCombustivel(i);
                        // The first unreadable code stops the whole read: principal.Combustiveis
                        // and concentrador.Combustiveis keep their old values and no control is
                        // changed, so the screen never shows a partial table.
                        if (combustivel == null || combustivel.ErroLeitura)
                        {
                            MessageBox.Show("Não foi possível ler a tabela de combustíveis do concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        combustiveis.Add(combustivel);
                    }
                    // The same list instance goes to principal and to concentrador;
                    // SetTabelaDeCombustiveis later sends principal.Combustiveis.
                    principal.Combustiveis = combustiveis;
                    concentrador.Combustiveis = combustiveis;

                    TextBox[] txtCombustiveis = { txtCombustivel1, txtCombustivel2, txtCombustivel3, txtCombustivel4, txtCombustivel5, txtCombustivel6, txtCombustivel7, txtCombustivel8, txtCombustivel9, txtCombustivel10, txtCombustivel11, txtCombustivel12, txtCombustivel13, txtCombustivel14, txtCombustivel15 };
                    ComboBox[] cbGrupos = { cbGrpCb1, cbGrpCb2, cbGrpCb3, cbGrpCb4, cbGrpCb5, cbGrpCb6, cbGrpCb7, cbGrpCb8, cbGrpCb9, cbGrpCb10, cbGrpCb11, cbGrpCb12, cbGrpCb13, cbGrpCb14, cbGrpCb15 };
                    // Entry i fills control i + 1: combustiveis[0], code 1, goes to
                    // txtCombustivel1 and cbGrpCb1. Grupo is used directly as the combo's
                    // SelectedIndex, so group 0 selects the first item and group 2 the third.
                    for (int i = 0; i < 15; i++)
                    {
                        SetarValorDaPropriedadeDoControle(txtCombustiveis[i], "Text", combustiveis[i].Descricao);
                        SetarValorDaPropriedadeDoControle(cbGrupos[i], ComboBox.SelectedIndexProperty.Name, combustiveis[i].Grupo);
                    }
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
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao ler a tabela de combustíveis do concentrador", GetType().Namespace, GetType().ToString(), "GetTabelaDeCombustiveis2");
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Método responsável por gravar a tabela de combustíveis (principal.Combustiveis) no concentrador
        /// </summary>
        private string SetTabelaDeCombustiveis()
        {
            // Every fuel is sent even after a failure; isErro only records that at least one
            // SetTipoCombustivel did not return Sucesso. The result reads "com sucesso." only when
            // all were accepted, which includes an empty list where nothing is sent.
            bool isErro = false;
            try
            {
                BloquearJanelaConcentrador();
                // A null principal.Combustiveis makes the foreach throw, and that goes through the
                // catch below.
                foreach (SCombustivel combustivel in principal.Combustiveis)
                {
                    if (principal.Comunicacao.SetTipoCombustivel(combustivel) != EStatusComando.Sucesso)
                        isErro = true;
                }
                return "Tabela de combustíveis configurada " + (isErro ? "com Erros." : "com sucesso.");
            }
            catch (Exception err)
            {
                // Returns an empty string, not a status message, when the window is closing.
                if (isFechando)
                    return "";
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao setar tabela de combustíveis", GetType().Namespace, GetType().ToString(), "SetTabelaDeCombustiveis");
                throw new Exception(mensagem);
            }
        }

        #endregion

        #region Configuração de Email

        /// <summary>
        /// Método responsável por buscar as configurações de email do concentrador com thread e progressBar
        /// </summary>
        private void GetConfiguracaoEmail()
        {
            // Starts the read on a BackgroundWorker with worker_RunWorkerGetConfiguracaoEmail as
            // DoWork; worker_RunWorkerCompleted runs at the end, and errors raised during the read
            // reach it rather than this method.
            IniciarLeitura(worker_RunWorkerGetConfiguracaoEmail, "Buscando configurações de email...", "Erro ao ler as configurações de envio de email do concentrador", "GetConfiguracaoEmail");
        }

        /// <summary>
        /// Método responsável por buscar as configurações de email do concentrador
        /// </summary>
        private void GetConfiguracaoEmail2()
        {
            try
            {
                BloquearJanelaConcentrador();
                if (concentrador == null)
                    concentrador = principal.Comunicacao.GetVersaoConcentrador();
                // configuracao starts empty and is filled by reference. With no concentrador the
                // && skips the call, so a missing device and a non-Sucesso status lead to the same
                // warning with no field changed.
                SConfiguracaoEmail configuracao = new SConfiguracaoEmail();
                if (concentrador != null && principal.Comunicacao.GetConfiguracaoEmail(ref configuracao) == EStatusComando.Sucesso)
                {
                    // configuracaoEmail, which SetConfiguracaoEmail sends, and
                    // concentrador.ConfiguracaoEmail both take the value just read before the
                    // controls are filled.
                    configuracaoEmail = configuracao;
                    concentrador.ConfiguracaoEmail = configuracao;
                    // For the port, a stored "0587" shows as "587", a null Porta shows empty, and
                    // "0" or "000" also become empty because every leading zero is trimmed.
                    SetarValorDaPropriedadeDoControle(txtEnderecoServidor, "Text", configuracao.Endereco);
                    // A porta é gravada com um "0" à esquerda (CarregarConfiguracaoEmail).
                    SetarValorDaPropriedadeDoControle(txtPortaServidor, "Text", (configuracao.Porta ?? "").TrimStart('0'));
                    SetarValorDaPropriedadeDoControle(txtUsuarioServidor, "Text", configuracao.Usuario);
                    SetarValorDaPropriedadeDoControle(txtSenhaServidor, "Text", configuracao.Senha);
                    SetarValorDaPropriedadeDoControle(txtIdentificacaoPosto, "Text", configuracao.IdentificacaoPosto);
                    // Autenticacao is written to the check box's IsChecked by property name.
                    SetarValorDaPropriedadeDoControle(chbAutenticacao, ToggleButton.IsCheckedProperty.Name, configuracao.Autenticacao);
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
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao ler as configurações de envio de email do concentrador", GetType().Namespace, GetType().ToString(), "GetConfiguracaoEmail2");
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Método responsável por gravar as configurações de email (configuracaoEmail) no concentrador
        /// </summary>
        private string SetConfiguracaoEmail()
        {
            try
            {
                BloquearJanelaConcentrador();
                // A rejected command gives the failure text as a return value; only exceptions go
                // through the catch.
                if (principal.Comunicacao.SetConfiguracaoEmail(configuracaoEmail) != EStatusComando.Sucesso)
                    return "Falha ao configurar o servidor de email.";
                return "Servidor de email configurado com sucesso.";
            }
            catch (Exception err)
            {
                if (isFechando)
                    return "";
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao setar configurações de envio de email", GetType().Namespace, GetType().ToString(), "SetConfiguracaoEmail");
                throw new Exception(mensagem);
            }
        }

        #endregion

        #region Destinatários

        /// <summary>
        /// Método responsável por buscar os destinatários do posto com thread e progressBar
        /// </summary>
        private void GetDestinatariosPosto()
        {
            // Same worker setup as GetConfiguracaoEmail, with the posto recipients handler as
            // DoWork.
            IniciarLeitura(worker_RunWorkerGetDestinatariosPosto, "Buscando destinatários do posto...", "Erro ao ler destinatários posto do concentrador", "GetDestinatariosPosto");
        }

        /// <summary>
        /// Método responsável por buscar os destinatários da técnica com thread e progressBar
        /// </summary>
        private void GetDestinatariosTecnica()
        {
            // Same worker setup, with the técnica recipients handler as DoWork.
            IniciarLeitura(worker_RunWorkerGetDestinatariosTecnica, "Buscando destinatários da técnica...", "Erro ao ler destinatários técnicos do concentrador", "GetDestinatariosTecnica");
        }

        /// <summary>
        /// Método responsável por buscar os destinatários do posto (tipo 'P')
        /// </summary>
        private void GetDestinatariosPosto2()
        {
            // The four boxes map to recipient codes 1 to 4 (see GetDestinatarios). On null nothing
            // is stored, so the previous lstDestinatariosPosto stays.
            List<SDestinatarioSMTP> destinatarios = GetDestinatarios('P', new TextBox[] { txtDestinatarioPosto1, txtDestinatarioPosto2, txtDestinatarioPosto3, txtDestinatarioPosto4 });
            if (destinatarios != null)
            {
                lstDestinatariosPosto = destinatarios;
                // concentrador is not null here: GetDestinatarios returns a list only when a
                // concentrador existed or GetVersaoConcentrador produced one.
                concentrador.DestinatariosPosto = destinatarios;
            }
        }

        /// <summary>
        /// Método responsável por buscar os destinatários da técnica (tipo 'T')
        /// </summary>
        private void GetDestinatariosTecnica2()
        {
            // Same flow as GetDestinatariosPosto2 for type 'T', with the técnica boxes and
            // lstDestinatariosTecnica.
            List<SDestinatarioSMTP> destinatarios = GetDestinatarios('T', new TextBox[] { txtDestinatarioTecnica1, txtDestinatarioTecnica2, txtDestinatarioTecnica3, txtDestinatarioTecnica4 });
            if (destinatarios != null)
            {
                lstDestinatariosTecnica = destinatarios;
                concentrador.DestinatariosTecnica = destinatarios;
            }
        }

        /// <summary>
        /// Lê os destinatários de um tipo e mostra cada um na caixa do seu código (1 a 4). Retorna null quando não comunica.
        /// </summary>
        private List<SDestinatarioSMTP> GetDestinatarios(char tipo, TextBox[] txtDestinatarios)
        {
            try
            {
                BloquearJanelaConcentrador();
                if (concentrador == null)
                    concentrador = principal.Comunicacao.GetVersaoConcentrador();
                // Without a concentrador the list is empty, so a missing device and a device that
                // returns no recipients both reach the same warning and return null.
                List<SDestinatarioSMTP> destinatarios = concentrador != null ? principal.Comunicacao.GetDestinatariosSMTP(tipo) : new List<SDestinatarioSMTP>();
                if (destinatarios.Count == 0)
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
                foreach (SDestinatarioSMTP destinatario in destinatarios)
                {
                    // Codigo picks the box: code 3 goes to txtDestinatarios[2]. Codes 0, negative
                    // or above the array length (5 with four boxes) are skipped instead of
                    // indexing out of range. Boxes whose code is absent from the list keep their
                    // current text.
                    if (destinatario.Codigo >= 1 && destinatario.Codigo <= txtDestinatarios.Length)
                        SetarValorDaPropriedadeDoControle(txtDestinatarios[destinatario.Codigo - 1], "Text", destinatario.Email);
                }
                // The whole list is returned, including entries whose code had no box.
                return destinatarios;
            }
            catch (Exception err)
            {
                if (isFechando)
                    return null;
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao ler os destinatários do concentrador", GetType().Namespace, GetType().ToString(), "GetDestinatarios");
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Método responsável por gravar os destinatários do posto (lstDestinatariosPosto) no concentrador
        /// </summary>
        private string SetDestinatarioPosto()
        {
            // SetDestinatarios returns true only when every recipient was accepted, so a single
            // failed send turns the message into "com Erros.".
            return "Destinatários do posto configurados " + (SetDestinatarios(lstDestinatariosPosto) ? "com sucesso." : "com Erros.");
        }

        /// <summary>
        /// Método responsável por gravar os destinatários da técnica (lstDestinatariosTecnica) no concentrador
        /// </summary>
        private string SetDestinatarioTecnica()
        {
            // Same rule as SetDestinatarioPosto for the técnica list.
            return "Destinatários da técnica configurados " + (SetDestinatarios(lstDestinatariosTecnica) ? "com sucesso." : "com Erros.");
        }

        /// <summary>
        /// Envia cada destinatário da lista; uma falha não interrompe os demais.
        /// </summary>
        private bool SetDestinatarios(List<SDestinatarioSMTP> destinatarios)
        {
            // isSucesso starts true, so an empty list reports success without sending anything.
            bool isSucesso = true;
            try
            {
                BloquearJanelaConcentrador();
                foreach (SDestinatarioSMTP destinatario in destinatarios)
                {
                    // Intervalo para o envio.
                    Thread.Sleep(100);
                    // Thread.Sleep blocks the calling thread before each command, so four
                    // recipients add at least 400 ms; a failure only clears isSucesso and the loop
                    // continues.
                    if (principal.Comunicacao.SetDestinatarioSMTP(destinatario) != EStatusComando.Sucesso)
                        isSucesso = false;
                }
                return isSucesso;
            }
            catch (Exception err)
            {
                // On closing it returns false, so the callers' messages read "com Erros.".
                if (isFechando)
                    return false;
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao setar os destinatários no concentrador", GetType().Namespace, GetType().ToString(), "SetDestinatarios");
                throw new Exception(mensagem);
            }
        }

        #endregion

        #region Horário de Envio de Totais

        /// <summary>
        /// Método responsável por buscar os horários de envio de totais com thread e progressBar
        /// </summary>
        private void GetHorarioEnvioTotais()
        {
            // Same worker setup, with the totals send times handler as DoWork.
            IniciarLeitura(worker_RunWorkerGetHorarioEnvioTotais, "Buscando horários...", "Erro ao ler horário de envio de totais do concentrador", "GetHorarioEnvioTotais");
        }

        /// <summary>
        /// Método responsável por buscar os horários de envio de totais do concentrador
        /// </summary>
        private void GetHorarioEnvioTotais2()
        {
            try
            {
                BloquearJanelaConcentrador();
                if (concentrador == null)
                    concentrador = principal.Comunicacao.GetVersaoConcentrador();
                // Same rule as GetDestinatarios: no concentrador gives an empty list and the
                // warning, and nothing is stored.
                List<SHorarioEnvioTotais> horarios = concentrador != null ? principal.Comunicacao.GetHorariosEnvioTotais() : new List<SHorarioEnvioTotais>();
                if (horarios.Count == 0)
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // lstHorarioEnvioTotais and concentrador.HorarioEnvioTotais change only after a
                // non-empty list arrived.
                lstHorarioEnvioTotais = horarios;
                concentrador.HorarioEnvioTotais = horarios;

                // Codigo 1 to 4 selects combo index 0 to 3; entries with other codes are skipped
                // by the check below.
                ComboBox[] cmbHoras = { cmbHora1, cmbHora2, cmbHora3, cmbHora4 };
                ComboBox[] cmbMinutos = { cmbMinuto1, cmbMinuto2, cmbMinuto3, cmbMinuto4 };
                foreach (SHorarioEnvioTotais horario in horarios)
                {
                    // Hora 24 (minuto 60) marca o horário sem uso, que fica em "--".
                    if (horario.Codigo < 1 || horario.Codigo > 4)
                        continue;
                    // Example: Codigo 2 with Hora 14 and Minuto 30 sets SelectedValue 14 on
                    // cmbHora2 and 30 on cmbMinuto2, so those combos' values must contain them.
                    // Hora 24 or a negative hour selects the first item of both combos instead.
                    if (horario.Hora >= 0 && horario.Hora < 24)
                    {
                        SetarValorDaPropriedadeDoControle(cmbHoras[horario.Codigo - 1], ComboBox.SelectedValueProperty.Name, horario.Hora);
                        SetarValorDaPropriedadeDoControle(cmbMinutos[horario.Codigo - 1], ComboBox.SelectedValueProperty.Name, horario.Minuto);
                    }
                    else
                    {
                        SetarValorDaPropriedadeDoControle(cmbHoras[horario.Codigo - 1], ComboBox.SelectedIndexProperty.Name, 0);
                        SetarValorDaPropriedadeDoControle(cmbMinutos[horario.Codigo - 1], ComboBox.SelectedIndexProperty.Name, 0);
                    }
                }
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao ler horário de envio de totais do concentrador", GetType().Namespace, GetType().ToString(), "GetHorarioEnvioTotais2");
                throw new Exception(mensagem);
            }
        }

        #endregion

        #region Medidores

        /// <summary>
        /// Método responsável por buscar a integração com o medidor de tanques com thread e progressBar
        /// </summary>
        private void GetIntegracaoTanque()
        {
            // Same worker setup, with the tank gauge integration handler as DoWork.
            IniciarLeitura(worker_RunWorkerGetIntegracaoTanque, "Buscando integração de medidores...", "Erro ao ler integração Veeder Root", "GetIntegracaoTanque");
        }

        /// <summary>
        /// Método responsável por buscar o servidor Hiro Tank com thread e progressBar
        /// </summary>
        private void GetServHT()
        {
            // Same worker setup, with the Hiro Tank server handler as DoWork.
            IniciarLeitura(worker_RunWorkerGetServHT, "Buscando servidor Hiro Tank...", "Erro ao ler Hiro Tank do concentrador", "GetServHT");
        }

        /// <summary>
        /// Método responsável por testar a leitura dos medidores de cada tanque cadastrado no concentrador
        /// </summary>
        private void TestarMedidores()
        {
            try
            {
                BloquearJanelaConcentrador();
                // The list has one entry per tank, indexed from 0; a null or empty list ends the
                // test with a warning.
                List<int> tanques = principal.Comunicacao.GetTabelaTanques();
                if (tanques == null || tanques.Count == 0)
                {
                    MessageBox.Show("Não foi possível obter a lista de tanques do concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                StringBuilder sbResultado = new StringBuilder();
                // Position i is tank i + 1: with the list [3, 0, 5] tanks 1 and 3 are queried with
                // GetStatusMedidor(1) and GetStatusMedidor(3), and tank 2 is skipped.
                for (int i = 0; i < tanques.Count; i++)
                {
                    // Tanque sem combustível (0) não está cadastrado.
                    if (tanques[i] == 0)
                        continue;
                    SMedidor medidor = principal.Comunicacao.GetStatusMedidor(i + 1);
                    // A gauge with ErroLeitura is reported as not answering; otherwise TotalLitros
                    // is printed with grouping and no decimals, e.g. 12345.6 becomes 12346 with
                    // the current culture's group separator.
                    sbResultado.AppendLine(string.Format("Tanque {0}: {1}", i + 1, medidor.ErroLeitura ? "o medidor não respondeu." : string.Format("{0:#,##0} litros.", medidor.TotalLitros)));
                }
                // When every entry is 0 the builder stays empty and the "no tank registered" text
                // is shown instead.
                MessageBox.Show(sbResultado.Length > 0 ? sbResultado.ToString() : "Nenhum tanque cadastrado no concentrador.", "Teste dos medidores", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao testar medidores", GetType().Namespace, GetType().ToString(), "TestarMedidores");
                throw new Exception(mensagem);
            }
        }

        #endregion

        #region Hiro Frota

        /// <summary>
        /// Método responsável por buscar os dados do Hiro Frota com thread e progressBar
        /// </summary>
        private void GetHiroFrota()
        {
            // Same worker setup, with the Hiro Frota handler as DoWork.
            IniciarLeitura(worker_RunWorkerGetHiroFrota, "Buscando Hiro Frota...", "Erro ao ler Hiro Frota", "GetHiroFrota");
        }

        /// <summary>
        /// Método responsável por enviar os dados do Hiro Frota da tela para o concentrador.
        /// </summary>
        private void SetDadosHiroFrota()
        {
            try
            {
                // Controls are read only through GetValorDaPropriedadeDoControle and Marcado; each
                // check box becomes 1 when checked and 0 otherwise, an indeterminate box counting
                // as 0.
                BloquearJanelaConcentrador();

                // Roda na thread do worker: os controles são lidos pelo dispatcher.
                dadosHiroFrota.NomeEstabelecimento = (string)GetValorDaPropriedadeDoControle(txtNomeEstabelecimento, "Text");
                dadosHiroFrota.UsuarioFTP = (string)GetValorDaPropriedadeDoControle(txtUsuarioFTP, "Text");
                dadosHiroFrota.SenhaFTP = (string)GetValorDaPropriedadeDoControle(txtSenhaFTP, "Text");
                // ServidorFTP is sent empty when ckUsaFtp is unchecked, even if the box has text.
                dadosHiroFrota.ServidorFTP = Marcado(ckUsaFtp) ? (string)GetValorDaPropriedadeDoControle(txtServidorFTP, "Text") : "";
                int portaFTP;
                // A port that does not parse, such as "" or "21a", is sent as 0.
                dadosHiroFrota.PortaFTP = int.TryParse((string)GetValorDaPropriedadeDoControle(txtPortaFTP, "Text"), out portaFTP) ? portaFTP : 0;
                dadosHiroFrota.UtilizaImpressora = Marcado(chbUtilizaImpressora) ? 1 : 0;
                dadosHiroFrota.LinhaCabecalho = (string)GetValorDaPropriedadeDoControle(txtLinhaCabecalho, "Text");
                dadosHiroFrota.LinhaRodape = (string)GetValorDaPropriedadeDoControle(txtLinhaRodape, "Text");
                dadosHiroFrota.TipoTeclado = Marcado(optTecladoAlfa) ? 1 : 0;
                dadosHiroFrota.EntradaDeKm = Marcado(chbEntradaKm) ? 1 : 0;
                dadosHiroFrota.ValidarVeiculo = Marcado(chbValidaV) ? 1 : 0;
                dadosHiroFrota.Requisicao = Marcado(chbRequisicao) ? 1 : 0;
                dadosHiroFrota.LeituraTAGFuncionario = Marcado(chbLeituraTAGFunc) ? 1 : 0;
                dadosHiroFrota.LeituraTAGVeiculo = Marcado(chbLeituraTAGVeic) ? 1 : 0;
                dadosHiroFrota.DigitaPlacaOuPrefixo = Marcado(chbDigPlacaOuPref) ? 1 : 0;
                dadosHiroFrota.ImprimirValorePU = Marcado(chbImprimirValorePU) ? 1 : 0;
                dadosHiroFrota.EntradaDeProduto = Marcado(chbEntradaProduto) ? 1 : 0;

                // A versão do arquivo começa em 1: o item 0 é a versão 1.
                dadosHiroFrota2.VersaoArquivoAbs = (int)GetValorDaPropriedadeDoControle(cbVersaoAbs, "SelectedIndex") + 1;
                dadosHiroFrota2.LeituraTAGMot = Marcado(chbLerTagMotorista) ? 1 : 0;
                dadosHiroFrota2.EntradaTecladoMot = Marcado(chbEntTecladoMot) ? 1 : 0;
                dadosHiroFrota2.ValidaMot = Marcado(chbValidaMot) ? 1 : 0;
                dadosHiroFrota2.HabControleKm = Marcado(chbControleKm) ? 1 : 0;
                // SelectedIndex is -1 when nothing is selected; Math.Max turns that into 0, the
                // first mode.
                dadosHiroFrota2.ModoKm = Math.Max(0, (int)GetValorDaPropriedadeDoControle(cbModoKm, "SelectedIndex"));
                dadosHiroFrota2.TravaKmInvalido = Marcado(chbTravaKmInv) ? 1 : 0;
                dadosHiroFrota2.Digita2Km = Marcado(chbDigitaKm2v) ? 1 : 0;
                dadosHiroFrota2.SalvaXLS = Marcado(chbSalvaXls) ? 1 : 0;
                dadosHiroFrota2.SalvaHIR = Marcado(chbSalvaHIR) ? 1 : 0;

                // Porta TCP "0" (ou vazia) é o serviço por FTP (TipoServico 0).
                int portaServico;
                // The TryParse result is ignored: text that fails leaves portaServico at 0.
                // Examples: "" gives TipoServico 0 with port 0, "2101" gives TipoServico 1 with
                // port 2101.
                int.TryParse((string)GetValorDaPropriedadeDoControle(txtPortaTCP, "Text"), out portaServico);
                dadosHiroFrota3.TipoServico = portaServico == 0 ? 0 : 1;
                dadosHiroFrota3.PortaServico = portaServico;

                // The three blocks go in this order and stop at the first failure: if SetHiroFrota
                // fails the other two are not sent, while a failure on the second leaves the first
                // already applied on the device.
                bool ok = principal.Comunicacao.SetHiroFrota(dadosHiroFrota) == EStatusComando.Sucesso;
                ok = ok && principal.Comunicacao.SetHiroFrota2(dadosHiroFrota2) == EStatusComando.Sucesso;
                ok = ok && principal.Comunicacao.SetHiroFrota3(dadosHiroFrota3) == EStatusComando.Sucesso;
                if (ok)
                {
                    // Only after all three were accepted are principal.dadosHiroFrota and the
                    // local frota database updated; the database is created first when PathBD does
                    // not exist, and only the first two blocks are written to it.
                    principal.dadosHiroFrota = dadosHiroFrota;
                    // O cadastro da frota (WinCadFrota1) envia por FTP com estes dados e usa a versão do arquivo.
                    DataSqlFrota dataSqlFrota = new DataSqlFrota();
                    if (!System.IO.File.Exists(dataSqlFrota.PathBD)) dataSqlFrota.CreateDatabase();
                    dataSqlFrota.SetConfig1(dadosHiroFrota);
                    dataSqlFrota.SetConfig2(dadosHiroFrota2);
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
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, "Erro ao enviar Hiro Frota", GetType().Namespace, GetType().ToString(), "SetDadosHiroFrota");
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Habilita os campos do Hiro Frota que dependem de uma opção marcada (FTP, impressora, controle de Km).
        /// </summary>
        private void setChecksEnable()
        {
            // Each group follows one option, so the whole state is recomputed whichever box was
            // clicked; unchecked and indeterminate both disable the group.
            bool usaFtp = Marcado(ckUsaFtp);
            SetarValorDaPropriedadeDoControle(txtServidorFTP, "IsEnabled", usaFtp);
            SetarValorDaPropriedadeDoControle(txtUsuarioFTP, "IsEnabled", usaFtp);
            SetarValorDaPropriedadeDoControle(txtSenhaFTP, "IsEnabled", usaFtp);

            bool utilizaImpressora = Marcado(chbUtilizaImpressora);
            SetarValorDaPropriedadeDoControle(txtLinhaCabecalho, "IsEnabled", utilizaImpressora);
            SetarValorDaPropriedadeDoControle(txtLinhaRodape, "IsEnabled", utilizaImpressora);
            SetarValorDaPropriedadeDoControle(chbImprimirValorePU, "IsEnabled", utilizaImpressora);

            bool controleKm = Marcado(chbControleKm);
            SetarValorDaPropriedadeDoControle(cbModoKm, "IsEnabled", controleKm);
            SetarValorDaPropriedadeDoControle(chbTravaKmInv, "IsEnabled", controleKm);
            SetarValorDaPropriedadeDoControle(chbDigitaKm2v, "IsEnabled", controleKm);
        }

        /// <summary>
        /// Lê IsChecked de um CheckBox ou RadioButton de qualquer thread.
        /// </summary>
        private bool Marcado(ToggleButton ctrControl)
        {
            // IsChecked is bool?, so a null (indeterminate) state reads as false.
            return ((bool?)GetValorDaPropriedadeDoControle(ctrControl, "IsChecked")).GetValueOrDefault();
        }

        #endregion

        #region Rádio

        /// <summary>
        /// Canal e ticket só ficam habilitados com o rádio habilitado e marcado.
        /// </summary>
        private void HabilitaChkRadio()
        {
            // Reads the controls directly, so it runs on the UI thread; a disabled ckHabRadio
            // disables every dependent control even when it is checked.
            bool habilitado = ckHabRadio.IsEnabled && ckHabRadio.IsChecked.GetValueOrDefault();
            cmbCanalRadio.IsEnabled = habilitado;
            ckImpLitros.IsEnabled = habilitado;
            rdQrCode.IsEnabled = habilitado;
            rdBarCode.IsEnabled = habilitado;
            lblFrase.IsEnabled = habilitado;
            txtFrase.IsEnabled = habilitado;
        }

        #endregion

        /// <summary>
        /// Inicia uma leitura em segundo plano, com worker_RunWorkerCompleted ao final, como GetTabelaDeCombustiveis.
        /// </summary>
        private void IniciarLeitura(DoWorkEventHandler doWork, string strStatus, string strErro, string strMetodo)
        {
            try
            {
                // A new worker is made for each call; DoWork comes from the caller and completion
                // always goes to worker_RunWorkerCompleted. The status bar is cleared and then
                // holds only the new label and an indeterminate progress bar, so a later start
                // replaces an earlier one's display.
                BackgroundWorker worker = new BackgroundWorker() { WorkerSupportsCancellation = true };
                worker.DoWork += doWork;
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                stbStatusOperacao.Items.Clear();
                Label lblMensagem = new Label() { FontSize = 8, Content = strStatus };
                stbStatusOperacao.Items.Add(lblMensagem);
                ProgressBar progressBar = new ProgressBar() { Width = 220, Height = 15, IsIndeterminate = true };
                stbStatusOperacao.Items.Add(progressBar);
                // RunWorkerAsync returns at once and DoWork runs on a pool thread, so the catch
                // below sees only setup errors; errors in the read reach the completion handler.
                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                if (isFechando)
                    return;
                string mensagem = err.Message.Contains("Erro:") ? err.Message : operacoes.GetMensagemDeErro(err, strErro, GetType().Namespace, GetType().ToString(), strMetodo);
                throw new Exception(mensagem);
            }
        }

        /// <summary>
        /// Inicia uma operação de envio em segundo plano, com a mensagem na barra de status.
        /// </summary>
        private void IniciarEnvio(DoWorkEventHandler doWork, RunWorkerCompletedEventHandler completed, string strStatus)
        {
            // Same setup as IniciarLeitura, but the caller picks the completion handler and there
            // is no catch, so setup errors reach the click handler's MostrarErro.
            BackgroundWorker worker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            worker.DoWork += doWork;
            worker.RunWorkerCompleted += completed;
            stbStatusOperacao.Items.Clear();
            Label lbl = new Label() { FontSize = 8, Content = strStatus };
            stbStatusOperacao.Items.Add(lbl);
            ProgressBar prgStatus = new ProgressBar() { Width = 220, Height = 15, IsIndeterminate = true };
            stbStatusOperacao.Items.Add(prgStatus);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Mostra o erro de um evento da tela.
        /// </summary>
        private void MostrarErro(Exception ex, string strMensagem, string strMetodo)
        {
            // Nothing is shown while closing; the message rule matches the rethrow pattern above,
            // but it ends in an error box titled "Configuração".
            if (isFechando) return;
            String strErro = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, strMensagem, this.GetType().Namespace, this.GetType().ToString(), strMetodo);
            MessageBox.Show(strErro, "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #endregion

        #region Eventos

        private void btnSetConfiguracoesSMTP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CarregarConfiguracaoEmail runs first on the UI thread; if it throws, no worker
                // starts and the error box appears.
                CarregarConfiguracaoEmail();
                IniciarEnvio(worker_RunWorkerSetConfiguracaoEmail, worker_RunWorkerCompleted, "Configurando servidor de email...");
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao setar configurações de envio de email", "btnSetConfiguracoesSMTP_Click"); }
        }

        private void btnGetDestinatariosPosto_Click(object sender, RoutedEventArgs e)
        {
            // Read handlers only start the worker; errors raised during the read go to the
            // completion handler, not to this catch.
            try { GetDestinatariosPosto(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao ler destinatários posto do concentrador", "btnGetDestinatariosPosto_Click"); }
        }

        private void btnSetDestinatariosPosto_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The recipients are loaded on the UI thread before the worker starts; a failure
                // there means nothing is sent.
                CarregarDestinatariosPosto();
                IniciarEnvio(worker_RunWorkerSetDestinatariosPosto, worker_RunWorkerCompleted, "Configurando destinatários do posto...");
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao setar destinatários posto", "btnSetDestinatariosPosto_Click"); }
        }

        private void btnGetDestinatariosTecnica_Click(object sender, RoutedEventArgs e)
        {
            try { GetDestinatariosTecnica(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao ler destinatários técnicos do concentrador", "btnGetDestinatariosTecnica_Click"); }
        }

        private void btnSetDestinatariosTecnica_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same order as the posto handler: load on the UI thread, then send on a worker.
                CarregarDestinatariosTecnica();
                IniciarEnvio(worker_RunWorkerSetDestinatariosTecnica, worker_RunWorkerCompleted, "Configurando destinatários da técnica...");
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao setar destinatários técnicos", "btnSetDestinatariosTecnica_Click"); }
        }

        private void btnGetHorarioEnvioTotais_Click(object sender, RoutedEventArgs e)
        {
            try { GetHorarioEnvioTotais(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao ler horário de envio de totais do concentrador", "btnGetHorarioEnvioTotais_Click"); }
        }

        private void btnSetHorarioEnvioTotais_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Times are loaded on the UI thread first; a failure stops before IniciarEnvio.
                CarregarHorariosEnvioTotais();
                IniciarEnvio(worker_RunWorkerSetHorariosEnvioTotais, worker_RunWorkerCompleted, "Configurando horários...");
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao setar horário de envio de totais", "btnSetHorarioEnvioTotais_Click"); }
        }

        private void btnGetIntegracao_Click(object sender, RoutedEventArgs e)
        {
            try { GetIntegracaoTanque(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao ler integração Veeder Root", "btnGetIntegracao_Click"); }
        }

        private void btnSetIntegracao_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // These fields hold what the send worker uses; they are all set before
                // IniciarEnvio.
                bIntegraVeeder = chbIntegraVeederRoot.IsChecked.GetValueOrDefault();
                // Interface 0 é serial; com LAN seguem os quatro octetos do IP.
                iInterface = (short)(optVeederLAN.IsChecked.GetValueOrDefault() ? 1 : 0);
                // With serial all four octets are 0 and the boxes are not read. With LAN each goes
                // through int.Parse: empty or non-numeric text throws, the catch shows the error
                // and IniciarEnvio is not reached.
                iLanIP1 = iInterface == 0 ? 0 : int.Parse(txtVeederIP1.Text);
                iLanIP2 = iInterface == 0 ? 0 : int.Parse(txtVeederIP2.Text);
                iLanIP3 = iInterface == 0 ? 0 : int.Parse(txtVeederIP3.Text);
                iLanIP4 = iInterface == 0 ? 0 : int.Parse(txtVeederIP4.Text);
                IniciarEnvio(worker_RunWorkerSetIntegracaoTanque, worker_RunWorkerCompleted, "Configurando integração de medidores...");
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao gravar integração Veeder Root", "btnSetIntegracao_Click"); }
        }

        private void btnTestarMedidores_Click(object sender, RoutedEventArgs e)
        {
            // The test runs on a worker; TestarMedidores shows its own result box.
            try { IniciarEnvio(worker_RunWorkerTesteMedidores, worker_RunWorkerCompleted, "Testando medidores..."); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao testar medidores", "btnTestarMedidores_Click"); }
        }

        private void btnSetServHiroTank_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // int.Parse on the port throws on empty or non-numeric text, so no worker starts
                // and srvHiroTank is not replaced.
                srvHiroTank = new HiroTank() { SERVIDOR = txtServHiroTank.Text, PORTA = int.Parse(txtPortaHiroTank.Text) };
                IniciarEnvio(worker_RunWorkerSetServHT, worker_RunWorkerCompleted, "Configurando servidor Hiro Tank...");
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao configurar Servidor Hiro Tank no concentrador", "btnSetServHiroTank_Click"); }
        }

        /// <summary>
        /// Abre o cadastro de tanques: o do Hiro Tank (XE HT, protocolo 1.50.0 ou maior) ou o da integração de medidores.
        /// </summary>
        private void btnCadastroTanques_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Window janela;
                // WinCadTanquesHT opens only with a known concentrador that has a Protocolo, a
                // FmtProtocolo comparing as text at or above "1.50.0", and product Pipe; every
                // other case, including no concentrador read yet, opens WinCadTanques.
                if (concentrador != null && concentrador.Protocolo != null && concentrador.FmtProtocolo.CompareTo("1.50.0") >= 0 && concentrador.Produto_Id == (int)EProduto.Pipe)
                    janela = new WinCadTanquesHT();
                else
                    janela = new WinCadTanques();
                // ShowDialog blocks until the tank window closes.
                janela.Owner = this;
                janela.ShowDialog();
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao abrir o cadastro de tanques", "btnCadastroTanques_Click"); }
        }

        private void btnGetHiroFrota_Click(object sender, RoutedEventArgs e)
        {
            try { GetHiroFrota(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao ler Hiro Frota", "btnGetHiroFrota_Click"); }
        }

        private void btnSetHiroFrota_Click(object sender, RoutedEventArgs e)
        {
            // All Hiro Frota values are read from the controls inside the worker, by
            // SetDadosHiroFrota.
            try { IniciarEnvio(worker_RunWorkerSetHiroFrota, worker_RunWorkerCompleted, "Configurando Hiro Frota..."); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao enviar Hiro Frota", "btnSetHiroFrota_Click"); }
        }

        private void chbHiroFrota_Click(object sender, RoutedEventArgs e)
        {
            // Any Hiro Frota check box refreshes all three dependent groups at once.
            setChecksEnable();
        }

        private void ckHabRadio_Click(object sender, RoutedEventArgs e)
        {
            HabilitaChkRadio();
        }

        private void btnSetRadio_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Example: SelectedIndex 4 gives channel 15; no selection (-1) also gives 11, the
                // same as the first item.
                habRadio = ckHabRadio.IsChecked.GetValueOrDefault();
                // Os canais começam em 11: o item 0 é o canal 11.
                iCanalRadio = (short)(cmbCanalRadio.SelectedIndex < 0 ? 11 : cmbCanalRadio.SelectedIndex + 11);
                // habRadio and iCanalRadio are set before SetRadio is called.
                SetRadio();
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao enviar as configurações de rádio do para o concentrador", "btnSetRadio_Click"); }
        }

        private void btnLimparImpBicos_Click(object sender, RoutedEventArgs e)
        {
            // Errors from clearing the associations are shown here.
            try { LimpezaImpressoraBicos(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao limpar associações das impressoras", "btnLimparImpBicos_Click"); }
        }

        /// <summary>
        /// Mostra os canais das impressoras do mapa para escolher a do teste.
        /// </summary>
        private void btnTstPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The list is rebuilt on each click from the printers on the map, each
                // contributing its Canal.
                cmbImpressora.Items.Clear();
                foreach (FensaZo.Controls.ImpressoraControl impressoraControl in principal.ImpressorasControl)
                    cmbImpressora.Items.Add(impressoraControl.Impressora.Canal);
                // With no printer the warning is shown and the test controls stay as they were.
                if (cmbImpressora.Items.Count == 0)
                {
                    MessageBox.Show("Nenhuma impressora no mapa.", "Impressão de Ticket", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The first channel is preselected and the test controls are shown only when at
                // least one channel exists.
                cmbImpressora.SelectedIndex = 0;
                lblImpressora.Visibility = Visibility.Visible;
                cmbImpressora.Visibility = Visibility.Visible;
                btnExecTstPrn.Visibility = Visibility.Visible;
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao testar impressora", "btnTstPrint_Click"); }
        }

        private void btnExecTstPrn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // SelectedItem is unboxed to int, matching the Canal values added in
                // btnTstPrint_Click; with nothing selected the unboxing throws and the test is not
                // started.
                PrnCanal = (int)cmbImpressora.SelectedItem;
                // This and btnRestart_Click finish in worker_RunWorkerGetCompleted instead of
                // worker_RunWorkerCompleted.
                IniciarEnvio(worker_RunWorkerTestPrn, worker_RunWorkerGetCompleted, "Testando impressora...");
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao testar impressora", "btnExecTstPrn_Click"); }
        }

        private void btnRestart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IniciarEnvio(worker_RunWorkerRestartHiro, worker_RunWorkerGetCompleted, "Reiniciando...");
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao comunicar com concentrador", "btnRestart_Click"); }
        }

        /// <summary>
        /// Pede a senha e o servidor (WinOperacao guarda o servidor em principal.ServidorDNS) e o grava no concentrador.
        /// Cancelado, o WinOperacao não guarda nada (fica null) e nada é enviado; o servidor vazio confirmado vai para a
        /// verificação do worker.
        /// </summary>
        private void btnServerHiro_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ServidorDNS is cleared before the dialog so that a null afterwards means nothing
                // was confirmed; in that case the previous value is put back and nothing is sent.
                string strServidorAnterior = principal.ServidorDNS;
                principal.ServidorDNS = null;
                WinOperacao winServidor = new WinOperacao(EOperacao.GravarServBloqueio);
                winServidor.ShowDialog();
                strServBloqueio = principal.ServidorDNS;
                if (strServBloqueio == null)
                {
                    principal.ServidorDNS = strServidorAnterior;
                    return;
                }
                // The entered server is sent from strServBloqueio, with its own completion
                // handler.
                IniciarEnvio(worker_RunWorkerSetServBloq, worker_RunWorkerSetServBloqCompleted, "Gravando servidor...");
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao gravar servidor no concentrador", "btnServerHiro_Click"); }
        }

        private void btnSalvarConfiguracoes_Click(object sender, RoutedEventArgs e)
        {
            try { SalvarConfiguracoesDoConcentradorNoArquivo(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao salvar as configurações do concentrador", "btnSalvarConfiguracoes_Click"); }
        }

        private void btnCarregarConfiguracoes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Habilitar o botão configurar.
                if (CarregarConfiguracoesDoConcentradorDoArquivo())
                {
                    btnSetTodasConfiguracoes.IsEnabled = true;
                    btnCancelarTodasConfiguracoes.IsEnabled = true;
                }
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao carregar configurações do concentrador do arquivo", "btnCarregarConfiguracoes_Click"); }
        }

        /// <summary>
        /// Grava no concentrador tudo o que foi carregado do arquivo.
        /// </summary>
        private void btnSetTodasConfiguracoes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // strID and the five Carregar calls run in this order on the UI thread; a throw in
                // any of them stops before the buttons are disabled and SetTodasConfiguracoes is
                // not called.
                strID = txtIDConcentrador.Text;
                CarregarTabelaCombustiveis();
                CarregarConfiguracaoEmail();
                CarregarDestinatariosPosto();
                CarregarDestinatariosTecnica();
                CarregarHorariosEnvioTotais();
                // Both buttons are disabled before sending; only another successful load in
                // btnCarregarConfiguracoes_Click enables them again.
                btnSetTodasConfiguracoes.IsEnabled = false;
                btnCancelarTodasConfiguracoes.IsEnabled = false;
                SetTodasConfiguracoes();
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao setar as configurações do concentrador", "btnSetTodasConfiguracoes_Click"); }
        }

        /// <summary>
        /// Descarta o que foi carregado do arquivo e volta a ler do concentrador.
        /// </summary>
        private void btnCancelarTodasConfiguracoes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // isToBloquear is cleared and both buttons disabled before ExecuteOperation
                // rereads the settings for the selected tab's index.
                isToBloquear = false;
                btnSetTodasConfiguracoes.IsEnabled = false;
                btnCancelarTodasConfiguracoes.IsEnabled = false;
                ExecuteOperation(tbcOpcoes.SelectedIndex);
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao ler as configurações do concentrador", "btnCancelarTodasConfiguracoes_Click"); }
        }

        private void btnLerLog_Click(object sender, RoutedEventArgs e)
        {
            // This and the handlers below each call one method and show any exception through
            // MostrarErro with their own text.
            try { InicieLeituraLogDoConcentrador(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao iniciar a leitura do log do concentrador", "btnLerLog_Click"); }
        }

        private void btnImportar_Click(object sender, RoutedEventArgs e)
        {
            try { ImportarConfiguracoesHiro(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao importar os dados do concentrador", "btnImportar_Click"); }
        }

        private void btnExportar_Click(object sender, RoutedEventArgs e)
        {
            try { ExportarConfiguracoesHiro(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao exportar os dados do concentrador", "btnExportar_Click"); }
        }

        private void btnArquivoFirmware_Click(object sender, RoutedEventArgs e)
        {
            try { GetArquivoDeFirmware(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao localizar arquivo de firmware", "btnArquivoFirmware_Click"); }
        }

        private void btnEnviarFirmware_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Errors while confirming or writing the firmware are shown here.
                ConfirmarDownloadFirmware();
            }
            catch (Exception ex) { MostrarErro(ex, "Erro ao gravar novo firmware.", "btnEnviarFirmware_Click"); }
        }

        private void btnExecutarFirmware_Click(object sender, RoutedEventArgs e)
        {
            try { ExecuteFirmware(); }
            catch (Exception ex) { MostrarErro(ex, "Erro ao iniciar o novo firmware", "btnExecutarFirmware_Click"); }
        }

        #endregion
    }
}
