/*
 * Edits the unit prices of the fuel nozzles known to the shared Principal state and sends new
 * prices through its communication object. Reading runs on a BackgroundWorker that fills the
 * single Bicos table in dsBicos. When it finishes, the completion handler binds that table to
 * dtgBicos and shows or hides the card-price options. Saving first sends the card-price mode on a
 * second worker. A zero-interval DispatcherTimer then walks the grid one row per tick, sends that
 * row's new prices and writes back a status icon and the updated current prices. Each new read or
 * save stops a running timer first, because both work on the same table and row index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Hiro.Classes;
using FensaZo.Classes;

using Hiro.Enumeracoes;

using WindowsInput;
using WindowsInput.Native;

using Operacoes.Classes;

namespace FensaZo.Windows
{
    /// <summary>
    /// Janela para configuração dos preços dos bicos
    /// </summary>
    public partial class WinConfigurarPrecos : Window
    {
        /// <summary>
        /// Shared application state taken from Principal.Current: communication channel, pumps and
        /// nozzles, controller data and the card-price flags that this window reads and updates.
        /// </summary>
        private readonly Principal principal;
        /// <summary>
        /// Holds one table, Bicos, with the ten columns built in IniciarDataSetBicos. It is
        /// replaced on every read, so references to an older instance go stale.
        /// </summary>
        private DataSet dsBicos;
        /// <summary>
        /// Used only to build error texts when an exception message does not already contain
        /// "Erro:".
        /// </summary>
        private readonly Operacao operacoes;
        /// <summary>
        /// Recreated for every read or send. Its DoWork handler runs off the UI thread, so UI
        /// changes must go back through a Dispatcher.
        /// </summary>
        private System.ComponentModel.BackgroundWorker worker;
        /// <summary>
        /// Not null only while a save is walking the rows. GetDadosBicos and SetDadosPrecos stop it
        /// and set it to null before starting new work.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Index of the next grid row the timer will process. It is reset to 0 when a save begins
        /// and moves forward once per tick in the finally block.
        /// </summary>
        private int intRowIndex;

        /// <summary>
        /// Copied from the radio buttons on the UI thread before the send worker starts, because
        /// the worker must not read the controls itself.
        /// </summary>
        private bool bAtivaPreco;
        /// <summary>
        /// Card-price mode sent with the command: 1 when rdTroca3 is checked, otherwise 0.
        /// </summary>
        private int iModoPreco;

        public WinConfigurarPrecos()
        {
            // InitializeComponent must run first, because IniciarDataSetBicos assigns
            // dtgBicos.DataContext.
            InitializeComponent();

            // The table is created here so the grid has a DataContext before Window_Loaded starts
            // the first read.
            operacoes = new Operacao();
            IniciarDataSetBicos();

            principal = Principal.Current;

            // No timer exists until a save finishes sending the card-price mode.
            dispatcherTimer = null;
        }

        #region Classe para exibir os campos fixos e dinamicos com máscara
        /// <summary>
        /// Multi-value converter that treats the second bound value as a format string and the
        /// first as its argument. For example, values[0] "05" and values[1] "Bico {0}" give "Bico
        /// 05". Both values are cast to string, so neither can be another type.
        /// </summary>
        public class MultibindingConvert : System.Windows.Data.IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The index order matters: values[1] is the format and values[0] is the argument
                // inserted into it.
                return string.Format((string)values[1], (string)values[0]);
            }

            /// <summary>
            /// Only one-way use is supported, so any attempt to push a value back throws.
            /// </summary>
            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
        #endregion

        #region Delegates

        /// <summary>
        /// Método utilizando delegate para fechar a janela a partir da thread de execução
        /// </summary>
        private delegate void CloseJanela(Window objeto);

        /// <summary>
        /// Método utilizando delegate para setar o valor da propriedade dos controles a partir da thread de execução
        /// </summary>
        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);

        //Metodo utilizando delegate para setar o valor da propriedade dos grids a partir da thread de execução
        private delegate void SetGridValueCallback(Grid grid, string strPropName, object objPropValue);

        //Metodo utilizando delegate para atualizar o datagrid a partir da thread de execução
        private delegate void UpdateDataGrid(DataGrid dtgGrid);

        #endregion

        #region Funções internas
        /// <summary>
        /// Metodo para setar o valor de uma propriedade (exemplo: <seealso cref="Button.Tag"/>) de algum controle
        /// </summary>
        /// <param name="ctrControl">Controle que será usado para o set da propriedade</param>
        /// <param name="strPropName">Nome da propriedade a ser alterada</param>
        /// <param name="objPropValue">Valo da propriedade a ser atribuida</param>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {
            //Checa se a thread atual possui acesso a condição
            if (ctrControl.Dispatcher.CheckAccess())
            {
                // Reflection lets one helper set any public property by name, such as IsChecked on
                // the radio buttons.
                System.Type t =
                    ctrControl.GetType();
                // Names are compared case-insensitively through ToUpper. Every property that
                // matches is set, and if none matches the call does nothing.
                System.Reflection.PropertyInfo[] props =
                    t.GetProperties();

                //Passa por todas as propriedades e busca a propriedade desejada
                foreach (System.Reflection.PropertyInfo p in props)
                {
                    //Verifica se é a propriedade que quero atribuir o valor
                    if (p.Name.ToUpper() == strPropName.ToUpper())
                    {
                        //Atribui o valor a propriedade desejada
                        p.SetValue(ctrControl, objPropValue, null);
                    }
                }
            }
            else
            {
                //Da um proximo passo de seguranbça pela contingencia de não possuir acesso
                SetControlValueCallback UpdateElement =
                    new SetControlValueCallback(SetarValorDaPropriedadeDoControle);
                // Dispatcher.Invoke is synchronous, so the calling thread waits until the property
                // has been set on the UI thread through this same method.
                ctrControl.Dispatcher.Invoke(UpdateElement,
                    new object[] { ctrControl, strPropName, objPropValue });
            }

        }

        /// <summary>
        /// Metodo para setar o valor de uma propriedade (exemplo: <seealso cref="Button.Tag"/>) de algum Grid
        /// </summary>
        /// <param name="grid">Grid que será usado para o set da propriedade</param>
        /// <param name="strPropName">Nome da propriedade a ser alterada</param>
        /// <param name="objPropValue">Valo da propriedade a ser atribuida</param>
        private void SetarValorDaPropriedadeDoGrid(Grid grid, string strPropName, object objPropValue)
        {
            //Checa se a thread atual possui acesso a condição
            if (grid.Dispatcher.CheckAccess())
            {
                // Same reflection lookup as the Control version, but for a Grid, which is not a
                // Control. It is used here to set the Tag of grdTrocaPrecos.
                System.Type t =
                    grid.GetType();
                // Matching is case-insensitive, and a name that matches nothing leaves the grid
                // unchanged.
                System.Reflection.PropertyInfo[] props =
                    t.GetProperties();

                //Passa por todas as propriedades e busca a propriedade desejada
                foreach (System.Reflection.PropertyInfo p in props)
                {
                    //Verifica se é a propriedade que quero atribuir o valor
                    if (p.Name.ToUpper() == strPropName.ToUpper())
                    {
                        //Atribui o valor a propriedade desejada
                        p.SetValue(grid, objPropValue, null);
                    }
                }
            }
            else
            {
                //Da um proximo passo de seguranbça pela contingencia de não possuir acesso
                SetGridValueCallback UpdateElement =
                    new SetGridValueCallback(SetarValorDaPropriedadeDoGrid);
                // Re-enters this method on the grid's UI thread and blocks the caller until that
                // finishes.
                grid.Dispatcher.Invoke(UpdateElement,
                    new object[] { grid, strPropName, objPropValue });
            }

        }

        /// <summary>
        /// Obtém a string de formatação da máscara e variáveis
        /// </summary>
        /// <param name="Decimais">Decimais que serão utilizadas na conversão</param>
        /// <returns>string da mascara formatada de acordo com a configuração do modo de preço</returns>
        private string GetStrFormat(int Decimais)
        {
            // Returns a four-digit mask with a comma before the decimal places. For example, 2
            // decimals gives "00,00". Any value other than 0, 1 or 2, including negatives, falls
            // into the three-decimal mask.
            string Formatacao = "0000";
            // The result is stored in the StrFormat column and is compared again in
            // dtgBicos_CellEditEnding after the comma is replaced by a dot.
            switch (Decimais)
            {
                case 0: Formatacao = "0000"; break;
                case 1: Formatacao = "000,0"; break;
                case 2: Formatacao = "00,00"; break;
                default: Formatacao = "0,000"; break;
            }
            return Formatacao;
        }

        /// <summary>
        /// Turns an integer price with an implied decimal point into text. For example, Valor 1234
        /// with Decimais 2 becomes 12.34, shown with the current culture's decimal separator.
        /// </summary>
        private string GetFmtValor(int Valor, int Decimais)
        {
            string Formato = "0000";
            decimal VlrAjustado;

            // Dividing by 10, 100 or 1000 moves the implied point. Any Decimais above 2, or below
            // 0, uses three places, as GetStrFormat does.
            switch (Decimais)
            {
                case 0:
                    // With no decimals the value is printed as an integer without padding, so 0
                    // gives "0".
                    Formato = "0";
                    VlrAjustado = System.Convert.ToDecimal(Valor);
                    break;
                case 1:
                    Formato = "0.0";
                    VlrAjustado = System.Convert.ToDecimal(Valor) / 10;
                    break;
                case 2:
                    Formato = "0.00";
                    VlrAjustado = System.Convert.ToDecimal(Valor) / 100;
                    break;
                default:
                    Formato = "0.000";
                    VlrAjustado = System.Convert.ToDecimal(Valor) / 1000;
                    break;
            }
            // Used after a successful send to refresh PrecoAtual columns, and with 0 to clear
            // NovoPreco columns.
            return VlrAjustado.ToString(Formato);
        }

        /// <summary>
        /// Método auxiliar usado via Delegates para fechar a janela a partir da thread de execução
        /// </summary>
        /// <param name="objeto">Janela que será fechada</param>
        private void EncerrarJanela(Window objeto)
        {
            //Checa se a thread atual possui acesso a janela
            if (objeto.Dispatcher.CheckAccess())
            {
                // Already on the window's thread, so the window can be closed directly.
                objeto.Close();
            }
            else
            {
                //Da um proximo passo de seguranbça pela contingencia de não possuir acesso
                CloseJanela closeWin = new CloseJanela(EncerrarJanela);
                // Called from SetDataGrid's catch, which can run on the read worker, so closing is
                // marshalled and the worker waits for it.
                objeto.Dispatcher.Invoke(closeWin, new object[] { objeto });
            }
        }


        /// <summary>
        /// Método para iniciar o dataset para preencher o grid dos bicos
        /// </summary>
        private void IniciarDataSetBicos()
        {
            // A fresh DataSet is built on every read, so rows from a previous read never mix with
            // new ones.
            dsBicos = new DataSet();
            dsBicos.Tables.Add("Bicos");
            // Columns are added by name only, so they are string columns. Decimais is parsed back
            // with Convert.ToInt32 where needed.
            dsBicos.Tables["Bicos"].Columns.Add("Bico");
            dsBicos.Tables["Bicos"].Columns.Add("PrecoAtual");
            dsBicos.Tables["Bicos"].Columns.Add("PrecoAtual1");
            dsBicos.Tables["Bicos"].Columns.Add("PrecoAtual2");
            // The three NovoPreco columns hold the edited new prices for level 0, 1 and 2, in the
            // same order as the PrecoAtual columns.
            dsBicos.Tables["Bicos"].Columns.Add("NovoPreco");
            dsBicos.Tables["Bicos"].Columns.Add("NovoPreco1");
            dsBicos.Tables["Bicos"].Columns.Add("NovoPreco2");
            // Status receives the BitmapImage for the row icon.
            dsBicos.Tables["Bicos"].Columns.Add("Status");
            dsBicos.Tables["Bicos"].Columns.Add("Decimais");
            dsBicos.Tables["Bicos"].Columns.Add("StrFormat");
            // Binds the grid to the new table. GetDadosBicos clears this binding right after while
            // the worker fills rows.
            dtgBicos.DataContext = dsBicos.Tables["Bicos"];
        }

        /// <summary>
        /// Obtém a imagem para exibição da situação do comando de troca de preço
        /// </summary>
        /// <param name="status">Status que se deseja obter</param>
        /// <returns>BitmapImage para identificar o status</returns>
        private BitmapImage GetImagemStatusBico(int status)
        {
            // Image files are looked up in an Imagens folder next to the application's base
            // directory.
            string sLocal = string.Format("{0}\\Imagens\\", AppDomain.CurrentDomain.BaseDirectory);
            BitmapImage imEndereco;

            try
            {
                // 1 selects the confirmation image, 2 the cancel image, and any other value the
                // blank image.
                switch (status)
                {
                    case 1:
                        sLocal += "Confirmar.png";
                        break;
                    case 2:
                        sLocal += "Cancelar.png";
                        break;
                    default:
                        sLocal += "Vazio.png"; break;
                }

                // An absolute file URI is required, which is why the base directory is included in
                // the path.
                imEndereco = new BitmapImage(new System.Uri(sLocal, System.UriKind.Absolute));

                return imEndereco;
            }
            catch
            {
                // If creating the image throws, a fallback image from the same folder is used
                // instead.
                sLocal = string.Format("{0}\\Imagens\\Vazio.jpg", AppDomain.CurrentDomain.BaseDirectory);
                imEndereco = new BitmapImage(new System.Uri(sLocal, System.UriKind.Absolute));
                return imEndereco;
            }

        }

        /// <summary>
        /// Método usado via Delegates para atualizar o DataGrid Especificado a partir da thread de execução
        /// </summary>
        private void AtualizarDataGrid(DataGrid dtgGrid)
        {
            //Checa se a thread atual possui acesso a janela
            if (dtgGrid.Dispatcher.CheckAccess())
            {
                // Runs SetDataGrid directly when already on the grid's thread. Otherwise it queues
                // itself on the dispatcher and waits.
                SetDataGrid();
            }
            else
            {
                //Da um proximo passo de seguranbça pela contingencia de não possuir acesso
                UpdateDataGrid AtualizarDataGrid = new UpdateDataGrid(this.AtualizarDataGrid);
                dtgGrid.Dispatcher.Invoke(AtualizarDataGrid, new object[] { dtgGrid });
            }
        }

        /// <summary>
        /// Método para realizar o preenchimento das informação na janela
        /// </summary>
        private void SetDataGrid()
        {
            // Fills the Bicos table with one row per usable nozzle of every pump in
            // principal.BombasControl and then replaces the table with a copy sorted by nozzle
            // number.
            BitmapImage imEndereco;

            foreach (Bico bico in principal.BombasControl.SelectMany(bomba => bomba.Bomba.Bicos))
            {
                try
                {
                    // A nozzle number of 0 gets no row.
                    if (bico.Numero == 0)
                        continue;

                    // Refreshes the nozzle status through the communication channel before the
                    // status is tested.
                    bico.SetStatus(principal.Comunicacao);

                    // Locked or disconnected nozzles are left out, so they cannot be edited or
                    // sent.
                    if (bico.Status == EStatusBico.BicoTravado || bico.Status == EStatusBico.Desconectado)
                        continue;

                    // Number of decimal places for this nozzle's price. It is stored in Decimais
                    // and selects the edit mask through GetStrFormat.
                    int iVirgulaPU = bico.VirgulaPU;
                    // New rows start with the blank status icon. The save timer later replaces it
                    // with the confirm or cancel image.
                    imEndereco = GetImagemStatusBico(0);

                    // Level prices default to "0" in case the controller does not answer.
                    string an0 = "0";
                    string an1 = "0";
                    string an2 = "0";

                    // In card-price mode each nozzle has three price levels, each read separately
                    // from the controller.
                    if (principal.TrocaPrecoCartao)
                    {
                        decimal d0 = default(decimal), d1 = default(decimal), d2 = default(decimal);
                        // Each level is requested only if the previous answer was for the same
                        // nozzle. After the three checks, objBico holds the last reply that was
                        // read.
                        Bico objBico = principal.Comunicacao.GetPrecoDoBicoNivel(bico.Numero, 0);

                        if (objBico != null && objBico.Numero == bico.Numero)
                        {
                            an0 = objBico.StrFmtValorPorLitro(false);
                            // Also parsed as a decimal, so a reply that is not numeric throws and
                            // goes to the catch below.
                            d0 = decimal.Parse(an0);
                            objBico = principal.Comunicacao.GetPrecoDoBicoNivel(bico.Numero, 1);
                        }
                        if (objBico != null && objBico.Numero == bico.Numero)
                        {
                            an1 = objBico.StrFmtValorPorLitro(false);
                            d1 = decimal.Parse(an1);
                            objBico = principal.Comunicacao.GetPrecoDoBicoNivel(bico.Numero, 2);
                        }
                        if (objBico != null && objBico.Numero == bico.Numero)
                        {
                            an2 = objBico.StrFmtValorPorLitro(false);
                            d2 = decimal.Parse(an2);
                        }

                        // Uses the read levels only if the chain reached level 2 with a matching
                        // nozzle. Otherwise every column uses the nozzle's own
                        // StrFmtValorPorLitro(true) text.
                        if (objBico != null && objBico.Numero == bico.Numero)
                        {
                            // The number is padded to two digits, for example 5 becomes "05". This
                            // keeps the string sort on Bico in numeric order, so "05" comes before
                            // "10".
                            dsBicos.Tables["Bicos"].Rows.Add(bico.Numero.ToString().PadLeft(2, '0'),
                                an0, an1, an2, bico.StrFmtValorPorLitro(true), bico.StrFmtValorPorLitro(true), bico.StrFmtValorPorLitro(true), imEndereco,
                                iVirgulaPU, GetStrFormat(iVirgulaPU));
                        }
                        else
                        {
                            dsBicos.Tables["Bicos"].Rows.Add(bico.Numero.ToString().PadLeft(2, '0'),
                                bico.StrFmtValorPorLitro(true), bico.StrFmtValorPorLitro(true), bico.StrFmtValorPorLitro(true), bico.StrFmtValorPorLitro(true), bico.StrFmtValorPorLitro(true), bico.StrFmtValorPorLitro(true),
                                imEndereco, iVirgulaPU, GetStrFormat(iVirgulaPU));
                        }
                    }
                    else
                    {
                        // Without card pricing only level 0 has a real current price, from
                        // StrFmtValorPorLitro(false). The other price columns use the true form.
                        dsBicos.Tables["Bicos"].Rows.Add(
                            bico.Numero.ToString().PadLeft(2, '0'),
                            bico.StrFmtValorPorLitro(false),
                            bico.StrFmtValorPorLitro(true),
                            bico.StrFmtValorPorLitro(true),
                            bico.StrFmtValorPorLitro(true),
                            bico.StrFmtValorPorLitro(true),
                            bico.StrFmtValorPorLitro(true),
                            imEndereco,
                            iVirgulaPU,
                            GetStrFormat(iVirgulaPU));
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure for any nozzle shows an error and closes the window through the
                    // dispatcher-safe helper.
                    MessageBox.Show("Erro ao carregar a janela.", "Trocar preço", MessageBoxButton.OK, MessageBoxImage.Error);
                    System.Diagnostics.Debug.WriteLine(ex);
                    EncerrarJanela(this);
                }
            }
            // Sorting uses the DefaultView on the "Bico" text column, and the padding above makes
            // this a numeric order.
            DataView dvAux = dsBicos.Tables[0].DefaultView;
            dvAux.Sort = "Bico";
            // The unsorted table is removed and a sorted copy is added. ToTable keeps the table
            // name, so later lookups by "Bicos" still work.
            dsBicos.Tables.Clear();
            dsBicos.Tables.Add(dvAux.ToTable());
        }

        /// <summary>
        /// Método para exibir uma mensagem na barra de status da janela de troca de preços
        /// </summary>
        private void SetBarraStatus(string strMensagem)
        {
            // Replaces whatever the status bar held with a small label and an indeterminate
            // progress bar. The read completion handler and the last timer tick clear it again.
            stbStatusBico.Items.Clear();
            Label lblLabel = new Label() { FontSize = 8, Content = strMensagem };
            stbStatusBico.Items.Add(lblLabel);
            ProgressBar pgrBarra = new ProgressBar() { Width = 120, Height = 15, IsIndeterminate = true };
            stbStatusBico.Items.Add(pgrBarra);
        }

        /// <summary>
        /// Starts a fresh read: stops any save in progress, shows "Lendo...", rebuilds the table
        /// and runs SetDataGrid on a worker.
        /// </summary>
        private void GetDadosBicos()
        {
            // Stopping the timer first keeps an unfinished save from writing into the table that
            // is about to be rebuilt.
            if (dispatcherTimer != null)
            {
                dispatcherTimer.Stop();
                dispatcherTimer = null;
            }

            SetBarraStatus("Lendo...");

            IniciarDataSetBicos();
            // The grid stays unbound while the worker adds rows. worker_LerDadosCompleted binds it
            // again.
            dtgBicos.DataContext = null;

            worker = new System.ComponentModel.BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_LerDadosBicos;
            worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(worker_LerDadosCompleted);
            // DoWork runs SetDataGrid off the UI thread, and the completed handler runs back on
            // the UI thread to bind the results.
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Starts a save: stops any running timer, reads the card-price choice from the radio
        /// buttons, and sends the mode on a worker. The completion handler then starts writing
        /// prices row by row.
        /// </summary>
        private void SetDadosPrecos()
        {
            if (dispatcherTimer != null)
            {
                dispatcherTimer.Stop();
                dispatcherTimer = null;
            }

            SetBarraStatus("Enviando...");

            // Defaults apply when the options panel is hidden: card pricing off and mode 0.
            bAtivaPreco = false;
            iModoPreco = 0;

            if (stpOpcoes.IsVisible)
            {
                // Card pricing is active unless rdTroca1 is checked.
                bAtivaPreco = !rdTroca1.IsChecked.GetValueOrDefault();
                iModoPreco = (rdTroca3.IsChecked.GetValueOrDefault() ? 1 : 0);
            }

            worker = new System.ComponentModel.BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_SetDadosPrecos;
            worker.RunWorkerCompleted += worker_SetDadosCompleted;
            // worker_SetDadosCompleted starts the per-row timer only after the mode command has
            // finished.
            worker.RunWorkerAsync();
        }

        private void setModoPrecos()
        {
            // The card-price options are hidden when no controller is known, or when its protocol
            // string sorts below "1.46.0" or Produto_Id is 1. CompareTo is an ordinal-style
            // string comparison here, not a numeric version comparison.
            if (principal.Concentrador == null || (principal.Concentrador.FmtProtocolo.CompareTo("1.46.0") < 0 || (principal.Concentrador.Produto_Id == 1)))
            {
                // With the options unavailable, the grid Tag is "0" and the options row gets zero
                // height, so the table uses the space.
                SetarValorDaPropriedadeDoGrid(grdTrocaPrecos, "Tag", "0");
                stpOpcoes.Visibility = Visibility.Hidden;
                grdTrocaPrecos.RowDefinitions[0].Height = new GridLength(105, GridUnitType.Star);
                grdTrocaPrecos.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Star);
            }
            else
            {
                // The options row gets 20 of the 108 star units and the price table keeps 88.
                stpOpcoes.Visibility = Visibility.Visible;
                grdTrocaPrecos.RowDefinitions[0].Height = new GridLength(88, GridUnitType.Star);
                grdTrocaPrecos.RowDefinitions[1].Height = new GridLength(20, GridUnitType.Star);

                bool TrocaPrecoCartao = principal.TrocaPrecoCartao;

                // rdTroca2 and rdTroca3 reflect the stored mode 0 or 1, and rdTroca1 reflects card
                // pricing being off. All are set through the reflection helper.
                SetarValorDaPropriedadeDoControle(rdTroca2, "IsChecked", principal.ModoTrocaPrecoCartao == 0);
                SetarValorDaPropriedadeDoControle(rdTroca3, "IsChecked", principal.ModoTrocaPrecoCartao == 1);
                SetarValorDaPropriedadeDoControle(rdTroca1, "IsChecked", !TrocaPrecoCartao);

                // Tag "1" marks card-price mode on the grid and "0" marks the single-price layout.
                SetarValorDaPropriedadeDoGrid(grdTrocaPrecos, "Tag", (TrocaPrecoCartao ? "1" : "0"));

                // Level headers are filled only in card-price mode and left empty otherwise.
                txtHaN1.Text = (TrocaPrecoCartao ? "Nível 1" : "");
                txtHaN2.Text = (TrocaPrecoCartao ? "Nível 2" : "");
                txtHnN1.Text = (TrocaPrecoCartao ? "Nível 1" : "");
                txtHnN2.Text = (TrocaPrecoCartao ? "Nível 2" : "");
            }
        }
        #endregion


        #region Events
        #region RunWorkerCompleted
        /// <summary>
        /// Sends the card-price on/off flag and mode on the worker thread, only when the controller
        /// answers and passes the same protocol and product test used by setModoPrecos.
        /// </summary>
        private void worker_SetDadosPrecos(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                if (principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    if (principal.Concentrador.FmtProtocolo.CompareTo("1.46.0") >= 0 && (principal.Concentrador.Produto_Id != 1))
                    {
                        // Principal's flags are updated only after the controller reports success,
                        // so a failed command leaves the previous mode in place for the price
                        // writes.
                        if (principal.Comunicacao.SetModoPrecoPorCartao(bAtivaPreco, (short)iModoPreco) == EStatusComando.Sucesso)
                        {
                            principal.ModoTrocaPrecoCartao = iModoPreco;
                            principal.TrocaPrecoCartao = bAtivaPreco;
                            // Waits one second before the worker ends, so the price commands from
                            // the timer begin only after that pause.
                            System.Threading.Thread.Sleep(1000);
                        }
                        else
                        {
                            MessageBox.Show("Ocorreu uma falha ao enviar Modo de Preço.", "Enviar dados", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A message that already contains "Erro:" is shown as it is. Any other exception
                // is turned into a message with its namespace, type and method name.
                string mensagem = ex.Message.Contains("Erro:") ?
                    ex.Message :
                    operacoes.GetMensagemDeErro(ex, "Erro ao enviar Modo de Preço", this.GetType().Namespace, this.GetType().ToString(), "worker_SetDadosPrecos");

                MessageBox.Show(mensagem, "Enviar dados", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on the UI thread after the mode command. It starts the row-by-row price writing and
        /// refreshes the option controls.
        /// </summary>
        private void worker_SetDadosCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                SetBarraStatus("Salvando");
                // The walk always starts again from the first grid row.
                intRowIndex = 0;
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += dispatcherTimer_Tick;
                // A zero interval makes the timer tick as often as the dispatcher allows, one row
                // per tick, while the UI keeps responding between rows.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 0);
                dispatcherTimer.Start();

                // Updates the radio buttons and headers from the principal flags that the worker
                // may have just changed.
                setModoPrecos();
            }
            catch (System.Exception ex)
            {
                string mensagem = ex.Message.Contains("Erro:") ?
                    ex.Message :
                    operacoes.GetMensagemDeErro(ex, "Erro ao enviar os dados dos bicos", this.GetType().Namespace, this.GetType().ToString(), "worker_SetDadosCompleted");

                MessageBox.Show(mensagem, "Enviar dados dos bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Worker-thread part of a read. Rows are loaded only when the controller connection test
        /// reports Comunicado, and otherwise the table stays empty.
        /// </summary>
        private void worker_LerDadosBicos(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                if (principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    // SetDataGrid runs here off the UI thread and adds rows to the unbound table.
                    SetDataGrid();
                }
            }
            catch (System.Exception ex)
            {
                string mensagem = ex.Message.Contains("Erro:") ?
                    ex.Message :
                    operacoes.GetMensagemDeErro(ex, "Erro ao buscar os dados dos bicos", this.GetType().Namespace, this.GetType().ToString(), "worker_LerDadosBicos");

                MessageBox.Show(mensagem, "Ler dados dos bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Back on the UI thread: clears the "Lendo..." indicator, binds the now-filled table and
        /// adjusts the card-price controls.
        /// </summary>
        private void worker_LerDadosCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                stbStatusBico.Items.Clear();
                // Looked up by name because SetDataGrid replaced the original table with its
                // sorted copy.
                dtgBicos.DataContext = dsBicos.Tables["Bicos"];
                dtgBicos.UpdateLayout();

                // Runs after the binding so the header texts and Tag match the current card-price
                // state.
                setModoPrecos();
            }
            catch (System.Exception ex)
            {
                string mensagem = ex.Message.Contains("Erro:") ?
                    ex.Message :
                    operacoes.GetMensagemDeErro(ex, "Erro ao buscar os dados dos bicos", this.GetType().Namespace, this.GetType().ToString(), "worker_LerStatusCompleted");

                MessageBox.Show(mensagem, "Ler dados dos bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        /// <summary>
        /// Every opening of the window starts with a read of the current prices.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetDadosBicos();
        }

        /// <summary>
        /// Reloads prices from the controller and discards any unsaved edits in the grid.
        /// </summary>
        private void btnLerPrecos_Click(object sender, RoutedEventArgs e)
        {
            GetDadosBicos();
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Tells the user that only free nozzles are updated, then starts the save. Errors inside
        /// the workers are handled in their own handlers.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBox.Show("Apenas os bicos livres serão atualizados", "Atualizar Preços", MessageBoxButton.OK);
                SetDadosPrecos();
            }
            catch
            {
                MessageBox.Show("Erro ao setar o valor dos bicos.", "Trocar preço", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Processes one grid row per tick. It reads that row's new prices, sends them when the
        /// nozzle is free, and always stores a status icon for the row in the finally block.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            Bico bicoNivel;

            DataRowView drwTemp;
            EStatusComando resultadoComando = default(EStatusComando);
            int intBico;
            bool linhaComValor = false;

            //Inicia com o ícone em branco
            BitmapImage imEndereco = GetImagemStatusBico(0);

            try
            {
                // Once every row has been handled, the else branch stops the timer and clears the
                // status bar.
                if (intRowIndex < dtgBicos.Items.Count)
                {
                    drwTemp = (DataRowView)dtgBicos.Items[intRowIndex];

                    linhaComValor = false;

                    // Column 0 is the two-digit nozzle text, for example "05" parses to 5.
                    intBico = int.Parse(drwTemp.Row.ItemArray[0].ToString());

                    int iPrecoAN0 = 0, iPrecoAN1 = 0, iPrecoAN2 = 0;
                    // Column 4 is NovoPreco. Removing separators turns "12.34" into the integer
                    // text "1234".
                    string strPreco = drwTemp.Row.ItemArray[4].ToString().Replace(".", "").Replace(",", "");

                    // An untouched mask ("__.__" becomes "____") or an all-zero value ("00,00"
                    // becomes "0000") means no new price, so level 0 is not sent.
                    if (!strPreco.Equals("____") && !strPreco.Equals("0000") && !strPreco.Equals("000"))
                    {
                        iPrecoAN0 = int.Parse(strPreco);
                        if (iPrecoAN0 > 0)
                            linhaComValor = true;
                    }
                    else
                        iPrecoAN0 = 0;

                    // Levels 1 and 2 (columns 5 and 6) are read only in card-price mode. Otherwise
                    // they stay 0.
                    if (principal.TrocaPrecoCartao)
                    {
                        strPreco = drwTemp.Row.ItemArray[5].ToString().Replace(".", "").Replace(",", "");

                        if (!strPreco.Equals("____") && !strPreco.Equals("0000") && !strPreco.Equals("000"))
                        {
                            iPrecoAN1 = int.Parse(strPreco);
                            if (iPrecoAN1 > 0)
                                linhaComValor = true;
                        }
                        else
                            iPrecoAN1 = 0;

                        strPreco = drwTemp.Row.ItemArray[6].ToString().Replace(".", "").Replace(",", "");

                        if (!strPreco.Equals("____") && !strPreco.Equals("0000") && !strPreco.Equals("000"))
                        {
                            iPrecoAN2 = int.Parse(strPreco);
                            if (iPrecoAN2 > 0)
                                linhaComValor = true;
                        }
                        else
                            iPrecoAN2 = 0;
                    }

                    // A row with no positive price on any level sends nothing and keeps the blank
                    // icon.
                    if (linhaComValor)
                    {
                        // The live status is read again now, because the nozzle may have changed
                        // since the grid was loaded.
                        bicoNivel = principal.Comunicacao.GetStatusBico(intBico);

                        // Only a nozzle in Liberado or Reg is written. Any
                        // other status gets the failure icon and sends nothing.
                        if (bicoNivel.Status == EStatusBico.Liberado || bicoNivel.Status == EStatusBico.Reg)
                        {
                            // Starts as Sucesso so that levels left at 0 are skipped without
                            // counting as errors. The row fails only if a command that was
                            // actually sent fails.
                            resultadoComando = EStatusComando.Sucesso;
                            // Levels are sent in order 0, 1, 2, and each one is sent only while
                            // the earlier ones succeeded. Prices go as four-digit text, so 950 is
                            // sent as "0950".
                            if (principal.TrocaPrecoCartao)
                            {
                                if (iPrecoAN0 > 0)
                                    resultadoComando = principal.Comunicacao.SetPrecoBicoNivel(intBico, 0, iPrecoAN0.ToString("0000"));
                                if (resultadoComando == EStatusComando.Sucesso && iPrecoAN1 > 0)
                                    resultadoComando = principal.Comunicacao.SetPrecoBicoNivel(intBico, 1, iPrecoAN1.ToString("0000"));
                                if (resultadoComando == EStatusComando.Sucesso && iPrecoAN2 > 0)
                                    resultadoComando = principal.Comunicacao.SetPrecoBicoNivel(intBico, 2, iPrecoAN2.ToString("0000"));
                            }
                            else
                            {
                                // Single-price mode sends only level 0 through SetPrecoBico.
                                if (iPrecoAN0 > 0)
                                    resultadoComando = principal.Comunicacao.SetPrecoBico(intBico, iPrecoAN0.ToString("0000"));
                            }

                            // On success the row gets the confirm icon, its current-price columns
                            // show the values just sent, and its new-price columns are cleared.
                            if (resultadoComando == EStatusComando.Sucesso)
                            {
                                imEndereco = GetImagemStatusBico(1);

                                if (iPrecoAN0 > 0)
                                {
                                    // Formats with the nozzle's own decimal count. For example,
                                    // 1234 with 2 decimals is shown as 12.34.
                                    strPreco = GetFmtValor(iPrecoAN0, bicoNivel.VirgulaPU);
                                    dsBicos.Tables["Bicos"].Rows[intRowIndex]["PrecoAtual"] = strPreco;
                                }

                                if (principal.TrocaPrecoCartao)
                                {
                                    if (iPrecoAN1 > 0)
                                    {
                                        strPreco = GetFmtValor(iPrecoAN1, bicoNivel.VirgulaPU);
                                        dsBicos.Tables["Bicos"].Rows[intRowIndex]["PrecoAtual1"] = strPreco;
                                    }
                                    if (iPrecoAN2 > 0)
                                    {
                                        strPreco = GetFmtValor(iPrecoAN2, bicoNivel.VirgulaPU);
                                        dsBicos.Tables["Bicos"].Rows[intRowIndex]["PrecoAtual2"] = strPreco;
                                    }
                                }
                                else
                                {
                                    // Without card pricing, levels 1 and 2 have no price, so their
                                    // current columns are set to zero in the nozzle's format.
                                    dsBicos.Tables["Bicos"].Rows[intRowIndex]["PrecoAtual1"] = GetFmtValor(0, bicoNivel.VirgulaPU);
                                    dsBicos.Tables["Bicos"].Rows[intRowIndex]["PrecoAtual2"] = GetFmtValor(0, bicoNivel.VirgulaPU);
                                }

                                // Clearing the new prices to zero means a second save skips this
                                // row unless it is edited again.
                                dsBicos.Tables["Bicos"].Rows[intRowIndex]["NovoPreco"] = GetFmtValor(0, bicoNivel.VirgulaPU);
                                dsBicos.Tables["Bicos"].Rows[intRowIndex]["NovoPreco1"] = GetFmtValor(0, bicoNivel.VirgulaPU);
                                dsBicos.Tables["Bicos"].Rows[intRowIndex]["NovoPreco2"] = GetFmtValor(0, bicoNivel.VirgulaPU);
                            }
                            else
                            {
                                // A command that fails on any level marks the row with the cancel
                                // icon, and later levels are not sent.
                                imEndereco = GetImagemStatusBico(2);
                            }
                        }
                        else
                        {
                            // A nozzle that is not Liberado or Reg gets the cancel icon.
                            imEndereco = GetImagemStatusBico(2);
                        }
                    }
                }
                else
                {
                    // After the last row, stopping the timer ends the save, and removing the
                    // progress bar signals that it has finished.
                    dispatcherTimer.Stop();
                    stbStatusBico.Items.Clear();
                }
            }
            catch (System.Exception ex)
            {
                // An exception affects only this row: it gets the cancel icon and the next tick
                // moves on.
                Debug.WriteLine(ex.Message + "-" + ex.StackTrace);
                imEndereco = GetImagemStatusBico(2);
            }
            finally
            {
                // The icon is written and the index advanced even after an exception, so one bad
                // row cannot stall the walk.
                if (intRowIndex < dtgBicos.Items.Count)
                {
                    // Rows are addressed by the same index in the table and the grid, which
                    // assumes both are in the same order.
                    dsBicos.Tables["Bicos"].Rows[intRowIndex]["Status"] = imEndereco;
                    dtgBicos.UpdateLayout();
                    intRowIndex++;
                }
            }
        }
        #endregion

        #region Grid
        /// <summary>
        /// When exactly one editable cell is selected, the grid enters edit mode and a simulated
        /// TAB keypress is sent to the window.
        /// </summary>
        private void dtgBicos_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (e.AddedCells.Count == 1)
            {
                if (!e.AddedCells[0].Column.IsReadOnly)
                {
                    // BeginEdit opens the selected cell for editing before the keypress is
                    // simulated.
                    dtgBicos.BeginEdit();

                    // InputSimulator produces real keyboard input, so the keypress goes to
                    // whichever control has focus.
                    var sim = new InputSimulator();
                    //Manda enviar o texto + tab para não precisar clicar na próxima célula
                    sim.Keyboard.KeyPress(VirtualKeyCode.TAB);
                }
            }
        }

        /// <summary>
        /// After any cell edit, it scans every row and completes partly typed new prices by
        /// replacing mask underscores with zeros.
        /// </summary>
        private void dtgBicos_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            BitmapImage imEndereco;
            for (int i = 0; i < dtgBicos.Items.Count; i++)
            {
                // Reads NovoPreco for each row, whichever cell was edited.
                string novoValor = dsBicos.Tables["Bicos"].Rows[i]["NovoPreco"].ToString();

                int iDecimais = System.Convert.ToInt32(dsBicos.Tables["Bicos"].Rows[i]["Decimais"]);

                // Rebuilds the row's mask with a dot, for example 2 decimals gives "00.00", and
                // the empty form "__.__" is derived from it.
                string strTemp = GetStrFormat(iDecimais).Replace(",", ".");

                string strTemp2 = strTemp.Replace("0", "_");

                // A value equal to the empty mask or to all zeros is left as it is. Anything else
                // is normalized, for example "12.3_" becomes "12.30".
                if (!novoValor.Equals(strTemp2) && !novoValor.Equals(strTemp))
                {
                    novoValor = novoValor.Replace("_", "0");
                    dsBicos.Tables["Bicos"].Rows[i]["NovoPreco"] = novoValor;
                    // A changed price resets the row icon to blank, hiding the result of an
                    // earlier save.
                    imEndereco = GetImagemStatusBico(0);
                    dsBicos.Tables["Bicos"].Rows[i]["Status"] = imEndereco;
                }
            }
        }

        /// <summary>
        /// Updates only the display when a radio button is clicked: grid Tag and level headers.
        /// Nothing is sent until Salvar. This local bAtivaPreco hides the field with the same name.
        /// </summary>
        private void rdTrocaPreco_Click(object sender, RoutedEventArgs e)
        {
            bool bAtivaPreco = !rdTroca1.IsChecked.GetValueOrDefault();
            // Same Tag and header rule as setModoPrecos, but based on the current radio choice
            // instead of the stored principal flag.
            SetarValorDaPropriedadeDoGrid(grdTrocaPrecos, "Tag", (bAtivaPreco ? "1" : "0"));
            txtHaN1.Text = (bAtivaPreco ? "Nível 1" : "");
            txtHaN2.Text = (bAtivaPreco ? "Nível 2" : "");
            txtHnN1.Text = (bAtivaPreco ? "Nível 1" : "");
            txtHnN2.Text = (bAtivaPreco ? "Nível 2" : "");
        }
        #endregion

    }
}
