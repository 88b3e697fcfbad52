/*
 * Shows and edits the application's settings in four groups: fuel-record file output, startup
 * behaviour, password, and integrations. Each group has its own save and cancel buttons. A cancel
 * button calls CarregarConfiguracoes with only its own group's flag set, which reloads that group
 * from the registry through Principal into the controls. A save button copies the group's control
 * values onto the Principal object, then calls SetConfiguracoesNoRegistro with the same flag
 * position. The first load does not happen in the constructor. Window_Loaded minimizes the window,
 * and the first StateChanged that follows loads every group and then restores the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime;
using System.Security.Cryptography;
using FensaZo.Classes;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interação lógica para WinConfiguracoes.xaml
    /// </summary>
    public partial class WinConfiguracoes : Window
    {
        /// <summary>
        /// Object from Principal.Current that every handler reads and writes directly. A property
        /// set before a failed registry write stays set on it.
        /// </summary>
        private Principal principal;
        /// <summary>
        /// Used only to build error text for exceptions whose message does not already contain
        /// "Erro:".
        /// </summary>
        private Operacoes.Classes.Operacao operacoes;
        /// <summary>
        /// True from Window_Loaded until the first Window_StateChanged. This makes the full
        /// settings load run once.
        /// </summary>
        private bool bPriVez;

        public WinConfiguracoes()
        {
            // InitializeComponent must run first, because the control fields used by every handler
            // are created by it.
            this.InitializeComponent();

            this.principal = Principal.Current;
            this.operacoes = new Operacoes.Classes.Operacao();
        }


        /// <summary>
        /// The six flags follow the same order as the Principal registry methods: file, startup,
        /// password, integration, the HiroFrota value, and thousand adjustment. Principal is asked
        /// to read only the flagged values, and only the flagged groups' controls are refreshed.
        /// Controls of groups that are not flagged keep any unsaved edits. Failures are rethrown as
        /// a plain Exception carrying the formatted message, so every caller shows it in its own
        /// dialog.
        /// </summary>
        private void CarregarConfiguracoes(bool blnArquivo, bool blnInicializacao, bool blnPass, bool bIntegracao, bool bHiroFrota, bool bAjusteMilhar)
        {
            try
            {
                // The registry must be read before the control assignments below, which take their
                // values from the Principal properties this call fills.
                this.principal.GetConfiguracoesDoRegistro(blnArquivo, blnInicializacao, blnPass, bIntegracao, bHiroFrota, bAjusteMilhar);

                //  Registro de Abastecimento em Arquivo
                //
                if (blnArquivo)
                {
                    // Setting IsChecked from code raises the control's Checked or Unchecked events
                    // just as a click does.
                    this.chbGravarAbastecimentos.IsChecked = this.principal.GravarEmArquivo;
                    this.cmbModeloDeArquivo.Text = this.principal.NomeArquivo;
                    this.txtCaminhoDoArquivo.Text = this.principal.DiretorioArquivo;
                }

                //  Iniciar com o Windows...
                //
                if (blnInicializacao)
                {
                    // Assigning this raises chbIniciarComWindows_Checked or
                    // chbIniciarComWindows_Unchecked when the value changes. The Unchecked handler
                    // also clears chbCarregarMapa.
                    this.chbIniciarComWindows.IsChecked = this.principal.IniciarComWindows;
                    // If the value is null or false, the map option stays disabled, so it can only
                    // be turned on while startup with Windows is checked.
                    if (this.chbIniciarComWindows.IsChecked == true)
                    {
                        // The map option is filled only on this branch. On the other branch it
                        // keeps whatever state it already had or the Unchecked handler gave it.
                        this.chbCarregarMapa.IsChecked = this.principal.CarregarMapaDeBombas;
                        this.chbCarregarMapa.IsEnabled = true;
                    }
                    else
                    {
                        this.chbIniciarComWindows.IsChecked = false;
                        this.chbCarregarMapa.IsEnabled = false;
                    }
                    this.chbMinimizarAutomatico.IsChecked = this.principal.MinimizarAutomatico;
                    this.chbConectarIniciar.IsChecked = this.principal.ConectaIniciar;
                }

                // isMaster must be set before the first state change. If it is false, the password
                // controls are never filled and keep their initial values.
                if (blnPass && isMaster)
                {
                    // When the default password is in use, the new-password box and its label are
                    // disabled. The same rule is kept by chbPassDefault_Checked and
                    // chbPassDefault_Unchecked.
                    bool newPass = this.principal.Pass_Default;
                    this.chbPassDefault.IsChecked = newPass;
                    this.txtNewPassword.IsEnabled = !newPass;
                    this.lblNewPassword.IsEnabled = !newPass;
                }

                if (bIntegracao)
                {
                    bool bIntegraMedidor = this.principal.IntegrarMedidorTanque;
                    this.chbIntegraMedidor.IsChecked = bIntegraMedidor;
                }

                // The HiroFrota flag is passed to the registry read above, but no control is
                // refreshed from it here.
                if (bAjusteMilhar)
                {
                    bool habilitaMilhar = this.principal.HabAjusteMilhar;
                    this.chbAjusteMilhar.IsChecked = habilitaMilhar;
                }

                // The version label and combo box are hidden again on every load, whichever groups
                // were reloaded.
                this.lblVersaoCad.Visibility = Visibility.Hidden;
                this.cbVersaoCad.Visibility = Visibility.Hidden;
 
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;
                // A message that already contains "Erro:" is treated as formatted and passed on
                // unchanged, so nested calls do not wrap it twice.
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao carregar configurações", this.GetType().Namespace, this.GetType().ToString(), "CarregarConfiguracoes");
                }
                // Only the message text is kept, not the original exception.
                throw new Exception(Mensagem);
            }
        }

        /// <summary>
        /// Set by the code that opens the window. It controls whether the password group is loaded
        /// and whether it stays enabled.
        /// </summary>
        public bool isMaster
        {
            set;
            get;
        }

        /// <summary>
        /// No settings are read here. Minimizing the window raises StateChanged, and that handler
        /// does the first load.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                bPriVez = true;
                this.lblVersaoCad.Visibility = Visibility.Hidden;
                this.cbVersaoCad.Visibility = Visibility.Hidden;

                // This change of state is what triggers the deferred full load in
                // Window_StateChanged.
                this.WindowState = System.Windows.WindowState.Minimized;
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao carregar janela", this.GetType().Namespace, this.GetType().ToString(), "Window_Loaded");
                }

                MessageBox.Show(Mensagem, "Carregar janela", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles every change of window state, not only the first one.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            try
            {
                // The flag is cleared before loading. Even if CarregarConfiguracoes throws, the
                // full load is not tried again on later state changes.
                if (bPriVez)
                {
                    bPriVez = false;
                    // All six flags are true, so every group is filled in one registry read.
                    this.CarregarConfiguracoes(true, true, true, true, true, true);

                    if (!isMaster)
                    {
                        // For non-master users, the whole password group box is disabled after
                        // loading.
                        this.grbPassword.IsEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao carregar janela", this.GetType().Namespace, this.GetType().ToString(), "Window_Activated");
                }

                MessageBox.Show(Mensagem, "Carregar janela", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This runs on every state change, so a minimized or maximized window is set back
                // to Normal. Setting it here raises StateChanged again, but bPriVez is already
                // false, so nothing reloads.
                this.WindowState = System.Windows.WindowState.Normal;
            }
        }

        /// <summary>
        /// Throws away unsaved edits in the file group by reloading only that group from the
        /// registry.
        /// </summary>
        private void btnCancelarOpcoesArquivo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.CarregarConfiguracoes(true, false, false, false, false, false);
            }
            catch (Exception ex)
            {
                string Mensagem = "";
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao cancelar configurações", 
                                                                this.GetType().Namespace, 
                                                                this.GetType().ToString(), 
                                                                "btnCancelarOpcoesArquivo_Click");
                }
                MessageBox.Show(Mensagem, "Cancelar configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }

        /// <summary>
        /// The Principal properties are assigned before the registry write. If the write fails, the
        /// new values remain on the Principal object but are not persisted.
        /// </summary>
        private void btnSalvarOpcoesArquivo_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // Comparing to true turns a null (indeterminate) checkbox state into false.
                this.principal.GravarEmArquivo = this.chbGravarAbastecimentos.IsChecked == true;
                this.principal.NomeArquivo = this.cmbModeloDeArquivo.Text;
                this.principal.DiretorioArquivo = this.txtCaminhoDoArquivo.Text;

                // Only the file flag is set, so only these three values are written.
                this.principal.SetConfiguracoesNoRegistro(true, false, false, false, false, false);

                MessageBox.Show("Configuração salva com sucesso.", "Configurar opção de arquivo de abastecimento", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;

                // On failure, a generic error dialog is shown first, followed by a second dialog
                // with the detailed message. All the save handlers below follow this pattern.
                MessageBox.Show("Erro ao salvar as configurações.", 
                                "Configurar opção de arquivo de abastecimento", 
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao salvar os dados de registro de abastecimento em arquivo", 
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "btnSalvarOpcoesArquivo_Click");
                }
                MessageBox.Show(Mensagem, "Salvar dados de registro de abastecimento em arquivo", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Fills the path text box only. The path is not persisted until the file group's save
        /// button is clicked.
        /// </summary>
        private void btnCaminhoDoArquivo_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog objBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();

            try
            {
                // The description shows the file model currently typed or selected in the combo
                // box.
                objBrowserDialog.Description = string.Format("Selecione o local onde deseja salvar o arquivo {0}", this.cmbModeloDeArquivo.Text);
                objBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
                System.Windows.Forms.DialogResult result = objBrowserDialog.ShowDialog();

                // A cancelled dialog leaves the existing path unchanged.
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    txtCaminhoDoArquivo.Text = objBrowserDialog.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;

                MessageBox.Show("Erro ao salvar as configurações.", 
                                "Configurar opção de arquivo de abastecimento", 
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao selecionar o caminho onde o arquivo deve ser salvo", 
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "btnCaminhoDoArquivo_Click");
                }
                MessageBox.Show(Mensagem, "Selecionar caminho do arquivo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }

        /// <summary>
        /// Raised on a user click and also when CarregarConfiguracoes assigns true to the startup
        /// checkbox.
        /// </summary>
        private void chbIniciarComWindows_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                this.chbCarregarMapa.IsEnabled = true;
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;

                MessageBox.Show("Erro ao salvar as configurações.", 
                                "Configurar inicialização com windows", 
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao selecionar a opção de iniciar com o windows", 
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "chbIniciarComWindows_Checked");
                }
                MessageBox.Show(Mensagem, "Iniciar com o Windows", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clearing the map option along with disabling it means a save while startup is off always
        /// writes CarregarMapaDeBombas as false.
        /// </summary>
        private void chbIniciarComWindows_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                this.chbCarregarMapa.IsEnabled = false;
                this.chbCarregarMapa.IsChecked = false;
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;

                MessageBox.Show("Erro ao salvar as configurações.", 
                                "Configurar inicialização com windows", 
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao selecionar a opção de iniciar com o windows", 
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "chbIniciarComWindows_Checked");
                }
                MessageBox.Show(Mensagem, "Iniciar com o Windows", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reloads only the startup group, which also raises the Checked or Unchecked handlers
        /// above if the startup value changes.
        /// </summary>
        private void btnCancelarOpcoesInicializacao_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.CarregarConfiguracoes(false, true, false, false, false, false);
            }
            catch (Exception ex)
            {
                string Mensagem = "";
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao cancelar configurações", 
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "btnCancelarOpcoesInicializacao_Click");
                }
                MessageBox.Show(Mensagem, "Cancelar configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// GetValueOrDefault maps a null checkbox state to false for each of the four startup
        /// values.
        /// </summary>
        private void btnSalvarOpcoesInicializacao_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.principal.IniciarComWindows = this.chbIniciarComWindows.IsChecked.GetValueOrDefault();
                this.principal.CarregarMapaDeBombas = this.chbCarregarMapa.IsChecked.GetValueOrDefault();
                this.principal.MinimizarAutomatico = this.chbMinimizarAutomatico.IsChecked.GetValueOrDefault();
                this.principal.ConectaIniciar = this.chbConectarIniciar.IsChecked.GetValueOrDefault();

                // Only the startup flag is set, so the file, password and integration values are
                // not rewritten.
                this.principal.SetConfiguracoesNoRegistro(false, true, false, false, false, false);

                MessageBox.Show("Configuração salva com sucesso.", "Configurar opões de inicialização", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;

                MessageBox.Show("Erro ao salvar as configurações.", 
                                "Configurar opções de inicialização", 
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao salvar as opções de inicialização", 
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "btnSalvarOpcoesInicializacao_Click");
                }
                MessageBox.Show(Mensagem, "Salvar opções de inicialização", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Reloads only the password group. CarregarConfiguracoes skips it unless isMaster is true,
        /// so for other users this only hides the version controls.
        /// </summary>
        private void btnCancelarOpcoesPass_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.CarregarConfiguracoes(false, false, true, false, false, false);
            }
            catch (Exception ex)
            {
                string Mensagem = "";
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao cancelar configurações", 
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "btnCancelarOpcoesPass_Click");
                }
                MessageBox.Show(Mensagem, "Cancelar configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Pass_Default is assigned before validation. A rejected short password still leaves the
        /// new Pass_Default on Principal in memory, although the registry is not written.
        /// </summary>
        private void btnSalvarOpcoesPass_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.principal.Pass_Default = chbPassDefault.IsChecked.GetValueOrDefault();

                // Saving is allowed when the default-password box is checked, or when the typed
                // password has at least 6 characters. For example, "abc12" (5 characters) with the
                // box unchecked shows the warning and writes nothing. "abc123" passes.
                if ((this.principal.Pass_Default) || (!string.IsNullOrEmpty(this.txtNewPassword.Password) && (this.txtNewPassword.Password.Length >= 6)))
                {
                    // The value stored in Password comes from Utils.CriarHashSenha on the box's
                    // contents, not from the typed text itself. This line runs on both branches of
                    // the condition above.
                    this.principal.Password = Utils.CriarHashSenha(this.txtNewPassword.Password);
                    // Only the password flag is set, so only the password-related values are
                    // written.
                    this.principal.SetConfiguracoesNoRegistro(false, false, true, false, false, false);

                    MessageBox.Show("Configuração salva com sucesso.", "Configurar opções de senha", MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show("Senha deve ter pelo menos 6 caracteres.", "Configurar opções de senha", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;

                MessageBox.Show("Erro ao salvar as configurações.", 
                                "Configurar opções de senha", 
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao salvar as opções de senha", 
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "btnSalvarOpcoesPass_Click");
                }
                MessageBox.Show(Mensagem, "Salvar opções de senha", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reloads the integration, HiroFrota and thousand-adjustment values together, matching the
        /// three flags that btnSalvarIdent_Click writes.
        /// </summary>
        private void btnCancelarIdent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.CarregarConfiguracoes(false, false, false, true, true, true);
            }
            catch (Exception ex)
            {
                string Mensagem = "";
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao cancelar configurações", 
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "btnCancelarIdent_Click");
                }
                MessageBox.Show(Mensagem, "Cancelar configuração", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnSalvarIdent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetValueOrDefault maps a null checkbox state to false.
                this.principal.IntegrarMedidorTanque = chbIntegraMedidor.IsChecked.GetValueOrDefault();
                // HiroFrota is written as false on every save from this window, whatever the
                // stored value was.
                this.principal.HiroFrota = false;
                this.principal.HabAjusteMilhar = chbAjusteMilhar.IsChecked.GetValueOrDefault();
                // The last three flags are set, so the HiroFrota value is persisted alongside the
                // two checkbox values.
                this.principal.SetConfiguracoesNoRegistro(false, false, false, true, true, true);


                MessageBox.Show("Configuração salva com sucesso.", "Configurar Integrações", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                string Mensagem = string.Empty;

                MessageBox.Show("Erro ao salvar as configurações.", 
                                "Configurar Integrações", 
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                if (ex.Message.Contains("Erro:"))
                {
                    Mensagem = ex.Message;
                }
                else
                {
                    Mensagem = this.operacoes.GetMensagemDeErro(ex, "Erro ao salvar as opções de integrações", 
                                                                this.GetType().Namespace,
                                                                this.GetType().ToString(),
                                                                "btnSalvarIdent_Click");
                }
                MessageBox.Show(Mensagem, "Salvar Integrações", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Forwards the focus event to Utils.pasField_GotFocus with the original sender and event
        /// arguments.
        /// </summary>
        private void txtField_GotFocus(object sender, RoutedEventArgs e)
        {
            FensaZo.Classes.Utils.pasField_GotFocus(sender, e);
        }

        /// <summary>
        /// Unchecking the default-password box re-enables the new-password entry, so a password of
        /// at least 6 characters is then required to save.
        /// </summary>
        private void chbPassDefault_Unchecked(object sender, RoutedEventArgs e)
        {
            txtNewPassword.IsEnabled = true;
            lblNewPassword.IsEnabled = true;
        }

        /// <summary>
        /// While the default password is selected, the new-password box is disabled. The save
        /// handler still hashes whatever text the box contains.
        /// </summary>
        private void chbPassDefault_Checked(object sender, RoutedEventArgs e)
        {
            txtNewPassword.IsEnabled = false;
            lblNewPassword.IsEnabled = false;
        }


    }

}
