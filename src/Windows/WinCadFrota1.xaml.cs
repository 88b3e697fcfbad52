/*
 * Maintains the Funcionario, Motorista, Produto and Veiculo registers in a WPF window, each in its
 * own DataGrid tab backed by a DataTable and persisted through DataSqlFrota. The configured
 * VersaoArquivoCad decides which tabs and columns exist and which fixed-width .hir record layout
 * is read or written. Rows flow from the database into typed lists, from the lists into the
 * DataTables, and back row by row on Save, with DataRow states and the grid Tag ("Add", "Edit" or
 * empty) tracking pending edits. tabAtiva and winDtgrid, set on every tab change, tell each
 * handler which register to act on; a register can also be imported, exported or sent by FTP.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WindowsInput;
using Hiro.Estruturas_de_Dados;
using FensaZo.Classes;
using Microsoft.Win32;
using TAlex.WPF.CommonDialogs;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Label = System.Windows.Controls.Label;
using TextBox = System.Windows.Controls.TextBox;

namespace FensaZo.Windows
{
    /// <summary>
    /// Lógica interna para WinCadFrota1.xaml
    /// </summary>
    public partial class WinCadFrota1
    {
        private delegate void CloseJanela(Window objeto);
        /// <summary>
        /// Signature matching SetarValorDaPropriedadeDoControle, so that method can re-enter itself
        /// on the control's dispatcher thread when it is called from another thread.
        /// </summary>
        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, object objPropValue);
        private delegate void UpdateDataGrid(DataGrid dtgGrid);
        /// <summary>
        /// Signature of ImportarArquivo; btnCarregarArquivo_Click wraps the import in this delegate
        /// to run it through the window's Dispatcher.
        /// </summary>
        private delegate void importarArquivo();

        /// <summary>
        /// Identifies the register shown by the selected tab; the import, export, FTP, add, cancel,
        /// save and delete switches all branch on it, and ExecuteSelecao keeps it in step with
        /// tbcOpcoes.
        /// </summary>
        private enum TabelaAtiva
        {
            Funcionario,
            Motorista,
            Produto,
            Veiculo
        }

        /// <summary>
        /// Grid of the active tab, assigned by ExecuteSelecao when the tab selection changes;
        /// startGridEditing, btnSalvar_Click and the cell key handlers read it, so they assume a
        /// tab has been selected before any edit starts.
        /// </summary>
        private DataGrid winDtgrid = null;
        /// <summary>
        /// Tables bound as DataContext of the four grids; their column names must match the grid
        /// bindings. tabMot is built only for version 2 and tabProd only for version 1, so every
        /// use of them is guarded by the same version test.
        /// </summary>
        private DataTable tabFunc, tabMot, tabProd, tabVeic;
        private TabelaAtiva tabAtiva;
        private SHiroFrota dadosCnf1;
        private SHiroFrota2 dadosCnf2;
        /// <summary>
        /// True until the first Window_Activated, which uses it to bind the grids and load the
        /// records a single time.
        /// </summary>
        private bool bPriVez = true;
        private DataSqlFrota dtSqlFrota;
        /// <summary>
        /// Records last read from the database; CarregaRegistros refills all four and ListarRegs
        /// copies them into the DataTables, while export and FTP refresh only the list of the
        /// active register.
        /// </summary>
        private List<TabFuncionario> lstFunc;
        private List<TabMotorista> lstMot;
        private List<TabProduto> lstProd;
        private List<TabVeiculo> lstVeic;
        /// <summary>
        /// Recreated for each import, export or FTP send; after GenerateFileHiro succeeds its
        /// fileCreated holds the path of the generated .hir file.
        /// </summary>
        private HiroFileData hiroData;
        /// <summary>
        /// fileName is the fixed name the file gets at its destination, folder or FTP; fileToFtp is
        /// the local path produced by GenerateFileHiro. btnSalvarFtp_Click sets both before
        /// starting the worker, which reads them from its own thread.
        /// </summary>
        private string fileName, fileToFtp;
        /// <summary>
        /// Worker for the FTP upload, replaced by a new one on each send.
        /// </summary>
        private BackgroundWorker worker;

        /// <summary>
        /// The order matters: the database must exist before the configurations are read, and the
        /// version must be known before IniciarDataSet trims the grid columns. Records are not
        /// loaded here but on the first activation.
        /// </summary>
        public WinCadFrota1()
        {
            InitializeComponent();

            // Carrega Configurações
            tabAtiva = TabelaAtiva.Funcionario;
            dtSqlFrota = new DataSqlFrota();
            // Numa máquina nova o banco ainda não existe: cria o arquivo e as tabelas
            if (!File.Exists(dtSqlFrota.PathBD)) dtSqlFrota.CreateDatabase();
            // dadosCnf1 carries the FTP settings and their read status, dadosCnf2 the file
            // version; both are read once for the life of the window.
            dadosCnf1 = dtSqlFrota.GetConfig1();
            dadosCnf2 = dtSqlFrota.GetConfig2();
            tbcOpcoes.Tag = dadosCnf2.VersaoArquivoCad == 2 ? "1" : "0";   // Armazena a versão 
            // Version 1 shows the Produtos tab and hides Motoristas; any other version does the
            // opposite, matching which of tabMot and tabProd IniciarDataSet builds.
            if (dadosCnf2.VersaoArquivoCad == 1)
            {
                tbiMotoristas.Visibility = Visibility.Hidden;
                tbiProdutos.Visibility = Visibility.Visible;
            }
            else
            {
                tbiMotoristas.Visibility = Visibility.Visible;
                tbiProdutos.Visibility = Visibility.Hidden;
            }

            lstFunc = new List<TabFuncionario>();
            lstMot = new List<TabMotorista>();
            lstProd = new List<TabProduto>();
            lstVeic = new List<TabVeiculo>();
            // IniciarDataSet must run before any record is listed, since it creates the DataTables
            // that ListarRegs fills.
            IniciarDataSet();
            PreparaTela();
        }

        #region Métodos
        /// <summary>
        /// Reads a .hir file chosen by the user into the active register. The file is accepted only
        /// when its name is the one expected for the register, its length is a whole multiple of
        /// the record size and that size fits the configured version; each record must also carry
        /// that version. Valid records are parsed from fixed positions into typed lists, handed to
        /// DataSqlFrota.ImportFileHiro, and the grids are reloaded. Any exception, including a
        /// non-numeric field or a short record, ends in a single error message.
        /// </summary>
        void ImportarArquivo()
        {
            OpenFileDialog objDlg = new OpenFileDialog();
            objDlg.Reset();
            objDlg.Title = @"Importar Arquivo HIRO";
            objDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // The filter only narrows the dialog; the exact file name is checked again after the
            // file is read, so a Funcionario import through *.hir still has to be named
            // funcionarios.hir.
            string strFilter = "";
            switch (tabAtiva)
            {
                case TabelaAtiva.Funcionario:
                    strFilter = "Arquivo de Funcionários|*.hir";
                    break;
                case TabelaAtiva.Motorista:
                    strFilter = "Arquivo de Motoristas|motoristas.hir";
                    break;
                case TabelaAtiva.Produto:
                    strFilter = "Arquivo de Produtos|produtos.hir";
                    break;
                case TabelaAtiva.Veiculo:
                    strFilter = "Arquivo de Veículos|veiculos.hir";
                    break;
            }

            try
            {
                objDlg.Filter = strFilter;
                objDlg.DefaultExt = ".hir";

                bool bSelecionouArq = false;
                // ShowDialog returns bool?; a cancelled dialog yields false and the method ends
                // without any message.
                if ((bool)objDlg.ShowDialog()) bSelecionouArq = true;

                if (bSelecionouArq)
                {
                    string strCaminhoArq = "";
                    string strArq = "";
                    strCaminhoArq = objDlg.FileName;
                    // The file is read as ISO-8859-1 and passed through HiroFileConverter before
                    // any length or position is measured, so every offset below refers to the
                    // converted text.
                    string strRaw = File.ReadAllText(strCaminhoArq, Encoding.GetEncoding("ISO-8859-1"));
                    hiroData = new HiroFileData();
                    strRaw = new string(hiroData.HiroFileConverter(strRaw).ToArray());
                    strArq = Path.GetFileName(strCaminhoArq).ToLower();
                    // Each record ends with '>', so the index of the first '>' plus one is the
                    // record size including its terminator.
                    var intTamanhoRegistro = strRaw.IndexOf('>') + 1;
                    // The total length must divide evenly by that size. Example: three vehicle
                    // records of 72 characters give 216, and 216/72 = 3 equals its ceiling, so the
                    // file passes; with 217 characters the ratio is about 3.01 and the file is
                    // rejected.
                    bSelecionouArq = strRaw.Length > 0 && Math.Ceiling((float)strRaw.Length / intTamanhoRegistro) == (float)strRaw.Length / intTamanhoRegistro;
                    if (bSelecionouArq)
                    {
                        // The lower-cased file name and the record size must both fit the active
                        // register and version: funcionarios.hir needs 41 characters per record in
                        // version 2 and 32 in version 1, veiculos.hir needs 72 and 30.
                        switch (tabAtiva)
                        {
                            case TabelaAtiva.Funcionario:
                                bSelecionouArq = strArq.Equals("funcionarios.hir");
                                if (bSelecionouArq) bSelecionouArq = intTamanhoRegistro == (dadosCnf2.VersaoArquivoCad == 2 ? 41 : 32);
                                break;
                            case TabelaAtiva.Motorista:
                                bSelecionouArq = strArq.Equals("motoristas.hir");
                                if (bSelecionouArq) bSelecionouArq = intTamanhoRegistro == (dadosCnf2.VersaoArquivoCad == 2 ? 41 : 0);
                                break;
                            case TabelaAtiva.Produto:
                                bSelecionouArq = strArq.Equals("produtos.hir");
                                if (bSelecionouArq) bSelecionouArq = intTamanhoRegistro == (dadosCnf2.VersaoArquivoCad == 2 ? 0 : 19);
                                break;
                            case TabelaAtiva.Veiculo:
                                bSelecionouArq = strArq.Equals("veiculos.hir");
                                if (bSelecionouArq) bSelecionouArq = intTamanhoRegistro == (dadosCnf2.VersaoArquivoCad == 2 ? 72 : 30);
                                break;
                        }
                    }

                    // boxResult stays None when validation failed; otherwise Yes and No both
                    // continue, and only Yes is passed on below as the request to recreate the
                    // table.
                    MessageBoxResult boxResult = MessageBoxResult.None;
                    if (bSelecionouArq)
                    {
                        boxResult = MessageBox.Show("Deseja recriar a tabela com os registros que serão importados?\n\n" +
                                "Caso a tabela não seja recriada, os registros já existentes serão mantidos e, se forem importados " +
                                "registros com a mesma chave, serão substituídos.", "Atenção",
                                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                       // Cancel stops the import before anything is parsed and ends in the same
                       // warning as a rejected file.
                       bSelecionouArq = boxResult != MessageBoxResult.Cancel;
                    }

                    int intQtRegsImp = 0;
                    if (bSelecionouArq)
                    {
                        // Parsed records gather in lists of their own and reach the database in
                        // one call; the grid lists are refreshed afterwards by CarregaRegistros.
                        List<TabFuncionario> lstArqFunc = new List<TabFuncionario>();
                        List<TabMotorista> lstArqMot = new List<TabMotorista>();
                        List<TabProduto> lstArqProd = new List<TabProduto>();
                        List<TabVeiculo> lstArqVeic = new List<TabVeiculo>();

                        // Cada parte é um registro no arquivo
                        var lstRegistros = strRaw.Split('>').ToList();
                        // Splitting on '>' drops the terminator, so each part is one character
                        // shorter than the record size, e.g. 40 characters for a version 2
                        // Funcionario; the empty piece after the final '>' is skipped by the
                        // length test.
                        foreach (string strItem in lstRegistros)
                        {
                            if (strItem.Length >= 16)
                            {
                                // Characters 1 and 2 hold the record version; a record of another
                                // version is skipped without stopping the loop, while a
                                // non-numeric value throws and ends in the catch below.
                                bSelecionouArq = Convert.ToInt16(strItem.Substring(1, 2)) == dadosCnf2.VersaoArquivoCad;   // Versão
                                if (bSelecionouArq)
                                {
                                    switch (tabAtiva)
                                    {
                                        case TabelaAtiva.Funcionario:
                                            TabFuncionario iTbFunc;
                                            // Identifier at positions 4-19 and name at 21-30, both
                                            // trimmed; version 2 adds eight flag characters at
                                            // 32-39, while version 1 records get the default
                                            // 00000000.
                                            iTbFunc = new TabFuncionario
                                            {
                                                IDFUNC = strItem.Substring(4, 16).Trim(),
                                                NOME = strItem.Substring(21, 10).Trim()
                                            };
                                            if (dadosCnf2.VersaoArquivoCad == 2)
                                                iTbFunc.FLAGS = strItem.Substring(32, 8);
                                            else
                                                iTbFunc.FLAGS = "00000000";

                                            lstArqFunc.Add(iTbFunc);
                                            intQtRegsImp++;
                                            break;
                                        case TabelaAtiva.Motorista:
                                            TabMotorista iTbMot;
                                            iTbMot = new TabMotorista
                                            {
                                                IDMOT = strItem.Substring(4, 16).Trim(),
                                                NOME = strItem.Substring(21, 10).Trim()
                                            };

                                            // Motorista records always read flags at 32-39, since
                                            // that register has only the version 2 layout.
                                            iTbMot.FLAGS = strItem.Substring(32, 8);
                                            lstArqMot.Add(iTbMot);
                                            intQtRegsImp++;
                                            break;
                                        case TabelaAtiva.Produto:
                                            TabProduto iTbProd;
                                            // Produto code at positions 4-6 and description at
                                            // 8-17, filling the 18-character body of a
                                            // 19-character version 1 record.
                                            iTbProd = new TabProduto
                                            {
                                                CDPRO = strItem.Substring(4, 3).Trim(),
                                                DESC = strItem.Substring(8, 10).Trim()
                                            };
                                            lstArqProd.Add(iTbProd);
                                            intQtRegsImp++;
                                            break;
                                        case TabelaAtiva.Veiculo:
                                            TabVeiculo iTbVeic;
                                            // Vehicle identifier at 4-19 and tag at 21-28; version
                                            // 2 adds three 10-digit numbers at 30, 41 and 52 and
                                            // flags at 63-70, which ends exactly at the
                                            // 71-character body of a 72-character record.
                                            iTbVeic = new TabVeiculo
                                            {
                                                IDVEIC = strItem.Substring(4, 16).Trim(),
                                                TAGVEIC = strItem.Substring(21, 8).Trim()
                                            };

                                            // The three km numbers are kept as read, in the whole
                                            // tenths the database stores; ListarRegs divides them
                                            // by 10 for display.
                                            if (dadosCnf2.VersaoArquivoCad == 2)
                                            {
                                                // 10
                                                iTbVeic.VMAXKM = Convert.ToInt32(strItem.Substring(30, 10));
                                                // 10
                                                iTbVeic.VMINKM = Convert.ToInt32(strItem.Substring(41, 10));
                                                // 10
                                                iTbVeic.KM = Convert.ToInt32(strItem.Substring(52, 10));

                                                iTbVeic.FLAGS = strItem.Substring(63, 8);
                                            }
                                            else
                                                iTbVeic.FLAGS = "00000000";

                                            lstArqVeic.Add(iTbVeic);
                                            intQtRegsImp++;
                                            break;
                                    }
                                }
                            }
                        }

                        // From here bSelecionouArq carries the database result, true when
                        // ImportFileHiro succeeded, and it picks the message shown after the
                        // reload.
                        if (intQtRegsImp > 0)
                        { 
                            switch (tabAtiva)
                            {
                                case TabelaAtiva.Funcionario:
                                    // The second argument is true only when the user answered Yes;
                                    // per the prompt, No keeps existing rows and lets imported
                                    // keys replace them.
                                    bSelecionouArq = dtSqlFrota.ImportFileHiro(lstArqFunc, boxResult == MessageBoxResult.Yes);
                                    break;
                                case TabelaAtiva.Motorista:
                                    bSelecionouArq = dtSqlFrota.ImportFileHiro(lstArqMot, boxResult == MessageBoxResult.Yes);
                                    break;
                                case TabelaAtiva.Produto:
                                    bSelecionouArq = dtSqlFrota.ImportFileHiro(lstArqProd, boxResult == MessageBoxResult.Yes);
                                    break;
                                case TabelaAtiva.Veiculo:
                                    bSelecionouArq = dtSqlFrota.ImportFileHiro(lstArqVeic, boxResult == MessageBoxResult.Yes);
                                    break;
                            }

                            // The grids are reloaded after the database call whether it succeeded
                            // or not, so they show what is stored.
                            CarregaRegistros();
                            if (bSelecionouArq)
                                MessageBox.Show($@"{intQtRegsImp} registros foram importados.", @"Importação", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            else
                                MessageBox.Show(@"Nenhum registro foi importado. Verifique o arquivo.", @"Importação", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            MessageBox.Show(@"Nenhum registro foi importado. Verifique o arquivo.", @"Importação", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    else
                    {
                        MessageBox.Show(@"Nenhum registro foi importado. Verifique o arquivo.", @"Importação", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao carregar arquivo.\n\n" + ex.Message, "Atenção", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exportar em modo arquivo
        /// </summary>
        void ExportarArquivo()
        {
            // Writes the active register from the database to a .hir file through HiroFileData and
            // copies it into a folder the user picks, under the register's fixed name. The dialog
            // starts in the user's documents folder and allows new folders.
            var objFolder = new FolderBrowserDialog();
            objFolder.Description = @"Selecione a Pasta para Exportar";
            objFolder.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            objFolder.ShowNewFolderButton = true;

            // Any result other than true, including a cancelled dialog, leaves without writing
            // anything.
            if (objFolder.ShowDialog(this) != true) return;
            string strNovoCam = objFolder.SelectedPath;
            var strArqNovoLocal = "";

            // Cria arquivo e copia para pasta escolhida pelo usuário
            hiroData = new HiroFileData();
            // The generator gets the configured version so the layout written matches the one
            // ImportarArquivo expects.
            hiroData.VersaoArquivo = dadosCnf2.VersaoArquivoCad;
            switch (tabAtiva)
            {
                case TabelaAtiva.Funcionario:
                    // The list is re-read from the database so the export reflects what is stored,
                    // not pending grid edits.
                    lstFunc = dtSqlFrota.GetFuncionarios();
                    if (hiroData.GenerateFileHiro(lstFunc))
                    {
                        fileToFtp = hiroData.fileCreated;
                        fileName = "funcionarios.hir";
                        strArqNovoLocal = Path.Combine(strNovoCam, fileName);
                        // The UI thread pauses for one second between generating the file and
                        // copying it.
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        MessageBox.Show(@"Não foi possível criar arquivo para exportação.", @"Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    break;
                case TabelaAtiva.Motorista:
                    lstMot = dtSqlFrota.GetMotoristas();
                    if (hiroData.GenerateFileHiro(lstMot))
                    {
                        fileToFtp = hiroData.fileCreated;
                        fileName = "motoristas.hir";
                        strArqNovoLocal = Path.Combine(strNovoCam, fileName);
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        MessageBox.Show(@"Não foi possível criar arquivo para exportação.", @"Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    break;
                case TabelaAtiva.Produto:
                    lstProd = dtSqlFrota.GetProdutos();
                    if (hiroData.GenerateFileHiro(lstProd))
                    {
                        fileToFtp = hiroData.fileCreated;
                        fileName = "produtos.hir";
                        strArqNovoLocal = Path.Combine(strNovoCam, fileName);
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        MessageBox.Show(@"Não foi possível criar arquivo para exportação.", @"Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    break;
                case TabelaAtiva.Veiculo:
                    lstVeic = dtSqlFrota.GetVeiculos();
                    if (hiroData.GenerateFileHiro(lstVeic))
                    {
                        fileToFtp = hiroData.fileCreated;
                        fileName = "veiculos.hir";
                        strArqNovoLocal = Path.Combine(strNovoCam, fileName);
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        MessageBox.Show(@"Não foi possível criar arquivo para exportação.", @"Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    break;
            }

            // An existing file of the same name is deleted first, because File.Copy without the
            // overwrite flag throws when the destination exists; a failed delete stops the export
            // with a message.
            if (File.Exists(strArqNovoLocal))
            {
                try
                {
                    File.Delete(strArqNovoLocal);
                }
                catch (Exception)
                {
                    MessageBox.Show(@"Erro de acesso ao arquivo " + strArqNovoLocal + @". Verifique permissões de acesso!",
                        @"Atenção", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            try
            {
                // The generated local file is copied to the chosen folder under the fixed name,
                // e.g. veiculos.hir for the Veiculo register; a failed copy stops before the
                // success message.
                File.Copy(fileToFtp, strArqNovoLocal);
            }
            catch (Exception)
            {
                MessageBox.Show(@"Erro de gravação no arquivo " + strArqNovoLocal + @". Verifique permissões de acesso!",
                    @"Atenção", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            MessageBox.Show(@"Arquivo " + strArqNovoLocal + @" exportado com sucesso.",
                @"Salvar em Arquivo", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Sets a property on a control by name from any thread. On the control's dispatcher thread
        /// it walks all public properties via reflection and assigns each one whose name matches
        /// case-insensitively; from another thread it re-invokes itself synchronously through
        /// Dispatcher.Invoke. A name that matches nothing leaves the control unchanged.
        /// </summary>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {
            if (ctrControl.Dispatcher.CheckAccess())
            {
                Type ctrControlType = ctrControl.GetType();
                PropertyInfo[] ctrPropriedades = ctrControlType.GetProperties();
                foreach (PropertyInfo ctrPropriedade in ctrPropriedades)
                {
                    if (ctrPropriedade.Name.ToUpper() == strPropName.ToUpper())
                    {
                        ctrPropriedade.SetValue(ctrControl, objPropValue, null);
                    }
                }
            }
            else
            {
                var objSetControlValueCallback = new SetControlValueCallback(SetarValorDaPropriedadeDoControle);
                ctrControl.Dispatcher.Invoke(objSetControlValueCallback, ctrControl, strPropName, objPropValue);
            }
        }

        /// <summary>
        /// Enables FTP sending only when the first configuration was read without error and server,
        /// user and password are all filled in. The result is also stored as "1" or "0" in the
        /// button's Tag, which PreparaBtns, btnCancelar_Click and btnSalvar_Click read to restore
        /// the button after editing.
        /// </summary>
        private void PreparaTela()
        {
            bool bHabFTP = !dadosCnf1.ErroLeitura;
            bHabFTP = bHabFTP && (!string.IsNullOrEmpty(dadosCnf1.ServidorFTP) &&
                                 !string.IsNullOrEmpty(dadosCnf1.UsuarioFTP) &&
                                 !string.IsNullOrEmpty(dadosCnf1.SenhaFTP));
            btnSalvarFtp.IsEnabled = bHabFTP;
            btnSalvarFtp.Tag = bHabFTP ? "1" : "0";
        }

        /// <summary>
        /// Shapes the grids for the configured version and binds each to a new empty DataTable.
        /// Version 2 relabels the option and km columns; version 1 removes them instead.
        /// </summary>
        private void IniciarDataSet()
        {
            if (dadosCnf2.VersaoArquivoCad == 2)
            {
                dtGridFunc.Columns[2].Header = "Opções";
            }
            else
            {
                // Version 1 has no flags for Funcionario, so the third column is dropped.
                dtGridFunc.Columns.RemoveAt(2);
            }

            // Preenche tabelas das datagrids
            tabFunc = new DataTable();
            tabFunc.Columns.Add("IDFUNC");
            tabFunc.Columns.Add("NOME");
            tabFunc.Columns.Add("FLAGS");
            tabFunc.Columns.Add("OPCAO1");
            dtGridFunc.DataContext = null;
            dtGridFunc.DataContext = tabFunc;

            if (dadosCnf2.VersaoArquivoCad == 2)
            {
                tabMot = new DataTable();
                tabMot.Columns.Add("IDMOT");
                tabMot.Columns.Add("NOME");
                tabMot.Columns.Add("FLAGS");
                tabMot.Columns.Add("OPCAO1");
                dtGridMot.DataContext = null;
                dtGridMot.DataContext = tabMot;
            }

            if (dadosCnf2.VersaoArquivoCad == 1)
            {
                tabProd = new DataTable();
                tabProd.Columns.Add("CDPRO");
                tabProd.Columns.Add("DESC");
                dtGridProd.DataContext = null;
                dtGridProd.DataContext = tabProd;
            }

            if (dadosCnf2.VersaoArquivoCad == 2)
            {
                dtGridVeic.Columns[2].Header = "Variação Máx.Km";
                dtGridVeic.Columns[3].Header = "Variação Mín.Km";
                dtGridVeic.Columns[4].Header = "Km Inicial";
                dtGridVeic.Columns[5].Header = "Opções";
            }
            else
            {
                // Columns are removed from the highest index down so each RemoveAt still points at
                // the intended column; in ascending order the later columns would shift after the
                // first removal.
                dtGridVeic.Columns.RemoveAt(5);
                dtGridVeic.Columns.RemoveAt(4);
                dtGridVeic.Columns.RemoveAt(3);
                dtGridVeic.Columns.RemoveAt(2);
            }

            tabVeic = new DataTable();
            tabVeic.Columns.Add("IDVEIC");
            tabVeic.Columns.Add("TAGVEIC");
            // Km columns are decimals so they can hold the tenths produced by ListarRegs.
            tabVeic.Columns.Add("VMAXKM", Type.GetType("System.Decimal"));
            tabVeic.Columns.Add("VMINKM", Type.GetType("System.Decimal"));
            tabVeic.Columns.Add("KM", Type.GetType("System.Decimal"));
            tabVeic.Columns.Add("FLAGS");
            tabVeic.Columns.Add("OPCAO1");
            dtGridVeic.DataContext = null;
            dtGridVeic.DataContext = tabVeic;    // A tabela deve estar preenchida com o nome dos campos do Sql
        }

        /// <summary>
        /// Refreshes all four lists from the database and relists them; used on first activation
        /// and after each import.
        /// </summary>
        private void CarregaRegistros()
        {
            // Carrega registros
            lstFunc = dtSqlFrota.GetFuncionarios();
            lstMot = dtSqlFrota.GetMotoristas();
            lstProd = dtSqlFrota.GetProdutos();
            lstVeic = dtSqlFrota.GetVeiculos();
            ListarRegs();
        }

        /// <summary>
        /// Rebuilds the DataTable rows from the lists. Each row is accepted as it is added, so it
        /// starts Unchanged and btnSalvar_Click skips it until the user edits it.
        /// </summary>
        private void ListarRegs()
        {
            // Lista registros
            tabFunc.Rows.Clear();
            for (int i = 0; i < lstFunc.Count; i++)
            {
                // OPCAO1 is true for any flag value other than 00000001: 00000000 shows checked
                // and 00000001 unchecked; btnSalvar_Click writes the reverse mapping back.
                tabFunc.Rows.Add(lstFunc[i].IDFUNC, lstFunc[i].NOME, lstFunc[i].FLAGS, !(lstFunc[i].FLAGS.Equals("00000001")) );
                tabFunc.AcceptChanges();
            }

            // The Motorista and Produto tables exist only in their own version, so they are filled
            // only then.
            if (dadosCnf2.VersaoArquivoCad == 2)
            {
                tabMot.Rows.Clear();
                for (int i = 0; i < lstMot.Count; i++)
                {
                    tabMot.Rows.Add(lstMot[i].IDMOT, lstMot[i].NOME, lstMot[i].FLAGS, !(lstMot[i].FLAGS.Equals("00000001")));
                    tabMot.AcceptChanges();
                }
            }

            if (dadosCnf2.VersaoArquivoCad == 1)
            {
                tabProd.Rows.Clear();
                for (int i = 0; i < lstProd.Count; i++)
                {
                    tabProd.Rows.Add(lstProd[i].CDPRO, lstProd[i].DESC);
                    tabProd.AcceptChanges();
                }
            }

            tabVeic.Rows.Clear();
            for (int i = 0; i < lstVeic.Count; i++)
            {
                // Km values are stored as whole tenths and shown as decimals: a stored 123456
                // appears as 12345.6.
                tabVeic.Rows.Add(lstVeic[i].IDVEIC, lstVeic[i].TAGVEIC, Convert.ToDecimal(lstVeic[i].VMAXKM) / 10, Convert.ToDecimal(lstVeic[i].VMINKM) / 10, 
                    Convert.ToDecimal(lstVeic[i].KM) / 10, lstVeic[i].FLAGS, !(lstVeic[i].FLAGS.Equals("00000001")));
                tabVeic.AcceptChanges();
            }
        }

        /// <summary>
        /// Rebinds the existing DataTables to the grids; Window_Activated calls it once before the
        /// records are loaded, and the UI thread then waits 350 ms.
        /// </summary>
        private void SetDataGrid()
        {
            // As configurações abaixos têm que estarem aqui para o datagrid alocar corretamente os gerenciadores de scroll
            dtGridFunc.DataContext = tabFunc;
            if (dadosCnf2.VersaoArquivoCad == 2) dtGridMot.DataContext = tabMot;
            if (dadosCnf2.VersaoArquivoCad == 1) dtGridProd.DataContext = tabProd;
            dtGridVeic.DataContext = tabVeic;
            Thread.Sleep(350);
        }

        /// <summary>
        /// Replaces the status bar content with the FTP server and user, showing (Nenhum) for an
        /// empty value; it also clears the progress display after a send.
        /// </summary>
        private void SetBarraFTP()
        {
            var strBox = string.Format("Servidor: {0}\nUsuário: {1}", string.IsNullOrEmpty(dadosCnf1.ServidorFTP) ?
                "(Nenhum)" : dadosCnf1.ServidorFTP,
                                              string.IsNullOrEmpty(dadosCnf1.UsuarioFTP) ?
                "(Nenhum)" : dadosCnf1.UsuarioFTP);
            stbStatus.Items.Clear();
            var objLab = new Label { FontSize = 8, HorizontalContentAlignment = HorizontalAlignment.Left, Content = strBox };
            stbStatus.Items.Add(objLab);
        }

        /// <summary>
        /// Shows a message next to an indeterminate progress bar while a file is prepared or sent;
        /// SetBarraFTP restores the normal content.
        /// </summary>
        private void SetBarraStatus(string strMensagem)
        {
            stbStatus.Items.Clear();
            Label objLab = new Label { FontSize = 8, Content = strMensagem };
            stbStatus.Items.Add(objLab);
            ProgressBar objProg = new ProgressBar { Width = 120, Height = 15, IsIndeterminate = true };
            stbStatus.Items.Add(objProg);
        }

        /// <summary>
        /// Moves the grid to the row just appended by btnAdicionar_Click and opens it for editing.
        /// It relies on that row being last, so Rows.Count - 1 is its index; with a single row the
        /// index is 0.
        /// </summary>
        private void AddReg(DataGrid dtGrid)
        {
            var intQtLinhas = ((DataTable)dtGrid.DataContext).Rows.Count - 1;

            // Tem que ser desta forma pois quando a grade estiver vazia não rola de forma normal
            dtGrid.Focus();
            var objDtGridCellInfo = new DataGridCellInfo(dtGrid.Items[intQtLinhas], dtGrid.Columns[0]);
            dtGrid.CurrentCell = objDtGridCellInfo;
            dtGrid.ScrollIntoView(dtGrid.Items[intQtLinhas]);
            // Scrolling goes through the grid template: its first visual child is expected to be a
            // Decorator holding the ScrollViewer, and if either cast fails the extra scroll is
            // skipped.
            var objBorder = VisualTreeHelper.GetChild(dtGrid, 0) as Decorator;
            if (objBorder != null)
            {
                var objScroll = objBorder.Child as ScrollViewer;
                if (objScroll != null) objScroll.ScrollToEnd();
            }
            // After current moves to the last item, BeginEdit opens it; the Tag is then set to
            // Add, overriding the Edit that startGridEditing writes, and txtField_OnLoaded and
            // btnSalvar_Click check for that Add.
            dtGrid.Items.MoveCurrentToLast();
            dtGrid.BeginEdit();

            // Avisa que houve alteração no grid
            startGridEditing();

            // Muda o Tag do grid (diz que uma das opções do grid está sendo usada)
            dtGrid.Tag = "Add";
        } // Fim do método AddReg

        /// <summary>
        /// Switches the buttons into editing mode, leaving only Save and Cancel enabled. The grid
        /// Tag becomes Edit only when empty, so an Add already in progress keeps its mark;
        /// winDtgrid must already be set by ExecuteSelecao.
        /// </summary>
        private void startGridEditing()
        {
            btnAdicionar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnSalvar.IsEnabled = true;
            btnCancelar.IsEnabled = true;
            btnCarregarArquivo.IsEnabled = false;
            btnSalvarArq.IsEnabled = false;
            btnSalvarFtp.IsEnabled = false;

            // Muda o Tag do grid (diz que alguma alteração no grid foi feita - Edit, Add ou Delete)
            if (winDtgrid.Tag == null || string.IsNullOrEmpty(winDtgrid.Tag.ToString()))
                winDtgrid.Tag = "Edit";
        }

        void DefinaOFoco()
        {
            // Tem que ser avançado duas casas para ir para a primeira coluna após o checkbox se foi solicitado um novo registro
            // Se não fossem chamados dois foco_proximo, seria colocado o foco na caixa de texto da coluna 2
            Utils.FocoNoProximo();

            // Tem que ser avançado duas vezes para ir para a primeira caixa de texto
            Utils.FocoNoProximo();
        }

        /// <summary>
        /// Sets the buttons from the grid's Tag: Add or Edit means pending changes, so only Save
        /// and Cancel are enabled; any other value restores browsing mode, with Delete enabled only
        /// when a row is selected and FTP only when PreparaTela stored 1. Tag is read with
        /// ToString, so it must not be null.
        /// </summary>
        private void PreparaBtns(DataGrid dtGrid)
        {
            if (dtGrid.Tag.ToString() == "Add" || dtGrid.Tag.ToString() == "Edit")
            {
                // Altera estado dos botões
                btnAdicionar.IsEnabled = false;
                btnExcluir.IsEnabled = false;
                btnSalvar.IsEnabled = true;
                btnCancelar.IsEnabled = true;
                btnCarregarArquivo.IsEnabled = false;
                btnSalvarArq.IsEnabled = false;
                btnSalvarFtp.IsEnabled = false;
            }
            else
            {
                // Altera estado dos botões
                btnAdicionar.IsEnabled = true;
                btnSalvar.IsEnabled = false;
                btnCancelar.IsEnabled = false;
                btnCarregarArquivo.IsEnabled = true;
                btnSalvarArq.IsEnabled = true;
                btnSalvarFtp.IsEnabled = btnSalvarFtp.Tag.ToString() == "1";
                btnExcluir.IsEnabled = dtGrid.SelectedItem != null;
            }
        } // Fim do PreparaBtns

        /// <summary>
        /// Maps the tab index to the active register: 1 Motorista, 2 Produto, 3 Veiculo, and 0 or
        /// any other value Funcionario. PreparaTela runs first and PreparaBtns then sets the final
        /// button state for the new grid, including the FTP button.
        /// </summary>
        private void ExecuteSelecao(int operacao)
        {
            switch (operacao)
            {
                case 0:
                default:
                    tabAtiva = TabelaAtiva.Funcionario;
                    PreparaTela();
                    PreparaBtns(dtGridFunc);

                    // Armazena variável para poder retornar ao grid depois do AddReg
                    winDtgrid = dtGridFunc;
                    break;
                case 1:
                    tabAtiva = TabelaAtiva.Motorista;
                    PreparaTela();
                    PreparaBtns(dtGridMot);

                    // Armazena variável para poder retornar ao grid depois do AddReg
                    winDtgrid = dtGridMot;
                    break;
                case 2:
                    tabAtiva = TabelaAtiva.Produto;
                    PreparaTela();
                    PreparaBtns(dtGridProd);

                    // Armazena variável para poder retornar ao grid depois do AddReg
                    winDtgrid = dtGridProd;
                    break;
                case 3:
                    tabAtiva = TabelaAtiva.Veiculo;
                    PreparaTela();
                    PreparaBtns(dtGridVeic);

                    // Armazena variável para poder retornar ao grid depois do AddReg
                    winDtgrid = dtGridVeic;
                    break;
            }
        } // Fim do método ExecuteSelecao
        #endregion

        #region "Eventos"
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        } // Fim do Window_Loaded

        /// <summary>
        /// Binds the grids, loads the records and fills the FTP status bar on the first activation
        /// only; later activations do nothing.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (bPriVez)
            {
                bPriVez = false;

                // Inicia datagrids
                SetDataGrid();

                // Carrega registros
                CarregaRegistros();

                // Preenche status bar do FTP
                SetBarraFTP();
            }
        } // Fim do Window_Activated

        /// <summary>
        /// Appends a blank row to the active table, with empty strings, false for OPCAO1 and 0 for
        /// the km columns, then hands it to AddReg. The new row is in Added state, which
        /// btnSalvar_Click turns into an insert.
        /// </summary>
        private void btnAdicionar_Click(object sender, RoutedEventArgs e)
        {
            switch (tabAtiva)
            {
                case TabelaAtiva.Funcionario:
                    ((DataTable)dtGridFunc.DataContext).Rows.Add("", "", "", false);
                    AddReg(dtGridFunc);
                    break;
                case TabelaAtiva.Motorista:
                    ((DataTable)dtGridMot.DataContext).Rows.Add("", "", "", false);
                    AddReg(dtGridMot);
                    break;
                case TabelaAtiva.Produto:
                    ((DataTable)dtGridProd.DataContext).Rows.Add("", "");
                    AddReg(dtGridProd);
                    break;
                case TabelaAtiva.Veiculo:
                    ((DataTable)dtGridVeic.DataContext).Rows.Add("", "", 0, 0, 0, "", false);
                    AddReg(dtGridVeic);
                    break;
            }
            // Focus returns to the active grid so the new row can take input.
            winDtgrid.Focus();
        } // Fim do Evento btnAdicionar_Click

        /// <summary>
        /// Discards every pending change of the active table: RejectChanges removes Added rows and
        /// restores modified ones, and clearing the Tag ends the Add or Edit mode before the
        /// buttons return to browsing state with Delete off.
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DataRowView linha;
            switch (tabAtiva)
            {
                case TabelaAtiva.Funcionario:
                    linha = (DataRowView)dtGridFunc.SelectedItem;
                    ((DataTable)dtGridFunc.DataContext).RejectChanges();
                    dtGridFunc.CancelEdit();
                    dtGridFunc.Tag = "";
                    break;
                case TabelaAtiva.Motorista:
                    linha = (DataRowView)dtGridMot.SelectedItem;
                    ((DataTable)dtGridMot.DataContext).RejectChanges();
                    dtGridMot.CancelEdit();
                    dtGridMot.Tag = "";
                    break;
                case TabelaAtiva.Produto:
                    linha = (DataRowView)dtGridProd.SelectedItem;
                    ((DataTable)dtGridProd.DataContext).RejectChanges();
                    dtGridProd.CancelEdit();
                    dtGridProd.Tag = "";
                    break;
                case TabelaAtiva.Veiculo:
                    linha = (DataRowView)dtGridVeic.SelectedItem;
                    ((DataTable)dtGridVeic.DataContext).RejectChanges();
                    dtGridVeic.CancelEdit();
                    dtGridVeic.Tag = "";
                    break;
            }

            btnAdicionar.IsEnabled = true;
            btnExcluir.IsEnabled = false;
            btnSalvar.IsEnabled = false;
            btnCancelar.IsEnabled = false;
            btnCarregarArquivo.IsEnabled = true;
            btnSalvarArq.IsEnabled = true;
            btnSalvarFtp.IsEnabled = btnSalvarFtp.Tag.ToString() == "1";
        } // Fim do Evento btnCancelar_Click

        /// <summary>
        /// Writes each changed row of the active grid to the database: Added rows are inserted,
        /// other changed rows updated under their original key, so an identifier can be renamed. A
        /// successful row is accepted at once; a validation failure returns with the remaining rows
        /// still pending, and a database failure stops the loop. After a new row is saved, the Add
        /// button is clicked again to open another blank row.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            DataRowView dr;
            string strIdentificacao, strNome;
            // Starts true so a save with no changed row counts as success.
            bool bRetornoInsert = true;
            // Read before the loop, since each successful row clears the grid Tag.
            bool bTipoAdicao = winDtgrid.Tag.ToString().Equals("Add");
            bool bAtualizado = false;

            switch (tabAtiva)
            {
                case TabelaAtiva.Funcionario:
                    // Edição de registros

                    // Para cada registro do grid
                    foreach (var tmp in dtGridFunc.Items)
                    {
                        dr = (DataRowView)tmp;

                        // Se o registro atual não foi alterado em relação ao banco
                        if (dr.Row.RowState == DataRowState.Unchanged)
                            continue;

                        // The original identifier is the key for an update; Added rows have no
                        // Original version, so their key stays empty and they take the insert
                        // branch.
                        string strAntIdentificacao = "";
                        if (dr.Row.HasVersion(DataRowVersion.Original) && dr.Row["IDFUNC", DataRowVersion.Original] != null)
                            strAntIdentificacao = dr.Row["IDFUNC", DataRowVersion.Original].ToString();

                        // Pega valores dos campos
                        strIdentificacao = dr.Row["IDFUNC"].ToString().Trim();
                        strNome = dr.Row["NOME"].ToString().Trim();

                        // A blank identifier or name stops the whole save with a warning; rows
                        // saved before this one stay saved and accepted.
                        if (string.IsNullOrEmpty(strIdentificacao) || string.IsNullOrEmpty(strNome))
                        {
                            MessageBox.Show("Necessário informar IDENTIFICAÇÃO e NOME.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // A checked OPCAO1 is stored as 00000000 and an unchecked one as 00000001,
                        // the inverse of ListarRegs.
                        if (dr.Row.RowState == DataRowState.Added)
                        {
                            bRetornoInsert = dtSqlFrota.InsertRegistro(new TabFuncionario
                            {
                                IDFUNC = strIdentificacao,
                                NOME = strNome,
                                FLAGS = dr.Row["OPCAO1"].ToString() == "True" ? "00000000" : "00000001"
                            });
                        }
                        else
                        {
                            bRetornoInsert = dtSqlFrota.UpdateRegistro(strAntIdentificacao, new TabFuncionario
                            {
                                IDFUNC = strIdentificacao,
                                NOME = strNome,
                                FLAGS = dr.Row["OPCAO1"].ToString() == "True" ? "00000000" : "00000001"
                            });
                        } // Fim do if (dtgGrid.RowState == DataRowState.Added)

                        // Se tem pelo menos um registro atualizado, marca para fazer o Commit
                        if (bRetornoInsert) bAtualizado = true;
                        else break;

                        // Accepting the row marks it Unchanged so a later save does not send it
                        // again.
                        dr.Row.AcceptChanges();
                        dtGridFunc.Tag = "";
                    }
                    break;
                case TabelaAtiva.Motorista:
                    // Edição de registros

                    // Para cada registro do grid
                    foreach (var tmp in dtGridMot.Items)
                    {
                        dr = (DataRowView)tmp;

                        // Se o registro atual não foi alterado em relação ao banco
                        if (dr.Row.RowState == DataRowState.Unchanged)
                            continue;

                        string strAntIdentificacao = "";
                        if (dr.Row.HasVersion(DataRowVersion.Original) && dr.Row["IDMOT", DataRowVersion.Original] != null)
                            strAntIdentificacao = dr.Row["IDMOT", DataRowVersion.Original].ToString();

                        // Pega valores dos campos
                        strIdentificacao = dr.Row["IDMOT"].ToString().Trim();
                        strNome = dr.Row["NOME"].ToString().Trim();

                        if (string.IsNullOrEmpty(strIdentificacao) || string.IsNullOrEmpty(strNome))
                        {
                            MessageBox.Show("Necessário informar IDENTIFICAÇÃO e NOME.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        if (dr.Row.RowState == DataRowState.Added)
                        {
                            bRetornoInsert = dtSqlFrota.InsertRegistro(new TabMotorista
                            {
                                IDMOT = strIdentificacao,
                                NOME = strNome,
                                FLAGS = dr.Row["OPCAO1"].ToString() == "True" ? "00000000" : "00000001"
                            });
                        }
                        else
                        {
                            bRetornoInsert = dtSqlFrota.UpdateRegistro(strAntIdentificacao, new TabMotorista
                            {
                                IDMOT = strIdentificacao,
                                NOME = strNome,
                                FLAGS = dr.Row["OPCAO1"].ToString() == "True" ? "00000000" : "00000001"
                            });
                        } // Fim do if (dtgGrid.RowState == DataRowState.Added)

                        // Se tem pelo menos um registro atualizado, marca para fazer o Commit
                        if (bRetornoInsert) bAtualizado = true;
                        else break;

                        dr.Row.AcceptChanges();
                        dtGridMot.Tag = "";
                    }
                    break;
                case TabelaAtiva.Produto:
                    // Edição de registros

                    // Para cada registro do grid
                    foreach (var tmp in dtGridProd.Items)
                    {
                        dr = (DataRowView)tmp;

                        // Se o registro atual não foi alterado em relação ao banco
                        if (dr.Row.RowState == DataRowState.Unchanged)
                            continue;

                        string strAntIdentificacao = "";
                        if (dr.Row.HasVersion(DataRowVersion.Original) && dr.Row["CDPRO", DataRowVersion.Original] != null)
                            strAntIdentificacao = dr.Row["CDPRO", DataRowVersion.Original].ToString();

                        // Pega valores dos campos
                        strIdentificacao = dr.Row["CDPRO"].ToString().Trim();
                        strNome = dr.Row["DESC"].ToString().Trim();

                        if (string.IsNullOrEmpty(strIdentificacao) || string.IsNullOrEmpty(strNome))
                        {
                            MessageBox.Show("Necessário informar CÓDIGO e DESCRIÇÃO.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        if (dr.Row.RowState == DataRowState.Added)
                        {
                            bRetornoInsert = dtSqlFrota.InsertRegistro(new TabProduto
                            {
                                CDPRO = strIdentificacao,
                                DESC = strNome
                            });
                        }
                        else
                        {
                            bRetornoInsert = dtSqlFrota.UpdateRegistro(strAntIdentificacao, new TabProduto
                            {
                                CDPRO = strIdentificacao,
                                DESC = strNome
                            });
                        } // Fim do if (dtgGrid.RowState == DataRowState.Added)

                        // Se tem pelo menos um registro atualizado, marca para fazer o Commit
                        if (bRetornoInsert) bAtualizado = true;
                        else break;

                        dr.Row.AcceptChanges();
                        dtGridProd.Tag = "";
                    }
                    break;
                case TabelaAtiva.Veiculo:
                    // Edição de registros

                    // Para cada registro do grid
                    foreach (var tmp in dtGridVeic.Items)
                    {
                        dr = (DataRowView)tmp;

                        // Se o registro atual não foi alterado em relação ao banco
                        if (dr.Row.RowState == DataRowState.Unchanged)
                            continue;

                        string strAntIdentificacao = "";
                        if (dr.Row.HasVersion(DataRowVersion.Original) && dr.Row["IDVEIC", DataRowVersion.Original] != null)
                            strAntIdentificacao = dr.Row["IDVEIC", DataRowVersion.Original].ToString();

                        // Pega valores dos campos
                        strIdentificacao = dr.Row["IDVEIC"].ToString().Trim();

                        // Km values apply only in version 2; in version 1 they are stored as 0.
                        double decVMAXKM = 0;
                        double decVMINKM = 0;
                        double decKM = 0;
                        if (dadosCnf2.VersaoArquivoCad == 2)
                        {
                            decVMAXKM = Convert.ToDouble(dr.Row["VMAXKM"]);
                            decVMINKM = Convert.ToDouble(dr.Row["VMINKM"]);
                            decKM = Convert.ToDouble(dr.Row["KM"]);

                            // Each value must lie between 0 and 99999999.9 so that its value in
                            // tenths fits an Int32: 99999999.9 × 10 = 999999999.
                            if (decVMAXKM < 0.0 || decVMAXKM > 99999999.9 || decVMINKM < 0.0 || decVMINKM > 99999999.9 || decKM < 0 || decKM > 99999999.9)
                            {
                                MessageBox.Show("Valores Km inválidos.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }

                        if (string.IsNullOrEmpty(strIdentificacao))
                        {
                            MessageBox.Show("Necessário informar PLACA OU PREFIXO.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        if (dr.Row.RowState == DataRowState.Added)
                        {
                            // Km values are stored as whole tenths: 1234.56 becomes 12345.6 and
                            // Convert.ToInt32 rounds it to 12346. TAGVEIC is stored as typed, with
                            // no trimming and no required check.
                            bRetornoInsert = dtSqlFrota.InsertRegistro(new TabVeiculo
                            {
                                IDVEIC = strIdentificacao,
                                TAGVEIC = dr.Row["TAGVEIC"].ToString(),
                                VMAXKM = Convert.ToInt32(decVMAXKM * 10),
                                VMINKM = Convert.ToInt32(decVMINKM * 10),
                                KM = Convert.ToInt32(decKM * 10),
                                FLAGS = dr.Row["OPCAO1"].ToString() == "True" ? "00000000" : "00000001"
                            });
                        }
                        else
                        {
                            bRetornoInsert = dtSqlFrota.UpdateRegistro(strAntIdentificacao, new TabVeiculo
                            {
                                IDVEIC = strIdentificacao,
                                TAGVEIC = dr.Row["TAGVEIC"].ToString(),
                                VMAXKM = Convert.ToInt32(decVMAXKM * 10),
                                VMINKM = Convert.ToInt32(decVMINKM * 10),
                                KM = Convert.ToInt32(decKM * 10),
                                FLAGS = dr.Row["OPCAO1"].ToString() == "True" ? "00000000" : "00000001"
                            });
                        } // Fim do if (dtgGrid.RowState == DataRowState.Added)

                        // Se tem pelo menos um registro atualizado, marca para fazer o Commit
                        if (bRetornoInsert) bAtualizado = true;
                        else break;

                        dr.Row.AcceptChanges();
                        dtGridVeic.Tag = "";
                    }
                    break;
            }

            // Saving stops at the first row that fails, so its result is the one checked here.
            if (!bRetornoInsert)
            {
                MessageBox.Show("Não foi possível salvar o registro. Verifique se os valores não estão repetidos!", "Atenção",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // CommitEdit closes the grid's pending cell or row edit once at least one row was
                // written.
                if (bAtualizado) winDtgrid.CommitEdit();

                btnAdicionar.IsEnabled = true;
                btnExcluir.IsEnabled = false;
                btnSalvar.IsEnabled = false;
                btnCancelar.IsEnabled = false;
                btnCarregarArquivo.IsEnabled = true;
                btnSalvarArq.IsEnabled = true;
                btnSalvarFtp.IsEnabled = btnSalvarFtp.Tag.ToString() == "1";

                // When the saved row was a new one, raising Click on btnAdicionar opens another
                // blank row right away.
                if (bTipoAdicao) btnAdicionar.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));   // Chama o método
            } // Fim do if (!bRetornoInsert)
        } // Fim do Evento btnSalvar_Click

        /// <summary>
        /// Any key released in a numeric cell puts the window into editing mode.
        /// </summary>
        private void TxtNumero_OnKeyUp(object sender, KeyEventArgs e)
        {
            startGridEditing();
        } // Fim do evento TxtNumero_OnKeyUp

        private void txtField_OnKeyUp(object sender, KeyEventArgs e)
        {
            startGridEditing();
        }

        /// <summary>
        /// Enter is handled here instead of by the grid: in the last column by display order it
        /// moves focus to Save, elsewhere it advances focus twice. CurrentColumn must be set, as it
        /// is while a cell is being edited.
        /// </summary>
        private void txtField_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                var intIdxColuna = winDtgrid.CurrentColumn.DisplayIndex;
                if ((intIdxColuna + 1) == winDtgrid.Columns.Count)
                {
                    // Passa para o botão de salvar o registro
                    btnSalvar.Focus();
                }
                else
                {
                    // Tem que ser avançado duas vezes para ir para a próxima caixa de texto
                    Utils.FocoNoProximo();

                    // Tem que ser avançado duas vezes para ir para a primeira caixa de texto
                    Utils.FocoNoProximo();
                }
            }
        } // Fim do txtField_OnKeyDown

        private void txtNumero_GotFocus(object sender, RoutedEventArgs e)
        {
        } // Fim do método txtNumero_GotFocus

        private void TxtNumero_OnLoaded(object sender, RoutedEventArgs e)
        {
        } // Fim do Evento txtNumero_OnLoaded

        /// <summary>
        /// Same Enter handling as txtField_OnKeyDown, but focus advances through
        /// Utils.Controls_KeyDown, which gets the same key event both times.
        /// </summary>
        private void txtNumero_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                var intIdxColuna = winDtgrid.CurrentColumn.DisplayIndex;
                if ((intIdxColuna + 1) == winDtgrid.Columns.Count)
                {
                    // Passa para o botão de salvar o registro
                    btnSalvar.Focus();
                }
                else
                {
                    // Tem que ser avançado duas vezes para ir para a próxima caixa de texto
                    Utils.Controls_KeyDown(sender, e);

                    // Tem que ser avançado duas vezes para ir para a primeira caixa de texto
                    Utils.Controls_KeyDown(sender, e);
                }
            }
        } // Fim do evento txtNumero_KeyDown

        /// <summary>
        /// While a row is being added, the text box that finishes loading takes focus, but only
        /// once the first column of the current item has produced its content.
        /// </summary>
        private void txtField_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Coloca o foco no campo quando a célula surge em um novo registro
            if (winDtgrid.Tag.ToString().Equals("Add"))
            {
                var objCelula = winDtgrid.Columns[0].GetCellContent(winDtgrid.CurrentItem);
                if (objCelula != null)
                {
                    var objCmp = sender as Control;
                    objCmp.Focus();
                }
            }
        } // Fim do txtField_OnLoaded

        /// <summary>
        /// Blocks any typed text that does not parse as an integer in the current culture, so
        /// digits pass while letters or a lone separator such as ',' are rejected.
        /// </summary>
        private void txtNumero_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            int result;
            e.Handled = !int.TryParse(e.Text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out result);
        } // Fim do txtNumero_PreviewTextInput

        /// <summary>
        /// Deletes the selected row of the active register after confirmation. The database delete
        /// runs first with the row's key; only when it succeeds is the row deleted and accepted,
        /// which detaches it from the table instead of leaving it in Deleted state for a later
        /// save.
        /// </summary>
        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            DataRowView linha;
            switch (tabAtiva)
            {
                case TabelaAtiva.Funcionario:
                    if (dtGridFunc.SelectedItem != null)
                    {
                        linha = (DataRowView)dtGridFunc.SelectedItem;
                        if (MessageBox.Show("Confirma exclusão deste registro?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                                MessageBoxResult.Yes)
                        {
                            // Exclui no Sql também
                            if (dtSqlFrota.DeleteFuncionario(linha.Row["IDFUNC"].ToString()))
                            {
                                // Exclui na colecação também
                                linha.Row.Delete();
                                linha.Row.AcceptChanges();
                                dtGridFunc.UpdateLayout();
                            }
                        }
                    }
                    break;
                case TabelaAtiva.Motorista:
                    if (dtGridMot.SelectedItem != null)
                    {
                        linha = (DataRowView)dtGridMot.SelectedItem;
                        if (MessageBox.Show("Confirma exclusão deste registro?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                                MessageBoxResult.Yes)
                        {
                            // Exclui no Sql também
                            if (dtSqlFrota.DeleteMotorista(linha.Row["IDMOT"].ToString()))
                            {
                                // Exclui na colecação também
                                linha.Row.Delete();
                                linha.Row.AcceptChanges();
                                dtGridMot.UpdateLayout();
                            }
                        }
                    }
                    break;
                case TabelaAtiva.Produto:
                    if (dtGridProd.SelectedItem != null)
                    {
                        linha = (DataRowView)dtGridProd.SelectedItem;
                        if (MessageBox.Show("Confirma exclusão deste registro?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                                MessageBoxResult.Yes)
                        {
                            // Exclui no Sql também
                            if (dtSqlFrota.DeleteProduto(linha.Row["CDPRO"].ToString()))
                            {
                                // Exclui na colecação também
                                linha.Row.Delete();
                                linha.Row.AcceptChanges();
                                dtGridProd.UpdateLayout();
                            }
                        }
                    }
                    break;
                case TabelaAtiva.Veiculo:
                    if (dtGridVeic.SelectedItem != null)
                    {
                        linha = (DataRowView)dtGridVeic.SelectedItem;
                        if (MessageBox.Show("Confirma exclusão deste registro?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                                MessageBoxResult.Yes)
                        {
                            // Exclui no Sql também
                            if (dtSqlFrota.DeleteVeiculo(linha.Row["IDVEIC"].ToString()))
                            {
                                // Exclui na colecação também
                                linha.Row.Delete();
                                linha.Row.AcceptChanges();
                                dtGridVeic.UpdateLayout();
                            }
                        }
                    }
                    break;
            }
        } // Fim do Evento btnExcluir_Click

        /// <summary>
        /// Keeps Delete in step with the grid selection: enabled while a row is selected, disabled
        /// otherwise.
        /// </summary>
        private void dtGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dtgrid = sender as DataGrid;
            if (dtgrid.SelectedItem != null)
            {
                btnExcluir.IsEnabled = true;
            }
            else
            {
                btnExcluir.IsEnabled = false;
            }
        }

        /// <summary>
        /// Generates the .hir file of the active register from fresh database data, stores its
        /// local path and fixed name in fileToFtp and fileName, and starts a worker to upload it.
        /// If generation fails, the status bar is restored and nothing is sent.
        /// </summary>
        private void btnSalvarFtp_Click(object sender, RoutedEventArgs e)
        {
            hiroData = new HiroFileData();
            hiroData.VersaoArquivo = dadosCnf2.VersaoArquivoCad;
            switch (tabAtiva)
            {
                case TabelaAtiva.Funcionario:
                    lstFunc = dtSqlFrota.GetFuncionarios();
                    SetBarraStatus("Preparando...");
                    if (hiroData.GenerateFileHiro(lstFunc))
                    {
                        fileToFtp = hiroData.fileCreated;
                        fileName = "funcionarios.hir";
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        MessageBox.Show(@"Não foi possível criar arquivo para envio.", @"Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                        SetBarraFTP();
                        return;
                    }
                    break;
                case TabelaAtiva.Motorista:
                    lstMot = dtSqlFrota.GetMotoristas();
                    SetBarraStatus("Preparando...");
                    if (hiroData.GenerateFileHiro(lstMot))
                    {
                        fileToFtp = hiroData.fileCreated;
                        fileName = "motoristas.hir";
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        MessageBox.Show(@"Não foi possível criar arquivo para envio.", @"Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                        SetBarraFTP();
                        return;
                    }
                    break;
                case TabelaAtiva.Produto:
                    lstProd = dtSqlFrota.GetProdutos();
                    SetBarraStatus("Preparando...");
                    if (hiroData.GenerateFileHiro(lstProd))
                    {
                        fileToFtp = hiroData.fileCreated;
                        fileName = "produtos.hir";
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        MessageBox.Show(@"Não foi possível criar arquivo para envio.", @"Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                        SetBarraFTP();
                        return;
                    }
                    break;
                case TabelaAtiva.Veiculo:
                    lstVeic = dtSqlFrota.GetVeiculos();
                    SetBarraStatus("Preparando...");
                    if (hiroData.GenerateFileHiro(lstVeic))
                    {
                        fileToFtp = hiroData.fileCreated;
                        fileName = "veiculos.hir";
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        MessageBox.Show(@"Não foi possível criar arquivo para envio.", @"Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                        SetBarraFTP();
                        return;
                    }
                    break;
            }
            
            // Envia em threads
            SetBarraStatus("Enviando FTP...");
            // The worker reads fileName and fileToFtp set above; its completed handler restores
            // the FTP status bar.
            worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += worker_EnviarFTP;
            worker.RunWorkerCompleted += worker_EnviarFTPCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Dispatcher.Invoke called from the UI thread runs ImportarArquivo synchronously.
        /// </summary>
        private void btnCarregarArquivo_Click(object sender, RoutedEventArgs e)
        {
            var objExport = new importarArquivo(ImportarArquivo);
            Dispatcher.Invoke(objExport, null);
        }

        private void btnSalvarArq_Click(object sender, RoutedEventArgs e)
        {
            ExportarArquivo();
        }
        #endregion

        #region Threading
        /// <summary>
        /// Runs on a worker thread: connects with the FTP settings from dadosCnf1, uploads
        /// fileToFtp under fileName and disconnects after the attempt, reporting each outcome in a
        /// message box shown from this thread.
        /// </summary>
        void worker_EnviarFTP(object sender, DoWorkEventArgs e)
        {
            var objFtp = new ftpTransfers(dadosCnf1.ServidorFTP, dadosCnf1.PortaFTP, dadosCnf1.UsuarioFTP, dadosCnf1.SenhaFTP);
            if (objFtp.Connect())
            {
                if (objFtp.SendFile(fileName, fileToFtp))
                {
                    objFtp.Disconnect();
                    MessageBox.Show(@"Arquivo enviado para FTP com sucesso.", @"FTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    objFtp.Disconnect();
                    MessageBox.Show(@"Não foi possível enviar arquivo para FTP.", @"Atenção", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show(@"Não foi possível conectar ao servidor FTP '" + dadosCnf1.ServidorFTP + @"'", @"Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, the UI thread here, so the
        /// status bar can be reset directly.
        /// </summary>
        void worker_EnviarFTPCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetBarraFTP();
        }
        #endregion

        /// <summary>
        /// Ticking the option checkbox counts as an edit and enables Save and Cancel.
        /// </summary>
        private void cbOpcao1_Click(object sender, RoutedEventArgs e)
        {
            startGridEditing();
        }

        /// <summary>
        /// A tab change selects the register and grid that the other handlers act on.
        /// </summary>
        private void tbcOpcoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ExecuteSelecao(tbcOpcoes.SelectedIndex);
        }
    }
}
