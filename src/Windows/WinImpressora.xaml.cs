/*
 * Edits one printer: its name and which pump nozzles print on its channel. InicializarJanela,
 * called after Owner and Impressora are set, pauses the owner's communication and moves the main
 * window's saved pump controls into this window in a nozzle-selection mode. It marks nozzles
 * already on this channel as selected and those on other channels as locked. Saving rebuilds the
 * nozzle-to-channel map and sends the name and the nozzle table through principal.Comunicacao.
 * Closing hands the controls back, refreshes the owner, restores communication and returns the
 * removal request as DialogResult.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FensaZo.Classes;
using FensaZo.Controls;
using Hiro.Estruturas_de_Dados;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinImpressora.xaml
    /// </summary>
    public partial class WinImpressora : Window
    {
        #region Propriedades

        /// <summary>
        /// Printer being edited; it must be set before InicializarJanela, which reads its name,
        /// channel and NovaImpressora flag.
        /// </summary>
        public Impressora Impressora { get; set; }

        #endregion

        #region Variaveis locais

        Principal principal;
        /// <summary>
        /// Whether the owner's communication was active on entry; Window_Closing restores it only
        /// in that case.
        /// </summary>
        bool commActive;
        /// <summary>
        /// Becomes DialogResult on close, so the caller gets true only after the user confirms
        /// removal.
        /// </summary>
        bool uExcluir;
        /// <summary>
        /// One channel per nozzle, indexed by nozzle number minus one; 0 means no printer.
        /// </summary>
        List<int> bicosImpressorasCanais;
        /// <summary>
        /// Map from nozzle number to printer channel, edited by btnSalvar_Click and written back to
        /// principal.
        /// </summary>
        Dictionary<int, int> dictBicosImpressoras;
        /// <summary>
        /// Pump controls borrowed from the main window while this window is open.
        /// </summary>
        List<BombaControl> bombasControl;

        #endregion

        #region Construtoras

        /// <summary>
        /// Construtora
        /// </summary>
        public WinImpressora()
        {
            principal = Principal.Current;
            InitializeComponent();
        }

        #endregion

        #region Metodos

        /// <summary>
        /// Inicializa a janela
        /// </summary>
        public void InicializarJanela()
        {
            var mainw = (MainWindow)Owner;

            commActive = mainw.GetCommActive();
            if (commActive) mainw.SetCommActive(false);
            
            txtNome.Text = Impressora.Nome;
            lblCanal.Content = Impressora.Canal;

            bicosImpressorasCanais = principal.GetBicosImpressoras();
            dictBicosImpressoras = principal.DictBicosImpressoras;

            uExcluir = false;

            bombasControl = new List<BombaControl>();

            btnRemover.Visibility = Impressora.NovaImpressora ? Visibility.Hidden : Visibility.Visible;

            var bicosAnterior = new List<int>();
            var bicosOcupados = new List<int>();

            // Example: channels [0, 2, 1] with Impressora.Canal 2 give bicosAnterior [2] and
            // bicosOcupados [3], and nozzle 1 stays free.
            for (var c = 0; c < bicosImpressorasCanais.Count; c++)
            {
                var canal = bicosImpressorasCanais[c];

                if (canal == Impressora.Canal)
                {
                    bicosAnterior.Add(c + 1);
                }
                else if (canal > 0)
                {
                    bicosOcupados.Add(c + 1);
                }
            }

            // Only pumps already saved are moved; a WPF element can have just one parent, so each
            // is removed from the main panel before it joins stpBombas.
            foreach (BombaControl bombaControl in principal.BombasControl)
            {
                if (!bombaControl.Bomba.NovaBomba)
                {
                    mainw.BombasControls.Children.Remove(bombaControl);
                    bombasControl.Add(bombaControl);
                }
            }

            foreach (BombaControl bombaControl in bombasControl)
            {
                bombaControl.PrintSelect = true;
                bombaControl.LiberarOperacoesBicos = true;
                bombaControl.PrintBicos = bicosAnterior;
                bombaControl.LockBicos = bicosOcupados;
                bombaControl.SetBicos(false);
                stpBombas.Children.Add(bombaControl);
            }
        }

        #endregion

        #region Eventos

        private void txtNome_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Letters, Tab, Shift and numpad digits always pass; top-row digits pass unless Shift
            // alone is held.
            if (e.Key == System.Windows.Input.Key.Tab || e.Key == System.Windows.Input.Key.LeftShift || e.Key == System.Windows.Input.Key.RightShift ||
                (e.Key >= System.Windows.Input.Key.A && e.Key <= System.Windows.Input.Key.Z) ||
                (e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9))
            {
                return;
            }

            if (((e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9) || (e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9)) &&
                e.KeyboardDevice.Modifiers != System.Windows.Input.ModifierKeys.Shift)
            {
                return;
            }

            // Shift plus the minus key is allowed; any other key not accepted above is marked
            // handled, so it never reaches the text box.
            if ((e.Key == System.Windows.Input.Key.OemMinus) && (e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.Shift))
            {
            }
            else
            {
                // se eu evento keydown no enter significa que o usuário apertou enter com o cursor no campo
                // desta forma passo para o próximo campo
                if (e.Key == System.Windows.Input.Key.Return)
                    Utils.Controls_KeyDown(sender, e);
                e.Handled = true;
            }

        }

        private void txtField_GotFocus(object sender, RoutedEventArgs e)
        {
            Utils.txtField_GotFocus(sender, e);
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            Impressora.Nome = txtNome.Text;

            // Kept to restore principal's nozzle list if sending the new one fails.
            var bicosImpressorasAnterior = principal.GetBicosImpressoras();

            foreach (BombaControl bombaControl in bombasControl)
            {
                var bicosRem = new List<int>();

                // For each control, entries on this channel that the control no longer selects are
                // removed; its selected nozzles missing from the map are then given this channel,
                // while nozzles mapped to another channel keep it.
                foreach (var numero in dictBicosImpressoras.Keys)
                {
                    if (dictBicosImpressoras[numero] == Impressora.Canal && !bombaControl.PrintBicos.Exists(bi => bi == numero))
                        bicosRem.Add(numero);
                }

                foreach (var numero in bicosRem)
                {
                    dictBicosImpressoras.Remove(numero);
                }

                for (var c = 0; c < bombaControl.PrintBicos.Count; c++)
                {
                    if (!dictBicosImpressoras.ContainsKey(bombaControl.PrintBicos[c]))
                        dictBicosImpressoras[bombaControl.PrintBicos[c]] = Impressora.Canal;
                }
            }

            principal.DictBicosImpressoras = dictBicosImpressoras;
            bicosImpressorasCanais = principal.GetBicosImpressoras();

            // The name goes first, and the nozzle table is sent only if the name was accepted.
            var commStatus = principal.Comunicacao.SetNomeImpressora(Impressora.Canal, Impressora.Nome) == Hiro.Enumeracoes.EStatusComando.Sucesso;

            if (commStatus)
            {
                commStatus = principal.Comunicacao.SetBicosImpressoras(bicosImpressorasCanais) == Hiro.Enumeracoes.EStatusComando.Sucesso;

                if (!commStatus)
                {
                    principal.SetBicosImpressoras(bicosImpressorasAnterior);
                }
            }

            // On either failure the window stays open with the edits in place.
            if (commStatus)
            {
                MessageBox.Show("Configuração salva com sucesso.",
                    "Impressora", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Operação cancelada.",
                    "Impressora", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }

        private void btnRemover_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Deseja remover a Impressora do Hiro?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                uExcluir = true;
                Close();
            }
        }




        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Detaching the controls clears their parent so the main window can host them again.
            stpBombas.Children.Clear();

            foreach (BombaControl bombaControl in bombasControl)
            {
                bombaControl.PrintSelect = false;
                bombaControl.MostraBicos(bombaControl.Bomba.Tipo);
            }

            // True only after a confirmed removal; Save, Cancel and the title-bar close give
            // false.
            DialogResult = uExcluir;

            var mainw = ((MainWindow)Owner);
            mainw.RefreshBombas();
            if (commActive) mainw.SetCommActive(true);
        }

        #endregion

    }
}
