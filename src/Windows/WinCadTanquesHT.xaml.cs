/*
 * Edits the tank configuration held by a concentrator device, reached through
 * Principal.Comunicacao, and mirrors it in Principal.TanquesHT and in the dsTanques table bound to
 * dtgTanques. Reading all tanks and writing one tank run on BackgroundWorker threads; each DoWork
 * handler first takes the isOcupado flag through OcuparRecurso, and its RunWorkerCompleted handler
 * releases it and then rebinds the grid or starts a fresh read. Selecting a grid row copies a Tank
 * into the form with fillCmps; saving runs ValidarCmps, builds transTank with fillTank and sends
 * it. The modo field (0 browse, 1 new, 2 edit, 3 copy) decides which buttons setBarraCmd enables.
 * The list can also be saved to an XML file, or loaded from one and written tank by tank to the
 * device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using FensaZo.Classes;
using FensaZo.Controls;
using Operacoes.Classes;
using System.Windows.Threading;
using System.Xml;
using System.Data;
using System.Reflection;
using System.Windows.Markup;
using System.Xml.Schema;
using Microsoft.Win32;
using Hiro.Classes;
using Hiro.Estruturas_de_Dados;
using Hiro.Enumeracoes;
using AC.AvalonControlsLibrary.Controls;
using System.Globalization;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinCadTanquesHT.xaml
    /// </summary>
    public partial class WinCadTanquesHT : Window
    {
        #region Declaração das Variáveis

        private delegate void CloseJanela(Window objeto);
        private delegate void UpdateDataGrid(DataGrid dtgGrid);
        /// <summary>
        /// Signature of SetarValorDaPropriedadeDoControle, so that the method can queue a call to
        /// itself on the control's dispatcher.
        /// </summary>
        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);
        private Principal principal;
        /// <summary>
        /// Holds one table, "Tanques", with columns Posicao, Nome, Combustivel and Enabled.
        /// IniciarDataSetTanques builds it, SetDataGrid binds it, and only GetTabelaDeTanques2
        /// fills it with rows.
        /// </summary>
        private DataSet dsTanques;
        private Operacao operacoes;
        /// <summary>
        /// Replaced by each of the three *2 methods with a fresh GetVersaoConcentrador result; a
        /// null result is taken to mean the device did not answer.
        /// </summary>
        private Concentrador concentrador;
        /// <summary>
        /// Besides OcuparRecurso and the completed handlers, Window_Loaded resets this flag and
        /// btnCarregarArq_Click takes and releases it directly.
        /// </summary>
        private bool isOcupado;
        private readonly object lockOcupado = new object();
        /// <summary>
        /// Tank currently shown in the form. Row selection takes it from Principal.TanquesHT, and a
        /// successful write replaces it with transTank.
        /// </summary>
        private Tank regTank;
        /// <summary>
        /// Tank handed to the write worker. btnSetTanque_Click builds a new one from the form;
        /// btnRemover_Click points it at regTank. SetTabelaDeTanque2 reads it on the worker thread.
        /// </summary>
        private Tank transTank;
        /// <summary>
        /// Shown in the Combustivel column when a tank's fuel number falls outside the fuel list or
        /// the matching description is empty.
        /// </summary>
        private const string DESC_SEM_TANQUE = "(Inexistente)";
        #endregion

        #region Propriedades

        /// <summary>
        /// Reads the device version on first use only. After that it returns the cached object
        /// until one of the *2 methods overwrites the field.
        /// </summary>
        private Concentrador Concentrador
        {
            get
            {
                if (concentrador == null)
                {
                    this.concentrador = Principal.Comunicacao.GetVersaoConcentrador();
                }
                return concentrador;
            }
        }

        /// <summary>
        /// Falls back to Principal.Current when the field is null; the constructor has already set
        /// the field.
        /// </summary>
        private Principal Principal
        {
            get
            {
                if (principal == null)
                {
                    this.principal = Principal.Current;
                }
                return principal;
            }
        }

        /// <summary>
        /// Lets the setup in Window_Activated run only on the first activation that finds the link
        /// free.
        /// </summary>
        bool bPriVez = true;
        /// <summary>
        /// Number of tank addresses read from the device (1 to 36). NovoNumero also uses it as the
        /// highest address it hands out.
        /// </summary>
        short TotalTanques = 36;
        /// <summary>
        /// 0 browse, 1 new, 2 edit, 3 copy. ValidarCmps, setBarraCmd, btnCancelar_Click and
        /// worker_RunWorkerSetCompleted read it.
        /// </summary>
        short modo = 0;
        #endregion

        #region Construtores

        /// <summary>
        /// Nothing is read from the device here; the fuel list and tank table are loaded on the
        /// first activation.
        /// </summary>
        public WinCadTanquesHT()
        {
            this.principal = Principal.Current;
            InitializeComponent();
            this.operacoes = new Operacao();
            cmbColor.SelectedColor = Colors.Yellow;
        }
        #endregion

        #region Métodos Auxiliares

        /// <summary>
        /// Copies the form into a Tank. Every field goes through int.Parse or float.Parse, so call
        /// ValidarCmps first, as btnSetTanque_Click does. Enabled is always set to true. Only the
        /// shape panel chosen in cbTipoTanque is read: index 0 horizontal, 1 inclined (also sensor
        /// distance and degrees), 2 vertical. Any other index leaves TankType and the dimensions as
        /// they were.
        /// </summary>
        private void fillTank(Tank reg)
        {
            reg.Addr = (int)txtNumero.Value;
            reg.AferNozzle = ckAfrBico.IsChecked.GetValueOrDefault();
            reg.AferProduct = int.Parse(txtAferiProd.Text);
            reg.AferWater = int.Parse(txtAferiAgua.Text);
            reg.BuyoutLevelAlarm = int.Parse(txtAlmMinimo.Text);
            reg.Capacity = int.Parse(txtCapacidade.Text);
            reg.Enabled = true;
            // SelectedValue is the Key that CargaCombustiveis stores, which is the fuel's index in
            // Principal.Combustiveis plus one.
            reg.FuelType = int.Parse(cbCombustivel.SelectedValue.ToString());
            // The colour is stored as a three-byte array in R, G, B order. fillCmps reads it back
            // by index 0 to 2.
            reg.LiquidColor = new byte[] { cmbColor.SelectedColor.R, cmbColor.SelectedColor.G, cmbColor.SelectedColor.B };
            reg.LowLevelAlarm = int.Parse(txtAlmBaixo.Text);
            reg.HighLevelAlarm = int.Parse(txtAlmAlto.Text);
            reg.Name = txtNome.Text;
            reg.Offset = int.Parse(txtOffset.Text);
            reg.SoundAlarm = ckAlmSonoro.IsChecked.GetValueOrDefault();
            reg.WaterLevelAlarm = int.Parse(txtAlmAgua.Text);
            switch (cbTipoTanque.SelectedIndex)
            {
                case 0:
                    reg.TankType = Hiro.Enumeracoes.ETankTypes.LiquidHorizontalCylindrical;
                    reg.Diameter = int.Parse(txtDiam1.Text);
                    reg.Length = int.Parse(txtCompr1.Text);
                    break;
                case 1:
                    reg.TankType = Hiro.Enumeracoes.ETankTypes.LiquidHorizontalCylindricalInclined;
                    reg.Diameter = int.Parse(txtDiam2.Text);
                    reg.Length = int.Parse(txtCompr2.Text);
                    reg.SensorDistance = int.Parse(txtDistS2.Text);
                    // Parsed in the current culture. That matches the culture string.Format uses
                    // in fillCmps and btnCalcGraus_Click, for example "02.50".
                    reg.Degrees = float.Parse(txtInclina2.Text);
                    break;
                case 2:
                    reg.TankType = Hiro.Enumeracoes.ETankTypes.LiquidVertical;
                    reg.Diameter = int.Parse(txtDiam3.Text);
                    reg.Length = int.Parse(txtCompr3.Text);
                    break;
            }
        }

        /// <summary>
        /// Reverse of fillTank: it writes a Tank's values into the form controls. LiquidColor must
        /// hold at least three bytes. Setting cbTipoTanque.SelectedIndex raises
        /// cbTipoTanque_SelectionChanged, which shows only the matching shape panel. A tank of type
        /// None leaves the shape index and dimension fields as they were.
        /// </summary>
        private void fillCmps(Tank reg)
        {
            txtNumero.Value = reg.Addr;
            ckAfrBico.IsChecked = reg.AferNozzle;
            txtAferiProd.Text = reg.AferProduct.ToString();
            txtAferiAgua.Text = reg.AferWater.ToString();
            txtAlmMinimo.Text = reg.BuyoutLevelAlarm.ToString();
            txtCapacidade.Text = reg.Capacity.ToString();
            // Matched against the int Keys built by CargaCombustiveis. A fuel whose group is
            // outside 1 to 8 has no item, so nothing is selected.
            cbCombustivel.SelectedValue = reg.FuelType;
            cmbColor.SelectedColor = Color.FromRgb(reg.LiquidColor[0], reg.LiquidColor[1], reg.LiquidColor[2]);
            txtAlmBaixo.Text = reg.LowLevelAlarm.ToString();
            txtAlmAlto.Text = reg.HighLevelAlarm.ToString();
            txtNome.Text = reg.Name;
            txtOffset.Text = reg.Offset.ToString();
            ckAlmSonoro.IsChecked = reg.SoundAlarm;
            txtAlmAgua.Text = reg.WaterLevelAlarm.ToString();
            switch(reg.TankType)
            {
                case Hiro.Enumeracoes.ETankTypes.LiquidHorizontalCylindrical:
                    cbTipoTanque.SelectedIndex = 0;
                    txtDiam1.Text = reg.Diameter.ToString();
                    txtCompr1.Text = reg.Length.ToString();
                    break;
                case Hiro.Enumeracoes.ETankTypes.LiquidHorizontalCylindricalInclined:
                    cbTipoTanque.SelectedIndex = 1;
                    txtDiam2.Text = reg.Diameter.ToString();
                    txtCompr2.Text = reg.Length.ToString();
                    txtDistS2.Text = reg.SensorDistance.ToString();
                    // The custom format gives at least two integer digits and exactly two
                    // decimals, so 2.5 becomes "02.50" (the decimal separator follows the current
                    // culture).
                    txtInclina2.Text = string.Format("{0:00.00}", reg.Degrees);
                    break;
                case Hiro.Enumeracoes.ETankTypes.LiquidVertical:
                    cbTipoTanque.SelectedIndex = 2;
                    txtDiam3.Text = reg.Diameter.ToString();
                    txtCompr3.Text = reg.Length.ToString();
                    break;
            }
        }

        /// <summary>
        /// With IncludePrompt off, Text leaves out the prompt characters. mask_LostFocus and the
        /// validation then see only what was typed.
        /// </summary>
        private void setMaskChar(MaskedTextBox me)
        {
            me.MaskProvider.IncludePrompt = false;
        }

        /// <summary>
        /// Resets only the name, the number and the inclination. The other fields keep their
        /// previous values, and btnCopNovo_Click relies on that to copy a tank.
        /// </summary>
        private void LimpaCampos()
        {
            txtNome.Text = "";
            txtNumero.Value = 1;
            FmtCampos();
        }

        /// <summary>
        /// Normalises the inclination box through mask_LostFocus, then forces its text to "00.00".
        /// </summary>
        private void FmtCampos()
        {
            mask_LostFocus(txtInclina2, new RoutedEventArgs());
            txtInclina2.Text = "00.00";
        }

        /// <summary>
        /// For novoModo 1 to 3 the form is enabled and the list locked, and only Cancelar and
        /// SetTanque are enabled. Any other value returns to browse mode, where temReg says a tank
        /// is selected. Editar also needs regTank.Enabled, so a disabled tank can only be copied or
        /// removed. Short-circuiting keeps regTank from being read when temReg is false. Salvar
        /// needs at least one tank in the list.
        /// </summary>
        private void setBarraCmd(bool  temReg, short novoModo)
        {
            switch(novoModo)
            {
                case 1: //Novo
                case 2: //Editar
                case 3: //Copiar
                    this.stkRegistro.IsEnabled = true;
                    this.grbListTanks.IsEnabled = false;
                    this.btnNovo.IsEnabled = false;
                    this.btnCopNovo.IsEnabled = false;
                    this.btnEditar.IsEnabled =  false;
                    this.btnRemover.IsEnabled = false;
                    this.btnCancelar.IsEnabled = true;
                    this.btnSetTanque.IsEnabled = true;
                    this.btnGetTanques.IsEnabled = false;
                    this.btnSalvarArq.IsEnabled = false;
                    this.btnCarregarArq.IsEnabled = false;
                    break;
            default:
                    this.stkRegistro.IsEnabled = false;
                    this.grbListTanks.IsEnabled = true;
                    this.btnNovo.IsEnabled = true;
                    this.btnCopNovo.IsEnabled = temReg;
                    this.btnEditar.IsEnabled = temReg && regTank.Enabled;
                    this.btnRemover.IsEnabled = temReg;
                    this.btnCancelar.IsEnabled = false;
                    this.btnSetTanque.IsEnabled = false;
                    this.btnGetTanques.IsEnabled = true;
                    this.btnSalvarArq.IsEnabled = Principal.TanquesHT.Count > 0;
                    this.btnCarregarArq.IsEnabled = true;
                break;
            }                
        }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure. Each check sets strMsg
        /// next to it, so the single warning names the failing field. Each field that fillTank
        /// parses for the selected shape is first tried here with the same culture-sensitive parse,
        /// and the fuel selection is checked for null. Dimensions and capacity must be positive;
        /// alarms, calibrations and offset may be zero.
        /// </summary>
        private bool ValidarCmps()
        {
            bool bRet = true;
            int nNumero = 0;
            float nNumer = 0.0f;
            string strMsg = "";

            bRet = txtNome.Text.Length > 0;
            strMsg = "NOME inválido.";
            if(bRet)
            {
                // The duplicate-number check runs only for new and copy. An edit keeps the tank's
                // own address, which is already in the list.
                if(this.modo == 1 || this.modo == 3)
                {
                    int addr = (int)txtNumero.Value;
                    bRet = Principal.TanquesHT.Count == 0;
                    if (!bRet) bRet = !Principal.TanquesHT.Exists(t => t.Addr == addr);
                    strMsg = "NÚMERO do Tanque já existe.";
                }
            }
            if (bRet)
            {
                bRet = cbCombustivel.SelectedValue != null;
                strMsg = "COMBUSTÍVEL inválido.";
            }
            if (bRet)
            {
                bRet = int.TryParse(txtCapacidade.Text, out nNumero) && nNumero > 0;
                strMsg = "CAPACIDADE inválida.";
            }
            if(bRet)
            {
                switch (cbTipoTanque.SelectedIndex)
                {
                    case 0:
                        bRet = int.TryParse(txtDiam1.Text, out nNumero) && nNumero > 0;
                        strMsg = "DIÂMETRO inválido.";
                        if (bRet)
                        {
                            bRet = int.TryParse(txtCompr1.Text, out nNumero) && nNumero > 0;
                            strMsg = "COMPRIMENTO inválido.";
                        }
                        break;
                    case 1:
                        bRet = int.TryParse(txtDiam2.Text, out nNumero) && nNumero > 0;
                        strMsg = "DIÂMETRO inválido.";
                        if (bRet)
                        {
                            bRet = int.TryParse(txtCompr2.Text, out nNumero) && nNumero > 0;
                            strMsg = "COMPRIMENTO inválido.";
                        }
                        if (bRet)
                        {
                            bRet = int.TryParse(txtDistS2.Text, out nNumero) && nNumero > 0;
                            strMsg = "DISTÂNCIA S inválida.";
                        }
                        if (bRet)
                        {
                            // Must be greater than zero, so the "00.00" left by FmtCampos fails
                            // for an inclined tank until a value is typed or calculated.
                            bRet = float.TryParse(txtInclina2.Text, out nNumer) && nNumer > 0.0f;
                            strMsg = "INCLINAÇÃO inválida.";
                        }
                        break;
                    case 2:
                        bRet = int.TryParse(txtDiam3.Text, out nNumero) && nNumero > 0;
                        strMsg = "DIÂMETRO inválido.";
                        if (bRet)
                        {
                            bRet = int.TryParse(txtCompr3.Text, out nNumero) && nNumero > 0;
                            strMsg = "COMPRIMENTO inválido.";
                        }
                        break;
                }
            }
            if (bRet)
            {
                bRet = int.TryParse(txtAlmAlto.Text, out nNumero) && nNumero >= 0;
                strMsg = "ALARME inválido.";
            }
            if (bRet)
            {
                bRet = int.TryParse(txtAlmBaixo.Text, out nNumero) && nNumero >= 0;
                strMsg = "ALARME inválido.";
            }
            if (bRet)
            {
                bRet = int.TryParse(txtAlmMinimo.Text, out nNumero) && nNumero >= 0;
                strMsg = "ALARME inválido.";
            }
            if (bRet)
            {
                bRet = int.TryParse(txtAlmAgua.Text, out nNumero) && nNumero >= 0;
                strMsg = "ALARME inválido.";
            }
            if (bRet)
            {
                bRet = int.TryParse(txtAferiProd.Text, out nNumero) && nNumero >= 0;
                strMsg = "AFERIÇÃO inválida.";
            }
            if (bRet)
            {
                bRet = int.TryParse(txtAferiAgua.Text, out nNumero) && nNumero >= 0;
                strMsg = "AFERIÇÃO inválida.";
            }
            if (bRet)
            {
                bRet = int.TryParse(txtOffset.Text, out nNumero) && nNumero >= 0;
                strMsg = "OFFSET inválido.";
            }
            // Called from the UI thread in btnSetTanque_Click, so the warning is shown over this
            // window.
            if (!bRet) MessageBox.Show(strMsg, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            return bRet;
        }

        /// <summary>
        /// Picks the address for a new or copied tank. Below 36 it returns the highest Addr plus
        /// one; at 36 it looks for the first gap by walking TanquesHT in stored order.
        /// Example: addresses 1,2,4 give 5; addresses 1..16 give 17; addresses 1,3,...,36 give 2.
        /// If no gap is found, the result stays at the maximum, which already exists, and
        /// ValidarCmps then rejects it as a duplicate.
        /// </summary>
        private int NovoNumero()
        {
            int nRet = 0;
            if (Principal.TanquesHT.Count > 0) nRet = Principal.TanquesHT.Max(t => t.Addr);
            if (nRet < TotalTanques) nRet++;
            else
            {
                int last = 0;
                for (int i = 0; i < Principal.TanquesHT.Count; i++)
                {
                    if (Principal.TanquesHT[i].Addr > last + 1)
                    {
                        nRet = last + 1;
                        break;
                    }
                    else last = Principal.TanquesHT[i].Addr;
                }
            }
            return nRet;
        }

        /// <summary>
        /// Sets a property found by name, ignoring case, through reflection. A name that matches no
        /// property does nothing. Off the UI thread, the method calls itself again synchronously
        /// through the control's Dispatcher.Invoke, so the caller waits until the value is set.
        /// </summary>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {
            if (ctrControl.Dispatcher.CheckAccess())
            {
                Type tipo = ctrControl.GetType();
                PropertyInfo[] propInfos = tipo.GetProperties();

                var query = from propriedade in propInfos
                            where propriedade.Name.ToUpper() == strPropName.ToUpper()
                            select propriedade;

                foreach (PropertyInfo propInfo in query)
                {
                    propInfo.SetValue(ctrControl, objPropValue, null);
                }
            }
            else
            {
                SetControlValueCallback d = new SetControlValueCallback(this.SetarValorDaPropriedadeDoControle);
                ctrControl.Dispatcher.Invoke(d, new object[] { ctrControl, strPropName, objPropValue });
            }
        }

        /// <summary>
        /// Columns.Add with only a name creates string columns, so Posicao and Enabled are stored
        /// as text. dtgTanques_LoadingRow turns Enabled back into a bool with Convert.ToBoolean.
        /// </summary>
        private void IniciarDataSetTanques()
        {
            dsTanques = new DataSet();
            
            DataTable dtbTanques = new DataTable("Tanques");
            dtbTanques.Columns.Add("Posicao");
            dtbTanques.Columns.Add("Nome");
            dtbTanques.Columns.Add("Combustivel");
            dtbTanques.Columns.Add("Enabled");
            
            dsTanques.Tables.Add(dtbTanques);

            dtgTanques.DataContext = null;
            dtgTanques.SelectionMode = DataGridSelectionMode.Single;
            dtgTanques.SelectionUnit = DataGridSelectionUnit.FullRow;
        }

        /// <summary>
        /// Clearing DataContext before setting it again makes the grid rebind even when the same
        /// table instance is assigned.
        /// </summary>
        private void SetDataGrid()
        {
            dtgTanques.DataContext = null;
            dtgTanques.DataContext = dsTanques.Tables["Tanques"];
            dtgTanques.UpdateLayout();
        }

        /// <summary>
        /// Replaces the status bar contents with a small label and an indeterminate progress bar.
        /// The completed handlers clear them again.
        /// </summary>
        private void SetBarraStatus(string strMensagem)
        {
            this.stbStatus.Items.Clear();
            Label lblStatus = new Label()
            {
                FontSize = 8.0,
                Content = strMensagem
            };
            this.stbStatus.Items.Add(lblStatus);

            ProgressBar pb = new ProgressBar()
            {
                Width = 120,
                Height = 15,
                IsIndeterminate = true
            };
            this.stbStatus.Items.Add(pb);
        }

        /// <summary>
        /// Starts the fuel-table read on a worker. The catch covers only setting up and starting
        /// the worker, because the read itself runs on another thread and its errors are handled in
        /// worker_RunWorkerGetTabelaCombustiveis. On completion, worker_RunWorkerCompletedComb goes
        /// on to read the tanks.
        /// </summary>
        private void GetTabelaDeCombustiveis()
        {
            try
            {
                BackgroundWorker worker = new BackgroundWorker()
                {
                    WorkerSupportsCancellation = true
                };
                worker.DoWork += new DoWorkEventHandler(this.worker_RunWorkerGetTabelaCombustiveis);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompletedComb);

                stbStatus.Items.Clear();

                Label lblStatus = new Label()
                {
                    FontSize = 8.0,
                    Content = "Buscando combustíveis..."
                };
                stbStatus.Items.Add(lblStatus);

                ProgressBar pb = new ProgressBar()
                {
                    Width = 210,
                    Height = 15,
                    IsIndeterminate = true
                };
                stbStatus.Items.Add(pb);

                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                String strMsg;
                // A message that already contains "Erro:" is passed on unchanged. Any other is
                // formatted by operacoes.GetMensagemDeErro with this class and the method name.
                // The same pattern repeats in every catch below.
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao ler a tabela de combustíveis do concentrador", this.GetType().Namespace, this.GetType().ToString(), "GetTabelaDeCombustiveis");
                }
                throw new Exception(strMsg);
            }
        }

        /// <summary>
        /// Starts the tank-table read on a worker. worker_RunWorkerCompleted rebinds the grid when
        /// the read ends.
        /// </summary>
        private void GetTabelaDeTanques()
        {
            try
            {
                BackgroundWorker worker = new BackgroundWorker()
                {
                    WorkerSupportsCancellation = true
                };
                worker.DoWork += new DoWorkEventHandler(this.worker_RunWorkerGetTabelaTanques);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

                this.stbStatus.Items.Clear();

                Label lblStatus = new Label()
                {
                    FontSize = 8.0,
                    Content = "Buscando tanques..."
                };
                stbStatus.Items.Add(lblStatus);

                ProgressBar pb = new ProgressBar()
                {
                    Width = 210,
                    Height = 15,
                    IsIndeterminate = true
                };
                stbStatus.Items.Add(pb);

                worker.RunWorkerAsync();

            }
            catch (Exception ex)
            {
                String strMsg;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao ler a tabela de tanques do concentrador", this.GetType().Namespace, this.GetType().ToString(), "GetTabelaTanques");
                }
                throw new Exception(strMsg);
            }
        }

        /// <summary>
        /// Sends transTank on a worker. worker_RunWorkerSetCompleted returns to browse mode and
        /// rereads the table.
        /// </summary>
        private void SetTabelaDeTanque()
        {
            try
            {
                BackgroundWorker worker = new BackgroundWorker()
                {
                    WorkerSupportsCancellation = true
                };
                worker.DoWork += new DoWorkEventHandler(this.worker_RunWorkerSetTabelaTanque);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.worker_RunWorkerSetCompleted);

                this.stbStatus.Items.Clear();

                Label lblStatus = new Label()
                {
                    FontSize = 8.0,
                    Content = "Enviando Tabela..."
                };
                stbStatus.Items.Add(lblStatus);

                ProgressBar pb = new ProgressBar()
                {
                    Width = 210,
                    Height = 15,
                    IsIndeterminate = true
                };
                stbStatus.Items.Add(pb);

                worker.RunWorkerAsync();
            }
            
            catch (Exception ex)
            {
                String strMsg;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao gravar a tabela de tanques no concentrador", this.GetType().Namespace, this.GetType().ToString(), "SetTabelaDeTanque");
                }
                throw new Exception(strMsg);
            }
        }

        //Métodos que Execultam em Multithread 
        private void GetTabelaDeCombustiveis2()
        {
            try
            {
                concentrador = Principal.Comunicacao.GetVersaoConcentrador();
                if (concentrador != null)
                {
                    Principal.Combustiveis = new List<SCombustivel>();

                    for (int i = 1; i < 16; i++)
                    {
                        Principal.Combustiveis.Add(Principal.Comunicacao.GetTipoCombustivel(i));
                    }
                    // The device object shares the same list instance that Principal holds.
                    this.concentrador.Combustiveis = Principal.Combustiveis;
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                String strMsg = String.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao ler a tabela de combustíveis do concentrador", this.GetType().Namespace, this.GetType().ToString(), "GetTabelaDeCombustiveis2");
                }
                throw new Exception(strMsg);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It reads addresses 1 to 36, skips empty slots of type None
        /// and, if any address returns null, drops the whole result so the previous list and grid
        /// stay. dsTanques and Principal.TanquesHT are replaced inside Dispatcher.Invoke because
        /// the grid is bound to the table and the UI handlers read the list.
        /// </summary>
        private void GetTabelaDeTanques2()
        {
            try
            {
                concentrador = Principal.Comunicacao.GetVersaoConcentrador();
                if (concentrador != null)
                {
                    List<Tank> ltTanks = new List<Tank>();
                    bool bErrLdg = false;
                    string strDescComb = "";
                    // Obtendo informações sobre os tanques
                    for (int i = 0; i < TotalTanques; i++)
                    {
                        Tank t = Principal.Comunicacao.GetTankConfig(i + 1);
                        if (t == null) bErrLdg = true;
                        else if (t.TankType != Hiro.Enumeracoes.ETankTypes.None) ltTanks.Add(t);
                    }
                    if (bErrLdg)
                    {
                        MessageBox.Show("Não foi possível obter a lista de tanques do concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            dsTanques.Tables[0].Rows.Clear();
                            // A new list instance is assigned rather than the old one cleared. A
                            // reference to the old list held elsewhere keeps the old tanks.
                            Principal.TanquesHT = new List<Tank>();
                            for (int i = 0; i < ltTanks.Count; i++)
                            {
                                Tank t = ltTanks[i];
                                if (t.Addr > 0 && t.TankType > Hiro.Enumeracoes.ETankTypes.None)
                                {
                                    strDescComb = DESC_SEM_TANQUE;
                                    // Valid fuel numbers run from 1 to Combustiveis.Count. With 15
                                    // fuels, FuelType 16 or 0 disables the tank and shows
                                    // "(Inexistente)", while FuelType 3 reads Combustiveis[2].
                                    if (t.FuelType == 0 || t.FuelType > Principal.Combustiveis.Count) t.Enabled = false;
                                    else strDescComb = Principal.Combustiveis[t.FuelType - 1].Descricao;
                                    if(strDescComb.Length == 0) strDescComb = DESC_SEM_TANQUE;
                                    dsTanques.Tables[0].Rows.Add(new object[] { t.Addr, t.Name, strDescComb, t.Enabled });
                                    Principal.TanquesHT.Add(t);
                                }
                            }
                        }));
                    }
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                String strMsg = String.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao ler a tabela de tanques do concentrador", this.GetType().Namespace, this.GetType().ToString(), "GetTabelaDeTanques2");
                }
                throw new Exception(strMsg);
            }
        }

        /// <summary>
        /// Runs on the worker thread and returns the text that worker_RunWorkerSetTabelaTanque
        /// shows. Only an EStatusComando.Sucesso reply makes transTank the selected regTank; any
        /// other reply, or no device, returns the error text.
        /// </summary>
        private string SetTabelaDeTanque2()
        {
            try
            {
                concentrador = Principal.Comunicacao.GetVersaoConcentrador();
                if (concentrador != null)
                {
                    if(Principal.Comunicacao.SetTankConfig(transTank) == EStatusComando.Sucesso)
                    {
                        this.regTank = transTank;
                        return "Tabela de Tanques configurada com sucesso.";
                    }
                    return "Tabela de Tanques configurada com erros.";
                }
                else
                {
                    MessageBox.Show("Não foi possível estabelecer a comunicação com o concentrador.", "Comunicação com o concentrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return "Tabela de Tanques configurada com erros.";
                }
            }
            catch (Exception ex)
            {
                String strMsg = String.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao gravar a tabela de tanques no concentrador", this.GetType().Namespace, this.GetType().ToString(), "SetTabelaDeTanque2");
                }
                throw new Exception(strMsg);
            }
        }


        // Metotos Assyn    
        private void worker_RunWorkerGetTabelaCombustiveis(object sender, DoWorkEventArgs e)
        {
            try
            {
                // isOcupado is tested and set under lockOcupado, polling every 20 ms, so two
                // workers never use the serial link at the same time; the flag is cleared only in
                // the RunWorkerCompleted handlers.
                // The flag is set before the call so that a worker started while this one runs
                // will wait. It stays set until the matching completed handler runs, and that
                // handler runs even when this method catches an exception.
                OcuparRecurso();
                GetTabelaDeCombustiveis2();
            }
            catch (Exception ex)
            {
                String strMsg;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao ler a tabela de combustíveis do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetTabelaCombustiveis");
                }
                MessageBox.Show(strMsg, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Catches every exception, so RunWorkerCompleted still runs and releases the flag.
        /// </summary>
        private void worker_RunWorkerGetTabelaTanques(object sender, DoWorkEventArgs e)
        {
            try
            {
                OcuparRecurso();
                GetTabelaDeTanques2();
            }
            catch (Exception ex)
            {
                String strMsg;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao ler a tabela de tanques do concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerGetTabelaTanques");
                }
                MessageBox.Show(strMsg, "Ler dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The result text is shown from the worker thread before worker_RunWorkerSetCompleted
        /// runs.
        /// </summary>
        private void worker_RunWorkerSetTabelaTanque(object sender, DoWorkEventArgs e)
        {
            try
            {
                OcuparRecurso();
                string strRet = SetTabelaDeTanque2();
                MessageBox.Show(strRet, "Operação", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                String strMsg;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao gravar a tabela de tanques no concentrador", this.GetType().Namespace, this.GetType().ToString(), "worker_RunWorkerSetTabelaTanques");
                }
                MessageBox.Show(strMsg, "Gravar dados do concentrador", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OcuparRecurso()
        {
            while (true)
            {
                lock (this.lockOcupado)
                {
                    if (!this.isOcupado)
                    {
                        this.isOcupado = true;
                        return;
                    }
                }
                // Aguarda que outra thread desocupe o recurso (serial). Na thread da janela o
                // dispatcher segue rodando, pois é nela que os workers desocupam o recurso.
                if (Dispatcher.CheckAccess()) Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, here the UI thread. That
        /// lets it rebind the grid and clear the status bar directly before it frees the link.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetDataGrid();
            this.stbStatus.Items.Clear();
            // Written outside lockOcupado. A worker waiting in OcuparRecurso sees the change on
            // its next 20 ms poll.
            this.isOcupado = false;
        }

        /// <summary>
        /// After a new tank, browse mode starts with nothing selected. After an edit, copy or
        /// removal, regTank is still treated as selected.
        /// </summary>
        private void worker_RunWorkerSetCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if(modo == 1) 
            {
                setBarraCmd(false, 0);
                this.modo = 0;
            }
            else 
            {
                setBarraCmd(true, 0);
                this.modo = 0;
            }
            this.stbStatus.Items.Clear();
            // Freed before GetTabelaDeTanques starts the reread, so the new worker can take the
            // link; the grid then shows what the device holds after the write.
            this.isOcupado = false;
            GetTabelaDeTanques();
        }

        /// <summary>
        /// Starts the tank read before freeing the flag. The new worker waits in OcuparRecurso
        /// until the flag is cleared on the next line.
        /// </summary>
        private void worker_RunWorkerCompletedComb(object sender, RunWorkerCompletedEventArgs e)
        {
            SetDataGrid();
            GetTabelaDeTanques();
            this.isOcupado = false;
        }

        #endregion

        #region Eventos

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.isOcupado = false;
        }

        /// <summary>
        /// Setup runs on the first activation that finds the link free: it hides the calculator and
        /// the shape panels, builds the table, fills the fuel combo and starts the tank read.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (!this.isOcupado && bPriVez)
            {
                bPriVez = false;
                setMaskChar(txtInclina2);
                grbListTanks.Visibility = Visibility.Visible;
                wCalcGraus.Visibility = Visibility.Hidden;
                wPos1.Visibility = Visibility.Collapsed;
                wPos2.Visibility = Visibility.Collapsed;
                wPos3.Visibility = Visibility.Collapsed;
                this.stkRegistro.IsEnabled = false;
                IniciarDataSetTanques();
                // Uses the fuels already held in Principal.Combustiveis and does not read them
                // from the device again.
                CargaCombustiveis();
                GetTabelaDeTanques();
            }
        }

        /// <summary>
        /// Each item is a KeyValuePair whose Key is the fuel number (list index plus one) and whose
        /// Value is its description. Only groups 1 to 8 are listed: Combustiveis[0] with group 2
        /// becomes item (1, description), while a group 0 entry is skipped.
        /// </summary>
        private void CargaCombustiveis()
        {
            this.cbCombustivel.Items.Clear();
            this.cbCombustivel.SelectedValuePath = "Key";
            this.cbCombustivel.DisplayMemberPath = "Value";
            for (int i = 0; i < Principal.Combustiveis.Count;i++ )
            {
                SCombustivel c = Principal.Combustiveis[i];
                if(c.Grupo > 0 && c.Grupo < 9) this.cbCombustivel.Items.Add(new KeyValuePair<int, string>(i+1, c.Descricao));
            }
        }

        private void btnGetTanques_Click(object sender, RoutedEventArgs e)
        {
            GetTabelaDeTanques();
        }

        /// <summary>
        /// Rows whose Enabled text converts to false are painted gray, and all others white.
        /// </summary>
        private void dtgTanques_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            DataRowView row = e.Row.Item as DataRowView;
            if (row != null)
            {
                DataRow r = (DataRow) row.Row;
                SolidColorBrush b = new SolidColorBrush(Colors.White);
                if (!Convert.ToBoolean(r["Enabled"])) b = new SolidColorBrush(Colors.Gray);
                e.Row.Background = b;
            }
        }

        /// <summary>
        /// Looks up the selected row's address in Principal.TanquesHT. If found, the tank fills the
        /// form and browse mode allows copy, edit and remove. If not, the form is cleared and only
        /// Novo remains.
        /// </summary>
        private void dtgTanques_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (dtgTanques.SelectedItem != null)
            {
                DataRowView reg = (DataRowView)dtgTanques.SelectedItem;
                int addr = Convert.ToInt32(reg["Posicao"]);
                if (addr > 0)
                {
                    regTank = null;
                    regTank = Principal.TanquesHT.Find(t => t.Addr == addr);
                    if (regTank != null)
                    {
                        fillCmps(regTank);
                        this.modo = 0;
                        setBarraCmd(true, 0);
                    }
                    else
                    {
                        LimpaCampos();
                        this.modo = 0;
                        setBarraCmd(false, 0);
                    }
                }
            }
        }

        private void txtField_GotFocus(object sender, RoutedEventArgs e)
        {
            Utils.txtField_GotFocus(sender, e);
        }

        /// <summary>
        /// Tab, the Shift keys, letters and digits without Shift pass through, and Shift+OemMinus
        /// passes too. Any other key, such as Space or a punctuation key, is marked handled so it
        /// never reaches the control. Enter is first passed to Utils.Controls_KeyDown.
        /// </summary>
        private void Controls_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab || e.Key == Key.LeftShift || e.Key == Key.RightShift || (e.Key >= Key.A && e.Key <= Key.Z) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)) return;
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
            {
                if (e.KeyboardDevice.Modifiers != ModifierKeys.Shift)
                {
                    return;
                }
            }
            if (e.Key == Key.OemMinus && e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
            {
            }
            else
            {
                if (e.Key == Key.Enter) Utils.Controls_KeyDown(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The panel shown follows the same index mapping that fillTank and ValidarCmps use: 0
        /// horizontal, 1 inclined, 2 vertical.
        /// </summary>
        private void cbTipoTanque_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int n = cbTipoTanque.SelectedIndex;
            wPos1.Visibility = n == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            wPos2.Visibility = n == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            wPos3.Visibility = n == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Swaps the tank list for the inclination calculator. It locks the form and the operations
        /// panel until the calculation is done or cancelled.
        /// </summary>
        private void btnCalcIncl_Click(object sender, RoutedEventArgs e)
        {
            grbListTanks.Visibility = Visibility.Hidden;
            wCalcGraus.Visibility = Visibility.Visible;
            this.stkRegistro.IsEnabled = false;
            this.stpOperacoes2.IsEnabled = false;
        }

        private void btnCalcCancelar_Click(object sender, RoutedEventArgs e)
        {
            grbListTanks.Visibility = Visibility.Visible;
            wCalcGraus.Visibility = Visibility.Hidden;
            this.stkRegistro.IsEnabled = true;
            this.stpOperacoes2.IsEnabled = true;
        }

        /// <summary>
        /// Reads H1, H2 and L with the invariant culture, so the decimal separator must be a dot,
        /// then asks Tank.GetTankInclination for the angle. A blank Tank is created only to make
        /// that call when nothing is selected. Any failure writes "00.00" instead. Both paths
        /// return to the list view.
        /// </summary>
        private void btnCalcGraus_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (regTank == null) regTank = new Tank();
                double nAltH1 = 0.0;
                double nAltH2 = 0.0;
                double nDistL = 0.0;
                double nIncliRad = 0.0;
                nAltH1 = Convert.ToDouble(txtAltH1.Text, CultureInfo.InvariantCulture);
                nAltH2 = Convert.ToDouble(txtAltH2.Text, CultureInfo.InvariantCulture);
                nDistL = Convert.ToDouble(txtDistL.Text, CultureInfo.InvariantCulture);
                nIncliRad = regTank.GetTankInclination(nAltH1, nAltH2, nDistL); 
                // For example, 3.456 becomes "03.46". Bold marks a calculated value until
                // mask_LostFocus sets the weight back to normal.
                txtInclina2.Text = string.Format("{0:00.00}", nIncliRad).PadLeft(5, '0');
                txtInclina2.FontWeight = FontWeights.Bold;
            }
            catch
            {
                txtInclina2.Text = string.Format("{0:00.00}", 0).PadLeft(5, '0');
            }
            grbListTanks.Visibility = Visibility.Visible;
            wCalcGraus.Visibility = Visibility.Hidden;
            this.stpOperacoes2.IsEnabled = true;
            this.stkRegistro.IsEnabled = true;
        }

        /// <summary>
        /// The argument passed to string.Format is a string, and strings ignore custom format
        /// specifiers. The effect is to replace underscores with zeros, drop spaces and left-pad
        /// with zeros to MaxLength, so "_2.5_" becomes "02.50".
        /// </summary>
        private void mask_LostFocus(object sender, RoutedEventArgs e)
        {
            MaskedTextBox mUi = (MaskedTextBox)sender;
            string strFrmt = "{0:" + mUi.Mask + "}";
            mUi.Text = string.Format(strFrmt, mUi.Text.Replace("_", "0").Replace(" ", "")).PadLeft(mUi.MaxLength, '0');
            mUi.FontWeight = FontWeights.Normal;
        }

        /// <summary>
        /// Rejects any typed text that is not a whole integer in the current culture, such as a
        /// letter, "." or a lone "-".
        /// </summary>
        private void txtNumero_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            int i;
            e.Handled = !int.TryParse(e.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out i);
        }

        /// <summary>
        /// Tests the text as it would read with the input inserted at the caret, and rejects the
        /// input if Utils.SemCaracterEspecial returns false.
        /// </summary>
        private void txtNome_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var control = sender as TextBox;
            var newText = control.Text.Insert(control.SelectionStart, e.Text);

            e.Handled = !Utils.SemCaracterEspecial(newText);
        }

        /// <summary>
        /// modo is set first because ValidarCmps reads it to run the duplicate-number check. The
        /// number comes from NovoNumero, and the shape and fuel reset to the first entries.
        /// </summary>
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            this.modo = 1;
            LimpaCampos();
            txtNumero.Value = NovoNumero();
            this.cbTipoTanque.SelectedIndex = 0;
            this.cbCombustivel.SelectedIndex = 0;
            setBarraCmd(false, 1);
            this.txtNome.Focus();
        }

        /// <summary>
        /// Keeps every other form value from the selected tank and takes a fresh number. "(Copia) "
        /// adds 8 characters, so a 20-character name becomes 28 and is cut to 25.
        /// </summary>
        private void btnCopNovo_Click(object sender, RoutedEventArgs e)
        {
            string strNomeCop = "(Copia) " + this.txtNome.Text;
            if (strNomeCop.Length > 25) strNomeCop = strNomeCop.Substring(0, 25);
            this.modo = 3;
            txtNumero.Value = NovoNumero();
            this.txtNome.Text = strNomeCop;
            setBarraCmd(true, 3);
            this.txtNome.Focus();
        }

        /// <summary>
        /// A new Tank is built so that regTank changes only when the device confirms the write. The
        /// address comes from the form, so an edit overwrites the same slot.
        /// </summary>
        private void btnSetTanque_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarCmps()) return;
            transTank = new Tank();
            fillTank(transTank);
            SetTabelaDeTanque();
        }

        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            this.modo = 2;
            setBarraCmd(true, 2);
            this.txtNome.Focus();
        }

        /// <summary>
        /// Removal is a write of the selected tank with TankType None. GetTabelaDeTanques2 skips
        /// such slots when it rereads. regTank is changed in place, and it is the same object held
        /// in Principal.TanquesHT.
        /// </summary>
        private void btnRemover_Click(object sender, RoutedEventArgs e)
        {
            if(MessageBox.Show("Confirme a exclusão do Tanque '" + txtNome.Text + "'?", "ATENÇÃO", MessageBoxButton.YesNo, MessageBoxImage.Question) 
                == MessageBoxResult.Yes)
            {
                regTank.TankType = ETankTypes.None;
                transTank = regTank;
                SetTabelaDeTanque();
                this.modo = 0;
            }
        }

        /// <summary>
        /// Validates the chosen file against XMLSchemaDefinition\Tanks.xsd in the application
        /// folder and replaces Principal.TanquesHT with its tanks. It then writes each tank to the
        /// device on the UI thread while holding the link flag. A failed write clears bLoad and the
        /// remaining tanks are still sent. A reread follows in every case.
        /// </summary>
        private void btnCarregarArq_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            ValidacaoXML valXML = new ValidacaoXML();
            bool bLoad = false;
            bool bOcupado = false;
            try
            {
                openFileDialog1.Filter = "Arquivos de Configuração|*.xml";
                if (openFileDialog1.ShowDialog().Value)
                {
                    // The link and the tank list are taken as the workers take them.
                    OcuparRecurso();
                    bOcupado = true;
                    Principal.TanquesHT.Clear();
                    XmlDocument doc = valXML.ValidarXMLSchema(openFileDialog1.FileName, String.Format(@"{0}\XMLSchemaDefinition\Tanks.xsd", AppDomain.CurrentDomain.BaseDirectory));
                    // The second top-level node. In files written by btnSalvarArq_Click, the first
                    // is the XML declaration and the second is the Tanks root.
                    XmlNode key = doc.ChildNodes[1];
                    foreach (XmlNode node in key.ChildNodes) // aqui serão guardados os valores de nós para cada tag
                    {
                        if (node.LocalName.Equals("Tank"))
                        {
                            // Child elements are read by position and not by name, so their order
                            // must match the order Tank.ToXML writes. Position 11 holds the
                            // colour, which is handled separately.
                            var t = new Hiro.Classes.Tank
                            {
                                Addr = int.Parse(node.Attributes.GetNamedItem("Addr").Value),
                                AferNozzle = node.ChildNodes[0].InnerText.Equals("1"),
                                AferProduct = int.Parse(node.ChildNodes[1].InnerText),
                                AferWater = int.Parse(node.ChildNodes[2].InnerText),
                                BuyoutLevelAlarm = int.Parse(node.ChildNodes[3].InnerText),
                                Capacity = int.Parse(node.ChildNodes[4].InnerText),
                                Degrees = float.Parse(node.ChildNodes[5].InnerText),
                                Diameter = int.Parse(node.ChildNodes[6].InnerText),
                                Enabled = node.ChildNodes[7].InnerText.Equals("1"),
                                FuelType = int.Parse(node.ChildNodes[8].InnerText),
                                ErroLeitura = false,
                                HighLevelAlarm = int.Parse(node.ChildNodes[9].InnerText),
                                Length = int.Parse(node.ChildNodes[10].InnerText),
                                LowLevelAlarm = int.Parse(node.ChildNodes[12].InnerText),
                                Name = node.ChildNodes[13].InnerText,
                                Offset = int.Parse(node.ChildNodes[14].InnerText),
                                SensorDistance = int.Parse(node.ChildNodes[15].InnerText),
                                SoundAlarm = node.ChildNodes[16].InnerText.Equals("1"),
                                TableId = int.Parse(node.ChildNodes[17].InnerText),
                                TankType = (ETankTypes)int.Parse(node.ChildNodes[18].InnerText),
                                WaterLevelAlarm = int.Parse(node.ChildNodes[19].InnerText),
                            };
                            t.SetLColorArBytes(node.ChildNodes[11].InnerText);
                            Principal.TanquesHT.Add(t);
                        }
                    }
                    LimpaCampos();
                    setBarraCmd(false, 0);
                    bLoad = true;
                    foreach (Tank t in Principal.TanquesHT)
                    {
                        if (Principal.Comunicacao.SetTankConfig(t) != EStatusComando.Sucesso)
                        {
                            bLoad = false;
                        }
                    }
                    // Frees the link before GetTabelaDeTanques below starts a worker that needs
                    // it.
                    this.isOcupado = bOcupado = false;
                }
                if (bLoad)
                {
                    MessageBox.Show("Configuração dos Tanques carregadas com sucesso.", "Configuração dos Tanques", MessageBoxButton.OK, MessageBoxImage.None);
                }
                else
                {
                    MessageBox.Show("Não foi possível carregadar Tanques.", "Configuração dos Tanques", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                GetTabelaDeTanques();
            }
            catch (Exception ex)
            {
                String strMsg;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao carregar configurações dos tanks", this.GetType().Namespace, this.GetType().ToString(), "btnCarregarArq_Click");
                }
                // Frees the link only if this method took it, so a failure before OcuparRecurso
                // returned leaves another holder's flag alone.
                if (bOcupado) this.isOcupado = false;
                throw new Exception(strMsg);
            }
        }

        /// <summary>
        /// Wraps each Tank.ToXML fragment in a Tanks root under an ISO-8859-1 declaration. LoadXml
        /// parses the text before Save, so a malformed fragment throws before any file is written.
        /// </summary>
        private void btnSalvarArq_Click(object sender, RoutedEventArgs e)
        {
            var arquivoDialog = new SaveFileDialog();
            var document = new XmlDocument();
            try
            {
                arquivoDialog.Filter = "Arquivos de Configuração|*.xml";
                if (arquivoDialog.ShowDialog().Value)
                {
                    StringBuilder strDoc = new StringBuilder();
                    strDoc.Append("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>");
                    strDoc.Append("<Tanks>");
                    foreach (Tank t in Principal.TanquesHT)
                    {
                        strDoc.Append(t.ToXML());
                    }
                    strDoc.Append("</Tanks>");
                    document.LoadXml(strDoc.ToString());

                    document.Save(arquivoDialog.FileName);
                    MessageBox.Show("Configuração dos Tanques salva com sucesso.", "Configuração dos Tanques", MessageBoxButton.OK, MessageBoxImage.None);
                }

            }
            catch (Exception ex)
            {
                String strMsg;
                if (ex.Message.Contains("Erro:"))
                {
                    strMsg = ex.Message;
                }
                else
                {
                    strMsg = operacoes.GetMensagemDeErro(ex, "Erro ao salvar configurações do concentrador no arquivo", this.GetType().Namespace, this.GetType().ToString(), "btnSalvarArq_Click");
                }
                throw new Exception(strMsg);
            }
        }

        /// <summary>
        /// Every mode clears the name, number and inclination. Only an edit returns to browse mode
        /// with the selected tank's buttons enabled, because regTank is still the selection.
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            switch(modo)
            {
                case 1: //Novo
                    LimpaCampos();
                    setBarraCmd(false, 0);
                    break;
                case 2: //Editar
                    LimpaCampos();
                    setBarraCmd(true, 0);
                    break;
                case 3: //Copiar
                    LimpaCampos();
                    setBarraCmd(false, 0);
                    break;
                default:
                    LimpaCampos();
                    setBarraCmd(false, 0);
                break;
            }
            this.modo = 0;
        }
        #endregion
    }
}
