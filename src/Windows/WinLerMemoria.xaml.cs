/*
 * This WPF window empties the fueling records held in the concentrator's memory on a background
 * thread and lists them in a grid. Opening the window or pressing the read button calls
 * IniciarLerMemoria, which shows a busy status, disables the button, replaces the DataSet with an
 * empty table and starts a BackgroundWorker. The worker tests communication, and then LerMemoria
 * reads records one at a time, adds a formatted row for each, passes each to Principal and
 * confirms it so the next one is released. When the worker ends, the completed handler binds the
 * table, shows the count, re-enables the button and clears the status bar.
 */
using Hiro.Classes;
using System;
using System.ComponentModel;
using System.Data;
using Hiro.Enumeracoes;
using System.Windows;
using System.Windows.Controls;
using FensaZo.Classes;
using Operacoes.Classes;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinLerMemoria.xaml
    /// Lê os abastecimentos guardados na memória do concentrador, um a um, e os mostra na grid.
    /// </summary>
    public partial class WinLerMemoria : Window
    {
        #region Atributos

        /// <summary>
        /// Shared Principal.Current instance: its Comunicacao talks to the concentrator, and
        /// AdicionarAbastecimento receives every record read here.
        /// </summary>
        readonly Principal principal;
        readonly Operacao operacoes;
        /// <summary>
        /// A new BackgroundWorker is created on every read, so this field holds only the latest
        /// one.
        /// </summary>
        private BackgroundWorker worker;
        /// <summary>
        /// Replaced on every read by IniciarDataSetAbastecimentos, so a second read starts from an
        /// empty table instead of appending to the previous one.
        /// </summary>
        private DataSet dsAbastecimentos;

        #endregion

        #region Construtores

        public WinLerMemoria()
        {
            // Must run before IniciarDataSetAbastecimentos, because that method assigns
            // dtgAbastecimentos.DataContext.
            InitializeComponent();

            this.operacoes = new Operacao();

            this.IniciarDataSetAbastecimentos();

            this.principal = Principal.Current;
        }

        #endregion

        #region Eventos

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.IniciarLerMemoria();
        }

        private void btnLerMemoria_Click(object sender, RoutedEventArgs e)
        {
            this.IniciarLerMemoria();
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion

        #region Workers

        private void worker_LerMemoria(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Records are read only when the test reports Comunicado. Any other status ends
                // the worker quietly, and the completed handler then shows an empty table with a
                // count of 0.
                if (this.principal.Comunicacao.TestarComunicacao() == EStatusDaComunicacaoConcentrador.Comunicado)
                {
                    this.LerMemoria();
                }
            }
            catch (Exception ex)
            {
                String strMsgDeErro;
                // Messages that already contain "Erro:" are shown as they are. Any other message
                // is built by GetMensagemDeErro from the namespace, type and method name.
                if (ex.Message.Contains("Erro:"))
                {
                    strMsgDeErro = ex.Message;
                }
                else
                {
                    strMsgDeErro = this.operacoes.GetMensagemDeErro(ex, "Erro ao ler a memória de abastecimentos",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_LerMemoria");
                }
                MessageBox.Show(strMsgDeErro, "Leitura de memória de abastecimentos", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void worker_LerMemoriaCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.dtgAbastecimentos.DataContext = this.dsAbastecimentos.Tables["Abastecimentos"];
                this.dtgAbastecimentos.UpdateLayout();
                // For example, after three records have been read the label reads "Abastecimentos:
                // 3".
                this.lblQuantidade.Content = string.Format("Abastecimentos: {0}", this.dsAbastecimentos.Tables["Abastecimentos"].Rows.Count);
                // The button is re-enabled only here, after the worker has finished, so a second
                // read cannot start while one is still running.
                this.btnLerMemoria.IsEnabled = true;

                // Removes the label and the progress bar that SetBarraStatus added.
                this.stbStatusMemoria.Items.Clear();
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
                    strMsgDeErro = this.operacoes.GetMensagemDeErro(ex, "Erro ao mostrar os abastecimentos",
                        this.GetType().Namespace, this.GetType().ToString(), "worker_LerMemoriaCompleted");
                }
                MessageBox.Show(strMsgDeErro, "Leitura de memória de abastecimentos", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        #endregion

        #region Metodos

        private void IniciarLerMemoria()
        {
            this.SetBarraStatus("Lendo memória de abastecimentos...");

            this.btnLerMemoria.IsEnabled = false;

            this.IniciarDataSetAbastecimentos();

            // The new table is unbound here, so the grid is bound to it only after the worker has
            // filled it, in worker_LerMemoriaCompleted.
            this.dtgAbastecimentos.DataContext = null;

            this.worker = new BackgroundWorker();

            this.worker.DoWork += new DoWorkEventHandler(this.worker_LerMemoria);
            this.worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(this.worker_LerMemoriaCompleted);
            // worker_LerMemoria runs on a thread-pool thread. RunWorkerCompleted is raised back on
            // the UI thread that started the worker, so the completed handler may touch the
            // controls.
            this.worker.RunWorkerAsync();
        }

        /// <summary>
        /// O concentrador entrega um abastecimento por leitura (o mais antigo ainda não confirmado); a confirmação
        /// de cada um libera o seguinte, até a memória ficar vazia.
        /// </summary>
        private void LerMemoria()
        {
            Abastecimento abastecimento = this.principal.Comunicacao.GetLeituraDeAbastecimento(false);
            while (abastecimento != null)
            {
                String strEncerranteInicialLitro = "-";
                // An empty initial totalizer is shown as "-". Otherwise Convert.ToDecimal parses
                // the string with the current culture, and a non-numeric value throws, which ends
                // the loop and reaches the worker's catch.
                if (!String.IsNullOrEmpty(abastecimento.Bico.EncerranteLitroInicial))
                {
                    // With "0#####.#0" the leftmost 0 pads the integer part to six digits and the
                    // last 0 forces two decimals. For example, 1234.5 becomes 001234.50, using the
                    // culture's decimal separator.
                    strEncerranteInicialLitro = System.Convert.ToDecimal(abastecimento.Bico.EncerranteLitroInicial).ToString("0#####.#0");
                }

                // The values follow the column order set in IniciarDataSetAbastecimentos. The
                // columns are untyped, so every value is stored as text. Liters use three forced
                // decimals (12.5 gives 000012.500), and the unit price uses "0.##0" (5.49 gives
                // 5.490).
                this.dsAbastecimentos.Tables["Abastecimentos"].Rows.Add(new object[] { abastecimento.ID, abastecimento.Bico.Numero,
                            abastecimento.ValorAbastecido.ToString("0#####.#0"), abastecimento.LitrosAbastecidos.ToString("0#####.##0"),
                            abastecimento.ValorPorLitro.ToString("0.##0"), strEncerranteInicialLitro,
                            System.Convert.ToDecimal(abastecimento.Bico.EncerranteLitro).ToString("0#####.#0"),
                            abastecimento.DataHora, abastecimento.CartaoFuncionario.Codigo, abastecimento.CartaoCliente.Codigo, abastecimento.CartaoVeiculo.Codigo,
                            abastecimento.CartaoMotorista.Codigo, abastecimento.Endereco, abastecimento.Status, abastecimento.Bico.Combustivel.Descricao });

                // Confirmado, o abastecimento sai da memória do concentrador: fica na lista do programa (grid da
                // janela principal) e no arquivo configurado, como na leitura que apaga os lidos.
                this.principal.AdicionarAbastecimento(abastecimento);
                // Confirmation comes after the row has been added and Principal has received the
                // record, so a record leaves the concentrator only after the program holds it.
                this.principal.Comunicacao.SetConfirmacaoLeituraAbastecimento(abastecimento);
                // The ID is kept to detect the concentrator returning the same record again.
                int idConfirmado = abastecimento.ID;
                abastecimento = this.principal.Comunicacao.GetLeituraDeAbastecimento(false);
                // Se a confirmação não foi aceita o concentrador devolve o mesmo abastecimento: a leitura para.
                if (abastecimento != null && abastecimento.ID == idConfirmado)
                    break;
            }
        }

        private void IniciarDataSetAbastecimentos()
        {
            this.dsAbastecimentos = new DataSet();

            // LerMemoria and the completed handler look up the table by this name, so it has to
            // match in all three places.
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

            // At construction, this leaves the grid bound to an empty table until the first read
            // finishes.
            this.dtgAbastecimentos.DataContext = this.dsAbastecimentos.Tables["Abastecimentos"];
        }

        #endregion

        #region BarraDeStatus

        /// <summary>
        /// Replaces whatever is in the status bar with a small label and an indeterminate progress
        /// bar. The completed handler clears both once the read has finished.
        /// </summary>
        private void SetBarraStatus(string strMensagem)
        {
            this.stbStatusMemoria.Items.Clear();

            Label lblStatus = new Label
            {
                FontSize = 8,
                Content = strMensagem
            };

            this.stbStatusMemoria.Items.Add(lblStatus);

            ProgressBar prbStatus = new ProgressBar
            {
                Width = 120,
                Height = 15,
                IsIndeterminate = true
            };

            this.stbStatusMemoria.Items.Add(prbStatus);
        }

        #endregion
    }
}
