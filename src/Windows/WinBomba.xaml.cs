/*
 * Edits one fuel pump's configuration (mode 0) or the saved list of pump templates (mode 1),
 * showing the pump as a BombaControl inside stpBicosBomba. InicializarJanela builds the window
 * from the bomba field and the shared Principal state, picks a Configurar* layout from the mode
 * and intOperacao, and every error path calls it again to restore a known state. Combo handlers
 * write straight into bomba and raise blnConfirmarFechamento, while blnFiltrar silences the model
 * and type handlers during programmatic resets. Saving runs through SalvarConfiguracao, from the
 * Save button or from the Window_Closing prompt; templates live in principal.Templates.
 */
using FensaZo.Classes;
using FensaZo.Controls;
using FensaZo.Enumeracoes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;

namespace FensaZo.Windows
{
    public partial class WinBomba : Window
    {
        #region Variaveis
        /// <summary>
        /// Application-wide state taken from Principal.Current in the constructor. Templates, pump
        /// models, fuels, the pool of free nozzle numbers, the radio link and the user type are all
        /// read or changed through it, so changes made here are visible outside the window.
        /// </summary>
        private Principal principal;
        /// <summary>
        /// Window mode: 0 edits one pump and 1 manages templates, matching the titles set in
        /// InicializarJanela. ConfigurarParaGerenciarBomba, MostrarBomba,
        /// cmbTemplate_SelectionChanged, Window_Activated and the Save and Cancel buttons all
        /// branch on it, and InicializarJanela overwrites it from its argument.
        /// </summary>
        private int intModo = 0;
        /// <summary>
        /// While false, the model and type SelectionChanged handlers return at once, so combo
        /// resets made by code during saves, cancels and reloads neither re-filter the templates
        /// nor change the pump. The paths that clear it set it back to true afterwards, and
        /// MostrarBomba sets it to true as well.
        /// </summary>
        private bool blnFiltrar = true;
        /// <summary>
        /// Operation code. Values used: -1 idle template browsing, 0 and 1 pump operations chosen
        /// by the caller, 2 add template, 3 edit template, 4 delete template. In pump mode, 4 is
        /// laid out like 1 but with the Remove button disabled.
        /// </summary>
        private int intOperacao = -1;
        /// <summary>
        /// Outcome flag read through OperacaoOK: set after a validated pump save and after a
        /// removal attempt, cleared when the pump form is cancelled.
        /// </summary>
        private bool blnOperacaoOK = false;
        /// <summary>
        /// The pump being edited and also the control shown as the single child of stpBicosBomba.
        /// Template selection, template management and removal replace it with a new BombaControl,
        /// so any outside reference taken before those calls then points to an object the window no
        /// longer shows.
        /// </summary>
        private BombaControl bomba;
        /// <summary>
        /// Used only to build the error messages that the catch blocks rethrow or display.
        /// </summary>
        private Operacoes.Classes.Operacao operacoes;
        private bool bOpen;             // flag to execute Window_Activated code once only
        /// <summary>
        /// Raised by user edits (selection handlers, Edit template) and cleared before saves,
        /// cancels and at load. Window_Closing offers to save only while it is true.
        /// </summary>
        private bool blnConfirmarFechamento = false;
        /// <summary>
        /// Radio polling timer; created at most once, in Window_Activated when StayRadio is set,
        /// and stopped in Window_Closing on every way out.
        /// </summary>
        DispatcherTimer dispatcherTimer = null;
        #endregion
        #region Propriedades
        /// <summary>
        /// Lets the caller hand over the pump to edit before InicializarJanela runs and read it
        /// back afterwards; when it is null, InicializarJanela creates an empty pump with its
        /// nozzles initialised.
        /// </summary>
        public BombaControl Bomba
        {
            get { return bomba; }
            set { bomba = value; }
        }

        /// <summary>
        /// The setter only stores the value; the layout changes only when InicializarJanela is
        /// called, which also overwrites this value with its own argument.
        /// </summary>
        public int Modo
        {
            get { return intModo; }
            set { intModo = value; }
        }

        /// <summary>
        /// Set by the caller before InicializarJanela. In template mode InicializarJanela resets it
        /// to -1, and Window_Loaded enables the pump panel only for values 0 to 2.
        /// </summary>
        public int Operacao
        {
            get { return intOperacao; }
            set { intOperacao = value; }
        }

        /// <summary>
        /// Read by the caller once the window closes to decide whether to act on the pump.
        /// </summary>
        public bool OperacaoOK
        {
            get { return blnOperacaoOK; }
            set { blnOperacaoOK = value; }
        }

        /// <summary>
        /// When true the pump is treated as radio-connected even if TemRadio is false: the channel
        /// combo keeps its value on resets, the title shows the MAC and Window_Activated starts the
        /// polling timer. A confirmed save on close clears it.
        /// </summary>
        public bool StayRadio { get; set; }
        #endregion
        #region Construtor
        /// <summary>
        /// Nothing is loaded here; the combos and the pump panel stay empty until InicializarJanela
        /// runs. bOpen is set so Window_Activated does its one-time radio setup on the first
        /// activation only.
        /// </summary>
        public WinBomba()
        {
            principal = Principal.Current;
            InitializeComponent();

            operacoes = new Operacoes.Classes.Operacao();
            bOpen = true;
        }
        #endregion
        #region Métodos privados

        /// <summary>
        /// Layout for building a pump from a template: template picker shown, name box hidden, Save
        /// and Cancel enabled, Remove off, nozzle panel disabled. The two template-editing layouts
        /// also start from this one and override controls afterwards.
        /// </summary>
        private void ConfigurarParaGerenciarBomba()
        {
            txtNomeTemplate.IsEnabled = false;
            btnNovoTemplate.Visibility = Visibility.Collapsed;
            btnEditarTemplate.Visibility = Visibility.Collapsed;
            cmbModelo.IsEnabled = true;
            cmbTipo.IsEnabled = true;
            btnSalvar.IsEnabled = true;
            btnCancelar.IsEnabled = true;
            btnRemover.IsEnabled = false;
            btnEditarTemplate.IsEnabled = false;
            lblTemplates.Visibility = Visibility.Visible;
            cmbTemplate.Visibility = Visibility.Visible;
            lblNomeTemplate.Visibility = Visibility.Collapsed;
            txtNomeTemplate.Visibility = Visibility.Collapsed;
            lblTemplates.Visibility = Visibility.Visible;

            // Only modes 0 and 1 are handled. In mode 0 channel, operating mode and decimals are
            // editable; in mode 1 they are locked, as GetBomba copies those values only in mode 0.
            // Any other mode leaves the three combos as they were.
            switch (intModo)
            {
                case 0:
                    cmbCanal.IsEnabled = true;
                    cmbModo.IsEnabled = true;
                    cmbVirgulaPU.IsEnabled = true;
                    break;
                case 1:
                    cmbCanal.IsEnabled = false;
                    cmbModo.IsEnabled = false;
                    cmbVirgulaPU.IsEnabled = false;
                    break;
            }

            cmbTemplate.IsEnabled = true;
            stpBicosBomba.IsEnabled = false;
        }

