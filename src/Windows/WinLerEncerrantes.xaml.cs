/*
 * Reads the encerrante value of each pump nozzle through the shared Principal communication object
 * and shows them in a grid. When HabAjusteMilhar is enabled, it also lets the user send a million
 * digit for each nozzle. Reading and sending both run on a BackgroundWorker, which reaches the UI
 * only through helpers that call themselves again on the control's dispatcher thread. A read goes
 * from Window_Loaded or the read button to GetDadosBicos, then to worker_LerDadosBicos and
 * SetDataGrid, which fill dsBicos, and finally to worker_LerDadosCompleted, which rebinds the
 * grid. A send stores each nozzle's result in bicosImg, and its completion starts a one-shot
 * two-second timer that re-reads with UserLoad false, so those results show as status icons.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using Hiro.Classes;
using Hiro.Enumeracoes;
using FensaZo.Classes;
using FensaZo.Controls;

using System.ComponentModel;
using System.Threading;

using System.Windows.Threading;


namespace FensaZo.Windows
{
    /// <summary>
    /// Lógica interna para WinLerEncerrantes.xaml
    /// </summary>
    public partial class WinLerEncerrantes : Window
    {

        /// <summary>
        /// Shared application object taken from Principal.Current; it supplies the pump list, the
        /// communication channel, the concentrator and the HabAjusteMilhar setting.
        /// </summary>
        private Principal principal;
        /// <summary>
        /// Holds one table named Bicos with columns Bico, EncerranteLitro, Milhar and Status in
        /// that order; the send loop reads columns by index 0 and 2, so the order matters. The
        /// table object is replaced at the end of each SetDataGrid.
        /// </summary>
        private DataSet dsBicos;

        /// <summary>
        /// Used here only to build error messages for exceptions whose text does not already
        /// contain "Erro:".
        /// </summary>
        private Operacoes.Classes.Operacao operacoes;

        /// <summary>
        /// A new worker is created for every read and every send.
        /// </summary>
        private BackgroundWorker worker;

        /// <summary>
        /// True when the million-digit adjustment is on; set from the concentrator during a read,
        /// recomputed from the checkbox by SetEnableMilhao, and sent as is by the send worker.
        /// </summary>
        bool AtivarMilhao;
        /// <summary>
        /// Error text collected by SetDataGrid; reset at the start of each SetDataGrid, overwritten
        /// by each failing nozzle so only the last message survives, and shown by
        /// worker_LerDadosCompleted when non-empty.
        /// </summary>
        string ErroLeitura = "";

        /// <summary>
        /// True for reads started by the constructor path or the read button, false after a send.
        /// When true every row gets the blank icon and read errors are not reported; when false
        /// rows show the stored send results and read errors get the cancel icon and a message.
        /// </summary>
        bool UserLoad = false;

        /// <summary>
        /// Delegate types let the helpers below re-invoke themselves through Dispatcher.Invoke when
        /// called from the worker thread.
        /// </summary>
        private delegate void CloseJanela(Window objeto);
        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);
        private delegate void UpdateDataGrid(DataGrid dtgGrid);
        private delegate void UpdateLayoutGrid(DataGrid dtgGrid);
        private delegate void addRow(DataGrid dtg, DataSet ds, DataRow row);

        /// <summary>
        /// Maps nozzle number to the result code of its last million-digit send (1 accepted, 2
        /// rejected); read by SetDataGrid only when UserLoad is false.
        /// </summary>
        private Dictionary<int, int> bicosImg;

        /// <summary>
        /// One-shot timer created by startRead after a send and stopped on its first tick.
        /// </summary>
        private DispatcherTimer dispatcherTimer;

        BitmapImage img1;
        BitmapImage img2;
        BitmapImage img0;

        public WinLerEncerrantes()
        {
            InitializeComponent();

            operacoes = new Operacoes.Classes.Operacao();

            bicosImg = new Dictionary<int, int>();

            IniciarDataSetBicos();

            UserLoad = true;

            img0 = GetImagemStatusBico(0);
            img1 = GetImagemStatusBico(1);
            img2 = GetImagemStatusBico(2);

            // principal must be assigned here before Window_Loaded, which reads HabAjusteMilhar
            // from it.
            principal = Principal.Current;
            principal.GetConfiguracoesDoRegistro(false, false, false, false, false, true);

            
        }

        /// <summary>
        /// Sets a control property by name through reflection, comparing names case-insensitively,
        /// so worker threads can change UI state. Off the UI thread it calls itself through
        /// Dispatcher.Invoke, which blocks the worker until the value is applied. Every property
        /// whose name matches is set; if none matches nothing happens.
        /// </summary>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {

            if (ctrControl.Dispatcher.CheckAccess())
            {
                Type tipoDoControle = ctrControl.GetType();

                PropertyInfo[] PropInfo = tipoDoControle.GetProperties();

                foreach (PropertyInfo pi in PropInfo)
                {
                    if (pi.Name.ToUpper() == strPropName.ToUpper())
                    {
                        pi.SetValue(ctrControl, objPropValue, null);
                    }
                }


            }
            else
            {
                SetControlValueCallback d = new SetControlValueCallback(SetarValorDaPropriedadeDoControle);
                ctrControl.Dispatcher.Invoke(d, new object[] { ctrControl, strPropName, objPropValue });
            }

        }

        /// <summary>
        /// Closes the given window on its own thread, marshalling synchronously when called from
        /// another thread.
        /// </summary>
        private void EncerrarJanela(Window objeto)
        {
            if (objeto.Dispatcher.CheckAccess())
            {
                objeto.Close();
            }
            else
            {
                CloseJanela d = new CloseJanela(EncerrarJanela);
                objeto.Dispatcher.Invoke(d, new object[] { objeto });
            }
        }

        /// <summary>
        /// Creates a fresh empty Bicos table and binds it to the grid. Milhar is a string column
        /// limited to one character, which together with OnPreviewTextInput keeps it to a single
        /// digit 0 to 9.
        /// </summary>
        private void IniciarDataSetBicos()
        {
            dsBicos = new DataSet();

            dsBicos.Tables.Add("Bicos");
            dsBicos.Tables["Bicos"].Columns.Add("Bico");
            dsBicos.Tables["Bicos"].Columns.Add("EncerranteLitro");
            dsBicos.Tables["Bicos"].Columns.Add("Milhar", Type.GetType("System.String"));
            dsBicos.Tables["Bicos"].Columns["Milhar"].MaxLength = 1;
            dsBicos.Tables["Bicos"].Columns.Add("Status");
            dtgBicos.DataContext = dsBicos.Tables["Bicos"];
        }

        /// <summary>
        /// Maps a status code to an icon under the Imagens folder of the application base
        /// directory: 1 gives Confirmar.png, 2 gives Cancelar.png and any other value, including 0,
        /// gives Vazio.png.
        /// </summary>
        private BitmapImage GetImagemStatusBico(int status)
        {
            BitmapImage img;
            string strCaminhoImg = string.Format("{0}\\Imagens\\", AppDomain.CurrentDomain.BaseDirectory);
            try
            {

                switch (status)
                {
                    case 1:
                        strCaminhoImg += "Confirmar.png";
                        break;
                    case 2:
                        strCaminhoImg += "Cancelar.png";
                        break;
                    default:
                        strCaminhoImg += "Vazio.png";
                        break;
                }

                img = new BitmapImage(new Uri(strCaminhoImg, UriKind.Absolute));

                return img;
            }
            catch
            {
                strCaminhoImg += "Vazio.jpg";
                img = new BitmapImage(new Uri(strCaminhoImg, UriKind.Absolute));
                return img;
            }
        }

        /// <summary>
        /// Runs SetDataGrid on the grid's UI thread, waiting for it when called from a worker.
        /// </summary>
        private void AtualizarDataGrid(DataGrid dtgGrid)
        {
            if (dtgGrid.Dispatcher.CheckAccess())
            {
                SetDataGrid();
            }
            else
            {
                UpdateDataGrid d = new UpdateDataGrid(AtualizarDataGrid);
                dtgGrid.Dispatcher.Invoke(d, new object[] { dtgGrid });
            }
        }
        /// <summary>
        /// Calls UpdateLayout on dtgBicos from any thread so icons changed by the send worker are
        /// redrawn; the argument only selects the dispatcher.
        /// </summary>
        private void AtualizarLayout(DataGrid dtgGrid)
        {
            if (dtgGrid.Dispatcher.CheckAccess())
            {
                dtgBicos.UpdateLayout();
            }
            else
            {
                UpdateLayoutGrid d = new UpdateLayoutGrid(AtualizarLayout);
                dtgGrid.Dispatcher.Invoke(d, new object[] { dtgGrid });
            }
        }

        /// <summary>
        /// Adds the row to the first table of ds on the grid's thread, since SetDataGrid runs on
        /// the worker.
        /// </summary>
        void AddRow(DataGrid dtg, DataSet ds, DataRow row)
        {
            if (dtg.Dispatcher.CheckAccess())
                ds.Tables[0].Rows.Add(row);
            else
            {
                addRow adr = new addRow(AddRow);
                dtg.Dispatcher.Invoke(adr, new object[] { dtg, ds, row });
            }
        }

        /// <summary>
        /// Reads status and encerrante of every nozzle of every pump on the read worker and adds
        /// one row per nozzle through AddRow. Nozzle number 0 is skipped, and nozzles awaiting
        /// authorization or refuelling get no row. Each successful row is followed by a 250 ms
        /// pause. Afterwards the rows are sorted by Bico and the table is swapped for a sorted
        /// copy.
        /// </summary>
        private void SetDataGrid()
        {
            ErroLeitura = "";
            int imgOp;
            foreach (BombaControl bc in principal.BombasControl)
            {
                
                foreach (Bico b in bc.Bomba.Bicos)
                {
                    try
                    {
                        if (b.Numero == 0)
                            continue;

                        // Icon choice: blank on user reads; otherwise the last send result for
                        // this nozzle, or blank if it was never sent.
                        if(UserLoad)
                            imgOp = 0;
                        else if (bicosImg.ContainsKey(b.Numero))
                            imgOp = bicosImg[b.Numero];
                        else
                            imgOp = 0;

                        b.SetStatus(principal.Comunicacao);

                        

                        // Continues when the status is AguardandoAutorizacao or EmAbastecimento,
                        // so encerrantes are read only for nozzles in other states.
                        if (!(b.Status != EStatusBico.AguardandoAutorizacao && b.Status != EStatusBico.EmAbastecimento) || b.Numero == 0)
                            continue;

                        b.SetEncerrantes(principal.Comunicacao);

                        double enc;
                        // A missing or non-numeric reading counts as zero.
                        if (!double.TryParse(b.EncerranteLitro, out enc))
                            enc = 0;

                        DataRow row = dsBicos.Tables[0].NewRow();

                        // Padding to two digits makes the text sort in numeric order: "02" sorts
                        // before "10", where "2" would sort after it.
                        row["Bico"] = b.Numero.ToString().PadLeft(2, '0');
                        row["Status"] = GetImagemStatusBico(imgOp);
                        // Readings of zero or less show an empty encerrante and million digit 0.
                        if (enc <= 0)
                        {
                            row["EncerranteLitro"] = null;
                            row["Milhar"] = 0;
                        }
                        else
                        {
                            Debug.WriteLine("Bico:{0} - Enc:{1} - EncFmt:{2} - Milhão:{3}", b.Numero, b.EncerranteLitro, GetFmtEncerrante(b.EncerranteLitro), GetMilhar(b.EncerranteLitro));
                            row["EncerranteLitro"] = GetFmtEncerrante(b.EncerranteLitro);
                            row["Milhar"] = GetMilhar(b.EncerranteLitro);
                        }
                                

                        AddRow(dtgBicos, dsBicos, row);
                        // Paces the readings; only the success path waits.
                        Thread.Sleep(250);
                    }
                    catch (Exception ex)
                    {
                        // A failing nozzle still gets a row, built from whatever EncerranteLitro
                        // the nozzle holds.
                        Debug.WriteLine(ex);

                        if (UserLoad)
                            imgOp = 0;
                        else
                        {
                            // Messages already containing "Erro:" are kept as they are; others are
                            // formatted by operacoes.
                            ErroLeitura = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao carregar a janela.", this.GetType().Namespace, this.GetType().ToString(), "SetDataGrid");
                            imgOp = 2;
                        }

                        DataRow row = dsBicos.Tables[0].NewRow();

                        row["Bico"] = b.Numero.ToString().PadLeft(2, '0');
                        row["Status"] = GetImagemStatusBico(imgOp);
                        row["EncerranteLitro"] = GetFmtEncerrante(b.EncerranteLitro);
                        row["Milhar"] = GetMilhar(b.EncerranteLitro);

                        AddRow(dtgBicos, dsBicos, row);
                    }
                }
            }

            DataView view = dsBicos.Tables[0].DefaultView;
            // Sorting is on the string column Bico, which the padding above keeps in numeric order
            // for numbers below 100.
            view.Sort = "Bico";
            // ToTable keeps the source table's name, so the sorted copy is still found as
            // dsBicos.Tables["Bicos"] by the completion handler.
            dsBicos.Tables.Clear();
            dsBicos.Tables.Add(view.ToTable());
        }

        /// <summary>
        /// AtivarMilhao is true only when the checkbox is both visible and checked, and the Milhar
        /// and Status columns show only then. The send button shows whenever the checkbox is
        /// visible, so a send with it unchecked sends the adjustment as off.
        /// </summary>
        private void SetEnableMilhao()
        {
            AtivarMilhao = chbAjusteMilhar.IsVisible && chbAjusteMilhar.IsChecked.GetValueOrDefault();
            ColMilhar.Visibility = AtivarMilhao ? Visibility.Visible : Visibility.Hidden;
            ColStatus.Visibility = ColMilhar.Visibility;
            btnEnviarAjuMilhar.Visibility = chbAjusteMilhar.IsVisible ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// An 11-character reading drops its first character: "01234567890" gives "1234567890".
        /// Null gives an empty string and other lengths are returned unchanged.
        /// </summary>
        private string GetFmtEncerrante(string Encerrante)
        {
            if (Encerrante == null)
                return "";
            else if (Encerrante.Length == 11)
                return Encerrante.Substring(1);
            else
                return Encerrante;
        }

        /// <summary>
        /// For an 11-character reading the million digit is the second character: "05123456789"
        /// gives 5. Null and other lengths give 0; Convert.ToInt16 throws if that character is not
        /// a digit.
        /// </summary>
        private short GetMilhar(string Encerrante)
        {
            if (Encerrante == null)
                return 0;
            else if (Encerrante.Length == 11)
                return Convert.ToInt16(Encerrante.Substring(1, 1));
            else
                return 0;
        }

        /// <summary>
        /// Replaces the status bar contents with a small label and an indeterminate progress bar;
        /// the completion handlers clear it again.
        /// </summary>
        private void SetBarraStatus(string strMensagem)
        {

            stbStatusBico.Items.Clear();

            Label lbl = new Label();
            lbl.FontSize = 8;
            lbl.Content = strMensagem;
            stbStatusBico.Items.Add(lbl);

            ProgressBar pb = new ProgressBar();
            pb.Width = 182;
            pb.Height = 15;
            pb.IsIndeterminate = true;

            stbStatusBico.Items.Add(pb);

        }
        /// <summary>
        /// Starts a read: clears the table, shows "Lendo..." and unbinds the grid while the worker
        /// fills dsBicos; worker_LerDadosCompleted binds the new table again.
        /// </summary>
        private void GetDadosBicos()
        {
            IniciarDataSetBicos();
            
            SetBarraStatus("Lendo...");
            dtgBicos.DataContext = null;

            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_LerDadosBicos;
            worker.RunWorkerCompleted += worker_LerDadosCompleted;
            worker.RunWorkerAsync();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The checkbox follows configuration first; the read that follows can hide it again
            // depending on the concentrator's protocol.
            chbAjusteMilhar.Visibility = principal.HabAjusteMilhar ? Visibility.Visible : Visibility.Hidden;
            GetDadosBicos();
        }

        private void btnLerEncerrantes_Click(object sender, RoutedEventArgs e)
        {
            // User reads show blank icons, clearing the results of the last send from view.
            UserLoad = true;
            GetDadosBicos();
        }

        private void btnEnviarAjuMilhar_Click(object sender, RoutedEventArgs e)
        {
            // With UserLoad false, the re-read that follows this send shows the stored send
            // results.
            UserLoad = false;

            SetBarraStatus("Enviando...");

            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_EnviarDadosBicos;
            worker.RunWorkerCompleted += worker_EnviarDadosCompleted;
            worker.RunWorkerAsync();

        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        

        /// <summary>
        /// Does nothing unless the communication test returns Comunicado. The checkbox is hidden
        /// when there is no concentrator or its FmtProtocolo string compares below "1.40.0", as
        /// "1.39.2" does; otherwise it follows HabAjusteMilhar. When enabled, AtivarMilhao and the
        /// checkbox take the concentrator's current adjustment, where "1" means on. Errors are
        /// shown in a message box from this thread.
        /// </summary>
        private void worker_LerDadosBicos(object sender, DoWorkEventArgs e)
        {
            try
            {

                if (principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    if (principal.Concentrador == null || principal.Concentrador.FmtProtocolo.CompareTo("1.40.0") < 0)
                        SetarValorDaPropriedadeDoControle(chbAjusteMilhar, "Visibility", Visibility.Hidden);
                    else
                    {
                        SetarValorDaPropriedadeDoControle(chbAjusteMilhar, "Visibility", principal.HabAjusteMilhar ? Visibility.Visible : Visibility.Hidden);
                        if (principal.HabAjusteMilhar)
                        {
                            AtivarMilhao = principal.Comunicacao.GetAjusteMilhao() == "1";
                            SetarValorDaPropriedadeDoControle(chbAjusteMilhar, "IsChecked", AtivarMilhao);
                        }

                    }
                    
                    SetDataGrid();
                }
               
            }
            catch (Exception ex)
            {
                string msg = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao buscar os dados dos bicos", this.GetType().Namespace, this.GetType().ToString(), "worker_LerDadosBicos");
                MessageBox.Show(msg, "Ler dados dos bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, here the UI thread. It
        /// applies the checkbox state, rebinds the grid to the sorted table, clears the status bar
        /// and reports ErroLeitura if the read stored one.
        /// </summary>
        private void worker_LerDadosCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                SetEnableMilhao();

                dtgBicos.DataContext = dsBicos.Tables["Bicos"];

                stbStatusBico.Items.Clear();

                if (ErroLeitura.Length > 0)
                    MessageBox.Show(ErroLeitura, "Ler Encerrantes", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                string msg = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao buscar os dados dos bicos", this.GetType().Namespace, this.GetType().ToString(), "worker_LerStatusCompleted");
                MessageBox.Show(msg, "Ler dados dos bicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the same communication and protocol checks as the read worker, then sends
        /// AtivarMilhao as the adjustment setting. Only when that succeeds does it walk the grid
        /// rows, sending each nozzle's Milhar digit, with an empty cell counting as 0.
        /// </summary>
        private void worker_EnviarDadosBicos(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    if (principal.Concentrador == null || principal.Concentrador.FmtProtocolo.CompareTo("1.40.0") < 0)
                        SetarValorDaPropriedadeDoControle(chbAjusteMilhar, "Visibility", Visibility.Hidden);
                    else
                    {
                        SetarValorDaPropriedadeDoControle(chbAjusteMilhar, "Visibility", principal.HabAjusteMilhar ? Visibility.Visible : Visibility.Hidden);
                        if (principal.HabAjusteMilhar)
                        {
                            if (principal.Comunicacao.SetAjusteMilhao(AtivarMilhao) == EStatusComando.Sucesso)
                            {
                                int retImg = 0;
                                DataRowView drv;
                                bool erro = false;
                                // Count and items are read through the dispatcher because the grid
                                // belongs to the UI thread; the count is read again on each pass.
                                for (int i = 0; i < dtgBicos.Dispatcher.Invoke(new Func<int>(() => dtgBicos.Items.Count)); i++)
                                {
                                    drv = (DataRowView)dtgBicos.Dispatcher.Invoke(new Func<object>(() => dtgBicos.Items[i]));
                                    // Column 0 is Bico and column 2 is Milhar, per
                                    // IniciarDataSetBicos.
                                    int intNumBico = int.Parse(drv.Row.ItemArray[0].ToString());
                                    string strDigmilhar = drv.Row.ItemArray[2].ToString();
                                    if (String.IsNullOrEmpty(strDigmilhar))
                                        strDigmilhar = "0";
                                    short intDigMilhar = Convert.ToInt16(strDigmilhar);
                                    Debug.WriteLine("Bico:{0}, DigitoStr:{1}, DigitoInt:{2}", intNumBico, strDigmilhar, intDigMilhar);

                                    if (principal.Comunicacao.SetMilhaoEncerrante(intNumBico, intDigMilhar) == EStatusComando.Sucesso)
                                        retImg = 1;
                                    else
                                    {
                                        retImg = 2;
                                        erro = true;
                                    }

                                    // The table row with the same index as grid item i gets the
                                    // result icon, so the two are taken to be the same nozzle.
                                    dsBicos.Tables["Bicos"].Rows[i]["Status"] = GetImagemStatusBico(retImg);

                                    AtualizarLayout(dtgBicos);

                                    // Stored so the follow-up read, with UserLoad false, shows the
                                    // same result.
                                    bicosImg[intNumBico] = retImg;
                                }
                                // One message covers all rejected nozzles once the loop ends.
                                if (erro)
                                    MessageBox.Show("HIRO não aceitou o Dígito de Milhão de algum(ns) bico(s).", "Atenão", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else
                            {
                                MessageBox.Show("HIRO não aceitou comando para gerenciar o Dígito de Milhão dos encerrantes.", "Atenão", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message.Contains("Erro:") ? ex.Message : operacoes.GetMensagemDeErro(ex, "Erro ao buscar os dados dos bicos", this.GetType().Namespace, this.GetType().ToString(), "worker_EnviarDadosBicos");
                MessageBox.Show(msg, "Enviar ajuste de milhão", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// After a send, clears the status bar and schedules a single re-read two seconds later;
        /// exceptions here are swallowed.
        /// </summary>
        private void worker_EnviarDadosCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                SetEnableMilhao();

                stbStatusBico.Items.Clear();
                startRead();

            }
            catch { }

        }

        private void chbAjusteMilhar_Click(object sender, RoutedEventArgs e)
        {
            // Toggling the checkbox only changes the columns and AtivarMilhao; nothing is sent
            // until the send button is used.
            SetEnableMilhao();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Stopping after the first tick makes each startRead cause exactly one read.
            GetDadosBicos();

            dispatcherTimer.Stop();
        }

        /// <summary>
        /// Each call creates a new timer with a two-second interval.
        /// </summary>
        private void startRead()
        {
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 2);
            dispatcherTimer.Start();
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marks as handled any typed text containing a non-digit, so only digits reach the
            // control this handler is attached to.
            e.Handled = new System.Text.RegularExpressions.Regex("[^0-9]+").IsMatch(e.Text);
        }

        
    }
}
