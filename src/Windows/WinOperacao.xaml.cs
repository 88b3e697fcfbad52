/*
 * Runs one concentrator operation, chosen by an EOperacao value, inside a small progress window
 * that closes itself when the operation ends. WinExecutarOperacao_Loaded picks the flow. Sends of
 * the fuel table, cards and pump map, and the timed waits, run on a BackgroundWorker. Reads of the
 * pump map, devices, fuels, tanks, sensors and nozzle-tank links, and pump cloning, run one step
 * per DispatcherTimer tick on the UI thread, and each tick advances a cursor field such as numBico
 * or idTanque. Both paths share the Principal.Current object: a read clears the list it will fill,
 * and the send methods read those lists. The password, serial-number and server flows show input
 * fields instead and rewire the confirm button's Click handler from validation to saving, while
 * worker code reaches controls only through SetarValorDaPropriedadeDoControle and EncerrarJanela,
 * which re-dispatch to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Reflection;
using System.Text;
using Hiro.Estruturas_de_Dados;
using Hiro.Enumeracoes;
using Hiro.Classes;
using FensaZo.Enumeracoes;
using FensaZo.Classes;
using FensaZo.Controls;
using Operacoes.Classes;
using Operacoes.Extensions;

namespace FensaZo.Windows
{
    /// <summary>
    ///  Interaction logic for WinOperacao.xaml
    /// </summary>
    public partial class WinOperacao : Window
    {
        #region Local Variables

        /// <summary>
        /// Shared application state taken from Principal.Current. Read flows reset and fill its
        /// lists and send flows read them, so anything this window loads or changes outlives it
        /// through this object.
        /// </summary>
        private Principal principal = null;
        /// <summary>
        /// Signature used to re-invoke SetarValorDaPropriedadeDoControle on a control's dispatcher
        /// thread when called from a worker.
        /// </summary>
        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);
        /// <summary>
        /// Signature used to re-invoke EncerrarJanela on the window's dispatcher thread when called
        /// from a worker.
        /// </summary>
        private delegate void CloseJanela(Window objeto);
        /// <summary>
        /// Worker for the operations that run off the UI thread. Timer-driven flows leave it null,
        /// which is how Window_Closing and btnCancelar_Click know there is nothing to cancel.
        /// </summary>
        private BackgroundWorker backgroundWorker1 = null;
        private Operacao operacoes = null;
        private Validacoes validador = null;
        /// <summary>
        /// Chooses the flow in WinExecutarOperacao_Loaded. The worker handlers also check it to
        /// decide whether a success message is shown, because the SemFeedBack variants show none.
        /// </summary>
        private EOperacao operacao = EOperacao.Nenhuma;
        private delegate void AddStatusMessage(StatusBar status, string strMensagem);
        /// <summary>
        /// Drives the step-by-step reads and the cloning: each Tick does one unit of work on the UI
        /// thread. Window_Closing stops it, so no tick runs after the window closes.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Holds the requested number of clones. In the ClonarBomba flow it becomes the
        /// DataContext, and btnConfirmarClones_Click reads NumeroClones back from it.
        /// </summary>
        private Clone clone = null;
        /// <summary>
        /// Clones made so far; dispatcherClonarBomba_Tick compares it with clone.NumeroClones to
        /// know when to stop.
        /// </summary>
        private int quantClones = 0;
        /// <summary>
        /// Cursor of the next nozzle number to read, from 1 to 100. A value above 100 sends
        /// dispatcherTimerLerMapa_Tick to the repeater and printer branch, which is how
        /// LerDispositivos, starting at 101, skips the nozzle loop.
        /// </summary>
        private int numBico = 0;
        /// <summary>
        /// Index of the next fuel to read, from 1 to 15; it advances only after a successful read.
        /// </summary>
        private int idCombustivel = 0;
        /// <summary>
        /// Index of the next tank in the HT tank read, from 1 to 36.
        /// </summary>
        private int idTanque = 0;
        /// <summary>
        /// Address of the next environment sensor to query, from 1 to 64.
        /// </summary>
        private int idSensor = 0;
        /// <summary>
        /// Templates fetched on the worker thread and handed to
        /// worker_AtualizarListaDeTemplatesCompleted, which appends them on the UI thread.
        /// </summary>
        private List<BombaControl> lstBombasControl = null;
        /// <summary>
        /// Failed reads counted by the tick handlers; once the count is above 3, the read is
        /// aborted with a message and the window closes.
        /// </summary>
        private int numFalhas = 0;

        /// <summary>
        /// Número de série desejado.
        /// </summary>
        public String NumeroSerie { get; set; }

        #endregion

        /// <summary>
        /// Only stores the operation and starts every read cursor at 1, so each new window reads
        /// from the first item; nothing runs until the Loaded event calls
        /// WinExecutarOperacao_Loaded.
        /// </summary>
        public WinOperacao(EOperacao operacao)
        {
            this.InitializeComponent();
            this.principal = Principal.Current;
            this.operacoes = new Operacao();
            this.validador = new Validacoes();

            this.operacao = operacao;
            this.numBico = 1;
            this.idCombustivel = 1;
            this.idTanque = 1;
            this.idSensor = 1;
            this.quantClones = 0;
        }
        /// <summary>
        /// Seta o valor de determinada propriedade de determinado objeto.
        /// </summary>
        /// <param name="ctrControl">O objeto que terá a propriedade modificada</param>
        /// <param name="strPropName">A propriedade a ser modificada.</param>
        /// <param name="objPropValue">O valor a que a propriedade será setada.</param>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {
            // Sets a public property picked by name, ignoring case, so worker code can pass
            // "maximum" or "content" for ProgressBar.Maximum or Label.Content. On the UI thread it
            // walks every public property of the control's runtime type and assigns each one whose
            // upper-cased name matches; an unknown name changes nothing. From another thread it
            // calls itself again through Dispatcher.Invoke, which blocks the worker until the UI
            // thread has applied the value.
            if (ctrControl.Dispatcher.CheckAccess())
            {
                Type type = ctrControl.GetType();
                PropertyInfo[] propriedades = type.GetProperties();
                foreach (PropertyInfo prop in propriedades)
                {
                    if (prop.Name.ToUpper() == strPropName.ToUpper())
                    {
                        prop.SetValue(ctrControl, objPropValue, null);
                    }
                }
            }
            else
            {
                SetControlValueCallback callback = new SetControlValueCallback(SetarValorDaPropriedadeDoControle);
                ctrControl.Dispatcher.Invoke(callback, new object[] { ctrControl, strPropName, objPropValue });
            }
        }

        /// <summary>
        /// Fecha a janela desejada.
        /// </summary>
        /// <param name="objeto">OBjeto janela a ser fechada.</param>
        private void EncerrarJanela(Window objeto)
        {
            // Closes the window on its own thread. From a worker it re-invokes itself
            // synchronously on the window's dispatcher, which is how every worker-driven operation
            // ends.
            if (objeto.Dispatcher.CheckAccess())
            {
                objeto.Close();
            }
            else
            {
                CloseJanela callback = new CloseJanela(EncerrarJanela);
                objeto.Dispatcher.Invoke(callback, new object[] { objeto });
            }
        }

        /// <summary>
        /// Define o mapa se bomba
        /// </summary>
        /// <param name="intBomba"></param>
        /// <param name="bico"></param>
        private void SetBomba(Int32 intBomba, Bico bico)
        {
            try
            {
                // Copies the pump-level settings from the first nozzle read for a new pump. A
                // nozzle numbered 0 leaves the pump untouched, and any exception in the copy is
                // swallowed, which leaves the pump only partly filled.
                if (bico.Numero == 0) return;

                principal.BombasControl[intBomba].Bomba.Canal = bico.Canal;
                principal.BombasControl[intBomba].Bomba.Slot = bico.Slot;
                principal.BombasControl[intBomba].Bomba.VirgulaPU = bico.VirgulaPU;
                // The model is looked up by the nozzle's model code in the list of models in
                // principal.ModelosDeBombas.
                principal.BombasControl[intBomba].Bomba.Modelo = principal.BombasControl[intBomba].Bomba.ModeloByCodigo(principal.ModelosDeBombas, bico.Modelo);
                principal.BombasControl[intBomba].Bomba.ModoOperacao = new ModoDeOperacao(bico.Modo);
                // Every "0" character is removed from the template text, so "10A0" becomes "1A".
                principal.BombasControl[intBomba].TemplateUtilizado = bico.Template.Replace("0", string.Empty);
                principal.BombasControl[intBomba].Bomba.MAC = bico.MAC;
            }
            catch { }
        }

        /// <summary>
        /// Adiciona o bico ao mapa de bombas.
        /// </summary>
        /// <param name="intBomba"></param>
        /// <param name="bico"></param>
        private void AdicionarBico(Int32 intBomba, Bico bico)
        {
            try
            {
                // Puts a read nozzle into its pump's eight-position list, and swallows any
                // exception. On first use the list is created with eight placeholder nozzles
                // marked Indefinido, so the later classification can tell empty positions from
                // real nozzles.
                if (principal.BombasControl[intBomba].Bomba.Bicos == null)
                {
                    principal.BombasControl[intBomba].Bomba.Bicos = new List<Bico>();
                    //Adicionando e settando valores básicos
                    Bico bicoBasico;
                    for (Int32 i = 0; i < 8; i++)
                    {
                        bicoBasico = new Bico();
                        bicoBasico.Status = EStatusBico.Indefinido;
                        principal.BombasControl[intBomba].Bomba.Bicos.Add(bicoBasico);
                    }
                }

                // Each nozzle added overwrites the pump's MAC, so the pump ends up with the value
                // of the last nozzle placed.
                principal.BombasControl[intBomba].Bomba.MAC = bico.MAC;

                // PosicaoFisica 1 to 8 maps to indexes 0 to 7, so position 3 replaces Bicos[2].
                // Any other position is ignored and the placeholder stays.
                switch (bico.PosicaoFisica)
                {
                    case 1:
                        principal.BombasControl[intBomba].Bomba.Bicos[0] = bico;
                        break;
                    case 2:
                        principal.BombasControl[intBomba].Bomba.Bicos[1] = bico;
                        break;
                    case 3:
                        principal.BombasControl[intBomba].Bomba.Bicos[2] = bico;
                        break;
                    case 4:
                        principal.BombasControl[intBomba].Bomba.Bicos[3] = bico;
                        break;
                    case 5:
                        principal.BombasControl[intBomba].Bomba.Bicos[4] = bico;
                        break;
                    case 6:
                        principal.BombasControl[intBomba].Bomba.Bicos[5] = bico;
                        break;
                    case 7:
                        principal.BombasControl[intBomba].Bomba.Bicos[6] = bico;
                        break;
                    case 8:
                        principal.BombasControl[intBomba].Bomba.Bicos[7] = bico;
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Envia todas as bombas para o concentrador.
        /// </summary>
        private Boolean EnviarMapaDeBombas()
        {
            // Writes the whole pump map to the concentrator. It returns true on success, or when
            // there are no pumps and the user agreed to clear, and false otherwise. It runs on the
            // worker thread, so every control update goes through
            // SetarValorDaPropriedadeDoControle. erro records the first refused command and stops
            // any further sends.
            var erro = false;
            var enviados = 0;
            bool temBombasParaGravar = true;
            // Counts the nozzles with Numero above 0 across all pumps; the concentrator is told
            // this count before the per-nozzle configuration is sent.
            var maxSlotNumber = 0;

            // The bar uses a fixed scale of 100 whatever the real number of nozzles.
            SetarValorDaPropriedadeDoControle(pgbOperacao, "maximum", 100);
            SetarValorDaPropriedadeDoControle(pgbOperacao, "value", 0);
            SetarValorDaPropriedadeDoControle(lblOperacao, "content", "Enviando mapa de bombas");

            try
            {
                // With no pumps configured, the user decides whether to clear the concentrator. No
                // returns false at once. Yes goes on to clear and then returns true without
                // sending any nozzle.
                if (principal.BombasControl == null || principal.BombasControl.Count <= 0)
                {
                    temBombasParaGravar = MessageBox.Show("Não existe nenhuma bomba configurada, deseja apagar a configuração existente no concentrador?", "Configuração do mapa de bombas.", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;
                }

                if (!temBombasParaGravar)
                    return false;

                var enviarTodosBicos = false;
                // Pauses the worker 500 ms before the first command, and again 100 ms before the
                // map commands below.
                System.Threading.Thread.Sleep(500);

                // The nozzle-to-tank table goes first when the concentrator's product id is 5, or
                // when tank-gauge integration is on and BicosTanques has entries. If the
                // concentrator refuses it, the whole send is aborted.
                if (principal.Concentrador.Produto_Id == 5 || (principal.IntegrarMedidorTanque && principal.BicosTanques.Count > 0))
                {
                    //Thread setar Tanques
                    if (principal.Comunicacao.SetBicosTanques(principal.BicosTanques) != EStatusComando.Sucesso)
                    {
                        MessageBox.Show("Não foi possível configurar os tanques relacionados aos bicos!", "Falha de configuração", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }
                }

                System.Threading.Thread.Sleep(100);

                // FirmwareAplicativo is parsed as an integer. From 224 upward, with pumps present,
                // the nozzle count is announced first: two pumps with 2 and 4 numbered nozzles
                // send 6. Older firmware, or an empty map, gets ApagarConfiguracao instead.
                if (Convert.ToInt32(principal.Concentrador.FirmwareAplicativo) >= 224 && principal.BombasControl != null && principal.BombasControl.Count > 0)
                {
                    foreach (var bombasControl in principal.BombasControl)
                    {
                        foreach (var bico in bombasControl.Bomba.Bicos)
                        {
                            if (bico.Numero > 0) maxSlotNumber += 1;
                        }
                    }

                    if (!principal.Comunicacao.SetMapaBomboas(maxSlotNumber)) // manda a qtde de bicos do mapa
                        erro = true;
                }
                else
                {
                    if (!principal.Comunicacao.ApagarConfiguracao())
                        erro = true;
                }

                if (!erro)
                {
                    var res = EStatusComando.Erro;
                    enviados = 0;
                    // This point is reached after clearing when there are no pumps, so there is
                    // nothing more to send and the method reports success.
                    if (principal.BombasControl == null || principal.BombasControl.Count <= 0)
                        return true;

                    // The error flag is checked once per pump. The break further down only ends
                    // the nozzle loop, so this check is what stops the pump loop after a failure.
                    foreach (var b in principal.BombasControl)
                    {
                        //somente um erro de comunicação deve interromper o processo de envio ao concentrador
                        if (erro) break;

                        foreach (var ibico in b.Bomba.Bicos)
                        {
                            // Only numbered nozzles are sent; the placeholders with Numero 0
                            // created by AdicionarBico are skipped.
                            if (ibico.Numero > 0)
                            {
                                enviados++;
                                SetarValorDaPropriedadeDoControle(pgbOperacao, "value", enviados);
                                // The label shows the running count over a fixed total of 100.
                                SetarValorDaPropriedadeDoControle(lblAndamento, "content", string.Format("Enviando {0} de {1}", enviados, 100));

                                //Pega o codigo do template
                                int codigo = b.Bomba.Modelo.Codigo;

                                // A pump whose model code is 0 gets its code by looking up the
                                // model name in principal.ModelosDeBombas.
                                if (codigo == 0)
                                {
                                    codigo = b.Bomba.ModeloByModelo(principal.ModelosDeBombas, b.Bomba.Modelo.Modelo).Codigo;
                                }
                                
                                //Atribui valores ao bico 
                                ibico.Modelo = (char)codigo;
                                // The pump's template, channel, slot, mode and decimal setting are
                                // copied onto each nozzle, next to the model code (stored as a
                                // char), because the concentrator is configured one nozzle at a
                                // time.
                                ibico.Template = b.TemplateUtilizado;
                                ibico.Canal = b.Bomba.Canal;
                                ibico.Slot = b.Bomba.Slot;
                                ibico.Modo = b.Bomba.ModoOperacao.Identificador;
                                ibico.VirgulaPU = b.Bomba.VirgulaPU;
                                
                                // Protocol versions are compared as strings with CompareTo. From
                                // "1.39.0" on, the MAC is copied and the radio command is used
                                // below; earlier protocols use the reader command.
                                if (principal.Concentrador.FmtProtocolo.CompareTo("1.39.0") >= 0)
                                    ibico.MAC = b.Bomba.MAC;

                                //Caso ocorra erro na comunicação, tenta 5 vezes antes de retornar erro.
                                res = EStatusComando.Sucesso;
                                // Each nozzle gets up to 5 attempts. The first retries follow at
                                // once, and the thread sleeps 100 ms after failed attempts 3, 4
                                // and 5.
                                for (int tentativa = 1; tentativa <= 5; tentativa++)
                                {
                                    if (principal.Concentrador.FmtProtocolo.CompareTo("1.39.0") < 0)
                                        res = principal.Comunicacao.SetConfiguracaoBicoComLeitor(ibico);
                                    else
                                        res = principal.Comunicacao.SetConfiguracaoBicoComRadio(ibico);

                                    //Se o concentrador confirmar, sai do for
                                    if (res == EStatusComando.Sucesso)
                                        break;

                                    //Se houver erro de comunicação, espera por algumas tentativas
                                    if (tentativa > 2) System.Threading.Thread.Sleep(100);
                                }

                                // A nozzle that still fails after 5 attempts marks the whole send
                                // as failed.
                                if (res != EStatusComando.Sucesso)
                                {
                                    erro = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Advances the label and bar from the sent count up to 100 so the bar ends
                    // full; with 6 nozzles sent it steps through 7 to 100.
                    for (int i = enviados; i < 100; i++)
                    {
                        enviados++;
                        SetarValorDaPropriedadeDoControle(lblAndamento, "content", string.Format("Enviando {0} de {1}", enviados, 100));
                        SetarValorDaPropriedadeDoControle(pgbOperacao, "value", enviados);
                    }

                    // On firmware 224 or later, a successful send is closed with
                    // SetMapaBomboas(0); a refusal there also counts as a failure.
                    if (!erro && Convert.ToInt32(principal.Concentrador.FirmwareAplicativo) >= 224)
                        if (!principal.Comunicacao.SetMapaBomboas(0))
                            erro = true;

                    // The pending-change flag is cleared whether the send failed or not.
                    principal.AlteracaoBombas = false;

                    if (erro)
                    {
                         MessageBox.Show("Ocorreram falhas durante o envio do Mapa de Bombas. Por favor, tente novamente.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }
                    else
                        return true;
                }
                else
                {
                     MessageBox.Show("Ocorreram falhas durante o envio do Mapa de Bombas. Por favor, tente novamente.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            }
            catch (Exception exce)
            {
                 // Any exception is first shown with its stack trace, then rethrown. The new
                 // message keeps an existing "Erro:" text, or else GetMensagemDeErro builds it
                 // from a description, the namespace, the type and the method name.
                 MessageBox.Show(exce.Message + "\n\n" + exce.StackTrace);
                var erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                 operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao enviar mapa de bombas para o concentrador",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "EnviarMapaDeBombas");
                throw new Exception(erroMesage);
            }
        }

        /// <summary>
        /// Envia a tabela de combustíveis para o concentrador.
        /// </summary>
        private Boolean EnviarTabelaDeCombustiveis()
        {
            // Clears the concentrator configuration, then sends the fuel table. It returns false
            // when the list is null or empty, when clearing fails, or at the first refused fuel.
            // The loop reads indexes 0 to 14, so Combustiveis needs at least 15 entries; an index
            // error comes back as a wrapped exception.
            SetarValorDaPropriedadeDoControle(pgbOperacao, "maximum", 15);
            SetarValorDaPropriedadeDoControle(pgbOperacao, "value", 0);
            SetarValorDaPropriedadeDoControle(lblOperacao, "content", "Enviando tabela de combustíveis");

            try
            {
                if (principal.Combustiveis == null || principal.Combustiveis.Count == 0)
                {
                    return false;
                }
                else
                {
                    EStatusComando Envio;

                    if (principal.Comunicacao.ApagarConfiguracao())
                    {
                        for (Int32 i = 0; i < 15; i++)
                        {
                            // The label shows the zero-based index, so the first entry reads
                            // "Enviando 0 de 15".
                            SetarValorDaPropriedadeDoControle(lblAndamento, "content", string.Format("Enviando {0} de 15", i));
                            SetarValorDaPropriedadeDoControle(pgbOperacao, "value", i);

                            // Entries with Codigo 0 are skipped rather than sent.
                            if (principal.Combustiveis[i].Codigo != 0)
                            {
                                Envio = principal.Comunicacao.SetTipoCombustivel(principal.Combustiveis[i]);
                                if (Envio != EStatusComando.Sucesso)
                                    return false;
                            }
                        }
                    }
                    else
                        return false;

                    // Success sets AlteracaoBombas, the same flag that EnviarMapaDeBombas clears
                    // once the map is written.
                    principal.AlteracaoBombas = true;
                    return true;
                }
            }
            catch (Exception exc)
            {
                string erroMesage = string.Empty;

                if (exc.Message.Contains("Erro:"))
                    erroMesage = exc.Message;
                else
                    erroMesage = operacoes.GetMensagemDeErro(exc, "Erro ao enviar a tabela de combustíveis para o concentrador",
                                                                  this.GetType().Namespace,
                                                                  this.GetType().ToString(),
                                                                 "EnviarTabelaDeCombustiveis");

                throw new Exception(erroMesage);
            }
        }

        /// <summary>
        /// Envia a lista de cartões preenchida para o concentrador conectado.
        /// </summary>
        /// <returns></returns>
        private Boolean EnviarListaDeCartoes()
        {
            // The bar's maximum is the number of cards, or 0 when the list is null.
            SetarValorDaPropriedadeDoControle(pgbOperacao, "maximum", principal.Cartoes == null ? 0 : principal.Cartoes.Count);
            SetarValorDaPropriedadeDoControle(pgbOperacao, "value", 0);
            SetarValorDaPropriedadeDoControle(lblOperacao, "content", "Enviando tabela de cartões");

            try
            {
                if (principal.Cartoes == null || principal.Cartoes.Count == 0)
                {
                    return false;
                }
                else
                {
                    // The concentrator version is read once, before the loop, and decides which
                    // card command is used for every card.
                    Concentrador concentrador = principal.Comunicacao.GetVersaoConcentrador();
                    for (int i = 0; i < principal.Cartoes.Count; i++)
                    {
                        SetarValorDaPropriedadeDoControle(lblAndamento, "content", string.Format("Enviando {0} de {1}", i, principal.Cartoes.Count));
                        SetarValorDaPropriedadeDoControle(pgbOperacao, "value", i);

                        // Null entries, null codes and the code "0" are skipped.
                        if (principal.Cartoes[i] != null
                            && principal.Cartoes[i].Codigo != null
                            && principal.Cartoes[i].Codigo.Equals("0") == false)
                        {
                            // Firmware below 175 sends only type and code. Otherwise, protocol
                            // "1.46.0" or later also sends name and level, and older protocols add
                            // only the name.
                            if (int.Parse(concentrador.FirmwareAplicativo) < 175)
                            {
                                principal.Comunicacao.SetCadastroDeCartao(principal.Cartoes[i].Tipo, principal.Cartoes[i].Codigo);
                            }
                            else if (concentrador.FmtProtocolo.CompareTo("1.46.0") >= 0)
                            {
                                principal.Comunicacao.SetCadastroDeCartaoComNomeNivel(principal.Cartoes[i].Tipo, principal.Cartoes[i].Codigo, principal.Cartoes[i].Nome, principal.Cartoes[i].Nivel);
                            }
                            else
                            {
                                principal.Comunicacao.SetCadastroDeCartaoComNome(principal.Cartoes[i].Tipo, principal.Cartoes[i].Codigo, principal.Cartoes[i].Nome);
                            }
                        }
                    }

                    // Getting to the end of the list counts as success.
                    return true;
                }
            }
            catch (Exception exc)
            {
                string erroMesage = string.Empty;

                if (exc.Message.Contains("Erro:"))
                    erroMesage = exc.Message;
                else
                    erroMesage = operacoes.GetMensagemDeErro(exc, "Erro ao enviar a tabela de cartões para o concentrador",
                                                                  this.GetType().Namespace,
                                                                  this.GetType().ToString(),
                                                                  "EnviarListaDeCartoes");

                throw new Exception(erroMesage);
            }
        }

        /// <summary>
        /// Valida a senha para gravar o número de série no leitor/concentrador
        /// </summary>
        private void ValidarSenhaNumeroSerie(String senha)
        {
            try
            {
                // Senha padrão.
                if (!string.IsNullOrEmpty(senha))
                {
                    // The expected value is made from the current day, hour and minute written one
                    // after another as digits, converted to an integer and passed through the Sum
                    // extension. The typed password must equal that result, so the expected value
                    // follows the clock. An empty password does nothing, and non-numeric text
                    // makes Convert.ToInt32 throw.
                    Int32 senhaNaMaquina = Convert.ToInt32(string.Format("{0}{1}{2}", DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute)).Sum();
                    Int32 senhaDaCaixa = Convert.ToInt32(senha);

                    if (senhaNaMaquina == senhaDaCaixa)
                    {
                        // On a match, the serial-number box replaces the password box. The confirm
                        // button's handler is swapped, so its next click goes to
                        // btnSetNumeroDeSerie_Click instead of validating again.
                        txtSenhaNumSerie.Visibility = Visibility.Hidden;
                        // DataContext becomes the window itself, so bindings resolve against its
                        // own members, such as NumeroSerie.
                        this.DataContext = this;
                        txtNumeroSerie.Visibility = Visibility.Visible;
                        lblOperacao.Content = "Informe o número de série.";
                        btnConfirmar.ToolTip = "Confirmar gravação do numero de série.";
                        btnConfirmar.Click -= btnValidarSenhaNumeroSerie_Click;
                        btnConfirmar.Click += btnSetNumeroDeSerie_Click;
                    }
                    else
                    {
                        // On a mismatch, Cancel closes the window, while OK leaves the password
                        // box open for another try.
                        if (MessageBox.Show("A senha informada não confere. Deseja tentar novamente?", "Autorização", MessageBoxButton.OKCancel, MessageBoxImage.Question) ==
                                MessageBoxResult.Cancel)
                        {
                            Close();
                        }
                    }
                }
            }
            catch (Exception exce)
            {
                // Failures here, such as a non-numeric password, are rethrown with a wrapped
                // message and shown by btnValidarSenhaNumeroSerie_Click.
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                    operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao verificar a senha informada",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "btnConfirmarSenhaNumeroSeries_Click");

                throw new Exception(erroMesage);
            }
        }

        private void ValidarSenhaServidor(String senha)
        {
            try
            {
                // Senha padrão.
                if (!string.IsNullOrEmpty(senha))
                {
                    // Same clock-derived check as ValidarSenhaNumeroSerie. On a match, the server
                    // field is shown and the confirm button switches to btnSetDados_Click.
                    Int32 senhaNaMaquina = Convert.ToInt32(string.Format("{0}{1}{2}", DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute)).Sum();
                    Int32 senhaDaCaixa = Convert.ToInt32(senha);

                    if (senhaNaMaquina == senhaDaCaixa)
                    {
                        txtSenhaNumSerie.Visibility = Visibility.Hidden;
                        this.DataContext = this;
                        txtServidor.Visibility = Visibility.Visible;
                        lblOperacao.Content = "Informe o Servidor Hiro";
                        btnConfirmar.ToolTip = "Confirmar gravação do Servidor Hiro.";
                        btnConfirmar.Click -= btnValidarSenhaServidor_Click;
                        btnConfirmar.Click += btnSetDados_Click;
                        // btnLer is made visible and run once, so the server field starts out with
                        // the value returned by principal.Comunicacao.GetServidorDNS.
                        btnLer.Visibility = Visibility.Visible;
                        btnLer_Click(btnLer, new RoutedEventArgs());

                    }
                    else
                    {
                        if (MessageBox.Show("A senha informada não confere. Deseja tentar novamente?", "Autorização", MessageBoxButton.OKCancel, MessageBoxImage.Question) ==
                                MessageBoxResult.Cancel)
                        {
                            Close();
                        }
                    }
                }
            }
            catch (Exception exce)
            {
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                    operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao verificar a senha informada",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                  "ValidarSenhaServidor");

                throw new Exception(erroMesage);
            }
        }

        /// <summary>
        /// Sets up the flow chosen by the constructor's operation. Worker flows attach their
        /// handlers before RunWorkerAsync, so they are in place when the work starts. Timer flows
        /// clear the target list in principal and the failure count, then start a timer that does
        /// one read per tick.
        /// </summary>
        private void WinExecutarOperacao_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Cursor = Cursors.Wait;

                switch (this.operacao)
                {
                    #region GravarCartoesEmArquivo

                    // Saves the card file on a worker; the completed handler closes the window.
                    case EOperacao.GravarCartoesEmArquivo:
                        lblOperacao.Content = "Verificando cartões...";

                        pgbOperacao.IsIndeterminate = true;

                        pgbOperacao.IsIndeterminate = true;
                        backgroundWorker1 = new BackgroundWorker();
                        backgroundWorker1.WorkerSupportsCancellation = true;
                        backgroundWorker1.WorkerReportsProgress = true;
                        backgroundWorker1.DoWork += worker_SalvarCnfCartoes;
                        backgroundWorker1.RunWorkerCompleted += worker_SalvarCnfCartoesCompleted;
                        backgroundWorker1.RunWorkerAsync();

                        break;

                    #endregion GravarCartoesEmArquivo

                    #region ConexRadio

                    // Waits on the worker for the radio, then the shared reconnect completed
                    // handler closes the window.
                    case EOperacao.ConexRadio:
                        lblOperacao.Content = "Aguarde configuração do rádio...";

                        pgbOperacao.IsIndeterminate = true;

                        pgbOperacao.IsIndeterminate = true;
                        backgroundWorker1 = new BackgroundWorker();
                        backgroundWorker1.WorkerSupportsCancellation = true;
                        backgroundWorker1.WorkerReportsProgress = true;
                        backgroundWorker1.DoWork += worker_ConexRadio;
                        backgroundWorker1.RunWorkerCompleted += worker_ReconectarCompleted;
                        // This Thread.Sleep runs on the UI thread, so the window does not respond
                        // for these 1.4 s before the worker starts.
                        System.Threading.Thread.Sleep(1400);
                        backgroundWorker1.RunWorkerAsync();

                        break;

                    #endregion ConexRadio

                    #region Reconectar

                    // Like ConexRadio, but the worker tests the communication instead of only
                    // waiting.
                    case EOperacao.Reconectar:
                        lblOperacao.Content = "Aguarde conexão...";

                        pgbOperacao.IsIndeterminate = true;

                        pgbOperacao.IsIndeterminate = true;
                        backgroundWorker1 = new BackgroundWorker();
                        backgroundWorker1.WorkerSupportsCancellation = true;
                        backgroundWorker1.WorkerReportsProgress = true;
                        backgroundWorker1.DoWork += worker_Reconectar;
                        backgroundWorker1.RunWorkerCompleted += worker_ReconectarCompleted;
                        System.Threading.Thread.Sleep(1400);
                        backgroundWorker1.RunWorkerAsync();

                        break;

                    #endregion Reconectar

                    #region GravarMapaDeBombas

                    // Both variants send the map the same way; the success message in
                    // worker_EnviarMapaDeBombas appears only for GravarMapaDeBombas. No completed
                    // handler is attached, because the worker closes the window itself in its
                    // finally block.
                    case EOperacao.GravarMapaDeBombas:
                    case EOperacao.GravarMapaDeBombasSemFeedBack:
                        this.lblAndamento.Content = String.Format("Enviando bico {0} de 100...", numBico);
                        backgroundWorker1 = new BackgroundWorker();
                        this.backgroundWorker1.WorkerSupportsCancellation = true;
                        this.backgroundWorker1.WorkerReportsProgress = true;
                        this.backgroundWorker1.ProgressChanged += worker_ProgressChanged;
                        this.backgroundWorker1.DoWork += worker_EnviarMapaDeBombas;
                        this.backgroundWorker1.RunWorkerAsync();

                        break;

                    #endregion GravarMapaDeBombas

                    #region LerMapaDeBombas

                    // Reads nozzles 1 to 100, one per tick, into a fresh BombasControl list, with
                    // the bar scaled from 0 to 100.
                    case EOperacao.LerMapaDeBombas:
                        backgroundWorker1 = null;
                        principal.BombasControl = new List<BombaControl>();
                        lblOperacao.Content = "Carregando mapa de bombas";
                        pgbOperacao.IsIndeterminate = false;
                        pgbOperacao.Minimum = 0;
                        pgbOperacao.Maximum = 100;
                        numFalhas = 0;
                        dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Tick += new EventHandler(dispatcherTimerLerMapa_Tick);
                        dispatcherTimer.Interval = new TimeSpan(0, 0, 0);
                        dispatcherTimer.Start();

                        break;

                    #endregion LerMapaDeBombas

                    #region LerDispositivos

                    // Starting numBico at 101 sends the first tick straight to the repeater and
                    // printer branch of dispatcherTimerLerMapa_Tick. That branch reads all the
                    // devices in that single tick and then closes the window.
                    case EOperacao.LerDispositivos:

                        backgroundWorker1 = null;
                        principal.RepetidoresControl = new List<RepetidorControl>();
                        principal.ImpressorasControl = new List<ImpressoraControl>();
                        lblOperacao.Content = "Lendo impressoras/repetidores...";
                        pgbOperacao.IsIndeterminate = true;
                        numFalhas = 0;
                        numBico = 101;
                        dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Tick += new EventHandler(dispatcherTimerLerMapa_Tick);
                        dispatcherTimer.Interval = new TimeSpan(0, 0, 0);
                        dispatcherTimer.Start();

                        break;

                    #endregion LerDispositivos

                    #region LerAbastecimentos

                    // Only changes the layout and shows the cancel button; no timer or worker is
                    // started in this case.
                    case EOperacao.LerAbastecimentos:
                        this.Height = 130;
                        btnCancelarLeituraAbastecimento.Visibility = Visibility.Visible;
                        pgbOperacao.IsIndeterminate = true;
                        lblOperacao.Content = "Lendo abastecimentos.";

                        break;

                    #endregion LerAbastecimentos

                    #region LerTabelaDeCombustiveis

                    // Reads fuels 1 to 15, one per tick, into a fresh Combustiveis list.
                    case EOperacao.LerTabelaDeCombustiveis:
                        principal.Combustiveis = new List<SCombustivel>();
                        backgroundWorker1 = null;
                        lblOperacao.Content = "Carregando tabela de combustíveis";
                        pgbOperacao.IsIndeterminate = true;
                        numFalhas = 0;
                        dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Tick += new EventHandler(dispatcherTimerLerTabelaCombustiveis_Tick);
                        dispatcherTimer.Interval = new TimeSpan(0, 0, 0);
                        dispatcherTimer.Start();

                        break;

                    #endregion LerTabelaDeCombustiveis

                    #region LerTabelaDeTanques

                    // A one-second interval: the first tick reads the whole tank table in one call
                    // and closes the window.
                    case EOperacao.LerTabelaDeTanques:
                        principal.Tanques = new List<int>();
                        backgroundWorker1 = null;
                        lblOperacao.Content = "Carregando tabela de tanques";
                        pgbOperacao.IsIndeterminate = true;
                        numFalhas = 0;
                        dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Tick += new EventHandler(dispatcherLerTanques_Tick);
                        dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                        dispatcherTimer.Start();

                        break;

                    #endregion LerTabelaDeTanques

                    #region LerTabelaDeTanquesHT

                    // Reads tanks 1 to 36, one per tick, with the bar following idTanque.
                    case EOperacao.LerTabelaDeTanquesHT:
                        principal.TanquesHT = new List<Tank>();
                        backgroundWorker1 = null;
                        lblOperacao.Content = "Carregando tabela de tanques";
                        pgbOperacao.IsIndeterminate = false;
                        pgbOperacao.Minimum = 0;
                        pgbOperacao.Maximum = 36;
                        numFalhas = 0;
                        dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Tick += new EventHandler(dispatcherLerTanquesHT_Tick);
                        dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0);
                        dispatcherTimer.Start();

                        break;

                    #endregion LerTabelaDeTanquesHT

                    #region LerSensoresDeVazamento

                    // Queries sensor addresses 1 to 64, one per tick.
                    case EOperacao.LerSensoresVazamento:
                        principal.Sensores = new List<EnvironmentSensor>();
                        backgroundWorker1 = null;
                        lblOperacao.Content = "Carregando Sensores";
                        pgbOperacao.IsIndeterminate = true;
                        numFalhas = 0;
                        dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Tick += new EventHandler(dispatcherLerSensores_Tick);
                        dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0);
                        dispatcherTimer.Start();

                        break;

                    #endregion LerSensoresDeVazamento

                    #region LerTabelaDeBicosTanque

                    // Reads the nozzle-to-tank table in a single tick after one second. It also
                    // writes each tank onto the nozzles already in BombasControl, so the pump map
                    // should be read first.
                    case EOperacao.LerBicoTanques:
                        principal.BicosTanques = new List<int>();
                        backgroundWorker1 = null;
                        lblOperacao.Content = "Carregando tabela de bicos/tanques";
                        pgbOperacao.IsIndeterminate = true;
                        numFalhas = 0;
                        dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Tick += new EventHandler(dispatcherLerBicoTanques_Tick);
                        dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 1);
                        dispatcherTimer.Start();

                        break;

                    #endregion LerTabelaDeBicosTanque

                    #region Gravar Tabela de Combustíveis

                    // Sends the fuel table on a worker; the completed handler shows any error the
                    // worker threw.
                    case EOperacao.GravarTabelaDeCombustiveis:
                    case EOperacao.GravarTabelaDeCombustiveisSemFeedBack:

                        this.lblAndamento.Content = "Enviando 1 de 15...";
                        backgroundWorker1 = new BackgroundWorker();
                        this.backgroundWorker1.WorkerSupportsCancellation = true;
                        this.backgroundWorker1.WorkerReportsProgress = true;
                        this.backgroundWorker1.ProgressChanged += worker_ProgressChanged;
                        this.backgroundWorker1.DoWork += worker_EnviarTabelaDeCombustiveis;
                        this.backgroundWorker1.RunWorkerCompleted += worker_EnviarTabelaDeCombustiveisCompleted;
                        this.backgroundWorker1.RunWorkerAsync();

                        break;

                    #endregion Gravar Tabela de Combustíveis

                    #region GravarCartoesNoConcentrador

                    // Sends the card list on a worker, which closes the window in its finally
                    // block.
                    case EOperacao.GravarCartoesNoConcentrador:
                    case EOperacao.GravarCartoesNoConcentradorSemFeedBack:

                        backgroundWorker1 = new BackgroundWorker();
                        this.backgroundWorker1.WorkerSupportsCancellation = true;
                        this.backgroundWorker1.WorkerReportsProgress = true;
                        this.backgroundWorker1.ProgressChanged += worker_ProgressChanged;
                        this.backgroundWorker1.DoWork += worker_GravarCartoesNoConcentrador;
                        this.backgroundWorker1.RunWorkerAsync();

                        break;

                    #endregion GravarCartoesNoConcentrador

                    #region ClonarBomba

                    case EOperacao.ClonarBomba:

                        #region Valida o máximo de bombas permitidas

                        // At most 16 pumps may exist, so 10 pumps leave room for 6 clones. With no
                        // room left, a message is shown and the window is closed.
                        Int32 maxClones = 16 - principal.BombasControl.Count;

                        if (maxClones <= 0)
                        {
                            MessageBox.Show("Já existem 16 bombas cadastradas, não é possível clonar a bomba.",
                                    "Executar operação", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            this.Close();
                        }

                        #endregion Valida o máximo de bombas permitidas

                        #region Define a parte gráfica de pedir o número de clones

                        this.Height = 130;
                        this.Width = 260;
                        lblOperacao.Width = 230;
                        lblOperacao.Content = String.Format("Informe o número desejado. Máximo {0}.", maxClones);
                        txtNumeroClones.Visibility = Visibility.Visible;
                        stpButtons.Visibility = Visibility.Visible;
                        pgbOperacao.Visibility = Visibility.Hidden;
                        lblAndamento.Visibility = Visibility.Hidden;

                        #endregion Define a parte gráfica de pedir o número de clones

                        #region Inicia a carga de bombas

                        // NumeroClones starts at 1 and is read back by btnConfirmarClones_Click;
                        // the confirm and cancel buttons get this flow's handlers here.
                        clone = new Clone { NumeroClones = 1 };
                        this.DataContext = this.clone;
                        btnConfirmar.Click += btnConfirmarClones_Click;
                        btnConfirmar.ToolTip = "Confirmar clonagem da boma.";
                        btnCancelar.ToolTip = "Cancelar clonagem da boma.";
                        btnCancelar.Click += btnCancelar_Click;

                        #endregion Inicia a carga de bombas

                        break;

                    #endregion ClonarBomba

                    #region GravarNumerodeSerie

                    // Shows a password box. The confirm button first validates through
                    // btnValidarSenhaNumeroSerie_Click, which hands the button over to the
                    // serial-number handler after a correct password.
                    case EOperacao.GravarNumerodeSerie:

                        this.Height = 130;
                        this.Width = 260;
                        lblOperacao.Width = 230;
                        lblOperacao.Content = "Informe a senha.";
                        txtSenhaNumSerie.Visibility = Visibility.Visible;
                        txtSenhaNumSerie.Focus();
                        stpButtons.Visibility = Visibility.Visible;
                        pgbOperacao.Visibility = Visibility.Hidden;
                        lblAndamento.Visibility = Visibility.Hidden;

                        btnConfirmar.Click += btnValidarSenhaNumeroSerie_Click;
                        btnConfirmar.ToolTip = "Confirmar senha.";
                        btnCancelar.ToolTip = "Cancelar gravação do numero de série.";
                        btnCancelar.Click += btnCancelar_Click;

                        break;

                    #endregion GravarNumerodeSerie

                    #region GravarServBloqueio

                    // Same password step as GravarNumerodeSerie, but a correct password leads to
                    // the server field and btnSetDados_Click.
                    case EOperacao.GravarServBloqueio:

                        this.Height = 130;
                        this.Width = 260;
                        lblOperacao.Width = 230;
                        lblOperacao.Content = "Informe a senha.";
                        txtSenhaNumSerie.Visibility = Visibility.Visible;
                        txtSenhaNumSerie.Focus();
                        stpButtons.Visibility = Visibility.Visible;
                        pgbOperacao.Visibility = Visibility.Hidden;
                        lblAndamento.Visibility = Visibility.Hidden;

                        btnConfirmar.Click += btnValidarSenhaServidor_Click;
                        btnConfirmar.ToolTip = "Confirmar senha.";
                        btnCancelar.ToolTip = "Cancelar gravação do servidor.";
                        btnCancelar.Click += btnCancelar_Click;

                        break;

                    #endregion GravarServBloqueio

                    #region AtualizarTemplates

                    case EOperacao.AtualizarTemplates:
                        {
                            // The current templates are loaded into principal before the worker
                            // fetches new ones, so the completed handler appends to an up-to-date
                            // list.
                            principal.CarregarTemplates(); 
                            lblOperacao.Content = "Atualizando templates.";
                            pgbOperacao.IsIndeterminate = true;
                            backgroundWorker1 = new BackgroundWorker();
                            this.backgroundWorker1.WorkerSupportsCancellation = true;
                            this.backgroundWorker1.WorkerReportsProgress = true;
                            this.backgroundWorker1.DoWork += worker_AtualizarListaDeTemplates;
                            this.backgroundWorker1.RunWorkerCompleted += worker_AtualizarListaDeTemplatesCompleted;
                            this.backgroundWorker1.RunWorkerAsync();

                            break;
                        }

                    #endregion AtualizarTemplates
                }
            }
            catch (Exception exc)
            {
                // Setup errors are shown in a message box here instead of being rethrown.
                string erroMesage = exc.Message.Contains("Erro:") ? exc.Message :
                                    operacoes.GetMensagemDeErro(exc,
                                                                 "Erro ao executar a operação desejada.",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "WinExecutarOperacao_Loaded");

                MessageBox.Show(erroMesage, "Executar operação", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Every way of closing the window stops the read timer and asks a running worker to
            // cancel.
            if (dispatcherTimer != null)
            {
                dispatcherTimer.Stop();
            }

            if (backgroundWorker1 != null)
            {
                backgroundWorker1.CancelAsync();
            }
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Requests cancellation and closes the window; Window_Closing then repeats the request
            // and also stops the timer.
            if (backgroundWorker1 != null)
            {
                backgroundWorker1.CancelAsync();
            }

            this.Close();
        }

        /// <summary>
        /// Define a qtde de bombas que serão clonadas e confire se não excede o limite
        /// </summary>
        private void btnConfirmarClones_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rejects any count that would take the total past 16 pumps, such as 12 pumps plus
                // 5 clones, and keeps the input open so another number can be entered.
                if (principal.BombasControl.Count + clone.NumeroClones > 16)
                {
                    StringBuilder erro = new StringBuilder();
                    Int32 maxClones = 16 - principal.BombasControl.Count;
                    erro.Append("O número de bombas informado excede o total de bombas permitido. ");
                    erro.AppendFormat("Já existem {0} bombas na lista, você só pode adicionar mais {1} bombas.", principal.BombasControl.Count, maxClones);
                    MessageBox.Show(erro.ToString(),
                                    "Executar operação", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Switches the window from the input layout to the progress layout before cloning
                // starts.
                txtNumeroClones.Visibility = Visibility.Hidden;
                stpButtons.Visibility = Visibility.Hidden;
                pgbOperacao.Visibility = Visibility.Visible;
                lblAndamento.Visibility = Visibility.Visible;
                btnCancelarLeituraAbastecimento.Visibility = Visibility.Visible;
                this.Width = 300;
                lblOperacao.Width = 265;
                backgroundWorker1 = null;
                lblOperacao.Content = "Clonando Bomba.";
                pgbOperacao.IsIndeterminate = true;
                numFalhas = 0;
                // Cloning runs one pump per tick on a zero-interval timer.
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherClonarBomba_Tick);
                dispatcherTimer.Interval = new TimeSpan(0, 0, 0);
                dispatcherTimer.Start();
            }
            catch (Exception exce)
            {
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                    operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao efetuar a clonagem da bomba",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "btnConfirmarClones_Click");

                // On failure, the pump list in principal is replaced by an empty one.
                principal.BombasControl = new List<BombaControl>();
                MessageBox.Show(erroMesage, "Executar operação", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Valida invés de ao digitar o valor apenas valida os números ao passar de linha, semelhante a versão 1.0
        /// </summary>
        private void txtValidarNumero_KeyDown(object sender, KeyEventArgs e)
        {
            // Marks the key as handled whenever the validator returns true for it.
            e.Handled = validador.ValidaCaracterNumero(e);
        }

        /// <summary>
        /// Evento de click no botão que confirma a senha digitada, caso esteja correta, mostra os campos para preenchimento, caso contrário fecha a janela.
        /// </summary>
        private void btnValidarSenhaNumeroSerie_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from the validation, including one from a non-numeric password, is
                // reported here instead of escaping the click.
                ValidarSenhaNumeroSerie(txtSenhaNumSerie.Password);
            }
            catch (Exception exce)
            {
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                    operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao verificar a senha informada",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "btnValidarSenhaNumeroSerie_Click");

                MessageBox.Show(erroMesage, "Executar operação", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void btnValidarSenhaServidor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ValidarSenhaServidor(txtSenhaNumSerie.Password);
            }
            catch (Exception exce)
            {
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                    operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao verificar a senha informada",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "btnValidarSenhaServidor_Click");

                MessageBox.Show(erroMesage, "Executar operação", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Evento de confirmação do número de série, que fecha a janela.
        /// </summary>
        private void btnSetNumeroDeSerie_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only closes the window; nothing is sent to the concentrator in this handler.
                this.Close();
            }
            catch (Exception exce)
            {
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                    operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao validar o número de série",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "btnSetNumeroDeSerie_Click");

                MessageBox.Show(erroMesage, "Executar operação", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Evento que guarda o servidor informado e fecha a janela.
        /// </summary>
        private void btnSetDados_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The typed server is stored in principal.ServidorDNS before the window closes;
                // nothing is sent in this handler.
                principal.ServidorDNS = txtServidor.Text;
                this.Close();
            }
            catch (Exception exce)
            {
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                    operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao validar os dados",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "btnSetDados_Click");

                MessageBox.Show(erroMesage, "Executar operação", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Dispatcher para ler o mapa de bombas do concentrador.
        /// </summary>
        private void dispatcherTimerLerMapa_Tick(object sender, EventArgs e)
        {
            // Set when the nozzle just read belongs to an existing pump with the same slot and
            // channel; it is local, so it starts false on every tick.
            bool contem = false;

            try
            {
                // Past nozzle 100, this tick reads all repeaters and printers, one list per call,
                // and then closes the window.
                if (numBico > 100)
                {
                    lblAndamento.Content = "Lendo repetidores...";

                    var repetidores = principal.Comunicacao.GetRepetidores();

                    foreach (Dispositivo dispo in repetidores)
                    {
                        // A device is kept only when Utils.TemMacDef accepts its MAC bytes.
                        if (Classes.Utils.TemMacDef(dispo.MACBytes))
                        {
                            Repetidor rep = new Repetidor();
                            rep.Canal = dispo.Canal;
                            rep.MAC = dispo.MACBytes;
                            rep.SinalRadio = dispo.SinalRadio;
                            RepetidorControl repeControl = new RepetidorControl();
                            repeControl.Repetidor = rep;
                            principal.RepetidoresControl.Add(repeControl);
                        }
                    }

                    lblAndamento.Content = "Lendo impressoras...";

                    var impressoras = principal.Comunicacao.GetImpressoras();

                    foreach (Dispositivo dispo in impressoras)
                    {
                        if (Classes.Utils.TemMacDef(dispo.MACBytes))
                        {
                            Impressora imp = new Impressora();
                            imp.Canal = dispo.Canal;
                            imp.MAC = dispo.MACBytes;
                            imp.SinalRadio = dispo.SinalRadio;
                            ImpressoraControl impController = new ImpressoraControl();
                            impController.Impressora = imp;

                            principal.ImpressorasControl.Add(impController);
                        }
                    }

                    // Printer names and the nozzle-to-printer links are read only when at least
                    // one printer was kept.
                    if (principal.ImpressorasControl.Count > 0)
                    {
                        foreach (ImpressoraControl impControl in principal.ImpressorasControl)
                        {
                            var nome = principal.Comunicacao.GetNomeImpressora(impControl.Impressora.Canal);
                            impControl.Impressora.Nome = nome;
                        }

                        lblAndamento.Content = "Lendo bicos/impressoras...";
                        var bicosImpressoras = principal.Comunicacao.GetBicosImpressoras();
                        principal.SetBicosImpressoras(bicosImpressoras);
                    }
                }
                else
                {
                    // Reads one nozzle per tick. Protocols below "1.39.0" use the reader command,
                    // and later ones use the radio command.
                    lblAndamento.Content = String.Format("Lendo bico {0} de 100...", numBico);

                    Bico bicoLido = null;

                    if (principal.Concentrador.FmtProtocolo.CompareTo("1.39.0") < 0)
                        bicoLido = principal.Comunicacao.GetConfiguracaoBicoComLeitor(numBico);
                    else
                        bicoLido = principal.Comunicacao.GetConfiguracaoBicoComRadio(numBico);

                    // A successful read moves on to the next nozzle and clears the failure count,
                    // so the limit below counts failures in a row. A failed read retries the same
                    // number on the next tick.
                    if (bicoLido != null)
                    {
                        numBico++;
                        // The bar stops at 99, because numBico goes from 100 to 101 only after
                        // nozzle 100 has been read.
                        if (numBico < 100) pgbOperacao.Value = numBico;
                        numFalhas = 0;

                        // Inhibited nozzles are not added to any pump.
                        if (bicoLido.Status != EStatusBico.Inibido) //NÃO INIBIDO
                        {
                            Int32 contBomba = 0;

                            if (principal.BombasControl != null && principal.BombasControl.Count > 0)
                            {
                                for (contBomba = 0; contBomba < principal.BombasControl.Count; contBomba++)
                                {

                                    // A nozzle joins every pump with the same slot and channel, so
                                    // nozzles read one after another on one slot and channel end
                                    // up in a single pump at their physical positions.
                                    if (principal.BombasControl[contBomba].Bomba.Slot == bicoLido.Slot &&
                                        principal.BombasControl[contBomba].Bomba.Canal == bicoLido.Canal)
                                    {
                                        contem = true;
                                        AdicionarBico(contBomba, bicoLido);
                                    }
                                }
                            }

                            // No matching pump: a new one is appended, set up from this nozzle by
                            // SetBomba, and then given the nozzle through AdicionarBico.
                            if (contem == false)
                            {
                                principal.BombasControl.Add(new BombaControl());
                                SetBomba(principal.BombasControl.Count - 1, bicoLido);
                                AdicionarBico(principal.BombasControl.Count - 1, bicoLido);
                            }
                        }
                    }
                    else
                    {
                        numFalhas++;
                    }

                    // Four failed reads in a row show an error and close the window.
                    if (numFalhas > 3)
                    {
                        MessageBox.Show("Houve um problema de comunicação e não foi possível ler as Bombas e os Bicos.", "Executar operação", MessageBoxButton.OK, MessageBoxImage.Hand);
                        this.Close();
                    }

                    // Until nozzle 100 has been read, the tick ends here and the timer calls it
                    // again. The last tick classifies the pumps and closes the window.
                    if (numBico <= 100) return;

                    //Informamos, aos bocos de bombas, se existe leitor varejo no concentrador.
                    bool temLeitor = principal.Leitores.Count > 0;

                    //Iremos verificar os tipos de bombas existentes.
                    foreach (BombaControl bomControl in principal.BombasControl)
                    {
                        //Contamos quantos bicos não estão inibidos
                        switch (bomControl.Bomba.Bicos.Where(b => b.Status != EStatusBico.Inibido && b.Status != EStatusBico.Indefinido).Count())
                        {
                            // The pump type follows the number of its nozzles that are neither
                            // Inibido nor Indefinido: 1 gives simple, 2 double, 3 or 4 quadruple,
                            // 5 or 6 sextuple, 7 or 8 octuple. A count of 0 leaves Tipo unchanged.
                            case 1:
                                bomControl.Bomba.Tipo = EtipoBomba.Simples;
                                break;

                            case 2:
                                bomControl.Bomba.Tipo = EtipoBomba.Dupla;
                                break;

                            case 3:
                                bomControl.Bomba.Tipo = EtipoBomba.Quadrupla;
                                break;

                            case 4:
                                bomControl.Bomba.Tipo = EtipoBomba.Quadrupla;
                                break;

                            case 5:
                                bomControl.Bomba.Tipo = EtipoBomba.Sextupla;
                                break;

                            case 6:
                                bomControl.Bomba.Tipo = EtipoBomba.Sextupla;
                                break;

                            case 7:
                                bomControl.Bomba.Tipo = EtipoBomba.Octupla;
                                break;

                            case 8:
                                bomControl.Bomba.Tipo = EtipoBomba.Octupla;
                                break;
                        }

                        //Inserimos as so versões do leitor no Control.
                        if (temLeitor)
                        {
                            //Carrega a primeira versao do leitor
                            var versao = principal.Leitores[bomControl.Bomba.GetSlotCanal()][0];
                            // principal.Leitores is indexed by the pump's GetSlotCanal value and
                            // holds two reader versions, where "0.0.0" marks an absent reader.
                            // With no reader entries at all, both flags are set to false.
                            bomControl.Bomba.TemLeitor1 = !versao.Equals("0.0.0");
                            bomControl.Bomba.VersaoLeitor1 = versao;

                            //Carrega a segunda versao do leitor
                            versao = principal.Leitores[bomControl.Bomba.GetSlotCanal()][1];
                            bomControl.Bomba.TemLeitor2 = !versao.Equals("0.0.0");
                            bomControl.Bomba.VersaoLeitor2 = versao;
                        }
                        else
                        {
                            bomControl.Bomba.TemLeitor1 = false;
                            bomControl.Bomba.TemLeitor2 = false;
                        }

                    }
                }

                // Reached after the device branch or after the last nozzle, and ends the read.
                this.Close();
            }
            catch (Exception exce)
            {
                var erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                    operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao ler o mapa de bombas do concentrador",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "dispatcherTimerLerMapa_Tick");
                // A failure throws away the partly read map, leaving an empty pump list.
                principal.BombasControl = new List<BombaControl>();
                throw new Exception(erroMesage);
            }
        }

        /// <summary>
        /// Dispatcher para ler os canais dos sensores conectados no concentrador.
        /// </summary>
        private void dispatcherLerSensores_Tick(object sender, EventArgs e)
        {
            try
            {
                // Queries one sensor address per tick, from 1 to 64; only sensors whose Addr is
                // above 0 are kept.
                lblAndamento.Content = String.Format("Lendo sensor {0} de 64...", idSensor);

                EnvironmentSensor sensorLido = null;

                sensorLido = principal.Comunicacao.GetEnvironmentSensorConfig(idSensor);

                // The failure count is never reset on success, so any four failed addresses end
                // the read; the address advances either way.
                if (sensorLido == null) numFalhas++;
                else if (sensorLido.Addr > 0)
                {
                    principal.Sensores.Add(sensorLido);
                }

                idSensor++;

                if (numFalhas > 3)
                {
                    MessageBox.Show("Houve um problema de comunicação e não foi possível ler os sensores.", "Executar operação", MessageBoxButton.OK, MessageBoxImage.Hand);
                    this.Close();
                }

                // After address 64, the window closes.
                if (idSensor > 64)
                {
                    this.Close();
                }
            }
            catch (Exception exce)
            {
                string erroMesage = string.Empty;

                if (exce.Message.Contains("Erro:"))
                    erroMesage = exce.Message;
                else
                    erroMesage = operacoes.GetMensagemDeErro(exce,
                                                              "Erro ao ler os sensores do concentrador",
                                                              this.GetType().Namespace,
                                                              this.GetType().ToString(),
                                                              "dispatcherLerSensores_Tick");

                throw new Exception(erroMesage);
            }
        }

        /// <summary>
        /// Dispatcher para ler os tanques do concentrador( XE HT).
        /// </summary>
        private void dispatcherLerTanquesHT_Tick(object sender, EventArgs e)
        {
            try
            {
                // The bar follows the tank number up to its maximum of 36.
                if (idTanque <= 36)
                    pgbOperacao.Value = idTanque;

                lblAndamento.Content = String.Format("Lendo tanque {0} de 36...", idTanque);
                Tank tankLido = new Tank();

                tankLido = principal.Comunicacao.GetTankConfig(idTanque);

                // Tanks with TankType 0 are skipped. Failed reads add to a count that is never
                // reset, and the index advances regardless.
                if (tankLido == null) numFalhas++;
                else if (tankLido.TankType != 0)
                {
                    principal.TanquesHT.Add(tankLido);
                }

                idTanque++;

                if (numFalhas > 3)
                {
                    MessageBox.Show("Houve um problema de comunicação e não foi possível ler a tabela de tanques.", "Executar operação", MessageBoxButton.OK, MessageBoxImage.Hand);
                    this.Close();
                }

                if (idTanque > 36)
                {
                    this.Close();
                }
            }
            catch (Exception exce)
            {
                string erroMesage = string.Empty;

                if (exce.Message.Contains("Erro:"))
                    erroMesage = exce.Message;
                else
                    erroMesage = operacoes.GetMensagemDeErro(exce,
                                                              "Erro ao ler a tabela de tanques do concentrador",
                                                              this.GetType().Namespace,
                                                              this.GetType().ToString(),
                                                              "dispatcherLerTanquesHT_Tick");

                throw new Exception(erroMesage);
            }
        }

        /// <summary>
        /// Dispatcher para ler a tabela de combustíveis no concentrador.
        /// </summary>
        private void dispatcherTimerLerTabelaCombustiveis_Tick(object sender, EventArgs e)
        {
            try
            {
                lblAndamento.Content = String.Format("Lendo combustível {0} de 15...", idCombustivel);

                SCombustivel combustivelLido = null;

                // Chamar método da tabela de combustivel HT somente se for XE HT
                if (principal.Concentrador != null && principal.Concentrador.Produto_Id == 5)
                    combustivelLido = principal.Comunicacao.GetTipoCombustivelHT(idCombustivel);
                else
                    combustivelLido = principal.Comunicacao.GetTipoCombustivel(idCombustivel);

                // A failed read repeats the same index on the next tick. A success resets the
                // failure count, so only four failures in a row abort the read.
                if (!combustivelLido.ErroLeitura)
                {
                    principal.Combustiveis.Add(combustivelLido);
                    idCombustivel++;
                    numFalhas = 0;
                }
                else
                {
                    numFalhas++;
                }

                if (numFalhas > 3)
                {
                    MessageBox.Show("Houve um problema de comunicação e não foi possível ler a tabela de combustíveis.", "Executar operação", MessageBoxButton.OK, MessageBoxImage.Hand);
                    this.Close();
                }

                // idCombustivel reaches 16 after the 15th successful read, which ends the read.
                if (idCombustivel == 16)
                {
                    this.Close();
                }
            }
            catch (Exception exce)
            {
                var erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                    operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao ler a tabela de combustíveis do concentrador",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "dispatcherTimerLerTabelaCombustiveis_Tick");
                throw new Exception(erroMesage);
            }
        }

        /// <summary>
        /// Dispatcher para clonar a bomba.
        /// </summary>
        private void dispatcherClonarBomba_Tick(object sender, EventArgs e)
        {
            try
            {
                // The label shows the clones already made, starting from 0.
                lblAndamento.Content = String.Format("Clonando bomba {0} de {1}...", quantClones, clone.NumeroClones);

                // Each tick clones once until the requested count is reached. With 3 clones, ticks
                // with quantClones 0, 1 and 2 each clone, and the third tick also closes the
                // window.
                if (quantClones < clone.NumeroClones)
                    principal.ClonarBomba();

                quantClones++;

                if (quantClones >= clone.NumeroClones)
                {
                    this.Close();
                }
            }
            catch (Exception exce)
            {
                string erroMesage = string.Empty;

                if (exce.Message.Contains("Erro:"))
                    erroMesage = exce.Message;
                else
                    erroMesage = operacoes.GetMensagemDeErro(exce,
                                                                "Erro ao efetuar a clonagem da bomba",
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "dispatcherClonarBomba_Tick");
                throw new Exception(erroMesage);
            }
        }

        /// <summary>
        /// Dispatcher para ler a tabela de tanques.
        /// </summary>
        private void dispatcherLerTanques_Tick(object sender, EventArgs e)
        {
            try
            {
                lblAndamento.Content = "Lendo Tanques...";

                // The whole table comes back in one call. At most the first 16 values are kept,
                // fewer if fewer were returned.
                List<int> resultado = principal.Comunicacao.GetTabelaTanques();

                //Valida se retornou perto de 16 tanques, o limite normal
                var loop = 16;

                if (resultado.Count < 16)
                    loop = resultado.Count;

                for (int i = 0; i < loop; i++)
                {
                    principal.Tanques.Add(resultado[i]);
                }

                this.Close();
            }
            catch (Exception exce)
            {
                string erroMesage = string.Empty;

                if (exce.Message.Contains("Erro:"))
                    erroMesage = exce.Message;
                else
                    erroMesage = operacoes.GetMensagemDeErro(exce,
                                                                "Erro ao efetuar a leitura dos tanques",
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "dispatcherLerTanques_Tick");

                // The window is closed before the error is rethrown.
                this.Close();

                throw new Exception(erroMesage);
            }
        }

        /// <summary>
        /// Dispatcher para ler a relação de bicos com tanques.
        /// </summary>
        private void dispatcherLerBicoTanques_Tick(object sender, EventArgs e)
        {
            try
            {
                lblAndamento.Content = "Lendo Bicos/Tanques...";

                // Keeps at most the first 100 values, one tank per nozzle number.
                List<int> resultado = principal.Comunicacao.GetBicosTanques();

                //Válida se existem os valores referente aos bicos
                var loop = 100;

                if (resultado.Count < 100)
                    loop = resultado.Count;

                for (int i = 0; i < loop; i++)
                {
                    principal.BicosTanques.Add(resultado[i]);
                }

                // Each nozzle numbered 1 to 100 gets the tank stored at index Numero - 1, so
                // nozzle 7 takes BicosTanques[6].
                if (loop > 0)
                {
                    //Atribui o tanque respectivo ao bico
                    for (int bomba = 0; bomba < principal.BombasControl.Count; bomba++)
                    {
                        for (int bico = 0; bico < principal.BombasControl[bomba].Bomba.Bicos.Count; bico++)
                        {
                            if (principal.BombasControl[bomba].Bomba.Bicos[bico].Numero > 0 &&
                                principal.BombasControl[bomba].Bomba.Bicos[bico].Numero <= 100)
                            {
                                principal.BombasControl[bomba].Bomba.Bicos[bico].Tanque = principal.BicosTanques[principal.BombasControl[bomba].Bomba.Bicos[bico].Numero - 1];
                            }
                        }
                    }
                }

                this.Close();
            }
            catch (Exception exce)
            {
                string erroMesage = string.Empty;

                if (exce.Message.Contains("Erro:"))
                    erroMesage = exce.Message;
                else
                    erroMesage = operacoes.GetMensagemDeErro(exce,
                                                                "Erro ao efetuar a leitura dos tanques",
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "dispatcherLerBicoTanques_Tick");

                this.Close();

                throw new Exception(erroMesage);
            }
        }

        #region Work rerport progress

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // BackgroundWorker raises this event on the thread that started it, here the UI
            // thread, so the bar can be set directly.
            pgbOperacao.Value = e.ProgressPercentage;
        }

        #endregion Work rerport progress

        #region Do Work

        private void worker_EnviarMapaDeBombas(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Runs on the worker thread. The success message appears only for
                // GravarMapaDeBombas, and EnviarMapaDeBombas shows its own failure messages. The
                // finally block closes the window even when an exception is rethrown.
                if (EnviarMapaDeBombas())
                {
                    if (operacao == EOperacao.GravarMapaDeBombas)
                    {
                         MessageBox.Show("Envio de Mapa de bombas terminado.", "Gravar Bombas", MessageBoxButton.OK);
                    }
                }
            }
            catch (Exception exce)
            {
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                    operacoes.GetMensagemDeErro(exce,
                                                                 "Erro ao enviar mapa de bombas para o concentrador",
                                                                 this.GetType().Namespace,
                                                                 this.GetType().ToString(),
                                                                 "worker_EnviarMapaDeBombas");

                throw new Exception(erroMesage);
            }
            finally
            {
                EncerrarJanela(this);
            }
        }

        private void worker_EnviarTabelaDeCombustiveis(object sender, DoWorkEventArgs e)
        {
            try
            {
                // A false result shows an error for GravarTabelaDeCombustiveis. The SemFeedBack
                // variant throws instead, so the completed handler shows the error.
                if (EnviarTabelaDeCombustiveis())
                {
                    if (operacao == EOperacao.GravarTabelaDeCombustiveis)
                    {
                        MessageBox.Show("Tabela de combustíveis enviada com sucesso.", "Gravar Bombas", MessageBoxButton.OK);
                    }
                }
                else
                {
                    if (operacao == EOperacao.GravarTabelaDeCombustiveis)
                    {
                        MessageBox.Show("Erro ao enviar a tabela de combustíveis para o concentrador.", "Gravar Tabela de combustíveis", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        throw new Exception("Erro ao enviar a tabela de combustíveis para o concentrador.");
                    }
                }
            }
            finally
            {
                // The window closes before any exception reaches the worker, so the error message
                // appears after the window is gone.
                EncerrarJanela(this);
            }
        }

        private void worker_EnviarTabelaDeCombustiveisCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error holds whatever exception worker_EnviarTabelaDeCombustiveis threw.
            if (e.Error != null)
                MessageBox.Show(e.Error.Message, "Gravar Tabela de combustíveis", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void worker_GravarCartoesNoConcentrador(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Same pattern as the fuel send: a message for GravarCartoesNoConcentrador, and an
                // exception for the SemFeedBack variant.
                if (EnviarListaDeCartoes())
                {
                    if (operacao == EOperacao.GravarCartoesNoConcentrador)
                    {
                        MessageBox.Show("Tabela de cartões enviada com sucesso.", "Gravar Cartões", MessageBoxButton.OK);
                    }
                }
                else
                {
                    if (operacao == EOperacao.GravarCartoesNoConcentrador)
                    {
                        MessageBox.Show("Erro ao enviar a tabela de cartões para o concentrador.", "Gravar Cartões no Concentrador", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        throw new Exception("Erro ao enviar a tabela de cartões para o concentrador.");
                    }
                }
            }
            catch (Exception exce)
            {
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                       operacoes.GetMensagemDeErro(exce,
                                                                    "Erro ao enviar a tabela de cartões para o concentrador",
                                                                    this.GetType().Namespace,
                                                                    this.GetType().ToString(),
                                                                    "worker_GravarCartoesNoConcentrador");

                throw new Exception(erroMesage);
            }
            finally
            {
                EncerrarJanela(this);
            }
        }

        private void worker_AtualizarListaDeTemplates(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Fetches the new templates on the worker thread into lstBombasControl;
                // principal.Templates is not touched until the completed handler runs.
                lstBombasControl = principal.GetNovosTemplates();
            }
            catch (Exception exce)
            {
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                       operacoes.GetMensagemDeErro(exce,
                                                                    "Erro ao atualizar a lista de templates",
                                                                    this.GetType().Namespace,
                                                                    this.GetType().ToString(),
                                                                    "worker_GravarCartoesNoConcentrador");

                throw new Exception(erroMesage);
            }
        }

        private void worker_AtualizarListaDeTemplatesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Rethrows the worker's error so it goes through the same message building as a
                // failure in this handler.
                if (e.Error != null)
                    throw e.Error;

                // Appends the fetched templates to those loaded by CarregarTemplates and saves
                // them; the finally block closes the window either way.
                principal.Templates.AddRange(lstBombasControl);
                principal.SalvarTemplates();
                MessageBox.Show("Arquivo de templates atualizado com sucesso", "Atualizar Templates", MessageBoxButton.OK, MessageBoxImage.None);
            }
            catch (Exception exce)
            {
                string erroMesage = exce.Message.Contains("Erro:") ? exce.Message :
                                       operacoes.GetMensagemDeErro(exce,
                                                                    "Erro ao atualizar a lista de templates",
                                                                    this.GetType().Namespace,
                                                                    this.GetType().ToString(),
                                                                    "worker_AtualizarListaDeTemplatesCompleted");

                throw new Exception(erroMesage);
            }
            finally
            {
                EncerrarJanela(this);
            }
        }

        private void worker_Reconectar(object sender, DoWorkEventArgs e)
        {
            // Over Wi-Fi, the worker waits 7.4 s in all (1.5 + 1.7 + 2.1 + 2.1) before testing the
            // communication.
            if (principal.Comunicacao.TipoComunicacao == ETipoComunicacao.WiFi)
            {
                System.Threading.Thread.Sleep(1500);
                System.Threading.Thread.Sleep(1700);
                System.Threading.Thread.Sleep(2100);
                System.Threading.Thread.Sleep(2100);
            }

            // A failed test gets one more try after 1.2 s; the completed handler then closes the
            // window whatever the result.
            if (principal.Comunicacao.TestarComunicacao() != EStatusDaComunicacaoConcentrador.Comunicado)
            {
                System.Threading.Thread.Sleep(1200);
                principal.Comunicacao.TestarComunicacao();
            }
        }

        private void worker_ConexRadio(object sender, DoWorkEventArgs e)
        {
            // Waits in 20 steps of one second, 20 s in all, and does nothing else.
            for (int intContador = 0; intContador < 20; intContador++)
            {
                System.Threading.Thread.Sleep(1000);
            }
        }

        private void worker_ReconectarCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Shared by the ConexRadio and Reconectar flows.
            EncerrarJanela(this);
        }

        private void worker_SalvarCnfCartoes(object sender, DoWorkEventArgs e)
        {
            // Saves the card file for the MotoristaComPlaca card type on the worker thread.
            principal.SalvarArquivoDeCartoesH(ETipoCartao.MotoristaComPlaca);
        }

        private void worker_SalvarCnfCartoesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            EncerrarJanela(this);
        }

        private void btnLer_Click(object sender, RoutedEventArgs e)
        {
            // A result of "-1" from GetServidorDNS is treated as failure: a warning is shown and
            // the field keeps its text. Any other result fills txtServidor with the trimmed value.
            var servidor = principal.Comunicacao.GetServidorDNS();
            if (servidor.Equals("-1"))
            {
                MessageBox.Show("Atenção: Não foi possível obter a informação do Hiro.");
                return;
            }
            txtServidor.Text = servidor.Trim();
        }

        #endregion Do Work

    }
}
