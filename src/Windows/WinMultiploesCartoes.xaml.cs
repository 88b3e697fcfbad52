/*
 * Lets the user type several cards into a grid and registers them on the concentrator one row at a
 * time. Rows live in a single DataTable built in the constructor. SetDataGrid runs when the window
 * loads: it shows or hides the matrícula, name and price level columns from the Principal
 * settings, the card type and the firmware version, then adds the first empty row. Key and Loaded
 * handlers on the cell editors move focus along a row and append new rows once a field is full.
 * Saving starts a DispatcherTimer whose ticks send each pending row through SalvarCartao, set its
 * status image and at the end persist the Frentista records gathered on the way.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Data;
using Hiro;
using FensaZo.Classes;
using Hiro.Classes;
using Hiro.Enumeracoes;

namespace FensaZo.Windows
{
    /// <summary>
    /// Lógica interna para WinMultiploesCartoes.xaml
    /// </summary>
    public partial class WinMultiploesCartoes
    {
        #region Variaveis

        private Principal _principal;
        /// <summary>
        /// Holds one table, "Cartoes", with the columns Numero, Matricula, Nome, NivelPreco, Status
        /// and Info, in that order; code elsewhere reads them by position 0 to 5 through ItemArray.
        /// </summary>
        private DataSet _dsCartoes;
        private Operacoes.Classes.Operacao _operacoes;
        /// <summary>
        /// Stays null until the first save; btnSalvar_Click replaces it on every save.
        /// </summary>
        private DispatcherTimer _dispatcherTimer;

        private ETipoCartao _tipoCartao;
        private Concentrador _concentrador;
        /// <summary>
        /// Cursor of the save pass. btnSalvar_Click resets it to 0 and each timer tick advances it
        /// by one row.
        /// </summary>
        private int intRowIndex;
        /// <summary>
        /// Set in SetDataGrid; true only when the price level column is shown for the current card
        /// type.
        /// </summary>
        private bool TemNivel = false;

        /// <summary>
        /// Filled by the Loaded events of the cell editors, so the last element is the editor of
        /// the most recently created row; DefinaOFoco relies on that to focus the new row.
        /// </summary>
        private List<TextBox> ListaCartoes = new List<TextBox>();
        private List<AC.AvalonControlsLibrary.Controls.MaskedTextBox> ListaMatriculas = new List<AC.AvalonControlsLibrary.Controls.MaskedTextBox>();
        private List<TextBox> ListaNomes = new List<TextBox>();

        #endregion

        #region Construtor

        //Construtor
        public WinMultiploesCartoes()
        {
            // Must run before IniciarDataSetCartoes, which assigns dtgCartoes.DataContext.
            this.InitializeComponent();
            
            _operacoes = new Operacoes.Classes.Operacao();

            //Inicia o data set
            this.IniciarDataSetCartoes();

            _dispatcherTimer = null;
        }

        #endregion

        #region Properties

        public ETipoCartao TipoCartao
        {
            get { return _tipoCartao; }
            set 
            { 
                _tipoCartao = value;  
            }
        }

        public bool TemCartaoDesconto { get; set; }
        /// <summary>
        /// Lazily cached. The first read asks the communication layer for the concentrator version;
        /// a null result is not cached, so the next read asks again.
        /// </summary>
        private Concentrador Concentrador {
            get {
                if(_concentrador == null)
                {
                    _concentrador = Principal.Comunicacao.GetVersaoConcentrador();
                }
                return _concentrador;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Lazily takes Principal.Current on first use. Several methods read _principal directly
        /// and depend on this getter having been called first.
        /// </summary>
        private Principal Principal
        {
            get
            {
                if (_principal == null)
                {
                    _principal = FensaZo.Classes.Principal.Current;
                }
                return _principal;
            }
        }

        private bool DeveExibirMatricula
        {
            get
            {
                // The file name must match this exact text, so all three conditions are needed for
                // the matrícula column and Frentista records to be used.
                return Principal.GravarEmArquivo && Principal.NomeArquivo.Equals("bombas.ugm(Com matrícula cartão)")
                    && _tipoCartao == ETipoCartao.Frentista;
            }
        }

        private bool FirmwareAceitaNome
        {
            get {
                try {
                    // Example: firmware 0.0.180 compares as greater than or equal, so it returns
                    // true; firmware 0.0.174 returns false.
                    return this.Concentrador.VersionFirmware.CompareTo(new Version("0.0.175")) >= 0;
                }
                catch {
                    // If reading or comparing the version throws, name support is assumed.
                    return true;
                }
            }
        }

        #endregion

        #region Delegate
        //Delegate para fechar o menu
        private delegate void CloseJanela(Window objeto);

        private delegate void UpdateDataGrid(System.Windows.Controls.DataGrid dtgGrid);

        //Delegate para atualizar os controles
        private delegate void SetControlValueCallback(System.Windows.Controls.Control ctrControl, string strPropName, object objPropValue);
        #endregion

        #region Window Events
        /// <summary>
        /// Aconteceu na janela de adicionar cartões, na propriedade Window_Loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Seta o DataGrid para adicionar os cartões
            this.SetDataGrid();
            // The window title shows the enum name of the card type, so TipoCartao has to be set
            // before the window loads.
            this.Title = string.Format("Cadastro de Cartões - {0}", this.TipoCartao.ToString());
        }

        #endregion

        #region Métodos

        private void IniciarDataSetCartoes()
        {
            this._dsCartoes = new DataSet();
            this._dsCartoes.Tables.Add("Cartoes");
            this._dsCartoes.Tables["Cartoes"].Columns.Add("Numero");
            this._dsCartoes.Tables["Cartoes"].Columns.Add("Matricula");
            this._dsCartoes.Tables["Cartoes"].Columns.Add("Nome");
            this._dsCartoes.Tables["Cartoes"].Columns.Add("NivelPreco");
            this._dsCartoes.Tables["Cartoes"].Columns.Add("Status");
            this._dsCartoes.Tables["Cartoes"].Columns.Add("Info");

            // Rows added by AdicioneNovaLinhaNoGrid set NivelPreco explicitly, so this default
            // only applies to rows created another way. The method runs from the constructor,
            // before TipoCartao can be assigned.
            this._dsCartoes.Tables["Cartoes"].Columns["NivelPreco"].DefaultValue = this._tipoCartao == ETipoCartao.CartaoDesconto ? 1 : 0;

            dtgCartoes.DataContext = this._dsCartoes.Tables["Cartoes"];
        }

        /// <summary>
        /// Status 1 maps to Confirmar.png, 2 to Cancelar.png and any other value to Vazio.png, all
        /// under the Imagens folder of the application base directory. The tick later tells saved
        /// rows apart by the image path ending in Confirmar.png.
        /// </summary>
        private static BitmapImage GetImagemStatusOperacao(int status)
        {
            string pathImagem = string.Format(@"{0}\Imagens\", AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                switch (status)
                {
                    case 1:
                        pathImagem += "Confirmar.png";
                        break;
                    case 2:
                        pathImagem += "Cancelar.png";
                        break;
                    default:
                        pathImagem += "Vazio.png";
                        break;
                }

                BitmapImage imgStatus = new BitmapImage(new Uri(pathImagem, UriKind.Absolute));
                return imgStatus;
            }
            catch
            {
                pathImagem += "Vazio.jpg";
                BitmapImage imgStatus = new BitmapImage(new Uri(pathImagem, UriKind.Absolute));
                return imgStatus;
            }
        }

        private void SetDataGrid()
        {
            this.dtgCartoes.DataContext = this._dsCartoes.Tables["Cartoes"];
            System.Threading.Thread.Sleep(350);

            // This check must come first. Reading DeveExibirMatricula goes through the Principal
            // property and fills _principal, which the lines below read directly.
            if (!this.DeveExibirMatricula)
            {
                // Column indexes follow the table order: 1 is Matricula, 2 is Nome and 3 is
                // NivelPreco.
                dtgCartoes.Columns[1].IsReadOnly = true;
                dtgCartoes.Columns[1].Visibility = Visibility.Hidden;
            }

            if (!(_principal.Uses_WiTag && FirmwareAceitaNome && _tipoCartao == ETipoCartao.Frentista))
            {
                dtgCartoes.Columns[2].IsReadOnly = true;
                dtgCartoes.Columns[2].Visibility = Visibility.Hidden;
            }

            TemNivel = _principal.TrocaPrecoCartao;
            if (TemNivel)
            {
                // Price mode 0 gives the outer grid tag "1" and any other mode gives "0". The
                // level column then shows only for Frentista cards in mode 0 or discount cards in
                // mode 1. Example: a discount card in mode 0 gets the tag "1", but TemNivel stays
                // false.
                grdListaCards.Tag = _principal.ModoTrocaPrecoCartao == 0 ? "1" : "0";
                TemNivel = (_tipoCartao == ETipoCartao.Frentista && _principal.ModoTrocaPrecoCartao == 0) || (_tipoCartao == ETipoCartao.CartaoDesconto && _principal.ModoTrocaPrecoCartao == 1);
            }
            else
                grdListaCards.Tag = "0";
            this.AdicioneNovaLinhaNoGrid();
            
            // cbNivelPreco_Loaded reads this tag: "0" means discount cards, whose level combos
            // lose their zero option.
            dtgCartoes.Tag = _tipoCartao == ETipoCartao.CartaoDesconto ? "0" : "1";

            dtgCartoes.Columns[3].Visibility = TemNivel ? Visibility.Visible : Visibility.Hidden;

            dtgCartoes.UpdateLayout();
        }

        private void SetBarraStatus(string strMensagem)
        {
            // Replaces whatever the status bar held with a label and an indeterminate progress
            // bar. The last timer tick clears it again.
            stbStatus.Items.Clear();
            System.Windows.Controls.Label lblStatus = new System.Windows.Controls.Label
                                                        {
                                                            FontSize = 8,
                                                            Content = strMensagem
                                                        };
            stbStatus.Items.Add(lblStatus);

            System.Windows.Controls.ProgressBar pbStatus = new System.Windows.Controls.ProgressBar
                                                            {
                                                                Width = 120,
                                                                Height = 15,
                                                                IsIndeterminate = true
                                                            };
            stbStatus.Items.Add(pbStatus);
        }

        /// <summary>
        /// Adiciona um cartão na grid
        /// </summary>
        private void AdicionarCartao()
        {
            //Adiciona uma nova linha no grid
            this.AdicioneNovaLinhaNoGrid();
            //Define o indice do ultimo item
            int indexUltimaLinha = this._dsCartoes.Tables["Cartoes"].Rows.Count - 1;
            //Foca na grid
            dtgCartoes.Focus();
            //Cria uma celula para ser selecionada no data grid
            System.Windows.Controls.DataGridCellInfo cell = new System.Windows.Controls.DataGridCellInfo(dtgCartoes.Items[indexUltimaLinha], dtgCartoes.Columns[0]);//Numero
            dtgCartoes.CurrentCell = cell;

            // ScrollIntoView is followed by ScrollToEnd on the grid's inner ScrollViewer, found as
            // the child of its first Decorator. If that visual structure is not there, only
            // ScrollIntoView applies.
            dtgCartoes.ScrollIntoView(dtgCartoes.Items[indexUltimaLinha]);
            var _decorator = VisualTreeHelper.GetChild(dtgCartoes, 0) as System.Windows.Controls.Decorator;
            if (_decorator != null)
            {
                var _scrollViewer = _decorator.Child as System.Windows.Controls.ScrollViewer;
                if (_scrollViewer != null)
                    _scrollViewer.ScrollToEnd();
            }
            dtgCartoes.Items.MoveCurrentToLast();
            //Aciona o edit na grid
            dtgCartoes.BeginEdit();
        }


        /// <summary>
        /// Salva um cartão como cartão frentista ou normal
        /// </summary>
        /// <param name="elemento"></param>
        /// <returns></returns>
        private bool SalvarCartao(DataRowView elemento, ref string info)
        {
            try
            {
                bool blnRetorno = true;
                // The number is normalised before lookup and before every register call. Example:
                // "12_4" becomes "1204" and then "00001204". A card already registered stops the
                // row with "Cartão já cadastrado." and sends nothing.
                if (this._principal.Comunicacao.GetCadastroDeCartao(elemento.Row.ItemArray[0].ToString().Replace('_', '0').PadLeft(8, '0'), this._tipoCartao) != null)
                {
                    info = "Cartão já cadastrado.";
                    blnRetorno = false;
                }
                else if (this._tipoCartao == ETipoCartao.CartaoDesconto)
                {
                    // The level sent for discount cards is the grid value plus one. Example:
                    // NivelPreco "2" is sent as 3. A non-numeric level throws and ends in the
                    // catch below.
                    blnRetorno =
                        this._principal.Comunicacao.SetCadastroDeCartaoDesconto(this._tipoCartao, elemento.Row.ItemArray[0].ToString().Replace('_', '0').PadLeft(8, '0'), (short)(Convert.ToInt16(elemento.Row.ItemArray[3].ToString()) + 1)) == EStatusComando.Sucesso;
                    if (!blnRetorno)
                        info = "Falha no cadastro.";
                }
                else if (this.TemCartaoDesconto && this._tipoCartao == ETipoCartao.Frentista)
                {
                    // Frentista cards, when discount cards are in use, are sent with the name
                    // without underscores. The level is sent only when TemNivel is true; otherwise
                    // it is 0.
                    blnRetorno = this._principal.Comunicacao.SetCadastroDeCartaoComNomeNivel(this._tipoCartao,
                        elemento.Row.ItemArray[0].ToString().Replace('_', '0').PadLeft(8, '0'),
                        elemento.Row.ItemArray[2].ToString().Replace("_", string.Empty), TemNivel ? Convert.ToInt16(elemento.Row.ItemArray[3].ToString()) : (short)0) == EStatusComando.Sucesso;
                    if (!blnRetorno)
                        info = "Falha no cadastro.";
                }
                else if (!FirmwareAceitaNome) {
                    // Firmware without name support gets the plain call, even when WiTag is in
                    // use.
                    blnRetorno =
                        this._principal.Comunicacao.SetCadastroDeCartao(this._tipoCartao, elemento.Row.ItemArray[0].ToString().Replace('_', '0').PadLeft(8, '0')) == EStatusComando.Sucesso;
                    if (!blnRetorno)
                        info = "Falha no cadastro.";
                }
                else
                {
                    if (_principal.Uses_WiTag)
                    {
                        blnRetorno = this._principal.Comunicacao.SetCadastroDeCartaoComNome(this._tipoCartao,
                        elemento.Row.ItemArray[0].ToString().Replace('_', '0').PadLeft(8, '0'), 
                        elemento.Row.ItemArray[2].ToString().Replace("_", string.Empty)) == EStatusComando.Sucesso;
                        if (!blnRetorno)
                            info = "Falha no cadastro.";
                    }
                    else
                    {
                        blnRetorno = this._principal.Comunicacao.SetCadastroDeCartao(this._tipoCartao,
                            elemento.Row.ItemArray[0].ToString().Replace('_', '0').PadLeft(8, '0')) == EStatusComando.Sucesso;
                        if (!blnRetorno)
                            info = "Falha no cadastro.";
                    }
                        
                }
                return blnRetorno;
            }
            catch
            {
                // Any exception from the communication layer or from conversion turns into this
                // message and a false result, so the tick marks the row with the Cancelar image.
                info = "Erro no cadastro.";
                return false;
            }
        }

        private void SalvarFrentista(DataRowView elemento)
        {
            // A matrícula of nine underscores is the empty mask and is treated like an empty
            // field.
            if (DeveExibirMatricula && !elemento.Row.ItemArray[1].ToString().Equals("_________") &&
                !elemento.Row.ItemArray[1].ToString().Equals(string.Empty))
            {
                // The matrícula is parsed after its underscores are removed; text that is not a
                // valid int throws, and the exception reaches the tick's catch.
                var frentista = new Frentista
                                    {
                                        Matricula = int.Parse(elemento.Row.ItemArray[1].ToString().Replace("_", string.Empty)),
                                        Cartao = new Cartao
                                                    {
                                                        Codigo = elemento.Row.ItemArray[0].ToString().PadLeft(8, '0'),
                                                        Tipo = ETipoCartao.Frentista
                                                    }
                                    };
                // Kept only in memory on Principal; the last tick of the pass writes the list
                // through SalvarCadastroDeFrentistas.
                this.Principal.Frentistas.Add(frentista);
            }
        }

        private void AdicioneNovaLinhaNoGrid()
        {
            var imgStatus = GetImagemStatusOperacao(0);
            // Five values fill Numero through Status; Info stays unset until the row is saved.
            this._dsCartoes.Tables["Cartoes"].Rows.Add(new object[] { string.Empty, string.Empty, string.Empty, this._tipoCartao == ETipoCartao.CartaoDesconto ? 1 : 0, imgStatus});
        }

        private void DefinaOFoco(int nivel)
        {
            // Nivel tells which field just filled up: 1 is the number, 2 the matrícula and 3 the
            // name. Example: a Frentista with matrícula and names enabled goes from the number to
            // the matrícula box, then from the matrícula to the name box.
            if (DeveExibirMatricula && nivel == 1)
            {
                int index = ListaMatriculas.Count - 1;
                ListaMatriculas.ElementAt(index).Focus();
            }
            else if (_principal.Uses_WiTag && FirmwareAceitaNome && _tipoCartao == ETipoCartao.Frentista && ((nivel == 1) || (nivel == 2)))
            {
                // The last name box is taken as the new row's editor, which assumes its Loaded
                // event has already added it to ListaNomes.
                int index = ListaNomes.Count - 1;
                ListaNomes.ElementAt(index).Focus();
            }
            else 
            {
                // When no further text field applies, focus moves on twice when a level column
                // exists; otherwise a new empty row is appended at once.
                if (TemNivel)
                {
                    Utils.FocoNoProximo();
                    Utils.FocoNoProximo();
                }
                else
                    this.AdicioneNovaLinhaNoGrid();
            }
        }
        #endregion

        #region Botões

        private void btnAdicionar_Click(object sender, RoutedEventArgs e)
        {
            this.AdicionarCartao();
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is saved unless the concentrator answers as Comunicado; otherwise only
                // the error box is shown.
                if (this.Principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    this.SetBarraStatus("Salvando");
                    // Every pass starts at the first row. Rows already confirmed in an earlier
                    // pass are skipped by the tick, so saving again only retries rows that failed
                    // or were added since.
                    this.intRowIndex = 0;
                    
                    // Rows are saved one per timer tick rather than in a loop. The interval is
                    // zero, so the ticks run back to back through the dispatcher and the grid can
                    // repaint each row's status between ticks. A pass still running is stopped
                    // first, so only the new timer goes on saving.
                    if (this._dispatcherTimer != null) this._dispatcherTimer.Stop();
                    this._dispatcherTimer = new DispatcherTimer();
                    this._dispatcherTimer.Tick += dispatcherTimer_Tick;
                    this._dispatcherTimer.Interval = new TimeSpan(0,0,0);
                    this._dispatcherTimer.Start();
                }
                else
                {
                    MessageBox.Show("Erro ao efetuar a operação", "Configuração.", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                //Cria a mensagem de erro
                this._operacoes.GetMensagemDeErro(ex, "Erro ao cadastrar a lista de cartões", this.GetType().Namespace, this.GetType().ToString(), "btnSalvar_Click");

                MessageBox.Show("Erro ao cadastrar a lista de cartões.", "Cadastrar cartões", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            var imgStatus = GetImagemStatusOperacao(0);
            try
            {

                // Items and table rows are matched by the same index: the row is read from the
                // grid and written back through the table.
                if (this.intRowIndex < this.dtgCartoes.Items.Count)
                {
                    DataRowView elemento = (DataRowView)dtgCartoes.Items[this.intRowIndex];
                    // A row is sent only if it has a number that is not the nine-underscore mask
                    // and its status image is not already Confirmar.png.
                    if ((!elemento.Row.ItemArray[0].ToString().Equals("_________")) &&
                        (!elemento.Row.ItemArray[0].ToString().Equals(string.Empty)) &&
                        (!elemento.Row.ItemArray[4].ToString().EndsWith("Confirmar.png")))
                    {
                        string info = "Ok";
                        if (this.SalvarCartao(elemento, ref info))
                        {
                            this.SalvarFrentista(elemento);
                            imgStatus = GetImagemStatusOperacao(1);
                            // On success the row's fields are rewritten in their saved form.
                            // Example: the number "12_4" becomes "00001204" and the underscores
                            // are removed from matrícula and name.
                            this._dsCartoes.Tables["Cartoes"].Rows[this.intRowIndex]["Numero"] =
                                elemento.Row.ItemArray[0].ToString().Replace('_', '0').PadLeft(8, '0');
                            this._dsCartoes.Tables["Cartoes"].Rows[this.intRowIndex]["Matricula"] =
                                elemento.Row.ItemArray[1].ToString().Replace("_", string.Empty);
                            this._dsCartoes.Tables["Cartoes"].Rows[this.intRowIndex]["Nome"] =
                                elemento.Row.ItemArray[2].ToString().Replace("_", string.Empty);
                            this._dsCartoes.Tables["Cartoes"].Rows[this.intRowIndex]["Info"] = info;
                        }
                        else
                        {
                            imgStatus = GetImagemStatusOperacao(2);
                            // On failure, Info keeps the message set by SalvarCartao and the row
                            // can be retried on the next save.
                            this._dsCartoes.Tables["Cartoes"].Rows[this.intRowIndex]["Info"] = info;
                        }
                    }
                    else if (elemento.Row.ItemArray[4].ToString().EndsWith("Confirmar.png"))
                    {
                        // A row confirmed in an earlier pass keeps its Confirmar image.
                        imgStatus = GetImagemStatusOperacao(1);
                    }
                    else
                    {
                        imgStatus = GetImagemStatusOperacao(0);
                    }
                }
                else
                {
                    // The tick after the last row stops the timer, clears the status bar and
                    // persists the Frentista records. Its finally block writes nothing because the
                    // index is out of range.
                    this._dispatcherTimer.Stop();
                    this.stbStatus.Items.Clear();
                    Principal.SalvarCadastroDeFrentistas();
                }
            }
            catch
            {
                // Any exception while saving the row, including one from SalvarFrentista after the
                // card was sent, gives the row the Cancelar image.
                imgStatus = GetImagemStatusOperacao(2);
            }
            finally
            {
                if (this.intRowIndex < this.dtgCartoes.Items.Count)
                {
                    // The status is written and the cursor advances only while it points at a row.
                    // Example: with 3 rows, ticks 1 to 3 handle indexes 0 to 2 and tick 4 ends the
                    // pass.
                    this._dsCartoes.Tables["Cartoes"].Rows[this.intRowIndex]["Status"] = imgStatus;
                    this.dtgCartoes.UpdateLayout();
                    this.intRowIndex++;
                }
            }
        }

        #endregion

        #region LostFocus

        private void TxtNumero_OnKeyUp(object sender, KeyEventArgs e)
        {
            int indexUltimaLinha = this._dsCartoes.Tables["Cartoes"].Rows.Count - 1;
            DataRowView elemento = (DataRowView)dtgCartoes.Items[indexUltimaLinha];
            // These KeyUp handlers check the last table row, not the row of the editor that sent
            // the event. The number counts as full at 8 characters after underscores are removed.
            if (elemento.Row.ItemArray[0].ToString().Replace("_", "").Length == 8)
            {
                this.DefinaOFoco(1);
            }
        }

        private void TxtMatricula_OnKeyUp(object sender, KeyEventArgs e)
        {
            int indexUltimaLinha = this._dsCartoes.Tables["Cartoes"].Rows.Count - 1;
            DataRowView elemento = (DataRowView)dtgCartoes.Items[indexUltimaLinha];
            // The matrícula counts as full at 9 characters without underscores; then focus moves
            // as for level 2.
            if (elemento.Row.ItemArray[1].ToString().Replace("_", "").Length == 9)
            {
                this.DefinaOFoco(2);
            }
        }

        private void txtNome_OnKeyUp(object sender, KeyEventArgs e)
        {
            int indexUltimaLinha = this._dsCartoes.Tables["Cartoes"].Rows.Count - 1;
            DataRowView elemento = (DataRowView)dtgCartoes.Items[indexUltimaLinha];
            // The name counts as full at 10 characters without underscores.
            if (elemento.Row.ItemArray[2].ToString().Replace("_", "").Length == 10)
            {
                this.DefinaOFoco(3);
            }
        }
        private void txtNome_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter is marked handled so the grid does not act on it. The key then follows the
            // same path as the last branch of DefinaOFoco.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                if (TemNivel)
                {
                    Utils.FocoNoProximo();
                    Utils.FocoNoProximo();
                }
                else
                    this.AdicioneNovaLinhaNoGrid();
            }
        }

        private void cbNivelPreco_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // Enter on the level combo is the end of a row and appends a new empty one.
                this.AdicioneNovaLinhaNoGrid();
            }
        }
        #endregion

        #region Textboxes

        private void TxtNumero_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each new number editor takes focus as soon as it loads, so adding a row moves the
            // cursor to its number cell.
            ListaCartoes.Add((TextBox)e.OriginalSource);
            int index = ListaCartoes.Count - 1;
            ListaCartoes.ElementAt(index).Focus();
        }

        private void txtNumero_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter is passed to Utils.Controls_KeyDown twice with the same event arguments;
                // other keys are left to the control.
                Utils.Controls_KeyDown(sender, e);
                Utils.Controls_KeyDown(sender, e);
            }
        }

        #endregion

        #region MaskedTextboxes
        private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The cast assumes every editor wired to this handler is a MaskedTextBox.
            ListaMatriculas.Add((AC.AvalonControlsLibrary.Controls.MaskedTextBox)e.OriginalSource);
        }
        #endregion

        private void txtNome_OnLoaded(object sender, RoutedEventArgs e)
        {
            ListaNomes.Add((TextBox)e.OriginalSource);
        }
        // allow hex digits entry
        private void txtNumero_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            int num;
            // Each piece of typed text is accepted only if it parses as a hexadecimal number.
            // Example: "b" or "7" pass, and "G" is blocked by setting Handled.
            e.Handled = !int.TryParse(e.Text, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.CurrentCulture, out num);
        }

        /// <summary>
        /// Returns true when every character of str is a digit, or is the culture's decimal
        /// separator while current has none yet. Example with ",": "1,5" against "" is true; ","
        /// against "2,0" is false.
        /// </summary>
        bool IsValidChars(string str, string current)
        {
            for (int i = 0; i < str.Length; ++i)
            {
                if (!Char.IsDigit(str[i]))
                {
                    if (str[i].ToString() != System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator
                        || current.Contains(System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Remove o nivel zero para os cartoes desconto
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbNivelPreco_Loaded(object sender, RoutedEventArgs e)
        {
            if (dtgCartoes.Tag.Equals("0"))
            {
                ComboBox cbCombo = sender as ComboBox;

                //Remove o zero da lista
                if (((ComboBoxItem)cbCombo.Items[0]).Content.ToString().Equals("0"))
                {
                    cbCombo.Items.RemoveAt(0);
                }
            }
        }
    }
}
