/*
 * Lets the user read and write which fuel each of 16 tank positions holds on the concentrator,
 * shown as a grid of position and fuel description. On first activation the grid gets placeholder
 * rows and a background worker reads the fuel types. That worker's completion handler builds the
 * fuel description list and starts a second worker that reads the tank table. Each tank travels as
 * an integer index into that description list, where index 0 is the "no tank" placeholder. Every
 * worker first claims the isOcupado flag through OcuparRecurso, and a completion handler clears
 * it, so reads and writes run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using FensaZo.Classes;
using Operacoes.Classes;
using Hiro.Classes;
using Hiro.Enumeracoes;
using Hiro.Estruturas_de_Dados;
using System.Threading;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinCadTanques.xaml
    /// </summary>
    public partial class WinCadTanques : Window
    {
        #region Delegates
        private delegate void CloseJanela(Window objeto);
        /// <summary>
        /// Signature matching SetarValorDaPropriedadeDoControle, so that method can re-invoke
        /// itself through the control's Dispatcher.
        /// </summary>
        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);
        private delegate void UpdateDataGrid(DataGrid dtgGrid);
        #endregion
        #region Construtor

        private Principal principal;
        /// <summary>
        /// Holds a single "Tanques" table with one row per tank position; IniciarDataSetTanques
        /// rebuilds it and SetDataGrid binds it to the grid.
        /// </summary>
        private DataSet dsTanques;
        private Operacao operacoes;
        /// <summary>
        /// Fuel descriptions offered in the grid combo box, with DESC_SEM_TANQUE at index 0 and the
        /// k-th fuel read at index k, so a tank's stored integer is a direct index into this list;
        /// it stays null until SetDataGrid first runs.
        /// </summary>
        public ObservableCollection<string> lsCombustiveis { get; set; }

        public WinCadTanques()
        {
            principal = Principal.Current;
            this.InitializeComponent();
            operacoes = new Operacao();
        }



        #endregion

        #region Propriedades
        /// <summary>
        /// Cleared on the first Window_Activated so the initial load runs once, even though
        /// Activated fires each time the window regains focus.
        /// </summary>
        bool bPriVez = true;
        /// <summary>
        /// Number of tank positions: rows created in IniciarDataSetTanques and entries sent by
        /// SetTabelaDeTanques2.
        /// </summary>
        short TotalTanques = 16;
        private Concentrador concentrador;
        /// <summary>
        /// Fetches the concentrator version on first access and caches it; the methods ending in 2
        /// overwrite the cached field directly on each call.
        /// </summary>
        private Concentrador Concentrador
        {
            get
            {
                if (concentrador == null)
                {
                    concentrador = Principal.Comunicacao.GetVersaoConcentrador();
                }
                return concentrador;
            }
        }
        /// <summary>
        /// Falls back to Principal.Current when the field is still null.
        /// </summary>
        private Principal Principal
        {
            get
            {
                if (principal == null)
                {
                    principal = Principal.Current;
                }
                return principal;
            }
        }
        #endregion
        /// <summary>
        /// Busy flag shared between workers: claimed under lockOcupado in OcuparRecurso, and
        /// cleared by the completion handlers and by Window_Loaded.
        /// </summary>
        bool isOcupado = false;
        readonly object lockOcupado = new object();
        /// <summary>
        /// Placeholder for a position with no fuel; it sits at index 0 of lsCombustiveis, so index
        /// 0 means no tank both when reading and when writing.
        /// </summary>
        const string DESC_SEM_TANQUE = "(Inexistente)";

        /// <summary>
        /// Sets every public property whose name matches strPropName, ignoring case, through
        /// reflection; when called off the control's thread, it re-invokes itself synchronously on
        /// the control's Dispatcher so the set happens on the UI thread.
        /// </summary>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {

            if (ctrControl.Dispatcher.CheckAccess())
            {
                System.Type t = ctrControl.GetType();
                PropertyInfo[] propriedades = t.GetProperties();
                foreach (PropertyInfo propriedade in propriedades.Where(propriedade => propriedade.Name.ToUpper() == strPropName.ToUpper()))
                {
                    propriedade.SetValue(ctrControl, objPropValue, null);
                }
            }
            else
            {
                SetControlValueCallback d = new SetControlValueCallback(SetarValorDaPropriedadeDoControle);
                ctrControl.Dispatcher.Invoke(d, new object[] { ctrControl, strPropName, objPropValue });
            }
        }

        private List<TextBox> ListaTanques = new List<TextBox>();

        #region List<T> para DataTable

        /// <summary>
        /// Creates 16 rows labelled "Tanque 1" to "Tanque 16", each holding the placeholder fuel;
        /// it replaces the data set object, and the grid keeps showing the old table until
        /// SetDataGrid binds the new one.
        /// </summary>
        private void IniciarDataSetTanques()
        {
            dsTanques = new DataSet();
            DataTable dt = new DataTable("Tanques");
            dt.Columns.Add("Posicao");
            dt.Columns.Add("Combustivel");

            for (int i = 0; i < TotalTanques; i++)
            {
                DataRow row;
                row = dt.NewRow();
                row["Posicao"] = string.Format("Tanque {0}", i + 1);
                row["Combustivel"] = DESC_SEM_TANQUE;

                dt.Rows.Add(row);

            }
            dsTanques.Tables.Add(dt);
        }

        /// <summary>
        /// Rebuilds lsCombustiveis from principal.Combustiveis with the placeholder first, then
        /// binds the combo box to it and the grid to the Tanques table; it runs from the completion
        /// handlers on the UI thread because it touches controls.
        /// </summary>
        private void SetDataGrid()
        {
            lsCombustiveis = new ObservableCollection<string>();
            lsCombustiveis.Add(DESC_SEM_TANQUE);

            foreach (SCombustivel c in principal.Combustiveis)
            {
                lsCombustiveis.Add(c.Descricao);
            }

            cbCombustivel.ItemsSource = lsCombustiveis;
            dtgTanques.DataContext = dsTanques.Tables["Tanques"];
            dtgTanques.UpdateLayout();
        }

        // atualiza a barra de status na janela
        private void SetBarraStatus(string strMensagem)
        {
            // Replaces the status bar contents with the message and a 120-pixel indeterminate
            // progress bar.
            stbStatus.Items.Clear();
            Label lBarraStatus = new Label { FontSize = 8, Content = strMensagem };
            stbStatus.Items.Add(lBarraStatus);
            ProgressBar pBarraStatus = new ProgressBar
            {
                Width = 120,
                Height = 15,
                IsIndeterminate = true
            };

            stbStatus.Items.Add(pBarraStatus);
        }

        #endregion

        #region Metodos de get e set
        /// <summary>
        /// Starts a background read of the fuel table and shows a progress message; the read itself
        /// runs in worker_RunWorkerGetTabelaCombustiveis, and worker_RunWorkerCompletedComb then
        /// chains the tank read.
        /// </summary>
        private void GetTabelaDeCombustiveis()
        {
            try
            {
                BackgroundWorker worker = new BackgroundWorker
                {
                    WorkerSupportsCancellation = true
                };

                worker.DoWork += worker_RunWorkerGetTabelaCombustiveis;
                worker.RunWorkerCompleted += worker_RunWorkerCompletedComb;

                // inicia a barra de progresso
                stbStatus.Items.Clear();
                Label lBarraStatus = new Label { FontSize = 8, Content = "Buscando combustíveis...", };
                stbStatus.Items.Add(lBarraStatus);
                ProgressBar pBarraStatus = new ProgressBar
                {
                    Width = 210,
                    Height = 15,
                    IsIndeterminate = true
                };
                stbStatus.Items.Add(pBarraStatus);

                // Returns at once; the worker catches its own errors in its DoWork handler, so
                // this catch only covers failures while setting up.
                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                string strMensagemErro;
                // Messages already containing "Erro:" pass on unchanged; others are formatted by
                // GetMensagemDeErro with namespace, type and method name, and the result is
                // rethrown as a plain Exception.
                if (err.Message.Contains("Erro:"))
                {
                    strMensagemErro = err.Message;
                }
                else
                {
                    strMensagemErro = operacoes.GetMensagemDeErro(err, "Erro ao ler a tabela de combustíveis do concentrador",
                        this.GetType().Namespace, this.GetType().ToString(), "GetTabelaDeCombustiveis");
                }
                throw new Exception(strMensagemErro);
            }
        }
        #region Tanques
        /// <summary>
        /// Starts a background read of the tank table; worker_RunWorkerCompleted then rebinds the
        /// grid, clears the status bar and releases the busy flag.
        /// </summary>
        private void GetTabelaDeTanques()
        {
            try
            {
                BackgroundWorker worker = new BackgroundWorker
                {
                    WorkerSupportsCancellation = true
                };

                worker.DoWork += worker_RunWorkerGetTabelaTanques;
                worker.RunWorkerCompleted += worker_RunWorkerCompleted;

                // inicia a barra de progresso
                stbStatus.Items.Clear();
                Label lBarraStatus = new Label { FontSize = 8, Content = "Buscando tanques...", };
                stbStatus.Items.Add(lBarraStatus);
                ProgressBar pBarraStatus = new ProgressBar
                {
                    Width = 210,
                    Height = 15,
                    IsIndeterminate = true
                };
                stbStatus.Items.Add(pBarraStatus);

                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                string strMensagemErro;
                if (err.Message.Contains("Erro:"))
                {
                    strMensagemErro = err.Message;
                }
                else
                {
                    strMensagemErro = operacoes.GetMensagemDeErro(err, "Erro ao ler a tabela de tanques do concentrador",
                        this.GetType().Namespace, this.GetType().ToString(), "GetTabelaTanques");
                }
                throw new Exception(strMensagemErro);
            }
        }

        /// <summary>
        /// Starts a background write of the grid's tank assignments, with the same completion
        /// handling as the tank read.
        /// </summary>
        private void SetTabelaDeTanques()
        {
            try
            {
                BackgroundWorker worker = new BackgroundWorker
                {
                    WorkerSupportsCancellation = true
                };

                worker.DoWork += worker_RunWorkerSetTabelaTanques;
                worker.RunWorkerCompleted += worker_RunWorkerCompleted;

                // inicia a barra de progresso
                stbStatus.Items.Clear();
                Label lBarraStatus = new Label { FontSize = 8, Content = "Enviando tabela...", };
                stbStatus.Items.Add(lBarraStatus);
                ProgressBar pBarraStatus = new ProgressBar
                {
                    Width = 210,
                    Height = 15,
                    IsIndeterminate = true
                };
                stbStatus.Items.Add(pBarraStatus);

                worker.RunWorkerAsync();
            }
            catch (Exception err)
            {
                string strMensagemErro;
                if (err.Message.Contains("Erro:"))
                {
                    strMensagemErro = err.Message;
                }
                else
                {
                    strMensagemErro = operacoes.GetMensagemDeErro(err, "Erro ao gravar a tabela de tanques no concentrador",
                        this.GetType().Namespace, this.GetType().ToString(), "SetTabelaDeTanques");
                }
                throw new Exception(strMensagemErro);
            }
        }
        #endregion

        /// <summary>
        /// Runs on the worker thread: it reads fuel types 1 to 15 one by one into a new
        /// principal.Combustiveis and copies that list to the concentrator object; if the
        /// concentrator cannot be reached, the existing list is kept and a warning is shown.
        /// </summary>
        private void GetTabelaDeCombustiveis2()
        {
            try
            {
                concentrador = principal.Comunicacao.GetVersaoConcentrador();
                // verifica se comunicou com o concentrador, deu erro recupera
                if (concentrador != null)
                {
                    principal.Combustiveis = new List<SCombustivel>();
                    // i from 1 to 15 gives 15 entries; entry i lands at index i of lsCombustiveis
                    // once SetDataGrid puts the placeholder at index 0.
                    for (int i = 1; i < 16; i++)
                    {
                        principal.Combustiveis.Add(principal.Comunicacao.GetTipoCombustivel(i));
                    }
                    concentrador.Combustiveis = principal.Combustiveis;
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", 
                        "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception err)
            {
                string strMensagemErro = string.Empty;
                if (err.Message.Contains("Erro:"))
                {                
                    strMensagemErro = err.Message;
                }
                else
                {              
                    strMensagemErro = operacoes.GetMensagemDeErro(err, "Erro ao ler a tabela de combustíveis do concentrador",
                        this.GetType().Namespace, this.GetType().ToString(), "GetTabelaDeCombustiveis2");
                }
                throw new Exception(strMensagemErro);
            }
        }
        /// <summary>
        /// Runs on the worker thread and turns each tank's fuel index into a description through
        /// lsCombustiveis, so SetDataGrid must have built that list first; an empty reply leaves
        /// the grid data and principal.Tanques as they were.
        /// </summary>
        private void GetTabelaDeTanques2()
        {
            try
            {
                concentrador = principal.Comunicacao.GetVersaoConcentrador();
                // verifica se comunicou com o concentrador, deu erro recupera
                if (concentrador != null)
                {
                    List<int> interTanques = new List<int>();
                    string combAtual= "";
                    // le os tanques
                    interTanques = principal.Comunicacao.GetTabelaTanques();
                    if (interTanques.Count == 0)
                    {
                        MessageBox.Show("Não foi possível obter a lista de tanques do concentrador.", 
                            "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    else
                    {
                        // Rows are reset to the placeholder before filling, so positions beyond
                        // the length of the reply keep "(Inexistente)".
                        IniciarDataSetTanques();
                        principal.Tanques = new List<int>();

                        for (int i = 0; i < interTanques.Count; i++)
                        {
                            // Example: with 15 fuels the list has 16 entries, so a reply of 20
                            // becomes 0 and shows the placeholder, while a reply of 3 shows the
                            // third fuel read.
                            if (interTanques[i] >= lsCombustiveis.Count) //ocorria de ler um indece de posição que não existia na lista e dar erro no sistema
                                interTanques[i] = 0;
                            combAtual = lsCombustiveis[interTanques[i]].ToString();
                            if (combAtual.Length == 0) // se a descrição lida do tanque for inexistente na lista de combustíveis, coloco "Inexistente" nele
                                combAtual = DESC_SEM_TANQUE;

                            dsTanques.Tables[0].Rows[i]["Combustivel"] = combAtual;                            
                            // principal.Tanques keeps the clamped indices in reply order, not the
                            // descriptions.
                            principal.Tanques.Add(interTanques[i]);
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", 
                        "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception err)
            {
                string strMensagemErro = string.Empty;
                if (err.Message.Contains("Erro:"))
                {
                    strMensagemErro = err.Message;
                }
                else
                {                    
                    strMensagemErro = operacoes.GetMensagemDeErro(err, "Erro ao ler a tabela de tanques do concentrador", 
                        this.GetType().Namespace, this.GetType().ToString(), "GetTabelaDeTanques2");
                }
                throw new Exception(strMensagemErro);
            }
        }

        /// <summary>
        /// Runs on the worker thread: it maps each of the 16 grid rows to the index of its fuel
        /// description, sends the list, and on success stores it as principal.Tanques; it returns
        /// the message that the caller shows, and only exceptions escape.
        /// </summary>
        private string SetTabelaDeTanques2()
        {
            try
            {
                concentrador = principal.Comunicacao.GetVersaoConcentrador();
                // verifica se comunicou com o concentrador, deu erro recupera
                if (concentrador != null)
                {
                    List<int> interTanques = new List<int>();
                    int intTanqueAtual;
                    // pega a lista de combustíveis
                    for (int i = 0; i < TotalTanques; i++)
                    {
                        // Grid items belong to the UI thread, so each row is fetched through the
                        // Dispatcher; Invoke is synchronous, so the lambda reads i before the loop
                        // advances.
                        DataRowView drv = (DataRowView)dtgTanques.Dispatcher.Invoke(new Func<object>(() => dtgTanques.Items[i]));
                        // ItemArray[1] is the Combustivel column; a description not in the list
                        // gives -1, which is sent as 0, the no-tank index. For example,
                        // "(Inexistente)" maps to 0 and the second fuel maps to 2.
                        intTanqueAtual = lsCombustiveis.IndexOf(drv.Row.ItemArray[1].ToString());
                        if (intTanqueAtual < 0)
                            intTanqueAtual = 0;
                        interTanques.Add(intTanqueAtual);
                    }
                    // grava os tanques
                    if (principal.Comunicacao.SetTabelaTanques(interTanques) == EStatusComando.Sucesso)
                    {
                        // principal.Tanques changes only after the concentrator accepts the table,
                        // so a failed write keeps the previous values.
                        principal.Tanques = new List<int>();

                        for (int i = 0; i < TotalTanques; i++)
                        {
                            principal.Tanques.Add(interTanques[i]);
                        }
                        return "Tabela de Tanques configurada com sucesso.";
                    }
                    return "Tabela de Tanques configurada com erros.";
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.",
                        "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return "Tabela de Tanques configurada com erros.";
                }
            }
            catch (Exception err)
            {
                string strMensagemErro = string.Empty;
                if (err.Message.Contains("Erro:"))
                {
                    strMensagemErro = err.Message;
                }
                else
                {
                    strMensagemErro = operacoes.GetMensagemDeErro(err, "Erro ao gravar a tabela de combustíveis do concentrador",
                        this.GetType().Namespace, this.GetType().ToString(), "SetTabelaDeTanques2");
                }
                throw new Exception(strMensagemErro);
            }
        }
        #endregion

        #region Workers

        /// <summary>
        /// Worker body: it waits for exclusive use, then reads the fuels; exceptions are shown here
        /// in a message box, and worker_RunWorkerCompletedComb still rebinds the grid and starts
        /// the tank read after a failure.
        /// </summary>
        private void worker_RunWorkerGetTabelaCombustiveis(object sender, DoWorkEventArgs e)
        {
            try
            {
                // aguarda a operação anterior terminar
                OcuparRecurso();
                GetTabelaDeCombustiveis2();
            }
            catch (Exception err)
            {
                string strMensagemErro;
                if (err.Message.Contains("Erro:"))
                {
                    strMensagemErro = err.Message;
                }
                else
                {
                    strMensagemErro = operacoes.GetMensagemDeErro(err, "Erro ao ler a tabela de combustíveis do concentrador",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetTabelaCombustiveis");
                }
                MessageBox.Show(strMensagemErro, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same pattern for the tank read; after a failure the completion handler still rebinds the
        /// grid and releases the busy flag.
        /// </summary>
        private void worker_RunWorkerGetTabelaTanques(object sender, DoWorkEventArgs e)
        {
            try
            {
                // aguarda a operação anterior terminar
                OcuparRecurso();
                GetTabelaDeTanques2();
            }
            catch (Exception err)
            {
                string strMensagemErro;
                if (err.Message.Contains("Erro:"))
                {
                    strMensagemErro = err.Message;
                }
                else
                {
                    strMensagemErro = operacoes.GetMensagemDeErro(err, "Erro ao ler a tabela de tanques do concentrador",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetTabelaTanques");
                }
                MessageBox.Show(strMensagemErro, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the result string from SetTabelaDeTanques2, whether it reports success or errors;
        /// exceptions get an error box instead.
        /// </summary>
        private void worker_RunWorkerSetTabelaTanques(object sender, DoWorkEventArgs e)
        {
            try
            {
                // aguarda a operação anterior terminar
                OcuparRecurso();
                string strMensagem = SetTabelaDeTanques2();
                MessageBox.Show(strMensagem, "Operação", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception err)
            {
                string strMensagemErro;
                if (err.Message.Contains("Erro:"))
                {
                    strMensagemErro = err.Message;
                }
                else
                {
                    strMensagemErro = operacoes.GetMensagemDeErro(err, "Erro ao gravar a tabela de tanques no concentrador",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetTabelaTanques");
                }
                MessageBox.Show(strMensagemErro, "Gravar dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Spins until the busy flag is free, then sets it inside lockOcupado so just one worker
        /// proceeds; the 20 ms sleep is outside the lock so the flag can be released meanwhile, and
        /// only the worker thread blocks.
        /// </summary>
        private void OcuparRecurso()
        {
            while (true)
            {
                lock (lockOcupado)
                {
                    if (!isOcupado)
                    {
                        isOcupado = true;
                        return;
                    }
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs on the UI thread when a tank read or write ends, whether it succeeded or not;
        /// clearing isOcupado lets a worker waiting in OcuparRecurso proceed.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetDataGrid();
            stbStatus.Items.Clear();
            isOcupado = false;
        }

        /// <summary>
        /// Chains the tank read after the fuel read; the new worker waits in OcuparRecurso until
        /// the flag is cleared two lines below, so tanks are read only after the fuel list is
        /// bound.
        /// </summary>
        private void worker_RunWorkerCompletedComb(object sender, RunWorkerCompletedEventArgs e)
        {
            SetDataGrid();
            GetTabelaDeTanques();
            isOcupado = false;
        }

        #endregion

        #region Eventos

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Clears the busy flag before the first Activated event, which starts the initial load
            // only while the flag is clear.
            isOcupado = false;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // bPriVez limits the fuel-then-tank load to the first activation.
            if (!isOcupado && bPriVez)
            {
                bPriVez = false;
                IniciarDataSetTanques();
                GetTabelaDeCombustiveis();
            }
        }

        private void btnGetTanques_Click(object sender, RoutedEventArgs e)
        {
            // Manual reload; it waits in OcuparRecurso while another operation holds the flag.
            GetTabelaDeTanques();
        }

        private void btnSetTanques_Click(object sender, RoutedEventArgs e)
        {
            // Sends the grid as currently edited.
            SetTabelaDeTanques();
        }

        private void dtgTanques_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
        }

        #endregion
    }
}
