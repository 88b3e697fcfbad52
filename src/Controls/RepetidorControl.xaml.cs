/*
 * A WPF tile that shows one repeater: its MAC, its channel and a four-bar radio signal meter read
 * from a shared digit string, with an image and cursor that depend on whether the repeater is new.
 * MostraDados fills the labels and then calls SetSinalRadio. Clicks on the grid ask the user for
 * confirmation and only raise the URegistrar or UExcluir flags; nothing here clears them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FensaZo.Controls
{
    /// <summary>
    /// Interaction logic for RepetidorControl.xaml
    /// </summary>
    public partial class RepetidorControl : UserControl
    {

        private Classes.Principal principal;
        private Operacoes.Classes.Operacao operacoes;

        /// <summary>
        /// The default repeater has an all-zero 8-byte MAC and a signal of -1, which SetSinalRadio
        /// treats as unset.
        /// </summary>
        private Classes.Repetidor repetidor = new Classes.Repetidor() {
            MAC = new byte[8],
            SinalRadio = -1
        };

        public Classes.Repetidor Repetidor
        {
            get { return repetidor; }
            set { repetidor = value; }
        }

        public bool URegistrar { get; set; }
        public bool UExcluir { get; set; }     

        public RepetidorControl()
        {
            InitializeComponent();

            // Signal data comes from the shared Principal.Current instance, so every tile reads
            // the same SinaisRadio string.
            principal = Classes.Principal.Current;
            operacoes = new Operacoes.Classes.Operacao();
            this.Cursor = Cursors.Hand;
        }

        public void MostraNovo()
        {
            BitmapImage src = new BitmapImage();
            src.BeginInit();
            // The image path is built from the application's base directory, so Imagens must sit
            // beside the executable.
            src.UriSource = new Uri(string.Format("{0}\\Imagens\\{1}", AppDomain.CurrentDomain.BaseDirectory, "RepetidorNovo.jpg"), UriKind.Absolute);
            src.EndInit();
            imgRepetidor.Source = src;
        }

        public void MostraNormal()
        {
            BitmapImage src = new BitmapImage();
            src.BeginInit();
            src.UriSource = new Uri(string.Format("{0}\\Imagens\\{1}", AppDomain.CurrentDomain.BaseDirectory, "Repetidor.jpg"), UriKind.Absolute);
            src.EndInit();
            imgRepetidor.Source = src;
        }

        public void MostraDados()
        {
            // A repeater that is not new keeps whatever image is already set; only the cursor
            // changes.
            if (repetidor.NovoRepetidor)
            {
                MostraNovo();
                grdRepetidor.Cursor = Cursors.Cross;
            }
            else
            {
                grdRepetidor.Cursor = Cursors.Arrow;
            }

            lblMAC.Text = string.Format("MAC {0}", repetidor.StringMAC);
            lblCanal.Content = string.Format("Canal {0}", repetidor.Canal);
            SetSinalRadio();
        }

        public void SetSinalRadio()
        {
            int sinal;
            // Each character of SinaisRadio is one digit for a channel. Channels above 16 use
            // index Canal-1; lower ones use Canal+16, so channel 3 reads index 19.
            if (principal.SinaisRadio.Length > 0)
            {
                if (repetidor.Canal > 16)
                    sinal = Convert.ToInt32(principal.SinaisRadio.Substring(repetidor.Canal - 1, 1));
                else
                    sinal = Convert.ToInt32(principal.SinaisRadio.Substring(repetidor.Canal + 17 - 1, 1));

                // An unchanged reading returns before the bars are redrawn.
                if (repetidor.SinalRadio == sinal)
                    return;

                repetidor.SinalRadio = sinal;
            }

            // With no signal string, a value still at -1 becomes 4, so the meter shows all bars
            // full.
            if (repetidor.SinalRadio < 0)
                repetidor.SinalRadio = 4;

            string[] sinais = { "Sem sinal", "Ruim", "Bom", "Ótimo", "Excelente" };

            wrRadio.Visibility = Visibility.Visible;

            SolidColorBrush corBarraOff = new SolidColorBrush { Color = Color.FromArgb(255, 255, 255, 255) };
            SolidColorBrush corBarraOn = new SolidColorBrush { Color = Color.FromArgb(255, 0, 100, 0) };
            rtSinal1.Fill = repetidor.SinalRadio >= 1 ? corBarraOn : corBarraOff;
            rtSinal2.Fill = repetidor.SinalRadio >= 2 ? corBarraOn : corBarraOff;
            rtSinal3.Fill = repetidor.SinalRadio >= 3 ? corBarraOn : corBarraOff;
            rtSinal4.Fill = repetidor.SinalRadio >= 4 ? corBarraOn : corBarraOff;

            // The tooltip lookup needs a value from 0 to 4; for example, 2 lights bars 1 and 2 and
            // shows "Bom".
            spBarraRadio.ToolTip = "Nivel de sinal: " + sinais[repetidor.SinalRadio];
        }


        private void grdRepetidor_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (repetidor.NovoRepetidor)
            {
                // Only a new repeater offers registration; confirming just sets the flag.
                if (MessageBox.Show("Deseja registrar o Repetidor no Hiro?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    URegistrar = true;
                }
            }
        }

        private void grdRepetidor_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only an existing repeater offers removal, on left-button release.
            if (!repetidor.NovoRepetidor)
            {
                if (MessageBox.Show("Deseja remover o Repetidor no Hiro?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    UExcluir = true;
                }
            }
        }


    }
}