        /// <summary>
        /// Layout for changing an existing pump: every pump combo and the nozzle panel are
        /// editable. It reads bomba.TemplateUtilizado, so bomba must already be set, which
        /// InicializarJanela guarantees before calling it.
        /// </summary>
        private void ConfigurarParaEditarBomba()
        {
            txtNomeTemplate.IsEnabled = false;
            btnNovoTemplate.Visibility = Visibility.Collapsed;
            btnEditarTemplate.Visibility = Visibility.Collapsed;
            cmbModelo.IsEnabled = true;
            cmbTipo.IsEnabled = true;
            cmbCanal.IsEnabled = true;
            cmbModo.IsEnabled = true;
            cmbVirgulaPU.IsEnabled = true;
            btnSalvar.IsEnabled = true;
            btnCancelar.IsEnabled = true;
            // Removal is offered for every pump operation except 4.
            btnRemover.IsEnabled = intOperacao == 4 ? false : true;
            btnEditarTemplate.IsEnabled = true;
            lblTemplates.Visibility = Visibility.Visible;
            cmbTemplate.Visibility = Visibility.Visible;
            lblNomeTemplate.Visibility = Visibility.Collapsed;
            txtNomeTemplate.Visibility = Visibility.Collapsed;
            lblTemplates.Visibility = Visibility.Visible;
            // A pump built from a template (non-null, non-empty TemplateUtilizado) keeps that
            // template's model and type: both combos are locked, and the template picker, its
            // label and the Edit template button are taken away.
            if (bomba.TemplateUtilizado != null)
            {
                if (!bomba.TemplateUtilizado.Equals(String.Empty))
                {
                    cmbModelo.IsEnabled = false;
                    cmbTipo.IsEnabled = false;
                    cmbTemplate.Visibility = Visibility.Collapsed;
                    btnEditarTemplate.IsEnabled = false;
                    lblTemplates.Visibility = Visibility.Collapsed;
                }
            }

            stpBicosBomba.IsEnabled = true;
        }

        /// <summary>
        /// Idle template-browsing state: only the template picker and the New and Edit buttons
        /// work, the name box is emptied and the pump is swapped for a blank one, so the panel
        /// shows an empty disabled pump until a template is picked.
        /// </summary>
        private void ConfigurarParaGerenciarTemplate()
        {
            txtNomeTemplate.IsEnabled = false;
            btnNovoTemplate.Visibility = Visibility.Visible;
            btnEditarTemplate.Visibility = Visibility.Visible;
            cmbModelo.IsEnabled = false;
            cmbTipo.IsEnabled = false;
            cmbCanal.IsEnabled = false;
            cmbModo.IsEnabled = false;
            cmbVirgulaPU.IsEnabled = false;
            btnSalvar.IsEnabled = false;
            btnCancelar.IsEnabled = false;
            btnRemover.IsEnabled = false;
            btnEditarTemplate.IsEnabled = true;
            lblTemplates.Visibility = Visibility.Visible;
            cmbTemplate.Visibility = Visibility.Visible;
            lblNomeTemplate.Visibility = Visibility.Collapsed;
            txtNomeTemplate.Visibility = Visibility.Collapsed;
            lblTemplates.Visibility = Visibility.Visible;
            cmbTemplate.IsEnabled = true;
            txtNomeTemplate.Text = String.Empty;
            // Replacing bomba here drops any pump or template data in progress; callers run this
            // only after a save, cancel, removal or reinitialisation.
            bomba = new BombaControl();
            bomba.Configuracao = false;
            bomba.Bomba.InicializarBicos();
            stpBicosBomba.Children.Clear();
            stpBicosBomba.Children.Add(bomba);
            stpBicosBomba.IsEnabled = false;
        }

        /// <summary>
        /// Sets operation 2 so SalvarTemplates appends a new template. It calls
        /// ConfigurarParaGerenciarBomba first because that method disables and hides the name box,
        /// so every override of that layout must come after the call.
        /// </summary>
        private void ConfigurarParaAdicionarTemplate()
        {
            txtNomeTemplate.IsEnabled = true;
            intOperacao = 2;
            bomba.Modo = 1;
            ConfigurarParaGerenciarBomba();
            // Assumes the panel already holds the pump control, placed by InicializarJanela or
            // ConfigurarParaGerenciarTemplate; with an empty panel this indexer throws.
            stpBicosBomba.Children[0].IsEnabled = true;
            btnRemover.IsEnabled = false;
            btnCancelar.IsEnabled = true;
            btnNovoTemplate.Visibility = Visibility.Collapsed;
            btnEditarTemplate.Visibility = Visibility.Collapsed;
            btnSalvar.IsEnabled = true;
            lblTemplates.Visibility = Visibility.Collapsed;
            cmbTemplate.Visibility = Visibility.Collapsed;
            lblNomeTemplate.Visibility = Visibility.Visible;
            txtNomeTemplate.Visibility = Visibility.Visible;
            lblTemplates.Visibility = Visibility.Collapsed;
            txtNomeTemplate.IsEnabled = true;
            stpBicosBomba.IsEnabled = true;
            cmbModelo.IsEnabled = true;
        }

        /// <summary>
        /// The selected template's name is copied into txtNomeTemplate before anything else:
        /// SalvarTemplates (operation 3) finds the template to overwrite by that name, and
        /// RemoverTemplate deletes by it. Locking the model and template combos keeps the name
        /// fixed while editing; operation 3 also makes ValidarCamposTemplate skip the
        /// duplicate-name check and FiltrarTemplate leave the picker alone.
        /// </summary>
        private void ConfigurarParaEditarTemplate()
        {
            txtNomeTemplate.Text = cmbTemplate.Text;
            intOperacao = 3;
            ConfigurarParaGerenciarBomba();
            btnRemover.IsEnabled = true;
            stpBicosBomba.Children[0].IsEnabled = true;
            cmbModelo.IsEnabled = false;
            cmbTemplate.IsEnabled = false;
            bomba.Modo = 1;
            stpBicosBomba.IsEnabled = true;
        }

        /// <summary>
        /// Monta a tela de configuração à partir dos dados da bomba selecionada
        /// </summary>
        private void MostrarBomba()
        {
            // Combos are filled through their Text, so each value must match an item's text; a
            // value with no match leaves that combo without a selection, which ValidarCamposBomba
            // later reports.
            string strErro = string.Empty;

            try
            {
                if (bomba != null)
                {
                    bomba.SetBicos(false);
                    cmbModelo.Text = bomba.Bomba.Modelo.Modelo.ToString();
                    cmbTipo.Text = bomba.Bomba.Tipo.ToString();

                    // Worked case: with TemRadio and StayRadio both false the first part is true,
                    // so the channel is copied into the combo. Only a radio pump (or StayRadio) in
                    // mode 0 under operation 0 skips this, keeping the channel already shown,
                    // which Window_Activated or template selection put there.
                    if ((!(bomba.Bomba.TemRadio || StayRadio) || intModo != 0) ||   // Tem Radio e Modo Config
                        intOperacao != 0)                                           // ou Não é operação 0
                    {
                        cmbCanal.Text = bomba.Bomba.GetSlotCanal().ToString();
                        // A channel text that matches no item falls back to the first channel
                        // rather than leaving the combo empty, so the channel check in
                        // ValidarCamposBomba passes.
                        if (cmbCanal.SelectedIndex < 0) cmbCanal.SelectedIndex = 0; // idx invalido
                    }

                    cmbModo.Text = bomba.Bomba.ModoOperacao.Modo;
                    cmbVirgulaPU.Text = bomba.Bomba.VirgulaPU.ToString();
                    txtNomeTemplate.Text = bomba.TemplateUtilizado;
                    bomba.MostraBicos(bomba.Bomba.Tipo);
                    // Restoring blnFiltrar here also ends the suppression that
                    // cmbTemplate_SelectionChanged starts. The panel is cleared and refilled so it
                    // always shows the current bomba instance, even after bomba was replaced with
                    // a new object.
                    blnFiltrar = true;
                    stpBicosBomba.Children.Clear();
                    stpBicosBomba.Children.Add(bomba);
                }
            }
            catch (Exception ex)
            {
                // A message that already contains "Erro:" was formatted by an inner method and is
                // rethrown unchanged; anything else is wrapped by GetMensagemDeErro with the
                // namespace, class and method. The new exception keeps only the message text, not
                // the original exception.
                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao setar os dados da bomba", GetType().Namespace, GetType().ToString(), "MostrarBomba");
                }

                throw new Exception(strErro);
            }
        }

