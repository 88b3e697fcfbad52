/*
 * Edits the list of environment sensors, each an address and a name, in a grid bound to a
 * one-table DataSet, and writes that list to the device through Principal.Comunicacao. On its
 * first activation the window runs a read-sensors operation dialog and fills the grid from
 * Principal.Sensores. Saving first tests communication, then starts a zero-interval
 * DispatcherTimer that handles one grid row per tick: it resets the device's sensor configuration,
 * sends each filled row and sets that row's status icon. The save cursor intRowIndex and the timer
 * are shared by the save button, the tick handler and the file-load path. A sensor list can also
 * be loaded from a schema-checked XML file, which is then sent to the device, or
 * Principal.Sensores can be exported to XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Automation;
using Hiro.Classes;
using Hiro.Enumeracoes;
using FensaZo.Classes;
using FensaZo.Enumeracoes;
using Operacoes.Classes;
using Microsoft.Win32;
using System.Xml;
using System.Linq;
using System.Threading;
using System.Globalization;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interação lógica para WinSensores.xaml
    /// </summary>
    public partial class WinSensores : Window
    {
        private Principal principal;
        /// <summary>
        /// Backs the grid with one table, "Sensor", whose columns Addr, Name and Status are added
        /// by name only; every row in it is built by ListarSensores or AdicioneNovaLinhaNoGrid.
        /// </summary>
        private DataSet dsSensores;
        private Operacao operacoes;
        /// <summary>
        /// Null until the first save; a new timer is created for each save pass.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        private Concentrador concentrador;
        /// <summary>
        /// Lazily asks the device for its version on first read and caches the result in the field.
        /// </summary>
        private Concentrador Concentrador
        {
            get { if (concentrador == null) { concentrador = Principal.Comunicacao.GetVersaoConcentrador(); } return concentrador; }
        }
        /// <summary>
        /// Takes Principal.Current on first read and keeps it in the field, which the tick handler
        /// later reads directly.
        /// </summary>
        private Principal Principal
        {
            get { if (principal == null) { principal = Principal.Current; } return principal; }
        }
        private List<EnvironmentSensor> lstSensores = new List<EnvironmentSensor>();
        /// <summary>
        /// Index of the next grid row the save timer handles; btnSalvar_Click sets it to 0 and each
        /// tick moves it on by one.
        /// </summary>
        private int intRowIndex;
        /// <summary>
        /// Every address TextBox that loads is appended here; TxtNumero_OnLoaded focuses the newest
        /// one.
        /// </summary>
        private List<TextBox> lstNumeros = new List<TextBox>();
        /// <summary>
        /// Lets Window_Activated load from the device only once, because Activated fires every time
        /// the window regains focus, including when the operation dialog closes.
        /// </summary>
        private bool bPriVez = true;

        public WinSensores()
        {
            InitializeComponent();
            operacoes = new Operacao();
            IniciarDataSetSensores();
            dispatcherTimer = null;
        }
        /// <summary>
        /// Columns must exist before the grid is bound; DataContext is cleared first so the grid
        /// rebinds to the new table.
        /// </summary>
        private void IniciarDataSetSensores()
        {
            dsSensores = new DataSet();
            dsSensores.Tables.Add("Sensor");
            dsSensores.Tables["Sensor"].Columns.Add("Addr");
            dsSensores.Tables["Sensor"].Columns.Add("Name");
            dsSensores.Tables["Sensor"].Columns.Add("Status");
            dtgSensores.DataContext = null;
            dtgSensores.SelectionMode = DataGridSelectionMode.Single;
            dtgSensores.SelectionUnit = DataGridSelectionUnit.FullRow;
            dtgSensores.DataContext = dsSensores.Tables["Sensor"];
        }
        /// <summary>
        /// After the modal dialog closes, the grid is rebuilt from Principal.Sensores, so it shows
        /// whatever that list holds then.
        /// </summary>
        private void CarregaSensores()
        {
            WinOperacao winOperacao = new WinOperacao(EOperacao.LerSensoresVazamento);
            winOperacao.Owner = this;
            winOperacao.ShowDialog();
            ListarSensores();
        }
        /// <summary>
        /// Clears the table and adds one row per sensor with the empty status icon. AcceptChanges
        /// leaves each row Unchanged, which makes its address read-only when focused.
        /// </summary>
        private void ListarSensores()
        {
            lstSensores = Principal.Sensores;
            dsSensores.Tables["Sensor"].Rows.Clear();
            for (int i = 0; i < lstSensores.Count; i++)
            {
                dsSensores.Tables["Sensor"].Rows.Add(new object[] { lstSensores[i].Addr, lstSensores[i].Name, GetImagemStatusOperacao(0) });
                dsSensores.Tables["Sensor"].AcceptChanges();
            }
        }
        /// <summary>
        /// Maps 1 to the confirm icon, 2 to the cancel icon and any other value, 0 included, to the
        /// empty icon, all read from the Imagens folder under the application base directory.
        /// </summary>
        private BitmapImage GetImagemStatusOperacao(int status)
        {
            BitmapImage image;

            string strCaminho = string.Format(@"{0}\Imagens\", AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                switch (status)
                {
                    case 1:
                        strCaminho += "Confirmar.png";
                        break;
                    case 2:
                        strCaminho += "Cancelar.png";
                        break;
                    default:
                        strCaminho += "Vazio.png";
                        break;
                }
                image = new BitmapImage(new Uri(strCaminho, UriKind.Absolute));
                return image;
            }
            catch
            {
                strCaminho += "Vazio.jpg";
                image = new BitmapImage(new Uri(strCaminho, UriKind.Absolute));
                return image;
            }
        }
        /// <summary>
        /// Rebinds the grid and appends one blank row for input.
        /// </summary>
        private void SetDataGrid()
        {
            dtgSensores.DataContext = dsSensores.Tables["Sensor"];
            // Blocks the UI thread for 350 ms before the blank row is added.
            Thread.Sleep(350);
            AdicioneNovaLinhaNoGrid();
            dtgSensores.UpdateLayout();
        }
        private delegate void CloseJanela(Window objeto);
        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);
        private delegate void UpdateDataGrid(DataGrid dtgGrid);
        /// <summary>
        /// Replaces whatever the status bar holds with a small label and an indeterminate progress
        /// bar; the save timer clears them when its pass ends.
        /// </summary>
        private void SetBarraStatus(string strMensagem)
        {
            stbStatus.Items.Clear();
            Label lblLabel = new Label()
                    {
                        FontSize = 8,
                        Content = strMensagem
                    };
            stbStatus.Items.Add(lblLabel);

            ProgressBar barra = new ProgressBar()
            {
                Width = 120,
                Height = 15,
                IsIndeterminate = true
            };
            stbStatus.Items.Add(barra);
        }
        /// <summary>
        /// Appends a blank row and puts the grid into edit mode on its first column. The index
        /// Count - 1 points at the new row because added rows are appended at the end of the view.
        /// </summary>
        private void AdicionarSensor()
        {
            AdicioneNovaLinhaNoGrid();
            int intLinha = dtgSensores.Items.Count - 1;
            dtgSensores.Focus();
            DataGridCellInfo cellInfo = new DataGridCellInfo(dtgSensores.Items[intLinha], dtgSensores.Columns[0]);
            dtgSensores.CurrentCell = cellInfo;
            dtgSensores.ScrollIntoView(dtgSensores.Items[intLinha]);
            // The grid's first visual child is expected to be a Decorator wrapping its
            // ScrollViewer; if either cast fails, the scroll to the end is skipped.
            Decorator decorator = VisualTreeHelper.GetChild(dtgSensores, 0) as Decorator;
            if (decorator != null)
            {
                ScrollViewer scrollViewer = decorator.Child as ScrollViewer;
                if (scrollViewer != null) scrollViewer.ScrollToEnd();
            }
            dtgSensores.Items.MoveCurrentToLast();
            dtgSensores.BeginEdit();
        }
        /// <summary>
        /// Sends one row to the device. The address text has '_' replaced by '0' and is left-padded
        /// to two digits, so "5_" becomes 50 and "7" becomes 7, and the name loses its '_'. The
        /// sensor is added to Principal.Sensores only when the device answers OK. A parse or
        /// communication exception returns false, and the row gets the cancel icon.
        /// </summary>
        private bool SalvarSensor(DataRowView elemento)
        {
            try
            {
                EnvironmentSensor sensores = new EnvironmentSensor();
                sensores.Addr = int.Parse(elemento.Row.ItemArray[0].ToString().Replace('_', '0').PadLeft(2 ,'0'));
                sensores.Name = elemento.Row.ItemArray[1].ToString().Replace("_", string.Empty);
                bool resultado = (Principal.Comunicacao.SetEnvironmentSensorConfig(sensores) == EStatusComando.Sucesso);
                if (resultado) Principal.Sensores.Add(sensores);
                return resultado;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// New rows start with empty address and name and stay in the Added state until a save
        /// accepts them.
        /// </summary>
        private void AdicioneNovaLinhaNoGrid()
        {
            BitmapImage img = GetImagemStatusOperacao(0);
            dsSensores.Tables["Sensor"].Rows.Add(new object[] { string.Empty, string.Empty, img });
        }
        private void DefinaOFoco()
        {
            Utils.FocoNoProximo();
            Utils.FocoNoProximo();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetDataGrid();
        }
        /// <summary>
        /// Loading from the device waits for activation so the operation dialog can be owned by a
        /// shown window.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (bPriVez)
            {
                bPriVez = false;
                CarregaSensores();
            }
        }
        private void btnAdicionar_Click(object sender, RoutedEventArgs e)
        {
            AdicionarSensor();
        }
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Deseja descartar as modificações?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question)
                == MessageBoxResult.Yes)
            {
                // Rebuilding from Principal.Sensores drops unsaved edits, added rows and pending
                // deletions.
                ListarSensores();
                dtgSensores.UpdateLayout();
            }
        }
        /// <summary>
        /// Nothing is written unless the connection test reports Comunicado; otherwise only an
        /// error box is shown.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    SetBarraStatus("Salvando");
                    intRowIndex = 0;
                    // A pass still running is stopped first, so only the new timer goes on saving.
                    if (dispatcherTimer != null) dispatcherTimer.Stop();
                    dispatcherTimer = new DispatcherTimer();
                    dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                    // A zero interval makes the timer tick as soon as the dispatcher is free, so
                    // the UI is still redrawn between rows.
                    dispatcherTimer.Interval = new TimeSpan(0, 0, 0);
                    dispatcherTimer.Start();
                }
                else
                {
                    MessageBox.Show("Erro ao efetuar a operação", "Sensores", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                operacoes.GetMensagemDeErro(ex, "Erro ao cadastrar a lista de sensores", GetType().Namespace, GetType().ToString(), "btnSalvar_Click");
                System.Windows.MessageBox.Show("Erro ao cadastrar a lista de sensores.", "Cadastrar sensores", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Handles row intRowIndex and then advances. With three rows, tick 0 resets the device and
        /// sends row 0, ticks 1 and 2 send rows 1 and 2, and tick 3 finds the index equal to the
        /// count and stops the timer.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            BitmapImage img;
            img = GetImagemStatusOperacao(0);
            try
            {
                // The reset runs only on the pass's first tick, so the device ends up holding just
                // the rows sent in this pass; rows deleted in the grid are left out of the view
                // and are not resent.
                if (intRowIndex == 0)
                {
                    if (Principal.Comunicacao.SetResetSensorConfig() == EStatusComando.Sucesso)
                    {
                        // Uses the field directly; it is already set because the Principal
                        // property was read on the line above.
                        principal.Sensores.Clear();
                    }
                    else//se houve erro sai
                    {
                        // When the reset fails, every row gets the cancel icon and the cursor is
                        // left at the row count, so the check below stops the timer in this same
                        // tick.
                        img = GetImagemStatusOperacao(2);
                        intRowIndex = 0;
                        while (intRowIndex < dtgSensores.Items.Count)
                        {
                            ((DataRowView)dtgSensores.Items[intRowIndex]).Row["Status"] = img;
                            dtgSensores.UpdateLayout();
                            intRowIndex++;
                        }
                    }
                }



                // Items holds only rows visible in the view, so deleted rows are never counted or
                // sent.
                if (intRowIndex < dtgSensores.Items.Count)
                {
                    DataRowView elemento = (DataRowView)dtgSensores.Items[intRowIndex];
                    // A row is sent only if its address differs from the nine-underscore text and
                    // its name is not empty.
                    if ((!elemento.Row.ItemArray[0].ToString().Equals("_________")) && (!elemento.Row.ItemArray[1].ToString().Equals(string.Empty)))
                    {
                        if (SalvarSensor(elemento))
                        {
                            img = GetImagemStatusOperacao(1);
                            // After a successful send the cleaned values are written back and
                            // AcceptChanges marks the row Unchanged, which makes its address
                            // read-only.
                            elemento.Row["Addr"] = int.Parse(elemento.Row.ItemArray[0].ToString().Replace('_', '0').PadLeft(2,'0'));
                            elemento.Row["Name"] = elemento.Row.ItemArray[1].ToString().Replace("_", string.Empty);
                            elemento.Row.AcceptChanges();
                        }
                        else
                        {
                            img = GetImagemStatusOperacao(2);
                        }
                    }
                    else if (elemento.Row.ItemArray[2].ToString().EndsWith("Confirmar.png"))
                    {
                        // An incomplete row whose status already ends in Confirmar.png keeps the
                        // confirm icon; other incomplete rows get the empty icon.
                        img = GetImagemStatusOperacao(1);
                    }
                    else
                    {
                        img = GetImagemStatusOperacao(0);
                    }
                }
                else
                {
                    // Past the last row the pass ends and the status bar's label and progress bar
                    // are removed.
                    dispatcherTimer.Stop();
                    stbStatus.Items.Clear();

                }
            }
            catch
            {
                // Any exception marks the current row with the cancel icon, and the cursor still
                // advances so the pass goes on.
                img = GetImagemStatusOperacao(2);
            }
            finally
            {
                // Skipped once the cursor has passed the last row, so stopping the timer updates
                // no row.
                if (intRowIndex < dtgSensores.Items.Count)
                {
                    ((DataRowView)dtgSensores.Items[intRowIndex]).Row["Status"] = img;
                    dtgSensores.UpdateLayout();
                    intRowIndex++;
                }
            }
        }
        /// <summary>
        /// Always reads the last grid row, not the row being edited. Once the address has two
        /// characters besides '_', for example "12", DefinaOFoco is called.
        /// </summary>
        private void TxtNumero_OnKeyUp(object sender, KeyEventArgs e)
        {
            int intLinha = dtgSensores.Items.Count - 1;
            DataRowView elemento = (DataRowView)dtgSensores.Items[intLinha];
            if (elemento.Row.ItemArray[0].ToString().Replace("_", "").Length == 2)
            {
                DefinaOFoco();
            }
        }
        private void txtNome_OnKeyUp(object sender, KeyEventArgs e)
        {
            int intLinha = dtgSensores.Items.Count - 1;
            DataRowView elemento = (DataRowView)dtgSensores.Items[intLinha];
            // The name triggers DefinaOFoco once it has 25 characters other than '_'.
            if (elemento.Row.ItemArray[1].ToString().Replace("_", "").Length == 25)
            {
                DefinaOFoco();
            }
        }
        /// <summary>
        /// Enter in the name box is consumed and adds a new blank row in edit mode.
        /// </summary>
        private void txtNome_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                AdicionarSensor();
            }
        }
        private void txtNumero_GotFocus(object sender, RoutedEventArgs e)
        {
            if (dtgSensores.CurrentItem != null)
            {
                DataRowView elemento = (DataRowView)dtgSensores.CurrentItem;
                TextBox txtTextBox = (TextBox)e.OriginalSource;
                // Only rows still in the Added state, that is never saved or loaded, allow their
                // address to be edited.
                txtTextBox.IsReadOnly = !(elemento.Row.RowState == DataRowState.Added);
            }
        }
        private void TxtNumero_OnLoaded(object sender, RoutedEventArgs e)
        {
            lstNumeros.Add((TextBox)e.OriginalSource);
            // The local intRowIndex hides the field of the same name, so the save cursor is not
            // touched here.
            int intRowIndex = lstNumeros.Count - 1;
            lstNumeros.ElementAt(intRowIndex).Focus();
        }
        private void txtNumero_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Utils.Controls_KeyDown(sender, e);
                Utils.Controls_KeyDown(sender, e);
            }
        }

        private void txtNome_OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void txtNumero_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            int value;
            // Blocks any typed text that does not parse as an integer in the current culture, for
            // example "a"; "7" passes.
            e.Handled = !int.TryParse(e.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Nothing happens without a selection or a "Yes". Deleting an Added row removes it at
        /// once, while an existing row is only marked deleted and hidden; the device changes only
        /// at the next save.
        /// </summary>
        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (dtgSensores.SelectedItem != null)
            {
                DataRowView elemento = (DataRowView)dtgSensores.SelectedItem;
                if (MessageBox.Show("Confirma exclusão deste sensor?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    elemento.Row.Delete();
                    dtgSensores.UpdateLayout();
                }
            }
        }

        private void dtgSensores_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dtgSensores.SelectedItem != null)
            {
                DataRowView elemento = (DataRowView)dtgSensores.SelectedItem;
                btnExcluir.IsEnabled = true;
            }
            else
            {
                btnExcluir.IsEnabled = false;
            }
        }

        /// <summary>
        /// On a chosen file, Principal.Sensores is cleared before the file is checked against
        /// Sensores.xsd, so a failed check leaves the list empty.
        /// </summary>
        private void btnCarregarArq_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            ValidacaoXML validacaoXML = new ValidacaoXML();
            bool retorno = false;
            try
            {
                dlg.Filter = "Arquivos de Configuração|*.xml";
                if (dlg.ShowDialog().Value)
                {
                    Principal.Sensores.Clear();
                    XmlDocument doc = validacaoXML.ValidarXMLSchema(dlg.FileName, string.Format(@"{0}\XMLSchemaDefinition\Sensores.xsd", AppDomain.CurrentDomain.BaseDirectory));
                    // Takes the document's second child node as the root, after the XML
                    // declaration; its child elements other than Sensor are ignored.
                    XmlNode root = doc.ChildNodes[1];
                    foreach (XmlNode node in root.ChildNodes)
                    {
                        switch (node.LocalName)
                        {
                            case "Sensor":
                                // The address comes from the Addr attribute and the name from the
                                // text of the element's first child node; an address that does not
                                // parse throws and ends the load.
                                EnvironmentSensor sensor = new EnvironmentSensor()
                                {
                                    Addr = int.Parse(node.Attributes.GetNamedItem("Addr").Value),
                                    Name = node.ChildNodes[0].InnerText
                                };
                                Principal.Sensores.Add(sensor);
                                break;
                            default:
                                break;
                        }
                    }
                    ListarSensores();
                    // Loading a file also writes it to the device through the save timer. Its ticks
                    // are run here until the pass stops, so every row is sent before the device is
                    // read back below.
                    btnSalvar_Click(btnSalvar, new RoutedEventArgs());
                    while (dispatcherTimer != null && dispatcherTimer.IsEnabled) dispatcherTimer_Tick(dispatcherTimer, EventArgs.Empty);
                    retorno = true;
                }

                // Cancelling the dialog leaves retorno false and shows the failure message; in
                // both cases the grid is then reloaded from the device.
                if (retorno == true)
                    MessageBox.Show("Configuração dos Sensores carregadas com sucesso.", "Configuração", MessageBoxButton.OK, MessageBoxImage.None);
                else
                    MessageBox.Show("Não foi possível carregadar Sensores.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Error);

                CarregaSensores();
            }
            catch (Exception ex)
            {
                // The error is thrown again as a new Exception: a message containing "Erro:" is
                // kept as it is, any other is replaced by the text GetMensagemDeErro returns.
                string strErro = string.Empty;
                if (ex.Message.Contains("Erro:")) strErro = ex.Message;
                else strErro = operacoes.GetMensagemDeErro(ex, "Erro ao carregar configurações dos tanks", GetType().Namespace, GetType().ToString(), "btnCarregarArq_Click");
                throw new Exception(strErro);
            }

        }

        /// <summary>
        /// Writes Principal.Sensores, not the grid, so grid edits not yet saved to the device are
        /// left out of the file.
        /// </summary>
        private void btnSalvarArq_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            XmlDocument xmDocument = new XmlDocument();
            try
            {
                dlg.Filter = "Arquivos de Configuração|*.xml";
                if (dlg.ShowDialog().Value)
                {
                    StringBuilder sbSaida = new StringBuilder();
                    // XmlDocument.Save takes the encoding from this declaration when it writes the
                    // file.
                    sbSaida.Append(@"<?xml version=""1.0"" encoding=""ISO-8859-1""?>");
                    sbSaida.Append("<Sensores>");
                    foreach (EnvironmentSensor sensor in Principal.Sensores)
                    {
                        sbSaida.Append(sensor.ToXML());
                    }
                    sbSaida.Append("</Sensores>");
                    // Loading the built text first means output that is not well-formed XML throws
                    // before any file is written.
                    xmDocument.LoadXml(sbSaida.ToString());
                    xmDocument.Save(dlg.FileName);
                    MessageBox.Show("Configuração dos Sensores salva com sucesso.", "Configuração", MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;
                if (ex.Message.Contains("Erro:")) strErro = ex.Message;
                else strErro = operacoes.GetMensagemDeErro(ex, "Erro ao salvar configurações do concentrador no arquivo", GetType().Namespace, GetType().ToString(), "btnSalvarArq_Click");
                throw new Exception(strErro);
            }
        }
    }
}
