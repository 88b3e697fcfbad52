/*
 * Reads one Abastecimento through principal.Comunicacao, shows it as a single row in
 * dtgAbastecimentos, and on request confirms a reading back through the same communication object.
 * Reading and confirming each run on a new BackgroundWorker. The starter method shows the status
 * bar and rebuilds the table; DoWork tests communication before calling the device; the completion
 * handler rebinds the grid and clears the status bar. Completing a confirmation starts a new read,
 * so the grid is then refilled from the device. dsAbastecimentos is replaced at the start of each
 * run and filled from the worker thread.
 */
using Hiro.Classes;
using System;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using Hiro.Enumeracoes;
using System.Windows;
using System.Windows.Controls;
using FensaZo.Classes;
using Operacoes.Classes;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinAbsLibera.xaml
    /// </summary>
    public partial class WinAbsLibera : Window
    {
        #region Atrubutos

        /// <summary>
        /// Taken from Principal.Current once in the constructor; every device call in this window
        /// goes through its Comunicacao.
        /// </summary>
        readonly Principal principal;
        readonly Operacao operacoes;
        /// <summary>
        /// A new instance is created for every read or release, so this field only holds the most
        /// recent worker.
        /// </summary>
        private BackgroundWorker worker;
        /// <summary>
        /// Holds one table, "Abastecimentos", with 15 string columns. IniciarDataSetAbastecimentos
        /// replaces it at construction and at the start of each run, and LerAbastecimento fills it
        /// by position.
        /// </summary>
        private DataSet dsAbastecimentos;

        #endregion

        #region Construtores

        public WinAbsLibera()
        {
            InitializeComponent();

            this.operacoes = new Operacao();

            this.IniciarDataSetAbastecimentos();

            this.dtgAbastecimentos.Cursor = System.Windows.Input.Cursors.Hand;

            this.principal = Principal.Current;
        }

        #endregion

        #region Eventos

        /// <summary>
        /// Each load of the window and each click on btnLerAbs starts a separate read worker.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.IniciarLerAbs();
        }

        private void btnLerAbs_Click(object sender, RoutedEventArgs e)
        {
            this.IniciarLerAbs();
        }

        /// <summary>
        /// The release only goes ahead when the table from the last read has rows (see
        /// IniciarApagarAbs).
        /// </summary>
        private void btnLiberar_Click(object sender, RoutedEventArgs e)
        {
            this.IniciarApagarAbs();
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion

        #region Workers

        /// <summary>
        /// Runs on the worker thread. If TestarComunicacao returns any status other than
        /// Comunicado, nothing is read and the freshly built table stays empty, so the grid shows
        /// no row. Messages containing "Erro:" are shown verbatim. Others are formatted by
        /// GetMensagemDeErro with the namespace, type and method name. The handlers below use the
        /// same pattern.
        /// </summary>
        private void worker_LerAbs(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (this.principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    this.LerAbastecimento();
                }
            }
            catch (Exception ex)
            {
                String strMsgDeErro;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsgDeErro = ex.Message;
                }
                else
                {
                    strMsgDeErro = this.operacoes.GetMensagemDeErro(ex, "Erro ao buscar o abastecimento",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_LerAbs");
                }
                MessageBox.Show(strMsgDeErro, "Ler Abastecimento", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Raised after DoWork returns. DoWork catches its own exceptions, so e.Error is not
        /// consulted. Rebinds the grid to the table filled in the background, then removes the
        /// label and progress bar added by SetBarraStatus.
        /// </summary>
        private void worker_LerAbsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.dtgAbastecimentos.DataContext = this.dsAbastecimentos.Tables["Abastecimentos"];

                Action uiAction = () => {this.dtgAbastecimentos.UpdateLayout(); };
                // UpdateLayout runs directly when already on the grid's dispatcher thread,
                // otherwise it is marshalled there synchronously.
                if (this.dtgAbastecimentos.Dispatcher.CheckAccess()) { uiAction.Invoke(); }
                else { this.dtgAbastecimentos.Dispatcher.Invoke(uiAction); }

                this.stbStatusAbs.Items.Clear();
            }
            catch (Exception ex)
            {
                String strMsgDeErro;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsgDeErro = ex.Message;
                }
                else
                {
                    strMsgDeErro = this.operacoes.GetMensagemDeErro(ex, "Erro ao mostrar Abastecimento",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_LerAbsCompleted");
                }
                MessageBox.Show(strMsgDeErro, "Mostrar Abastecimento", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// IniciarApagarAbs has already replaced the table with an empty one, so the Rows.Clear
        /// acts on that new table. When ApagarAbs returns false it has already shown its own error
        /// and the table is left as is.
        /// </summary>
        private void worker_ApagarAbs(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (this.principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    if (this.ApagarAbs())
                    {
                        this.dsAbastecimentos.Tables["Abastecimentos"].Rows.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                String strMsgDeErro;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsgDeErro = ex.Message;
                }
                else
                {
                    strMsgDeErro = this.operacoes.GetMensagemDeErro(ex, "Erro ao liberar o abastecimento",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_ApagarAbs");
                }
                MessageBox.Show(strMsgDeErro, "Liberar Abastecimento", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Starting a new read resets the status text and refills the grid. Its completion also
        /// clears the status bar still showing "Liberando Abastecimento...".
        /// </summary>
        private void worker_ApagarAbsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.IniciarLerAbs();
        }

        #endregion

        #region Metodos

        /// <summary>
        /// Order matters. IniciarDataSetAbastecimentos builds a new empty table and binds it, then
        /// DataContext is set to null so the grid stays unbound while the worker thread fills the
        /// table. worker_LerAbsCompleted binds it again.
        /// </summary>
        private void IniciarLerAbs()
        {
            this.SetBarraStatus("Lendo Abastecimento...");

            this.IniciarDataSetAbastecimentos();

            this.dtgAbastecimentos.DataContext = null;

            this.worker = new BackgroundWorker();

            this.worker.WorkerSupportsCancellation = true;

            this.worker.DoWork += new DoWorkEventHandler(this.worker_LerAbs);
            this.worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(this.worker_LerAbsCompleted);
            this.worker.RunWorkerAsync();
        }

        private void IniciarApagarAbs()
        {
            // Zero rows means the last read failed, found no reading, or lacked communication, and
            // the user is asked to read first. The table is replaced before the worker starts, so
            // the grid stays empty during the release.
            if (this.dsAbastecimentos.Tables["Abastecimentos"].Rows.Count > 0)
            {
                this.SetBarraStatus("Liberando Abastecimento...");

                this.IniciarDataSetAbastecimentos();

                this.dtgAbastecimentos.DataContext = null;

                this.worker = new BackgroundWorker();

                this.worker.WorkerSupportsCancellation = true;

                this.worker.DoWork += new DoWorkEventHandler(this.worker_ApagarAbs);
                this.worker.RunWorkerCompleted +=
                    new RunWorkerCompletedEventHandler(this.worker_ApagarAbsCompleted);
                this.worker.RunWorkerAsync();
            }
            else
            {
                MessageBox.Show("Não existe registro de abastecimento para liberação. " +
                    "Tente efetuar a leitura.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// The finally block clears the table whether or not GetLeituraDeAbastecimento threw, so a
        /// failed read leaves the grid empty rather than showing an older row. Only a non-null
        /// result adds a row.
        /// </summary>
        private void LerAbastecimento()
        {
            Abastecimento Abastecimento = null;
            try
            {
                Abastecimento = this.principal.Comunicacao.GetLeituraDeAbastecimento(false);
            }
            catch (Exception ex)
            {
                String strMsgDeErro;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsgDeErro = ex.Message;
                }
                else
                {
                    strMsgDeErro = this.operacoes.GetMensagemDeErro(ex, "Erro fazer a leitura de abastecimento",
                        this.GetType().Namespace, this.GetType().ToString(), "LerAbastecimento");
                }
                MessageBox.Show(strMsgDeErro, "Ler Abastecimento", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                this.dsAbastecimentos.Tables["Abastecimentos"].Rows.Clear();

                // The row array is matched to columns by position: its 15 entries must stay in the
                // column order created in IniciarDataSetAbastecimentos. Card fields contribute
                // only their Codigo.
                if (Abastecimento != null)
                {
                    // A leftmost and rightmost zero fix the digits always shown. "0#####.#0" gives
                    // six integer and two decimal digits: 12.5 becomes "000012.50". "0#####.##0"
                    // gives three decimals: 7.25 becomes "000007.250". "0.##0" turns 5.5 into
                    // "5.500". The decimal separator follows the current culture.
                    String strValorAbastecido = Abastecimento.ValorAbastecido.ToString("0#####.#0");
                    String strLitros = Abastecimento.LitrosAbastecidos.ToString("0#####.##0");
                    String strValorPorLitro = Abastecimento.ValorPorLitro.ToString("0.##0");
                    String strEncerranteLitro = System.Convert.ToDecimal(Abastecimento.Bico.EncerranteLitro).ToString("0#####.#0");
                    // "-" is shown when the initial value is null or empty. Otherwise it is parsed
                    // with Convert.ToDecimal, which uses the current culture, and formatted like
                    // the final value.
                    String strEncerranteInicialLitro = "-";
                    if (!String.IsNullOrEmpty(Abastecimento.Bico.EncerranteLitroInicial))
                    {
                        strEncerranteInicialLitro = System.Convert.ToDecimal(Abastecimento.Bico.EncerranteLitroInicial).ToString("0#####.#0");
                    }

                    // Adiciona a leitura no dataset
                    this.dsAbastecimentos.Tables["Abastecimentos"].Rows.Add(new object[] { Abastecimento.ID, Abastecimento.Bico.Numero,
                                strValorAbastecido, strLitros, strValorPorLitro, strEncerranteInicialLitro, strEncerranteLitro,
                                Abastecimento.DataHora, Abastecimento.CartaoFuncionario.Codigo, Abastecimento.CartaoCliente.Codigo, Abastecimento.CartaoVeiculo.Codigo,
                                Abastecimento.CartaoMotorista.Codigo, Abastecimento.Endereco, Abastecimento.Status, Abastecimento.Bico.Combustivel.Descricao });
                }
            }
        }

        /// <summary>
        /// Reads again and passes the result to SetConfirmacaoLeituraAbastecimento. The reading
        /// confirmed is the one this call returns, not the row shown in the grid. Returns true both
        /// after a confirmation and when no reading is returned. Returns false only after an
        /// exception, whose message is shown here.
        /// </summary>
        private Boolean ApagarAbs()
        {
            Abastecimento Abastecimento = null;
            try
            {
                Abastecimento = this.principal.Comunicacao.GetLeituraDeAbastecimento(false);
                if (Abastecimento != null)
                {
                    this.principal.Comunicacao.SetConfirmacaoLeituraAbastecimento(Abastecimento);
                }
            }
            catch (Exception ex)
            {
                String strMsgDeErro;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsgDeErro = ex.Message;
                }
                else
                {
                    strMsgDeErro = this.operacoes.GetMensagemDeErro(ex, "Erro fazer a leitura de abastecimento",
                        this.GetType().Namespace, this.GetType().ToString(), "LerAbastecimento");
                }
                MessageBox.Show(strMsgDeErro, "Ler Abastecimento", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            finally { }
            return true;
        }

        /// <summary>
        /// Creates a new DataSet on each call instead of clearing the old one, and binds the grid
        /// to the new table. Columns added by name only are string typed, so numbers arrive already
        /// formatted by LerAbastecimento.
        /// </summary>
        private void IniciarDataSetAbastecimentos()
        {
            this.dsAbastecimentos = new DataSet();

            this.dsAbastecimentos.Tables.Add("Abastecimentos");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("ID");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Bico");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("ValorAbastecido");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Litros");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("ValorUnitario");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("EncerranteLitrosInicial");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("EncerranteLitros");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Data");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Funcionario");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Cliente");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Veiculo");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Motorista");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Endereco");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Status");
            this.dsAbastecimentos.Tables["Abastecimentos"].Columns.Add("Combustivel");

            this.dtgAbastecimentos.DataContext = this.dsAbastecimentos.Tables["Abastecimentos"];
        }

        #endregion

        #region Delegates

        delegate void CloseJanela(Window objeto);
        delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);
        delegate void UpdateDataGrid(DataGrid dtgGrid);

        #endregion

        #region Controls

        /// <summary>
        /// Sets a property by name on a control from any thread. On the control's dispatcher thread
        /// it scans the public properties and sets each one whose name matches strPropName,
        /// compared in upper case: "isenabled" matches IsEnabled. If nothing matches, nothing
        /// changes. From another thread it re-calls itself synchronously through Dispatcher.Invoke
        /// and SetControlValueCallback.
        /// </summary>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {
            if (ctrControl.Dispatcher.CheckAccess())
            {
                Type objType = ctrControl.GetType();

                PropertyInfo[] objPropriedades = objType.GetProperties();

                foreach (PropertyInfo objPropriedade in objPropriedades)
                {
                    if (objPropriedade.Name.ToUpper() == strPropName.ToUpper())
                    {
                        objPropriedade.SetValue(ctrControl, objPropValue, null);
                    }
                }
            }
            else
            {
                SetControlValueCallback objDelegate = new SetControlValueCallback(this.SetarValorDaPropriedadeDoControle);
                ctrControl.Dispatcher.Invoke(objDelegate, ctrControl, strPropName, objPropValue);
            }
        }

        #endregion

        #region BarraDeStatus

        /// <summary>
        /// Replaces the status bar content with a small label and an indeterminate progress bar.
        /// Both stay until worker_LerAbsCompleted clears the items.
        /// </summary>
        private void SetBarraStatus(string strMensagem)
        {
            this.stbStatusAbs.Items.Clear();

            Label lblStatus = new Label
            {
                FontSize = 8,
                Content = strMensagem
            };

            this.stbStatusAbs.Items.Add(lblStatus);

            ProgressBar prbStatus = new ProgressBar
            {
                Width = 120,
                Height = 15,
                IsIndeterminate = true
            };

            this.stbStatusAbs.Items.Add(prbStatus);
        }

        #endregion
    }
}