        /// <summary>
        /// Retorna se a configuração foi concluída com sucesso
        /// </summary>
        private bool SalvarConfiguracao()
        {
            bool blnRetorno = false;

            try
            {
                // Cleared first so that a Close following a save (btnSalvar_Click, or the save
                // inside Window_Closing) does not ask to save a second time.
                blnConfirmarFechamento = false;
                switch (Modo)
                {
                    // Pump mode: after validation the edited bomba object itself is the result.
                    // This only marks it as no longer new and raises principal.AlteracaoBombas and
                    // OperacaoOK so the caller knows to act on it.
                    case 0:
                        if (ValidarCamposBomba())
                        {
                            blnOperacaoOK = true;
                            principal.AlteracaoBombas = true;
                            bomba.Bomba.NovaBomba = false;
                            MessageBox.Show("Operação realizada com sucesso", "Salvar bomba", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            blnRetorno = true;
                        }
                        break;
                    case 1:
                        // Template mode: filtering stays off while templates are saved, the list
                        // reloaded and the window rebuilt, so the combo resets inside
                        // InicializarJanela do not fire filtering or pump updates. The rebuild
                        // runs whether or not the save succeeded, and a failed validation skips it
                        // and leaves the form as it is.
                        blnFiltrar = false;
                        if (ValidarCamposTemplate())
                        {
                            if (SalvarTemplates())
                            {
                                MessageBox.Show("Operação realizada com sucesso",
                                    "Salvar template",
                                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                blnRetorno = true;
                            }
                            else
                            {
                                MessageBox.Show("Erro ao realizar a operação",
                                    "Salvar template",
                                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                blnRetorno = false;
                            }

                            FiltrarTemplate();
                            InicializarJanela(Modo);
                            ConfigurarParaGerenciarTemplate();
                        }
                        blnFiltrar = true;

                        break;
                }

                return blnRetorno;
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao salvar configurações", GetType().Namespace, GetType().ToString(), "SalvarConfiguracao");
                }

                throw new Exception(strErro);
            }
        }

        /// <summary>
        /// Checks the combos in order model, type, channel, mode, decimals; the first unselected
        /// one gets a message and focus and the method returns false. Then the nozzles required by
        /// the pump type are checked. Any exception returns false.
        /// </summary>
        private bool ValidarCamposBomba()
        {
            try
            {
                if (cmbModelo.SelectedIndex > -1)
                {
                    if (cmbTipo.SelectedIndex > -1)
                    {
                        if (cmbCanal.SelectedIndex > -1)
                        {
                            if (cmbModo.SelectedIndex > -1)
                            {
                                if (cmbVirgulaPU.SelectedIndex > -1)
                                {
                                    bool retorno = true;

                                    // The type index follows the Enum.GetValues order used to fill
                                    // cmbTipo. Nozzles go in pairs 0/4, 1/5, 2/6, 3/7: index 0
                                    // checks nozzle 0, 1 adds 4, 2 adds 1 and 5, 3 adds 2 and 6,
                                    // and 4 checks all eight. The single & evaluates every check,
                                    // so each unnumbered nozzle gets a default, not only the
                                    // first.
                                    switch (cmbTipo.SelectedIndex)
                                    {
                                        case 0:     // BOMBA_1_2							
                                            retorno = ValidarBico1();
                                            break;
                                        case 1:     // BOMBA_3_4							
                                            retorno = ValidarBico1() & ValidarBico5();
                                            break;
                                        case 2:     // BOMBA_5_6							
                                            retorno = ValidarBico1() & ValidarBico2() & ValidarBico5() & ValidarBico6();
                                            break;
                                        case 3:     // BOMBA_7_8							
                                            retorno = ValidarBico1() & ValidarBico2() & ValidarBico3() &
                                                      ValidarBico5() & ValidarBico6() & ValidarBico7();
                                            break;
                                        case 4:     // BOMBA_8						
                                            retorno = ValidarBico1() & ValidarBico2() & ValidarBico3() & ValidarBico4() &
                                                      ValidarBico5() & ValidarBico6() & ValidarBico7() & ValidarBico8();
                                            break;
                                    }

                                    // Failed checks have already filled nozzles with defaults.
                                    // Answering Yes (review now) returns false and keeps the
                                    // window open for review; No returns true and the save
                                    // continues with those defaults.
                                    if (!retorno)
                                    {
                                        return MessageBox.Show("Antes de salvar é recomendado verificar a configuração dos bicos. Deseja verificar a agora?", "Salvar bomba", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No;
                                    }
                                    else
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    MessageBox.Show("Você precisa definir o número de casas depois da vírgula.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                    cmbVirgulaPU.Focus();
                                    return false;
                                }
                            }
                            else
                            {
                                MessageBox.Show("Você precisa selecionar um modo de operação.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                cmbModo.Focus();
                                return false;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Você precisa selecionar um canal", "Configuração", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            cmbCanal.Focus();
                            return false;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Você precisa selecionar um tipo.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        cmbTipo.Focus();
                        return false;
                    }
                }
                else
                {
                    MessageBox.Show("Você precisa selecionar um modelo", "Configuração", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    cmbModelo.Focus();
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A nozzle numbered 0 counts as unconfigured: it takes the first free number from
        /// principal.BicosDisponiveis and fuel code 1, and that number leaves the pool so no other
        /// nozzle takes it. Example: pool [7, 9] gives this nozzle 7 and leaves [9]. An empty pool
        /// throws at [0]; the catch returns false and the nozzle stays at 0.
        /// </summary>
        private bool ValidarBico1()
        {
            try
            {
                if (bomba.Bomba.Bicos[0].Numero == 0)
                {
                    bomba.btnBico1.Focus();
                    bomba.Bomba.Bicos[0].Numero = principal.BicosDisponiveis[0];
                    bomba.lblBico1.Content = principal.BicosDisponiveis[0];
                    Hiro.Estruturas_de_Dados.SCombustivel combustivel = new Hiro.Estruturas_de_Dados.SCombustivel();
                    combustivel.Codigo = 1;
                    bomba.Bomba.Bicos[0].Combustivel = combustivel;
                    principal.BicosDisponiveis.RemoveAt(0);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as ValidarBico1 for Bicos[1], its button and its label; it draws from the same
        /// shared pool.
        /// </summary>
        private bool ValidarBico2()
        {
            try
            {
                if (bomba.Bomba.Bicos[1].Numero == 0)
                {
                    bomba.btnBico2.Focus();
                    bomba.Bomba.Bicos[1].Numero = principal.BicosDisponiveis[0];
                    bomba.lblBico2.Content = principal.BicosDisponiveis[0];
                    Hiro.Estruturas_de_Dados.SCombustivel combustivel = new Hiro.Estruturas_de_Dados.SCombustivel();
                    combustivel.Codigo = 1;
                    bomba.Bomba.Bicos[1].Combustivel = combustivel;
                    principal.BicosDisponiveis.RemoveAt(0);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as ValidarBico1 for Bicos[2], its button and its label; it draws from the same
        /// shared pool.
        /// </summary>
        private bool ValidarBico3()
        {
            try
            {
                if (bomba.Bomba.Bicos[2].Numero == 0)
                {
                    bomba.btnBico3.Focus();
                    bomba.Bomba.Bicos[2].Numero = principal.BicosDisponiveis[0];
                    bomba.lblBico3.Content = principal.BicosDisponiveis[0];
                    Hiro.Estruturas_de_Dados.SCombustivel combustivel = new Hiro.Estruturas_de_Dados.SCombustivel();
                    combustivel.Codigo = 1;
                    bomba.Bomba.Bicos[2].Combustivel = combustivel;
                    principal.BicosDisponiveis.RemoveAt(0);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as ValidarBico1 for Bicos[3], its button and its label; it draws from the same
        /// shared pool.
        /// </summary>
        private bool ValidarBico4()
        {
            try
            {
                if (bomba.Bomba.Bicos[3].Numero == 0)
                {
                    bomba.btnBico4.Focus();
                    bomba.Bomba.Bicos[3].Numero = principal.BicosDisponiveis[0];
                    bomba.lblBico4.Content = principal.BicosDisponiveis[0];
                    Hiro.Estruturas_de_Dados.SCombustivel combustivel = new Hiro.Estruturas_de_Dados.SCombustivel();
                    combustivel.Codigo = 1;
                    bomba.Bomba.Bicos[3].Combustivel = combustivel;
                    principal.BicosDisponiveis.RemoveAt(0);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as ValidarBico1 for Bicos[4], its button and its label; with ValidarBico1 it covers
        /// the first nozzle pair.
        /// </summary>
        private bool ValidarBico5()
        {
            try
            {
                if (bomba.Bomba.Bicos[4].Numero == 0)
                {
                    bomba.btnBico5.Focus();
                    bomba.Bomba.Bicos[4].Numero = principal.BicosDisponiveis[0];
                    bomba.lblBico5.Content = principal.BicosDisponiveis[0];
                    Hiro.Estruturas_de_Dados.SCombustivel combustivel = new Hiro.Estruturas_de_Dados.SCombustivel();
                    combustivel.Codigo = 1;
                    bomba.Bomba.Bicos[4].Combustivel = combustivel;
                    principal.BicosDisponiveis.RemoveAt(0);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as ValidarBico1 for Bicos[5], its button and its label; it draws from the same
        /// shared pool.
        /// </summary>
        private bool ValidarBico6()
        {
            try
            {
                if (bomba.Bomba.Bicos[5].Numero == 0)
                {
                    bomba.btnBico6.Focus();
                    bomba.Bomba.Bicos[5].Numero = principal.BicosDisponiveis[0];
                    bomba.lblBico6.Content = principal.BicosDisponiveis[0];
                    Hiro.Estruturas_de_Dados.SCombustivel combustivel = new Hiro.Estruturas_de_Dados.SCombustivel();
                    combustivel.Codigo = 1;
                    bomba.Bomba.Bicos[5].Combustivel = combustivel;
                    principal.BicosDisponiveis.RemoveAt(0);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as ValidarBico1 for Bicos[6], its button and its label; it draws from the same
        /// shared pool.
        /// </summary>
        private bool ValidarBico7()
        {
            try
            {
                if (bomba.Bomba.Bicos[6].Numero == 0)
                {
                    bomba.btnBico7.Focus();
                    bomba.Bomba.Bicos[6].Numero = principal.BicosDisponiveis[0];
                    bomba.lblBico7.Content = principal.BicosDisponiveis[0];
                    Hiro.Estruturas_de_Dados.SCombustivel combustivel = new Hiro.Estruturas_de_Dados.SCombustivel();
                    combustivel.Codigo = 1;
                    bomba.Bomba.Bicos[6].Combustivel = combustivel;
                    principal.BicosDisponiveis.RemoveAt(0);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as ValidarBico1 for Bicos[7], its button and its label; only type index 4 reaches
        /// this check.
        /// </summary>
        private bool ValidarBico8()
        {
            try
            {
                if (bomba.Bomba.Bicos[7].Numero == 0)
                {
                    bomba.btnBico8.Focus();
                    bomba.Bomba.Bicos[7].Numero = principal.BicosDisponiveis[0];
                    bomba.lblBico8.Content = principal.BicosDisponiveis[0];
                    Hiro.Estruturas_de_Dados.SCombustivel combustivel = new Hiro.Estruturas_de_Dados.SCombustivel();
                    combustivel.Codigo = 1;
                    bomba.Bomba.Bicos[7].Combustivel = combustivel;
                    principal.BicosDisponiveis.RemoveAt(0);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Validates the template form: a name, no other template with that name (except when
        /// editing, operation 3), model and type chosen, then every nozzle the type uses must have
        /// EnderecoLogico above 0 and PosicaoLogica of 0 or more. Unlike ValidarCamposBomba it
        /// fills nothing in; it stops at the first bad nozzle and focuses its button.
        /// </summary>
        private bool ValidarCamposTemplate()
        {
            bool blnRetorno = true;
            bool blnCheckDuplicadoNome = false;

            try
            {
                if (!txtNomeTemplate.Text.Equals(string.Empty))
                {
                    //Verifica se já não existe um template com esse nome
                    foreach (BombaControl bomba in principal.Templates)
                    {
                        // The loop variable hides the bomba field. The comparison is exact and
                        // case-sensitive, so names differing only in case count as different.
                        if (bomba.TemplateUtilizado.Equals(txtNomeTemplate.Text))
                        {
                            blnCheckDuplicadoNome = true;
                        }
                    }

                    // When editing, the name is that of the template being edited and would always
                    // match itself, so the duplicate result is dropped.
                    if (intOperacao == 3)
                        blnCheckDuplicadoNome = false;

                    if (!blnCheckDuplicadoNome)
                    {
                        if (cmbModelo.SelectedIndex > -1)
                        {
                            if (cmbTipo.SelectedIndex > -1)
                            {
                                // Nozzles are checked in pair order 0, 4, 1, 5, 2, 6, 3, 7, cut
                                // off by type: index 2 checks 0, 4, 1 and 5. Each case is an
                                // else-if chain, so only the first failing nozzle is focused.
                                switch (cmbTipo.SelectedIndex)
                                {
                                    case 0:
                                        if (bomba.Bomba.Bicos[0].EnderecoLogico <= 0 || bomba.Bomba.Bicos[0].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico1.Focus();
                                            blnRetorno = false;
                                        }
                                        break;
                                    case 1:
                                        if (bomba.Bomba.Bicos[0].EnderecoLogico <= 0 || bomba.Bomba.Bicos[0].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico1.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[4].EnderecoLogico <= 0 || bomba.Bomba.Bicos[4].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico5.Focus();
                                            blnRetorno = false;
                                        }
                                        break;
                                    case 2:
                                        if (bomba.Bomba.Bicos[0].EnderecoLogico <= 0 || bomba.Bomba.Bicos[0].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico1.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[4].EnderecoLogico <= 0 || bomba.Bomba.Bicos[4].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico5.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[1].EnderecoLogico <= 0 || bomba.Bomba.Bicos[1].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico2.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[5].EnderecoLogico <= 0 || bomba.Bomba.Bicos[5].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico6.Focus();
                                            blnRetorno = false;
                                        }
                                        break;
                                    case 3:
                                        if (bomba.Bomba.Bicos[0].EnderecoLogico <= 0 || bomba.Bomba.Bicos[0].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico1.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[4].EnderecoLogico <= 0 || bomba.Bomba.Bicos[4].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico5.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[1].EnderecoLogico <= 0 || bomba.Bomba.Bicos[1].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico2.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[5].EnderecoLogico <= 0 || bomba.Bomba.Bicos[5].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico6.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[2].EnderecoLogico <= 0 || bomba.Bomba.Bicos[2].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico3.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[6].EnderecoLogico <= 0 || bomba.Bomba.Bicos[6].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico7.Focus();
                                            blnRetorno = false;
                                        }
                                        break;
                                    case 4:
                                        if (bomba.Bomba.Bicos[0].EnderecoLogico <= 0 || bomba.Bomba.Bicos[0].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico1.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[4].EnderecoLogico <= 0 || bomba.Bomba.Bicos[4].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico5.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[1].EnderecoLogico <= 0 || bomba.Bomba.Bicos[1].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico2.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[5].EnderecoLogico <= 0 || bomba.Bomba.Bicos[5].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico6.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[2].EnderecoLogico <= 0 || bomba.Bomba.Bicos[2].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico3.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[6].EnderecoLogico <= 0 || bomba.Bomba.Bicos[6].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico7.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[3].EnderecoLogico <= 0 || bomba.Bomba.Bicos[3].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico4.Focus();
                                            blnRetorno = false;
                                        }
                                        else if (bomba.Bomba.Bicos[7].EnderecoLogico <= 0 || bomba.Bomba.Bicos[7].PosicaoLogica < 0)
                                        {
                                            bomba.btnBico8.Focus();
                                            blnRetorno = false;
                                        }
                                        break;
                                }

                                // Answering Yes (review now) returns false so the user can fix the
                                // nozzles; No lets the template be saved as it is.
                                if (!blnRetorno)
                                {
                                    return MessageBox.Show("Antes de salvar é recomendado verificar a configuração dos bicos. Deseja verificar a agora?", "Salvar template", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No;
                                }
                                else
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                MessageBox.Show("Você precisa selecionar um tipo.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                cmbTipo.Focus();
                                return false;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Você precisa selecionar um modelo.", "Configuração", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            cmbModelo.Focus();
                            return false;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Esse nome de template já existe, por favor defina um nome diferente.", "Configurar template", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }
                else
                {
                    // An empty name switches the form to the add-template layout, which also sets
                    // operation 2.
                    MessageBox.Show("Você precisa definir o nome do template.", "Configurar template", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    ConfigurarParaAdicionarTemplate();
                    return false;
                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao validar a configuração do template", GetType().Namespace,
                        GetType().ToString(), "ValidarCamposTemplate");
                }

                return false;
            }
        }

        /// <summary>
        /// Applies intOperacao to principal.Templates in memory, then persists the whole list
        /// through principal.SalvarTemplates and returns its result. Any other operation value just
        /// writes the list again unchanged.
        /// </summary>
        private bool SalvarTemplates()
        {
            try
            {
                switch (Operacao)
                {
                    // GetBomba builds a new control from the form, named by txtNomeTemplate, and
                    // it is appended to the list.
                    case 2:     // Adicionar template
                        principal.Templates.Add(GetBomba());
                        break;
                    // Matched by name: a matching template has its model, type, channel, slot,
                    // mode, decimals, name and all eight nozzle slots overwritten field by field
                    // from a fresh GetBomba result, so the list keeps the same BombaControl
                    // object.
                    case 3:     // Editar template
                        foreach (BombaControl bomba in principal.Templates)
                        {
                            if (bomba.TemplateUtilizado.Equals(txtNomeTemplate.Text))
                            {
                                BombaControl bombaTemp = GetBomba();
                                bomba.Bomba.Modelo = bombaTemp.Bomba.Modelo;
                                bomba.Bomba.Tipo = bombaTemp.Bomba.Tipo;
                                bomba.Bomba.Canal = bombaTemp.Bomba.Canal;
                                bomba.Bomba.Slot = bombaTemp.Bomba.Slot;
                                bomba.Modo = bombaTemp.Modo;
                                bomba.Bomba.VirgulaPU = bombaTemp.Bomba.VirgulaPU;
                                bomba.TemplateUtilizado = bombaTemp.TemplateUtilizado;
                                bomba.Bomba.Bicos[0] = bombaTemp.Bomba.Bicos[0];
                                bomba.Bomba.Bicos[1] = bombaTemp.Bomba.Bicos[1];
                                bomba.Bomba.Bicos[2] = bombaTemp.Bomba.Bicos[2];
                                bomba.Bomba.Bicos[3] = bombaTemp.Bomba.Bicos[3];
                                bomba.Bomba.Bicos[4] = bombaTemp.Bomba.Bicos[4];
                                bomba.Bomba.Bicos[5] = bombaTemp.Bomba.Bicos[5];
                                bomba.Bomba.Bicos[6] = bombaTemp.Bomba.Bicos[6];
                                bomba.Bomba.Bicos[7] = bombaTemp.Bomba.Bicos[7];
                            }
                        }
                        break;
                    // Deletes by name match against txtNomeTemplate.Text, which
                    // ConfigurarParaEditarTemplate filled from the selected template.
                    case 4:     // Excluir template
                        for (int i = 0; i < principal.Templates.Count; i++)
                        {
                            if (principal.Templates[i].TemplateUtilizado.Equals(txtNomeTemplate.Text))
                            {
                                principal.Templates.RemoveAt(i);
                            }
                        }
                        break;
                }


                return principal.SalvarTemplates();
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao salvar template", GetType().Namespace,
                        GetType().ToString(), "SalvarTemplates");
                }

                throw new Exception(strErro);
            }
        }

        /// <summary>
        /// Reloads principal.Templates through principal and lists each template name in
        /// cmbTemplate, replacing the old items; FiltrarTemplate then narrows the list. Failures
        /// are rewrapped and rethrown, so a returned value is always true.
        /// </summary>
        private bool CarregarTemplates()
        {
            try
            {
                principal.CarregarTemplates();
                cmbTemplate.Items.Clear();
                foreach (BombaControl bomba in principal.Templates)
                {
                    cmbTemplate.Items.Add(bomba.TemplateUtilizado);
                }

                return true;
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao carregar template", GetType().Namespace,
                        GetType().ToString(), "CarregarTemplates");
                }

                throw new Exception(strErro);
            }
        }

        /// <summary>
        /// Rebuilds cmbTemplate from the templates whose model code matches the selected model and
        /// whose type matches the selected type; an unselected combo matches everything. Example:
        /// model selected, type empty lists every template of that model. Does nothing while a
        /// template is being edited (operation 3).
        /// </summary>
        private void FiltrarTemplate()
        {
            List<BombaControl> templates1 = new List<BombaControl>();
            List<BombaControl> templates2 = new List<BombaControl>();
            int intIndex = -1;
            try
            {
                if (intOperacao != 3)
                {
                    // The previous index is applied again to the new, possibly shorter list, so it
                    // may point to a different template; when it lands on an item,
                    // cmbTemplate_SelectionChanged loads that template.
                    intIndex = cmbTemplate.SelectedIndex;
                    foreach (BombaControl bomba in principal.Templates)
                    {
                        if (cmbModelo.SelectedIndex > -1)
                        {
                            // Items are KeyValuePair<int, string> of code and name added in
                            // InicializarJanela, so the cast yields the model code.
                            if (bomba.Bomba.Modelo.Codigo == ((KeyValuePair<int, string>)cmbModelo.Items[cmbModelo.SelectedIndex]).Key)
                            {
                                templates1.Add(bomba);
                            }
                        }
                        else
                        {
                            templates1.Add(bomba);
                        }
                    }

                    foreach (BombaControl bomba in templates1)
                    {
                        if (cmbTipo.SelectedIndex > -1)
                        {
                            // The type index becomes the enum value by position in Enum.GetValues,
                            // the same order InicializarJanela uses to fill cmbTipo.
                            if (bomba.Bomba.Tipo == (EtipoBomba)Enum.GetValues(typeof(EtipoBomba)).GetValue(cmbTipo.SelectedIndex))
                            {
                                templates2.Add(bomba);
                            }
                        }
                        else
                        {
                            templates2.Add(bomba);
                        }
                    }

                    cmbTemplate.Items.Clear();
                    foreach (BombaControl bomba in templates2)
                        cmbTemplate.Items.Add(bomba.TemplateUtilizado);

                    if (intIndex > -1)
                        cmbTemplate.SelectedIndex = intIndex;

                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao filtrar template", GetType().Namespace,
                        GetType().ToString(), "FiltrarTemplate");
                }

                throw new Exception(strErro);
            }
        }

        /// <summary>
        /// Asks the pump control to remove itself; success raises principal.AlteracaoBombas. Either
        /// way a message is shown and the window closes, passing through Window_Closing and its
        /// save prompt if edits are pending.
        /// </summary>
        private void RemoverBomba()
        {
            try
            {
                if (bomba.RemoverBomba())
                {
                    this.blnOperacaoOK = true;
                    principal.AlteracaoBombas = true;
                    MessageBox.Show("Operação realizada com sucesso.", "Remover bomba",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    this.blnOperacaoOK = true;
                    MessageBox.Show("Erro ao remover bomba.", "Remover bomba",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }

                this.Close();
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao remover bomba", GetType().Namespace,
                        GetType().ToString(), "RemoverBomba");
                }

                throw new Exception(strErro);
            }
        }

        /// <summary>
        /// Sets operation 4 so SalvarTemplates deletes the template named in txtNomeTemplate and
        /// persists the list. On success bomba is dropped so InicializarJanela builds a fresh one;
        /// it runs once with filtering off and once with it on, then the browse layout returns and
        /// the name is cleared. Template-mode InicializarJanela also resets the operation to -1.
        /// </summary>
        private void RemoverTemplate()
        {
            try
            {
                intOperacao = 4;
                if (SalvarTemplates())
                {
                    FiltrarTemplate();
                    bomba = null;
                    blnFiltrar = false;
                    InicializarJanela(Modo);
                    blnFiltrar = true;
                    InicializarJanela(Modo);
                    ConfigurarParaGerenciarTemplate();
                    txtNomeTemplate.Text = String.Empty;
                    MessageBox.Show("Operação realizada com sucesso",
                        "Salvar template",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show("Erro ao realizar a operação",
                        "Salvar template",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao remover template", GetType().Namespace,
                        GetType().ToString(), "RemoverTemplate");
                }

                throw new Exception(strErro);
            }
        }

        // Traz os Radio dongle que estiverem na home
        void CommRadio(object sender, EventArgs e)
        {
            // Runs on each timer tick, every 12 seconds as set in Window_Activated; once StayRadio
            // is cleared the ticks do nothing.
            if (StayRadio) principal.Comunicacao.GetNovosRadios();
        }
        #endregion
        #region Métodos públicos
        /// <summary>
        /// Builds a new BombaControl from the form and the current bomba: model from cmbModelo's
        /// code, type from cmbTipo's position, name from txtNomeTemplate and nozzle slots 0 to 7
        /// from bomba. Channel, slot, operating mode, decimals and MAC are carried over only in
        /// pump mode. Model and type must be selected, otherwise the indexers throw and the error
        /// is rewrapped.
        /// </summary>
        public BombaControl GetBomba()
        {
            try
            {
                BombaControl bombaConfiguracao = new BombaControl();
                bombaConfiguracao.Bomba.InicializarBicos();
                // The combo holds an int code while ModeloByCodigo takes a char; Convert.ToChar
                // gives the char with that numeric value, so code 65 becomes 'A'.
                bombaConfiguracao.Bomba.Modelo = bomba.Bomba.ModeloByCodigo(principal.ModelosDeBombas,
                   Convert.ToChar(((KeyValuePair<int, string>)cmbModelo.Items[cmbModelo.SelectedIndex]).Key));
                bombaConfiguracao.Bomba.Tipo = (EtipoBomba)Enum.GetValues(typeof(EtipoBomba)).GetValue(cmbTipo.SelectedIndex);

                if (Modo == 0)
                {
                    bombaConfiguracao.Bomba.Canal = bomba.Bomba.Canal;
                    bombaConfiguracao.Bomba.Slot = bomba.Bomba.Slot;
                    bombaConfiguracao.Bomba.ModoOperacao = new ModoDeOperacao(cmbModo.Text);
                    // int.Parse throws on an empty or non-numeric decimals text, which reaches the
                    // catch below.
                    bombaConfiguracao.Bomba.VirgulaPU = int.Parse(cmbVirgulaPU.Text);
                    bombaConfiguracao.Bomba.MAC = bomba.Bomba.MAC;
                }

                bombaConfiguracao.TemplateUtilizado = txtNomeTemplate.Text;
                bombaConfiguracao.Bomba.Bicos[0] = bomba.Bomba.Bicos[0];
                bombaConfiguracao.Bomba.Bicos[1] = bomba.Bomba.Bicos[1];
                bombaConfiguracao.Bomba.Bicos[2] = bomba.Bomba.Bicos[2];
                bombaConfiguracao.Bomba.Bicos[3] = bomba.Bomba.Bicos[3];
                bombaConfiguracao.Bomba.Bicos[4] = bomba.Bomba.Bicos[4];
                bombaConfiguracao.Bomba.Bicos[5] = bomba.Bomba.Bicos[5];
                bombaConfiguracao.Bomba.Bicos[6] = bomba.Bomba.Bicos[6];
                bombaConfiguracao.Bomba.Bicos[7] = bomba.Bomba.Bicos[7];

                return bombaConfiguracao;
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;
                string strLinha = string.Empty;

                // Walks the exception's stack frames to record the line inside GetBomba; without
                // debug symbols GetFileLineNumber returns 0.
                StackTrace st = new StackTrace(ex);
                for (int x = 0; x < st.FrameCount; x++)
                {
                    if (st.GetFrame(x).GetMethod().Name.Equals("GetBomba"))
                    {
                        strLinha = st.GetFrame(x).GetFileLineNumber().ToString();
                    }
                }

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = string.Format("Erro ao gerar uma nova bomba com as configurações efetuadas. " +
                        "\nErro: {0}. " +
                        "\nComponente: {1}. " +
                        "\nClasse: {2}. " +
                        "\nMétodo: GetBomba. " +
                        "\nLinha: {3}. " +
                        "\nData: {4}",
                        ex.Message,
                        GetType().Namespace,
                        GetType().ToString(),
                        strLinha,
                        DateTime.Now);
                }

                throw new Exception(strErro);
            }
        }

        /// <summary>
        /// Rebuilds the window for the given mode: fills the type and model combos, makes sure
        /// bomba exists, applies the layout for mode and operation, clears the combos unless an
        /// existing pump is being edited, then reloads and filters the templates. Event handlers
        /// call it after an error to return the window to a known state.
        /// </summary>
        public void InicializarJanela(int intModo)
        {
            try
            {
                this.intModo = intModo;
                cmbTipo.Items.Clear();
                Array tipos = Enum.GetValues(typeof(EtipoBomba));

                foreach (Enum tipo in tipos)
                {
                    cmbTipo.Items.Add(tipo);
                }

                // The template list is emptied here and refilled by CarregarTemplates further
                // down; code running between those points sees no templates.
                principal.Templates = new List<BombaControl>();
                this.intModo = intModo;
                if (bomba == null)
                {
                    bomba = new BombaControl();
                    bomba.Configuracao = false;
                    bomba.Bomba.InicializarBicos();
                }

                cmbModelo.Items.Clear();
                // Items are KeyValuePair(code, name); SelectedValuePath makes SelectedValue the
                // code and DisplayMemberPath shows the name. The casts in FiltrarTemplate,
                // GetBomba and cmbModelo_SelectionChanged depend on this item shape.
                cmbModelo.SelectedValuePath = "Key";
                cmbModelo.DisplayMemberPath = "Value";
                List<ModeloBomba> modelos = principal.ModelosDeBombas;

                foreach (var modelo in modelos)
                {
                    cmbModelo.Items.Add(new KeyValuePair<int, string>(modelo.Codigo, modelo.Modelo));

                    // Preselects the pump's current model by code as its item is added.
                    if (bomba != null && bomba.Bomba.Modelo.Codigo == modelo.Codigo && cmbModelo.Items.Count > 0)
                        cmbModelo.SelectedValue = bomba.Bomba.Modelo.Codigo;
                }

                switch (intModo)
                {
                    case 0:
                        this.Title = "Configuração da Bomba";
                        // Pump mode shows bomba's data first; operation 0 then uses the
                        // choose-from-template layout with the nozzle panel enabled, while 1 and 4
                        // use the edit layout.
                        MostrarBomba();

                        if (intOperacao == 0)
                        {
                            ConfigurarParaGerenciarBomba();
                            stpBicosBomba.IsEnabled = true;
                        }
                        else if (intOperacao == 1 || intOperacao == 4)
                        {
                            ConfigurarParaEditarBomba();
                        }
                        break;
                    case 1:
                        this.Title = "Configuração de Template";
                        // Template mode ignores the caller's operation and starts idle at -1, with
                        // the pump control shown but disabled.
                        intOperacao = -1;
                        stpBicosBomba.Children.Clear();
                        stpBicosBomba.Children.Add(bomba);
                        stpBicosBomba.Children[0].IsEnabled = false;
                        ConfigurarParaGerenciarTemplate();

                        // Users other than Master can only browse templates: every editing button
                        // is hidden, not just disabled.
                        if (principal.Usuario.Tipo != ETipoUsuario.Master)
                        {
                            btnNovoTemplate.Visibility = Visibility.Collapsed;
                            btnEditarTemplate.Visibility = Visibility.Collapsed;
                            btnSalvar.Visibility = Visibility.Collapsed;
                            btnCancelar.Visibility = Visibility.Collapsed;
                            btnRemover.Visibility = Visibility.Collapsed;
                        }
                        break;
                }

                // Unless an existing pump is being edited (1 or 4), every combo is cleared,
                // including values MostrarBomba just set; the channel survives for radio pumps so
                // the radio's channel stays visible.
                if (intOperacao != 1 && intOperacao != 4)
                {
                    cmbModelo.SelectedIndex = -1;
                    cmbModo.SelectedIndex = -1;
                    cmbTemplate.SelectedIndex = -1;
                    cmbTipo.SelectedIndex = -1;
                    if (!bomba.Bomba.TemRadio && !StayRadio) cmbCanal.SelectedIndex = -1;
                    cmbVirgulaPU.SelectedIndex = -1;
                }

                // Templates load only after the combos are cleared, so the filter starts with no
                // model or type and lists every template.
                CarregarTemplates();
                FiltrarTemplate();

                // Radio pumps, or StayRadio, replace the title set above with one showing the MAC
                // string.
                if (bomba.Bomba.TemRadio || StayRadio)
                {
                    this.Title = string.Format("Configuração da Bomba - MAC:{0}", bomba.Bomba.StringMAC);
                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;
                string strLinha = string.Empty;

                StackTrace st = new StackTrace(ex);
                for (int x = 0; x < st.FrameCount; x++)
                {
                    if (st.GetFrame(x).GetMethod().Name.Equals("InicializarJanela"))
                    {
                        strLinha = st.GetFrame(x).GetFileLineNumber().ToString();
                    }
                }

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = string.Format("Erro ao inicializar a janela. " +
                        "\nErro: {0}. " +
                        "\nComponente: {1}. " +
                        "\nClasse: {2}. " +
                        "\nMétodo: InicializarJanela. " +
                        "\nLinha: {3}. " +
                        "\nData: {4}",
                        ex.Message,
                        GetType().Namespace,
                        GetType().ToString(),
                        strLinha,
                        DateTime.Now);
                }

                throw new Exception(strErro);
            }
        }
        #endregion
        #region Eventos

        /// <summary>
        /// Enables the pump control in the panel for operations 0 to 2. It expects
        /// InicializarJanela to have placed the control already; if not, the error path shows a
        /// message and reinitialises.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Operacao > -1 && Operacao < 3)
                {
                    stpBicosBomba.Children[0].IsEnabled = true;
                }
                // Cleared so that changes made while the window was being set up do not trigger
                // the save prompt on close.
                this.blnConfirmarFechamento = false;
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao carregar janela", GetType().Namespace,
                        GetType().ToString(), "Window_Loaded");
                }

                MessageBox.Show(strErro, "Carregar janela", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }
        }

        /// <summary>
        /// With no pending edits, or any answer but Yes, the window closes without saving and the
        /// radio timer stops. On Yes, SalvarConfiguracao runs; a false result (validation failed or
        /// the user chose to review) cancels the close and keeps the window open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!blnConfirmarFechamento || MessageBox.Show("Deseja confirmar as configurações efetuadas?", "Salvar configurações.", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                if (dispatcherTimer != null) dispatcherTimer.Stop();
                return;
            }
            if (!SalvarConfiguracao()) e.Cancel = true;
            else
            {
                StayRadio = false;
                // The radio polling timer also stops after a confirmed save.
                if (dispatcherTimer != null) dispatcherTimer.Stop();
            }
        }

        /// <summary>
        /// Loads the chosen template into a new bomba. For a radio pump being added (mode 0,
        /// operation 0) the current pump object and channel index are kept first, so MAC, signal
        /// and channel survive the swap. If no template has the selected name, bomba stays a blank
        /// new control and the panel is not refreshed.
        /// </summary>
        private void cmbTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // -1 comes from the combo being cleared or reset by FiltrarTemplate and
                // InicializarJanela; returning early keeps those resets from loading anything.
                if (cmbTemplate.SelectedIndex == -1) return;
                blnConfirmarFechamento = true;
                int iCanal = -1;
                Bomba dadosBombaRf = null;
                if (bomba.Bomba.TemRadio && intModo == 0 && intOperacao == 0)
                {
                    iCanal = cmbCanal.SelectedIndex;
                    dadosBombaRf = this.bomba.Bomba;    // Preserva dados da bomba Radio Frequencia
                }

                bomba = new BombaControl();
                bomba.Bomba.InicializarBicos();
                foreach (BombaControl bombaControl in principal.Templates)
                {
                    // The combo item is the template's own name string, added by CarregarTemplates
                    // or FiltrarTemplate, so an exact match finds its source template.
                    if (!bombaControl.TemplateUtilizado.Equals(cmbTemplate.Items[cmbTemplate.SelectedIndex])) continue;

                    blnFiltrar = false;
                    // A copy of the template, made the way the template file writes and reads it,
                    // becomes the edited pump, so edits made here (MAC, channel, nozzles) reach
                    // the stored template only through a save.
                    XmlDocument docTemplate = new XmlDocument();
                    docTemplate.LoadXml(bombaControl.Bomba.ToXML());
                    bomba = new BombaControl() { Configuracao = bombaControl.Configuracao };
                    bomba.Bomba = Principal.GetBombaDoXML(docTemplate.DocumentElement, principal.ModelosDeBombas, principal.Combustiveis);

                    if (dadosBombaRf != null)       // Coloca dados da bomba Radio Frequencia
                    {
                        bomba.Bomba.MAC = dadosBombaRf.MAC;
                        bomba.Bomba.SinalRadio = dadosBombaRf.SinalRadio;
                        // Any selected channel (index 0 or more) is copied. The next
                        // block then overwrites the slot/channel again from the combo selection,
                        // so the combo choice wins.
                        if (iCanal >= 0) bomba.Bomba.SetSlotCanal(dadosBombaRf.GetSlotCanal());
                    }

                    // The combo index plus one is the stored channel: index 2 gives
                    // SetSlotCanal(3). The combo text is then set from the pump so the display
                    // matches what was stored.
                    if (iCanal >= 0)
                    {
                        bomba.Bomba.SetSlotCanal(cmbCanal.SelectedIndex + 1);
                        cmbCanal.Text = bomba.Bomba.GetSlotCanal().ToString();
                    }

                    MostrarBomba();
                    // In pump mode a template fixes model and type, so those combos lock while the
                    // nozzles stay editable; in template mode the panel stays read-only until Edit
                    // template is pressed.
                    if (intModo == 0)
                    {
                        stpBicosBomba.Children[0].IsEnabled = true;
                        cmbTipo.IsEnabled = false;
                        cmbModelo.IsEnabled = false;
                    }
                    else
                    {
                        stpBicosBomba.Children[0].IsEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao setar os dados do template selecionado", GetType().Namespace,
                        GetType().ToString(), "cmbTemplate_SelectionChanged");
                }

                MessageBox.Show(strErro, "Selecionar template", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }
        }

        /// <summary>
        /// A user change of model re-filters the template list and sets the pump's model. Ignored
        /// while blnFiltrar is off and when the combo is cleared.
        /// </summary>
        private void cmbModelo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!blnFiltrar) return;
                if (cmbModelo.SelectedIndex <= -1) return;

                blnConfirmarFechamento = true;
                FiltrarTemplate();
                bomba.Bomba.Modelo = bomba.Bomba.ModeloByCodigo(principal.ModelosDeBombas,
                    Convert.ToChar(((KeyValuePair<int, string>)cmbModelo.Items[cmbModelo.SelectedIndex]).Key));
                bomba.SetBicos(false);
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao selecionar o modelo da bomba", GetType().Namespace,
                        GetType().ToString(), "cmbModelo_SelectionChanged");
                }

                MessageBox.Show(strErro, "Configurar bomba", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }
        }

        /// <summary>
        /// Sets the pump type by position, re-filters the templates, then shows only the nozzles
        /// that type uses. Ignored while blnFiltrar is off and when cleared.
        /// </summary>
        private void cmbTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!blnFiltrar) return;
                if (cmbTipo.SelectedIndex <= -1) return;

                blnConfirmarFechamento = true;
                bomba.Bomba.Tipo = (EtipoBomba)Enum.GetValues(typeof(EtipoBomba)).GetValue(cmbTipo.SelectedIndex);
                FiltrarTemplate();
                bomba.MostraBicos(bomba.Bomba.Tipo);
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao selecionar o tipo da bomba", GetType().Namespace,
                        GetType().ToString(), "cmbTipo_SelectionChanged");
                }

                MessageBox.Show(strErro, "Configurar bomba", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }
        }

        /// <summary>
        /// The combo index plus one is the stored channel: index 0 gives 1, and a cleared combo
        /// (-1) gives 0.
        /// </summary>
        private void cmbCanal_SelectionChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                bomba.Bomba.SetSlotCanal(cmbCanal.SelectedIndex + 1);
                bomba.SetBicos(false);
                this.blnConfirmarFechamento = true;
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao selecionar o canal da bomba", GetType().Namespace,
                        GetType().ToString(), "cmbCanal_SelectionChanged");
                }

                MessageBox.Show(strErro, "Configurar bomba", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }
        }

        /// <summary>
        /// Items are ComboBoxItems; their content text builds the ModoDeOperacao, the same text
        /// MostrarBomba writes back through cmbModo.Text.
        /// </summary>
        private void cmbModo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (cmbModo.SelectedIndex <= -1) return;
                ComboBoxItem selectedItem = (ComboBoxItem)cmbModo.Items[cmbModo.SelectedIndex];
                bomba.Bomba.ModoOperacao = new ModoDeOperacao(selectedItem.Content.ToString());
                this.blnConfirmarFechamento = true;
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao selecionar o modo de operação da bomba", GetType().Namespace,
                        GetType().ToString(), "cmbModo_SelectionChanged");
                }

                MessageBox.Show(strErro, "Configurar bomba", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }

        }

        /// <summary>
        /// Item text is parsed as the number of decimal places; content that is not a number throws
        /// and the error path reinitialises the window.
        /// </summary>
        private void cmbVirgulaPU_SelectionChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cmbVirgulaPU.SelectedIndex <= -1) return;
                ComboBoxItem selectedItem = (ComboBoxItem)cmbVirgulaPU.Items[cmbVirgulaPU.SelectedIndex];
                bomba.Bomba.VirgulaPU = int.Parse(selectedItem.Content.ToString());
                this.blnConfirmarFechamento = true;
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao selecionar o número de casas decimais utilizados pela bomba", GetType().Namespace,
                        GetType().ToString(), "cmbVirgulaPU_SelectionChanged");
                }

                MessageBox.Show(strErro, "Configurar bomba", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }
        }

        /// <summary>
        /// Opening the add form alone does not mark pending edits; later combo changes do.
        /// </summary>
        private void btnNovoTemplate_Click(object sender, RoutedEventArgs e)
        {
            ConfigurarParaAdicionarTemplate();
        }

        /// <summary>
        /// A selected template is required because its name is the key SalvarTemplates uses to
        /// overwrite it.
        /// </summary>
        private void btnEditarTemplate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cmbTemplate.SelectedIndex != -1)
                {
                    blnConfirmarFechamento = true;
                    ConfigurarParaEditarTemplate();
                }
                else
                {
                    MessageBox.Show("Você precisa selecionar um template.", "Configurar template", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    cmbTemplate.Focus();
                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao configurar o template", GetType().Namespace,
                        GetType().ToString(), "btnEditarTemplate_Click");
                }

                MessageBox.Show(strErro, "Configurar template", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }
        }

        /// <summary>
        /// In pump mode a successful save closes the window; SalvarConfiguracao has already cleared
        /// blnConfirmarFechamento, so the close does not ask again. Template mode stays open,
        /// already rebuilt by SalvarConfiguracao.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SalvarConfiguracao())
                {
                    if (intModo == 0)
                    {
                        principal.AlteracaoBombas = true;
                        this.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao salvar as configurações", GetType().Namespace,
                        GetType().ToString(), "btnSalvar_Click");
                }

                MessageBox.Show(strErro, "Configurar bomba", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }
        }

        /// <summary>
        /// Clearing blnConfirmarFechamento first lets the Close below skip the save prompt.
        /// Template mode drops the form by rebuilding the window and returning to the browse
        /// layout.
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                blnConfirmarFechamento = false;
                switch (Modo)
                {
                    case 0:
                        this.blnOperacaoOK = false;
                        MessageBox.Show("Operação cancelada", "Salvar bomba", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        this.Close();
                        break;
                    case 1:
                        blnFiltrar = false;
                        FiltrarTemplate();
                        InicializarJanela(Modo);
                        ConfigurarParaGerenciarTemplate();
                        blnFiltrar = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao cancelar as configurações efetuadas", GetType().Namespace,
                        GetType().ToString(), "btnCancelar_Click");
                }

                MessageBox.Show(strErro, "Configurar bomba", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }
        }

        /// <summary>
        /// The mode decides what is removed: the pump, after which the window closes, or the
        /// template named in txtNomeTemplate.
        /// </summary>
        private void btnRemover_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                switch (Modo)
                {
                    case 0:
                        RemoverBomba();
                        break;
                    case 1:
                        RemoverTemplate();
                        break;
                }
            }
            catch (Exception ex)
            {
                string strErro = string.Empty;

                if (ex.Message.Contains("Erro:"))
                {
                    strErro = ex.Message;
                }
                else
                {
                    strErro = operacoes.GetMensagemDeErro(ex, "Erro ao efetuar exclusão", GetType().Namespace,
                        GetType().ToString(), "btnRemover_Click");
                }

                MessageBox.Show(strErro, "Configurar bomba", MessageBoxButton.OK, MessageBoxImage.Error);
                InicializarJanela(Modo);
            }
        }

        private void txtNomeTemplate_KeyDown(object sender, KeyEventArgs e)
        {
            // Aceita A-Z, 0-9, _, Tab, LeftShift, RightShift
            if (e.Key == Key.Tab || e.Key == Key.LeftShift || e.Key == Key.RightShift ||
                (e.Key >= Key.A && e.Key <= Key.Z) ||
                (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
                return;

            // Top-row digits pass only without Shift, which blocks their shifted symbols.
            if (((e.Key >= Key.D0 && e.Key <= Key.D9) ||
                 (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)) &&
                e.KeyboardDevice.Modifiers != ModifierKeys.Shift)
                return;

            // Shift with OemMinus passes. Return is handed to Utils.Controls_KeyDown and, like
            // every other key left, marked handled so it never reaches the text box.
            if (e.Key == Key.OemMinus && e.KeyboardDevice.Modifiers == ModifierKeys.Shift) { }
            else
            {
                if (e.Key == Key.Return) Classes.Utils.Controls_KeyDown(sender, e);
                e.Handled = true;
            }
        }

        #region txtField Events
        private void txtField_GotFocus(object sender, RoutedEventArgs e)
        {
            Classes.Utils.txtField_GotFocus(sender, e);
        }
        #endregion
        #region private void Window_Activated(object sender, EventArgs e) {
        /// <summary>
        /// Handle the Window Activated event
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            // Activated fires every time the window regains focus; bOpen limits this setup to the
            // first activation.
            if (bOpen)
            {
                bOpen = false;
                // For a radio pump, when adding (mode 0, operation 0) the channel combo is filled
                // here, since MostrarBomba skips the channel in that case.
                if (bomba.Bomba.TemRadio)
                {
                    this.Title = string.Format("Configuração da Bomba - MAC:{0}", bomba.Bomba.StringMAC);

                    // Na abertura da janela mostra o canal do radio nos combos com os demais tipos de bombas
                    if (intModo == 0 && intOperacao == 0)
                    {
                        // A Canal plus Slot of 0 or more counts as the pump having a channel to
                        // show.
                        if (bomba.Bomba.Canal + bomba.Bomba.Slot >= 0)
                        {
                            cmbCanal.Text = bomba.Bomba.GetSlotCanal().ToString();
                        }
                    }
                }

                // Início do tratamento de Radio
                if (StayRadio && dispatcherTimer == null)
                {
                    // Created only once and only with StayRadio; it calls CommRadio every 12
                    // seconds until Window_Closing stops it.
                    dispatcherTimer = new DispatcherTimer();
                    dispatcherTimer.Tick += new EventHandler(CommRadio);
                    dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 12);
                    dispatcherTimer.Start();
                }

            }
        }
        #endregion Fim Window_Activated
        #endregion
    }
}
