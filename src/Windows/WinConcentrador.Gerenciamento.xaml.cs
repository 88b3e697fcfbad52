namespace FensaZo.Windows
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Media.Animation;
    using System.Xml;
    using FluentFTP;
    using Hiro;
    using Hiro.Enumeracoes;
    using FensaZo.Classes;
    using Microsoft.Win32;
    using Operacoes.Classes;
    #endregion

    public partial class WinConcentrador : Window
    {
        #region Métodos

        #region Gerenciamento de Hardware

        #region Hiro Frota

        /// <summary>
        /// Método responsável por recuperar todos dados sobre o Hiro Frota do concentrador.
        /// </summary>
        private void GetDadosHiroFrota()
        {
            // Reads the Hiro Frota settings with three chained commands, each reached only when
            // the previous one reported no ErroLeitura. It then reads the FTP server and, on newer
            // firmware, the FTP port. Each failing step shows a warning whose number in
            // parentheses tells which step it was. The results stay in the dadosHiroFrota,
            // dadosHiroFrota2 and dadosHiroFrota3 fields as well as on screen.
            try
            {
                // Desabilita o grupo do Hiro Frota.
                SetarValorDaPropriedadeDoControle(grbHiroFrota, "IsEnabled", false);

                // Desabilita todos grupos que apresentem dados do concentrador.
                SetarValorDaPropriedadeDoControle(tbiConcentrador, "IsEnabled", false);
                // The Hiro Frota tab itself is not in this list; only its group was disabled
                // above, while the meters tab is disabled here.
                SetarValorDaPropriedadeDoControle(tbiCombustiveis, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiEmail, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiDestinatarios, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiHorarios, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiMedidores, "IsEnabled", false);

                // Caso não exista uma instância para o concentrador, executar o método GetVersaoConcentrador.
                if (concentrador == null)
                {
                    // The version is cached in the shared concentrador field, so the device is
                    // asked only once across these methods. If the call returns null, this call
                    // ends with the plain warning at the bottom, and the next call of any of these
                    // methods asks again.
                    concentrador = principal.Comunicacao.GetVersaoConcentrador();
                }

                // Verifica se existe uma instância com dados para o concentrador.
                if (concentrador != null)
                {
                    // Recuperar todos dados do Hiro Frota.
                    dadosHiroFrota = principal.Comunicacao.GetHiroFrota();
                    // ErroLeitura is the read-failure flag carried by the returned object; values
                    // are copied to the controls only when it is false.
                    if (!dadosHiroFrota.ErroLeitura)
                    {
                        SetarValorDaPropriedadeDoControle(txtNomeEstabelecimento, "Text", dadosHiroFrota.NomeEstabelecimento);
                        SetarValorDaPropriedadeDoControle(txtUsuarioFTP, "Text", dadosHiroFrota.UsuarioFTP);
                        SetarValorDaPropriedadeDoControle(txtSenhaFTP, "Text", dadosHiroFrota.SenhaFTP);
                        // Device flags arrive as numbers, and a checkbox is checked only for
                        // exactly 1; 0 or any other value leaves it unchecked.
                        SetarValorDaPropriedadeDoControle(chbUtilizaImpressora, CheckBox.IsCheckedProperty.Name, dadosHiroFrota.UtilizaImpressora == 1);
                        SetarValorDaPropriedadeDoControle(txtLinhaCabecalho, "Text", dadosHiroFrota.LinhaCabecalho);
                        SetarValorDaPropriedadeDoControle(txtLinhaRodape, "Text", dadosHiroFrota.LinhaRodape);
                        // TipoTeclado 0 selects the numeric keyboard and 1 the alphanumeric one;
                        // any other value leaves both radio buttons unchecked.
                        SetarValorDaPropriedadeDoControle(optTecladoNum, RadioButton.IsCheckedProperty.Name, dadosHiroFrota.TipoTeclado == 0);
                        SetarValorDaPropriedadeDoControle(optTecladoAlfa, RadioButton.IsCheckedProperty.Name, dadosHiroFrota.TipoTeclado == 1);
                        SetarValorDaPropriedadeDoControle(chbEntradaKm, CheckBox.IsCheckedProperty.Name, dadosHiroFrota.EntradaDeKm == 1);
                        SetarValorDaPropriedadeDoControle(chbValidaV, CheckBox.IsCheckedProperty.Name, dadosHiroFrota.ValidarVeiculo == 1);
                        SetarValorDaPropriedadeDoControle(chbRequisicao, CheckBox.IsCheckedProperty.Name, dadosHiroFrota.Requisicao == 1);
                        SetarValorDaPropriedadeDoControle(chbLeituraTAGFunc, CheckBox.IsCheckedProperty.Name, dadosHiroFrota.LeituraTAGFuncionario == 1);
                        SetarValorDaPropriedadeDoControle(chbLeituraTAGVeic, CheckBox.IsCheckedProperty.Name, dadosHiroFrota.LeituraTAGVeiculo == 1);
                        SetarValorDaPropriedadeDoControle(chbDigPlacaOuPref, CheckBox.IsCheckedProperty.Name, dadosHiroFrota.DigitaPlacaOuPrefixo == 1);
                        SetarValorDaPropriedadeDoControle(chbImprimirValorePU, CheckBox.IsCheckedProperty.Name, dadosHiroFrota.ImprimirValorePU == 1);
                        SetarValorDaPropriedadeDoControle(chbEntradaProduto, CheckBox.IsCheckedProperty.Name, dadosHiroFrota.EntradaDeProduto == 1);

                        // The second block is read only after the first succeeded, so a failed
                        // first read skips both this read and the third.
                        dadosHiroFrota2 = principal.Comunicacao.GetHiroFrota2();
                        if (!dadosHiroFrota2.ErroLeitura)
                        {
                            // The device counts file versions from 1 while the combo counts from
                            // 0, so version 1 selects index 0 and version 3 selects index 2. A
                            // version of 0 gives index -1, which in WPF clears the selection.
                            SetarValorDaPropriedadeDoControle(cbVersaoAbs, ComboBox.SelectedIndexProperty.Name, dadosHiroFrota2.VersaoArquivoAbs - 1);
                            SetarValorDaPropriedadeDoControle(chbLerTagMotorista, CheckBox.IsCheckedProperty.Name, dadosHiroFrota2.LeituraTAGMot == 1);
                            SetarValorDaPropriedadeDoControle(chbEntTecladoMot, CheckBox.IsCheckedProperty.Name, dadosHiroFrota2.EntradaTecladoMot == 1);
                            SetarValorDaPropriedadeDoControle(chbValidaMot, CheckBox.IsCheckedProperty.Name, dadosHiroFrota2.ValidaMot == 1);
                            SetarValorDaPropriedadeDoControle(chbControleKm, CheckBox.IsCheckedProperty.Name, dadosHiroFrota2.HabControleKm == 1);
                            // ModoKm is used directly as the combo index, so mode 0 selects the
                            // first entry.
                            SetarValorDaPropriedadeDoControle(cbModoKm, ComboBox.SelectedIndexProperty.Name, dadosHiroFrota2.ModoKm);
                            SetarValorDaPropriedadeDoControle(chbTravaKmInv, CheckBox.IsCheckedProperty.Name, dadosHiroFrota2.TravaKmInvalido == 1);
                            SetarValorDaPropriedadeDoControle(chbDigitaKm2v, CheckBox.IsCheckedProperty.Name, dadosHiroFrota2.Digita2Km == 1);
                            SetarValorDaPropriedadeDoControle(chbSalvaXls, CheckBox.IsCheckedProperty.Name, dadosHiroFrota2.SalvaXLS == 1);
                            SetarValorDaPropriedadeDoControle(chbSalvaHIR, CheckBox.IsCheckedProperty.Name, dadosHiroFrota2.SalvaHIR == 1);

                            // The third block is read only when the first two succeeded.
                            dadosHiroFrota3 = principal.Comunicacao.GetHiroFrota3();
                            if (!dadosHiroFrota3.ErroLeitura)
                            {
                                // When TipoServico is 0, the port box shows "0" and the FTP
                                // checkbox is checked. Otherwise the box shows PortaServico, for
                                // example "5000", and the checkbox is cleared. The FTP server read
                                // further down sets this checkbox again, so whenever that read
                                // succeeds its result decides the final state.
                                SetarValorDaPropriedadeDoControle(txtPortaTCP, "Text", (dadosHiroFrota3.TipoServico == 0 ? "0" : $"{dadosHiroFrota3.PortaServico}"));
                                SetarValorDaPropriedadeDoControle(ckUsaFtp, CheckBox.IsCheckedProperty.Name, dadosHiroFrota3.TipoServico == 0);
                            }
                            else
                            {
                                // The number in parentheses differs for each failure point, so the
                                // dialog tells which read stopped the sequence.
                                MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador (6)."
                                    , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                        else
                        {
                            MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador (2)."
                                , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador(5)."
                            , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    // This block runs even if one of the reads above failed. If the first read
                    // reported ErroLeitura, dadosHiroFrota is still the object returned by
                    // that read, and the values below are written into it.
                    string aux = string.Empty;

                    // Retorna IP do Servidor FTP
                    aux = principal.Comunicacao.GetHiroFrotaServFTP();
                    // The string "-1" is this command's failure result; any other string,
                    // including an empty one, counts as a valid answer.
                    if (!aux.Equals("-1"))
                    {
                        dadosHiroFrota.ServidorFTP = aux;
                        // The server name is stored on dadosHiroFrota before it is shown, so the
                        // object and the text box hold the same value.
                        SetarValorDaPropriedadeDoControle(txtServidorFTP, "Text", dadosHiroFrota.ServidorFTP);
                        // An empty server name clears the FTP checkbox and a non-empty one checks
                        // it, overriding the state chosen from TipoServico above.
                        SetarValorDaPropriedadeDoControle(ckUsaFtp, CheckBox.IsCheckedProperty.Name, !string.IsNullOrEmpty(aux));
                    }
                    else
                    {
                        MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador(4)."
                            , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    // Retorna Pota Servidor FTP
                    if ((concentrador.Produto_Id != null && concentrador.Produto_Id.Equals(1)) && concentrador.FmtProtocolo.CompareTo("1.0.1") >= 0)
                    {
                        // This port read is reached only for Produto_Id 1 with FmtProtocolo at or
                        // above "1.0.1" by string comparison, which goes character by character:
                        // "1.0.1" and "1.1.0" pass, "1.0.0" does not. For other products
                        // txtPortaFTP is left untouched.
                        aux = principal.Comunicacao.GetHiroFrotaPortFTP();
                        if (!aux.Equals("-1"))
                        {
                            // Convert.ToInt32 turns an answer such as "21" into 21; a non-numeric
                            // answer throws, reaches the catch below and becomes the rethrown
                            // error.
                            dadosHiroFrota.PortaFTP = Convert.ToInt32(aux);
                            SetarValorDaPropriedadeDoControle(txtPortaFTP, "Text", $"{dadosHiroFrota.PortaFTP}");
                        }
                        else
                        {
                            MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador(3)."
                                , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }

                    // Determinar campos habilitados ou não, por default é todos habilitados (IsEnabled = true)
                    setChecksEnable();
                }
                else
                {
                    // Reached when no version could be obtained; no Hiro Frota command is sent and
                    // setChecksEnable is not called.
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador."
                        , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // While the window is closing, errors are dropped so no dialog or exception
                // interrupts the shutdown.
                if (isFechando)
                    return;

                string strMenssagemDeErro = string.Empty;

                // A message that already contains "Erro:" is passed on unchanged, so an error
                // wrapped once by an inner handler is not wrapped again. Any other exception gets
                // a message built from a description, the namespace, the type name and the method
                // name.
                if (ex.Message.Contains("Erro:"))
                {
                    strMenssagemDeErro = ex.Message;
                }
                else
                {
                    strMenssagemDeErro = operacoes.GetMensagemDeErro(ex,
                                     "Erro ao ler dados do Hiro Frota"
                                     , GetType().Namespace
                                     , GetType().ToString()
                                     , "GetDadosHiroFrota");
                }

                // Only the message text is carried into the new exception; the original exception
                // object is not attached as an inner exception.
                throw new System.Exception(strMenssagemDeErro);
            }
        }

        #endregion

        #region Veeder Root

        /// <summary>
        /// Método responsável por recuperar o status/estado da integração com o controlador Veeder Root do concentrador.
        /// </summary>
        private void GetIntegracaoVeeder()
        {
            // Reads the integration flag, the interface type and four address octets into shared
            // fields through ref arguments, then shows them. SetIntegracaoVeeder later sends these
            // same fields back.
            try
            {
                SetarValorDaPropriedadeDoControle(grbVeederRoot, "IsEnabled", false);

                // Desabilita todos grupos que apresentem dados do concentrador.
                SetarValorDaPropriedadeDoControle(tbiConcentrador, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiCombustiveis, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiEmail, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiDestinatarios, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiHorarios, "IsEnabled", false);
                // tbiMedidores is left enabled here, as it is in the other Veeder Root and Hiro
                // Tank methods of this file.
                SetarValorDaPropriedadeDoControle(tbiHiroFrota, "IsEnabled", false);
                
                // Caso não exista uma instância para o concentrador, executar o método GetVersaoConcentrador.
                if (concentrador == null)
                {
                    concentrador = principal.Comunicacao.GetVersaoConcentrador();
                }

                // Verifica se existe uma instância com dados para o concentrador.
                if (concentrador != null)
                {
                    // Tentativa de comunicação.
                    if (principal.Comunicacao.GetIntegracaoVeeder(ref bIntegraVeeder, ref iInterface,
                        ref iLanIP1, ref iLanIP2, ref iLanIP3, ref iLanIP4) == EStatusComando.Sucesso)
                    {
                        // The ref fields are shown only after a Sucesso result, which is why every
                        // screen update sits inside this branch.
                        SetarValorDaPropriedadeDoControle(chbIntegraVeederRoot, ToggleButton.IsCheckedProperty.Name, bIntegraVeeder);

                        // Interface 0 selects the serial option; any other value is treated as LAN
                        // and the octets are displayed.
                        if (iInterface == 0)
                        {
                            SetarValorDaPropriedadeDoControle(optVeederSerial, ToggleButton.IsCheckedProperty.Name, true);

                            // PASSA STRING VAZIA PARA APAGAR DA TELA OS VALORES ANTERIORES.
                            SetarValorDaPropriedadeDoControle(txtVeederIP1, "Text", "");
                            SetarValorDaPropriedadeDoControle(txtVeederIP2, "Text", "");
                            SetarValorDaPropriedadeDoControle(txtVeederIP3, "Text", "");
                            SetarValorDaPropriedadeDoControle(txtVeederIP4, "Text", "");
                        }
                        else
                        {
                            SetarValorDaPropriedadeDoControle(optVeederLAN, ToggleButton.IsCheckedProperty.Name, true);
                            // Each octet is shown as its decimal text in its own box; for example,
                            // a value of 10 becomes "10".
                            SetarValorDaPropriedadeDoControle(txtVeederIP1, "Text", iLanIP1.ToString());
                            SetarValorDaPropriedadeDoControle(txtVeederIP2, "Text", iLanIP2.ToString());
                            SetarValorDaPropriedadeDoControle(txtVeederIP3, "Text", iLanIP3.ToString());
                            SetarValorDaPropriedadeDoControle(txtVeederIP4, "Text", iLanIP4.ToString());
                        }
                    }
                    else
                    {
                        MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador."
                            , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador."
                        , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                if (isFechando)
                    return;

                string strMenssagemDeErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strMenssagemDeErro = ex.Message;
                }
                else
                {
                    strMenssagemDeErro = operacoes.GetMensagemDeErro(ex,
                                         "Erro ao ler integração Veeder Root do concentrador"
                                        , GetType().Namespace
                                        , GetType().ToString()
                                        , "GetIntegracaoVeeder");
                }

                throw new System.Exception(strMenssagemDeErro);
            }
        }

        /// <summary>
        /// Método responsável por recuperar o status/estado do Hiro Tank do concentrador.
        /// </summary>
        private void GetServHT2()
        {
            // Reads the Hiro Tank server name and port into the shared srvHiroTank field and shows
            // them; SetServHT sends that field back.
            try
            {
                // Desabilita o grupo do Hiro Tank.
                SetarValorDaPropriedadeDoControle(grbVeederRoot, "IsEnabled", false);

                // Desabilita todos grupos que apresentem dados do concentrador.
                SetarValorDaPropriedadeDoControle(tbiConcentrador, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiCombustiveis, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiEmail, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiDestinatarios, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiHorarios, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiHiroFrota, "IsEnabled", false);
                
                // Caso não exista uma instância para o concentrador, executar o método GetVersaoConcentrador.
                if (concentrador == null)
                {
                    // A version fetched here is cached in concentrador and reused by the other
                    // methods in this file.
                    concentrador = principal.Comunicacao.GetVersaoConcentrador();
                }

                // Verifica se existe uma instância com dados para o concentrador.
                if (concentrador != null)
                {
                    // Retorna os dados do Hiro Tank.
                    srvHiroTank = null; // Garantir que o objeto esteja null na primeira leitura.
                    // Because the field was cleared first, a call that throws leaves it null
                    // instead of holding a server from an earlier read.
                    srvHiroTank = principal.Comunicacao.GetServHiroTank();
                    // The data is shown only for a non-null result whose PORTA is 0 or more; for
                    // example, PORTA -1 shows the warning instead, while PORTA 0 is displayed as
                    // "0".
                    if (srvHiroTank != null && !(srvHiroTank.PORTA < 0))
                    {
                        SetarValorDaPropriedadeDoControle(txtServHiroTank, "Text", srvHiroTank.SERVIDOR);
                        SetarValorDaPropriedadeDoControle(txtPortaHiroTank, "Text", srvHiroTank.PORTA.ToString());
                    }
                    else
                        MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador."
                            , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador."
                        , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                if (isFechando)
                    return;

                string strMenssagemDeErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strMenssagemDeErro = ex.Message;
                }
                else
                {
                    strMenssagemDeErro = operacoes.GetMensagemDeErro(ex,
                                         "Erro ao ler Hiro Tank do concentrador"
                                        , GetType().Namespace
                                        , GetType().ToString()
                                        , "GetServHT");
                }

                throw new System.Exception(strMenssagemDeErro);
            }
        }

        /// <summary>
        /// Método responsável por setar o status/estado da integração com o controlador Veeder Root do concentrador.
        /// </summary>
        private void SetIntegracaoVeeder()
        {
            // Sends the current values of bIntegraVeeder, iInterface and the four iLanIP fields,
            // so those fields must already hold the settings to write. A non-Sucesso status shows
            // a warning; success shows nothing.
            try
            {
                SetarValorDaPropriedadeDoControle(grbVeederRoot, "IsEnabled", false);

                // Desabilita todos grupos que apresentem dados do concentrador.
                SetarValorDaPropriedadeDoControle(tbiConcentrador, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiCombustiveis, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiEmail, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiDestinatarios, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiHorarios, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiHiroFrota, "IsEnabled", false);
                
                // Caso não exista uma instância para o concentrador, executar o método GetVersaoConcentrador.
                if (concentrador == null)
                {
                    // Even a write needs the version first; without a concentrador instance
                    // nothing is sent.
                    concentrador = principal.Comunicacao.GetVersaoConcentrador();
                }

                // Verifica se existe uma instância com dados para o concentrador.
                if (concentrador != null)
                {
                    // Setar o estado da integração com o controlador Veeder Root no concentrador.
                    if (!(principal.Comunicacao.SetIntegracaoVeeder(bIntegraVeeder, iInterface
                        , iLanIP1, iLanIP2, iLanIP3, iLanIP4)).Equals(EStatusComando.Sucesso))
                        MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador."
                            , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador."
                        , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                if (isFechando)
                    return;

                string strMenssagemDeErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strMenssagemDeErro = ex.Message;
                }
                else
                {
                    strMenssagemDeErro = operacoes.GetMensagemDeErro(ex,
                                 "Erro ao configurar integração Veeder Root do concentrador"
                                , GetType().Namespace
                                , GetType().ToString()
                                , "SetIntegracaoVeeder");
                }

                throw new System.Exception(strMenssagemDeErro);
            }
        }

        /// <summary>
        /// Método responsável por setar o status/estado do Hiro Tank do concentrador.
        /// </summary>
        private void SetServHT()
        {
            // Sends srvHiroTank as it currently stands, so its SERVIDOR and PORTA must be set
            // before the call. A non-Sucesso status shows a warning; success shows nothing.
            try
            {
                SetarValorDaPropriedadeDoControle(grbVeederRoot, "IsEnabled", false);

                // Desabilita todos grupos que apresentem dados do concentrador.
                SetarValorDaPropriedadeDoControle(tbiConcentrador, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiCombustiveis, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiEmail, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiDestinatarios, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiHorarios, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiHiroFrota, "IsEnabled", false);
                
                // Caso não exista uma instância para o concentrador, executar o método GetVersaoConcentrador.
                if (concentrador == null)
                {
                    // As with the other writes, the command is sent only after a concentrador
                    // instance exists.
                    concentrador = principal.Comunicacao.GetVersaoConcentrador();
                }

                // Verifica se existe uma instância com dados para o concentrador.
                if (concentrador != null)
                {
                    // Envia os dados do Hiro Tank.
                    if (!(principal.Comunicacao.SetServHiroTank(srvHiroTank)).Equals(EStatusComando.Sucesso))
                        MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador."
                            , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador."
                        , "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                if (isFechando)
                    return;

                string strMenssagemDeErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strMenssagemDeErro = ex.Message;
                }
                else
                {
                    strMenssagemDeErro = operacoes.GetMensagemDeErro(ex,
                                 "Erro ao configurar Servidor Hiro Tank no concentrador"
                                , GetType().Namespace
                                , GetType().ToString()
                                , "SetServHT");
                }

                throw new System.Exception(strMenssagemDeErro);
            }
        }

        #endregion

        #region Horário de Envio de Totais

        /// <summary>
        /// Método responsável por configurar os horários de envio de totais para o concentrador.
        /// </summary>
        private string SetHorarioEnvioTotais()
        {
            // Holds the status of the most recent send; the code only compares it with Sucesso.
            EStatusComando eSituacao;
            // Becomes true on the first failed send and is never reset, so one failure among the
            // four marks the whole result.
            bool isErro = false;

            try
            {
                SetarValorDaPropriedadeDoControle(grbHorarioEnvioTotais, "IsEnabled", false);

                // Desabilita todos grupos que apresentem dados do concentrador.
                SetarValorDaPropriedadeDoControle(tbiConcentrador, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiCombustiveis, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiEmail, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiDestinatarios, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiMedidores, "IsEnabled", false);
                SetarValorDaPropriedadeDoControle(tbiHiroFrota, "IsEnabled", false);
                
                // Exactly four times are sent, taken from positions 0 to 3 of
                // lstHorarioEnvioTotais; a collection with fewer entries throws on indexing, and
                // the catch turns that into the wrapped error. A 100 ms pause precedes every send,
                // so the loop blocks its thread for at least 400 ms.
                for (int iIndiceHorario = 0; iIndiceHorario < 4; iIndiceHorario++)
                {
                    // Intervalo para o envio.
                    Thread.Sleep(100);

                    // A failed send does not stop the loop, so the later times are still
                    // attempted.
                    eSituacao = principal.Comunicacao.SetHorarioEnvioTotais(lstHorarioEnvioTotais[iIndiceHorario]);
                    if (eSituacao == EStatusComando.Sucesso)
                    {
                    }
                    else
                    {
                        isErro = true;
                    }
                }

                // For example, three successes and one failure return "Horários configurados com
                // Erros.", while four successes return "Horários configurados com sucesso.".
                return "Horários configurados " + (isErro == true ? "com Erros." : "com sucesso.");
            }
            catch (Exception ex)
            {
                // During closing an empty string is returned instead of a status text.
                if (isFechando)
                    return "";

                string strMenssagemDeErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strMenssagemDeErro = ex.Message;
                }
                else
                {
                    strMenssagemDeErro = operacoes.GetMensagemDeErro(ex,
                                                                     "Erro ao setar os horários de envio de totais no concentrador"
                                                                    , GetType().Namespace
                                                                    , GetType().ToString()
                                                                    , "SetHorarioEnvioTotais");
                }

                throw new System.Exception(strMenssagemDeErro);
            }
        }

        #endregion

        #region Gerenciamento Geral

        /// <summary>
        ///  Método responsável por buscar todas configuraçãoes do concentrador em segundo plano.
        /// </summary>
        private void SalvarConfiguracoesDoConcentradorNoArquivo()
        {
            try
            {
                // Nothing is started while the window is closing.
                if (isFechando)
                    return;

                // The read runs in worker_RunWorkerGetTodasConfiguracoes on a thread-pool thread.
                // BackgroundWorker then raises worker_RunWorkerGetTodasConfiguracoesCompleted
                // through the synchronization context of the thread that started it, which is the
                // dispatcher when started from the UI thread.
                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
                // Cancellation support lets the work be stopped with CancelAsync. The worker is a
                // local variable, so only code that receives it, such as its event handlers
                // through the sender argument, can request that.
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += worker_RunWorkerGetTodasConfiguracoes;
                worker.RunWorkerCompleted += worker_RunWorkerGetTodasConfiguracoesCompleted;

                // The status bar is emptied and refilled with a small label and a progress bar
                // that show the operation is running.
                stbStatusOperacao.Items.Clear();

                Label lblMensagemStatusOperacao = new Label();
                lblMensagemStatusOperacao.FontSize = 8;
                lblMensagemStatusOperacao.Content = "Buscando configurações...";
                stbStatusOperacao.Items.Add(lblMensagemStatusOperacao);

                ProgressBar prbOperacao = new ProgressBar();
                prbOperacao.Width = 220;
                prbOperacao.Height = 15;
                // The bar is indeterminate because this worker reports no progress;
                // WorkerReportsProgress is left off.
                prbOperacao.IsIndeterminate = true;
                stbStatusOperacao.Items.Add(prbOperacao);

                // EXECUTA O THREAD
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // Only setup errors arrive here. An exception thrown inside DoWork is delivered to
                // the completion handler through the Error property of its event arguments
                // instead.
                if (isFechando)
                    return;

                string strMenssagemDeErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strMenssagemDeErro = ex.Message;
                }
                else
                {
                    strMenssagemDeErro = operacoes.GetMensagemDeErro(ex,
                                                                     "Erro ao salvar as configurações do concentrador"
                                                                    , GetType().Namespace
                                                                    , GetType().ToString()
                                                                    , "SalvarConfiguracoesDoConcentradorNoArquivo");
                }

                throw new System.Exception(strMenssagemDeErro);
            }
        }

        /// <summary>
        ///  Método responsável por salvar todas configuraçãoes do concentrador em um arquivo XML2.
        /// </summary>
        private void SalvarConfiguracoesDoConcentradorNoArquivo2()
        {
            try
            {
                if (isFechando)
                    return;

                // Lê todas as configurações em segundo plano e as salva, sem perguntar, no arquivo do
                // concentrador (worker_RunWorkerGetTodasConfiguracoesCompleted2).
                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
                // Uses the same read handler as the version with the status bar, but adds no
                // progress display and leaves cancellation disabled.
                worker.DoWork += worker_RunWorkerGetTodasConfiguracoes;
                worker.RunWorkerCompleted += worker_RunWorkerGetTodasConfiguracoesCompleted2;
                // Errors in the background read go to the Completed2 handler through its event
                // arguments, not to this catch.
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                if (isFechando)
                    return;

                string strMenssagemDeErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strMenssagemDeErro = ex.Message;
                }
                else
                {
                    strMenssagemDeErro = operacoes.GetMensagemDeErro(ex,
                                                                     "Erro ao salvar as configurações do concentrador"
                                                                    , GetType().Namespace
                                                                    , GetType().ToString()
                                                                    , "SalvarConfiguracoesDoConcentradorNoArquivo2");
                }

                throw new System.Exception(strMenssagemDeErro);
            }
        }

        #endregion

        #region Configurações do Hardware 

        /// <summary>
        ///  Método responsável por carregar todas configuraçãoes do concentrador de um arquivo XML sem a necessidade da comunicação com o concentrador.
        /// </summary>
        private bool CarregarConfiguracoesDoConcentradorDoArquivo()
        {
            // Works offline: the controls and principal's settings are filled from a chosen XML
            // file without contacting the concentrator. Returns true after a load and false when
            // the dialog is cancelled.
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Filter = "Arquivos de Configuração|*.xml"
            };

            ValidacaoXML validadorXML = new ValidacaoXML();

            try
            {
                // ShowDialog returns a nullable bool; Value is false when the user cancels, which
                // leads to the false return.
                if (dialog.ShowDialog().Value)
                {
                    // Existing screen data is cleared first; if parsing then throws, the values
                    // set up to that point stay on screen.
                    LimparDados();

                    // The file is checked against Concentrador.xsd in the XMLSchemaDefinition
                    // folder under the application's base directory before any value is read.
                    XmlDocument xmlFile = validadorXML.ValidarXMLSchema(dialog.FileName, string.Format("{0}\\XMLSchemaDefinition\\Concentrador.xsd", AppDomain.CurrentDomain.BaseDirectory));

                    // Index 1 of the document is taken as the root element. Sections are picked by
                    // position, not by name, so their order under the root must be: id, fuels,
                    // server settings, manager recipients, reports, send times, radio, ticket, DNS
                    // server and, optionally, tanks.
                    XmlNode xmlRoot = xmlFile.ChildNodes[1];
                    XmlNode xmlIdConcentrador = xmlRoot.ChildNodes[0];
                    XmlNode xmlCombustiveis = xmlRoot.ChildNodes[1];
                    XmlNode xmlConfiguracoesServidor = xmlRoot.ChildNodes[2];
                    XmlNode xmlDestinatariosGerente = xmlRoot.ChildNodes[3];
                    XmlNode xmlRelatorios = xmlRoot.ChildNodes[4];
                    XmlNode xmlHorariosEnvio = xmlRoot.ChildNodes[5];
                    XmlNode xmlConfiguracoesRadio = xmlRoot.ChildNodes[6];
                    XmlNode xmlTicket = xmlRoot.ChildNodes[7];
                    XmlNode xmlServidorDNS = xmlRoot.ChildNodes[8];
                    XmlNode xmlTanques = null;
                    // The tanks section is optional: with only nine sections xmlTanques stays
                    // null, and the tank list ends up empty.
                    if (xmlRoot.ChildNodes.Count > 9)
                        xmlTanques = xmlRoot.ChildNodes[9];

                    #region Defini valores para variáveis

                    // Only the first child of the id section is read.
                    txtIDConcentrador.Text = xmlIdConcentrador.ChildNodes[0].InnerText;

                    // Fifteen fuel names are read in order, and line feeds are removed from each,
                    // so a value split across lines becomes a single line.
                    txtCombustivel1.Text = xmlCombustiveis.ChildNodes[0].InnerText.Replace("\n", "");
                    txtCombustivel2.Text = xmlCombustiveis.ChildNodes[1].InnerText.Replace("\n", "");
                    txtCombustivel3.Text = xmlCombustiveis.ChildNodes[2].InnerText.Replace("\n", "");
                    txtCombustivel4.Text = xmlCombustiveis.ChildNodes[3].InnerText.Replace("\n", "");
                    txtCombustivel5.Text = xmlCombustiveis.ChildNodes[4].InnerText.Replace("\n", "");
                    txtCombustivel6.Text = xmlCombustiveis.ChildNodes[5].InnerText.Replace("\n", "");
                    txtCombustivel7.Text = xmlCombustiveis.ChildNodes[6].InnerText.Replace("\n", "");
                    txtCombustivel8.Text = xmlCombustiveis.ChildNodes[7].InnerText.Replace("\n", "");
                    txtCombustivel9.Text = xmlCombustiveis.ChildNodes[8].InnerText.Replace("\n", "");
                    txtCombustivel10.Text = xmlCombustiveis.ChildNodes[9].InnerText.Replace("\n", "");
                    txtCombustivel11.Text = xmlCombustiveis.ChildNodes[10].InnerText.Replace("\n", "");
                    txtCombustivel12.Text = xmlCombustiveis.ChildNodes[11].InnerText.Replace("\n", "");
                    txtCombustivel13.Text = xmlCombustiveis.ChildNodes[12].InnerText.Replace("\n", "");
                    txtCombustivel14.Text = xmlCombustiveis.ChildNodes[13].InnerText.Replace("\n", "");
                    txtCombustivel15.Text = xmlCombustiveis.ChildNodes[14].InnerText.Replace("\n", "");

                    // Server settings are read by position: address, port, user, password and
                    // station identification, then the authentication flag.
                    txtEnderecoServidor.Text = xmlConfiguracoesServidor.ChildNodes[0].InnerText.Replace("\n", "");
                    txtPortaServidor.Text = xmlConfiguracoesServidor.ChildNodes[1].InnerText.Replace("\n", "");
                    txtUsuarioServidor.Text = xmlConfiguracoesServidor.ChildNodes[2].InnerText.Replace("\n", "");
                    txtSenhaServidor.Text = xmlConfiguracoesServidor.ChildNodes[3].InnerText.Replace("\n", "");
                    txtIdentificacaoPosto.Text = xmlConfiguracoesServidor.ChildNodes[4].InnerText.Replace("\n", "");
                    // Authentication is on only when the text is exactly "1".
                    chbAutenticacao.IsChecked = xmlConfiguracoesServidor.ChildNodes[5].InnerText.Equals("1");

                    // The report recipients fill the technical recipient boxes and the manager
                    // recipients fill the station boxes, four of each.
                    txtDestinatarioTecnica1.Text = xmlRelatorios.ChildNodes[0].InnerText.Replace("\n", "");
                    txtDestinatarioTecnica2.Text = xmlRelatorios.ChildNodes[1].InnerText.Replace("\n", "");
                    txtDestinatarioTecnica3.Text = xmlRelatorios.ChildNodes[2].InnerText.Replace("\n", "");
                    txtDestinatarioTecnica4.Text = xmlRelatorios.ChildNodes[3].InnerText.Replace("\n", "");

                    txtDestinatarioPosto1.Text = xmlDestinatariosGerente.ChildNodes[0].InnerText.Replace("\n", "");
                    txtDestinatarioPosto2.Text = xmlDestinatariosGerente.ChildNodes[1].InnerText.Replace("\n", "");
                    txtDestinatarioPosto3.Text = xmlDestinatariosGerente.ChildNodes[2].InnerText.Replace("\n", "");
                    txtDestinatarioPosto4.Text = xmlDestinatariosGerente.ChildNodes[3].InnerText.Replace("\n", "");

                    // Times are reset first, so a slot whose hour fails the check keeps the value
                    // InicializarHorarios gave it.
                    InicializarHorarios();
                    XmlNode xmlHorario = xmlHorariosEnvio.ChildNodes[0];
                    // Only the hour is range-checked. An hour from 0 to 23 is applied together
                    // with its minute, while hour 24, for example, leaves the slot unchanged. The
                    // minute is applied without a check, and non-numeric text makes int.Parse
                    // throw into the catch.
                    if (int.Parse(xmlHorario.ChildNodes[0].InnerText) >= 00 && int.Parse(xmlHorario.ChildNodes[0].InnerText) < 24)
                    {
                        SetarValorDaPropriedadeDoControle(cmbHora1, ComboBox.SelectedValueProperty.Name, int.Parse(xmlHorario.ChildNodes[0].InnerText));
                        // Hour and minute are applied through SelectedValue, so they select an
                        // entry only if the combo holds an item with that integer value.
                        SetarValorDaPropriedadeDoControle(cmbMinuto1, ComboBox.SelectedValueProperty.Name, int.Parse(xmlHorario.ChildNodes[1].InnerText));
                    }

                    xmlHorario = xmlHorariosEnvio.ChildNodes[1];
                    if (int.Parse(xmlHorario.ChildNodes[0].InnerText) >= 00 && int.Parse(xmlHorario.ChildNodes[0].InnerText) < 24)
                    {
                        // The same hour check repeats for the second, third and fourth slots.
                        SetarValorDaPropriedadeDoControle(cmbHora2, ComboBox.SelectedValueProperty.Name, int.Parse(xmlHorario.ChildNodes[0].InnerText));
                        SetarValorDaPropriedadeDoControle(cmbMinuto2, ComboBox.SelectedValueProperty.Name, int.Parse(xmlHorario.ChildNodes[1].InnerText));
                    }
                    xmlHorario = xmlHorariosEnvio.ChildNodes[2];
                    if (int.Parse(xmlHorario.ChildNodes[0].InnerText) >= 00 && int.Parse(xmlHorario.ChildNodes[0].InnerText) < 24)
                    {
                        SetarValorDaPropriedadeDoControle(cmbHora3, ComboBox.SelectedValueProperty.Name, int.Parse(xmlHorario.ChildNodes[0].InnerText));
                        SetarValorDaPropriedadeDoControle(cmbMinuto3, ComboBox.SelectedValueProperty.Name, int.Parse(xmlHorario.ChildNodes[1].InnerText));
                    }

                    xmlHorario = xmlHorariosEnvio.ChildNodes[3];
                    if (int.Parse(xmlHorario.ChildNodes[0].InnerText) >= 00 && int.Parse(xmlHorario.ChildNodes[0].InnerText) < 24)
                    {
                        SetarValorDaPropriedadeDoControle(cmbHora4, ComboBox.SelectedValueProperty.Name, int.Parse(xmlHorario.ChildNodes[0].InnerText));
                        SetarValorDaPropriedadeDoControle(cmbMinuto4, ComboBox.SelectedValueProperty.Name, int.Parse(xmlHorario.ChildNodes[1].InnerText));
                    }

                    // The radio is enabled only when the text is exactly "1".
                    habRadio = xmlConfiguracoesRadio.ChildNodes[0].InnerText.Equals("1");
                    // short.Parse throws on non-numeric text or on values outside -32768 to 32767,
                    // which ends the load in the catch.
                    iCanalRadio = short.Parse(xmlConfiguracoesRadio.ChildNodes[1].InnerText);
                    SetarValorDaPropriedadeDoControle(ckHabRadio, CheckBox.IsCheckedProperty.Name, habRadio);
                    // Channels start at 11 in the combo, so channel 11 selects index 0 and channel
                    // 15 selects index 4; a channel below 11 leaves the combo as it was.
                    if (iCanalRadio >= 11)
                        SetarValorDaPropriedadeDoControle(cmbCanalRadio, ComboBox.SelectedIndexProperty.Name, iCanalRadio - 11);

                    HabilitaChkRadio();

                    // Ticket settings are stored both in this window's fields and on principal, so
                    // code that reads them from principal sees the loaded values.
                    TicketComLitros = xmlTicket.ChildNodes[0].InnerText.Equals("1");
                    TicketFrase = xmlTicket.ChildNodes[1].InnerText;
                    TicketTipo = short.Parse(xmlTicket.ChildNodes[2].InnerText);
                    principal.TicketComLitros = TicketComLitros;
                    principal.TicketFrase = TicketFrase;
                    principal.TicketTipo = TicketTipo;

                    // Only the first child of the DNS section is used.
                    principal.ServidorDNS = xmlServidorDNS.ChildNodes[0].InnerText;

                    // A new list replaces the old one on every load, so tanks from an earlier load
                    // never carry over; each entry must be an integer, or int.Parse throws.
                    principal.Tanques = new List<int>();
                    if (xmlTanques != null)
                        for (int i = 0; i < xmlTanques.ChildNodes.Count; i++)
                        {
                            principal.Tanques.Add(int.Parse(xmlTanques.ChildNodes[i].InnerText));
                        }

                    #endregion

                    // Habilitar o botão configurar.
                    isToBloquear = true;
                    ExecuteOperation(0);

                    return true;
                }

                // Reached only when the dialog was cancelled.
                return false;
            }
            catch (Exception ex)
            {
                // During closing the error is dropped and false is returned, the same result as a
                // cancelled dialog.
                if (isFechando)
                    return false;

                string strMenssagemDeErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strMenssagemDeErro = ex.Message;
                }
                else
                {
                    strMenssagemDeErro = operacoes.GetMensagemDeErro(ex,
                                                                     "Erro ao carregar configurações do concentrador do arquivo"
                                                                    , GetType().Namespace
                                                                    , GetType().ToString()
                                                                    , "CarregarConfiguracoesDoConcentradorDoArquivo");
                }

                throw new System.Exception(strMenssagemDeErro);
            }
        }

        /// <summary>
        /// Método responsável por habilitar os grupos basicos de configuração do hardware quando a versão do firmware for antiga pois a versão nova possui a opção de retorna o IDConcentrador.
        /// </summary>
        private void LiberarGerenciamentoHardware(bool blnLiberar)
        {
            // blnLiberar drives the set-ID button, the firmware group and, for Master users only,
            // the serial-number read button.
            btnSetIDConcentrador.IsEnabled = blnLiberar;

            if (!principal.Usuario.Tipo.Equals(Enumeracoes.ETipoUsuario.Master))
            {
                // The serial-number box is disabled in both branches; the user type decides only
                // whether the read button follows blnLiberar or stays disabled.
                txtNumeroSerieConcentrador.IsEnabled = false;
                btnGetNumeroSerieConcentrador.IsEnabled = false;
            }
            else
            {
                txtNumeroSerieConcentrador.IsEnabled = false;
                btnGetNumeroSerieConcentrador.IsEnabled = blnLiberar;
            }

            grbGravarFirmware.IsEnabled = blnLiberar;
        }

        #endregion

        /// <summary>
        ///  Método responsável por GAVAR todas as configurações em todos os grupos.
        /// </summary>
        private void SetTodasConfiguracoes()
        {
            // This method has no try block, unlike the read starters, so an exception while
            // building the worker or the status bar reaches the caller unchanged. The writes run
            // in worker_RunWorkerSetTodasConfiguracoes and finish in
            // worker_RunWorkerSetTodasConfiguracoesCompleted.
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_RunWorkerSetTodasConfiguracoes;
            worker.RunWorkerCompleted += worker_RunWorkerSetTodasConfiguracoesCompleted;

            // Uses the same status bar layout as the background read, with a 240-wide progress bar
            // and the configuring text.
            stbStatusOperacao.Items.Clear();

            Label lblMensagemStatusOperacao = new Label();
            lblMensagemStatusOperacao.FontSize = 8;
            lblMensagemStatusOperacao.Content = "Configurando ...";
            stbStatusOperacao.Items.Add(lblMensagemStatusOperacao);

            ProgressBar prbOperacao = new ProgressBar();
            prbOperacao.Width = 240;
            prbOperacao.Height = 15;
            prbOperacao.IsIndeterminate = true;
            stbStatusOperacao.Items.Add(prbOperacao);

            // EXECUTA O THREAD
            worker.RunWorkerAsync();
        }

        #endregion

        #endregion
    }
}
