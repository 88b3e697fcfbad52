/*
 * Shows one printer as a tile with its picture, name, MAC, channel, radio signal bars and the
 * nozzles tied to its channel. MostraDados fills the tile from the Impressora object: it picks the
 * new-printer or configured look, then calls SetSinalRadio. The mouse handlers take no direct
 * action; they set the public URegistrar or UConfigurar flags for the host to read.
 * AbrirConfiguracao clears UConfigurar, edits the same Impressora in a modal WinImpressora, and
 * sets UExcluir when the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FensaZo.Classes;
using FensaZo.Windows;
using Operacoes.Classes;

namespace FensaZo.Controls
{
    /// <summary>
    /// Interaction logic for ImpressoraControl.xaml
    /// </summary>
    public partial class ImpressoraControl : UserControl
    {
        Principal principal;
        Operacao operacoes;
        private Impressora impressora;
        public Impressora Impressora { get { return this.impressora; } set { this.impressora = value; } }
        /// <summary>
        /// Nothing in this control acts on these three flags. AbrirConfiguracao resets UConfigurar,
        /// but nothing here resets URegistrar or UExcluir.
        /// </summary>
        public bool URegistrar { get; set; }
        public bool UExcluir { get; set; }
        public bool UConfigurar { get; set; }

        public ImpressoraControl()
        {
            this.InitializeComponent();
            this.principal = Principal.Current;
            // Until a printer is assigned, the placeholder has an 8-byte MAC and SinalRadio -1.
            // SetSinalRadio shows a negative level as 4.
            this.impressora = new Impressora() { MAC = new byte[8], SinalRadio = -1 };
            this.operacoes = new Operacao();
            this.Cursor = Cursors.Hand;
        }

        private void grdImpressora_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only a printer marked as new asks about registration. Answering No leaves URegistrar
            // unchanged.
            if (impressora.NovaImpressora == true)
            {
                MessageBoxResult resMessage = MessageBox.Show("Deseja registrar a Impressora no Hiro?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (resMessage == MessageBoxResult.Yes)
                {
                    URegistrar = true;
                    return;
                }
            }
        }

        private void grdImpressora_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (impressora.NovaImpressora == false)
            {
                UConfigurar = true;
            }
        }

        public void MostraNovo()
        {
            this.lblNome.Content = "";

            BitmapImage bImagem = new BitmapImage();

            bImagem.BeginInit();
            bImagem.UriSource = new Uri(string.Format("{0}\\Imagens\\{1}", AppDomain.CurrentDomain.BaseDirectory, "ImpressoraNova.jpg"), UriKind.Absolute);
            bImagem.EndInit();

            this.imgImpressora.Source = bImagem;

            // Opacity 0.2 dims the nozzle grid, and MostraNormal restores it to 1.0.
            grdBicos.Opacity = 0.2;
        }

        public void MostraNormal()
        {
            BitmapImage bImagem = new BitmapImage();

            bImagem.BeginInit();
            bImagem.UriSource = new Uri(string.Format("{0}\\Imagens\\{1}", AppDomain.CurrentDomain.BaseDirectory, "Impressora.jpg"), UriKind.Absolute);
            bImagem.EndInit();

            this.imgImpressora.Source = bImagem;

            grdBicos.Opacity = 1.0;
        }

        public void MostraDados()
        {
            if (impressora.NovaImpressora)
            {
                MostraNovo();
                grdImpressora.Cursor = Cursors.Cross;
            }
            else
            {
                grdImpressora.Cursor = Cursors.Arrow;
                // For an existing printer only the name and cursor change here; the image and
                // nozzle opacity are left as they are.
                this.lblNome.Content = impressora.Nome;
            }
            
            this.lblMAC.Text = string.Format("MAC {0}", impressora.StringMAC);
            this.lblCanal.Content = string.Format("Canal {0}", impressora.Canal);

            SetSinalRadio();
        }

        public void MostraBicos()
        {
            List<int> lstBicos = principal.GetBicosImpressoras();

            int cont = 0;

            // Each entry equal to this printer's channel puts its 1-based position into the next
            // bc label. With list [3, 5, 3] and Canal 3, bc1 shows 1, bc2 shows 3, and bc3 to bc29
            // are cleared.
            for (int i = 0; i < lstBicos.Count; i++)
            {
                if (lstBicos[i] == impressora.Canal)
                {
                    cont++;                   
                    

                    ((Label)this.FindName(string.Format("bc{0}", cont))).Content = (i + 1).ToString();

                    // At most 29 labels are filled. The cast assumes every label bc1 to bc29
                    // exists in the XAML.
                    if (cont >= 29)
                        break;
                }
            }

            int init = cont + 1;

            for (int i = init; i < 30; i++)
            {
                ((Label)this.FindName(string.Format("bc{0}", i))).Content = "";
            }
        }

        public void SetSinalRadio()
        {
            // Channels above 24 read the digit at index Canal - 1, and channels 1 to 24 read index
            // Canal + 24. For example, Canal 3 reads index 27 and Canal 30 reads index 29. A
            // string shorter than 40 keeps the previous level.
            if (principal.SinaisRadio.Length >= 40)
            {
                int sinalRadio = impressora.SinalRadio;

                if (impressora.Canal > 24)
                    sinalRadio = Convert.ToInt32(principal.SinaisRadio.Substring(impressora.Canal - 1, 1));
                else if (impressora.Canal + 25 - 1 < principal.SinaisRadio.Length) sinalRadio = Convert.ToInt32(principal.SinaisRadio.Substring(impressora.Canal + 25 - 1, 1));

                impressora.SinalRadio = sinalRadio; 
            }

            if (impressora.SinalRadio < 0) impressora.SinalRadio = 4;

            string[] NomeSinal = new string[] { "Sem sinal", "Ruim", "Bom", "Ótimo", "Excelente" };

            wrRadio.Visibility = Visibility.Visible;

            SolidColorBrush colorFalse = new SolidColorBrush() { Color = Color.FromArgb(255, 255, 255, 255) };
            SolidColorBrush colorTrue = new SolidColorBrush() { Color = Color.FromArgb(255, 0, 100, 0) };

            // A bar is green when the level reaches its step and white otherwise, so level 2 fills
            // bars 1 and 2.
            rtSinal1.Fill = (impressora.SinalRadio >= 1) ? colorTrue : colorFalse;
            rtSinal2.Fill = (impressora.SinalRadio >= 2) ? colorTrue : colorFalse;
            rtSinal3.Fill = (impressora.SinalRadio >= 3) ? colorTrue : colorFalse;
            rtSinal4.Fill = (impressora.SinalRadio >= 4) ? colorTrue : colorFalse;

            // Levels 0 to 4 index the five names: 0 gives Sem sinal and 4 gives Excelente.
            spBarraRadio.ToolTip = ("Nivel de sinal: " + NomeSinal[impressora.SinalRadio]);
        }

        public void AbrirConfiguracao()
        {
            UConfigurar = false;

            WinImpressora winImpressora = new WinImpressora() { Impressora = this.impressora };
            winImpressora.Owner = Window.GetWindow(this);

            // InicializarJanela runs after Impressora and Owner are set and before ShowDialog.
            winImpressora.InicializarJanela();

            bool? ret = winImpressora.ShowDialog();

            if (ret.Value) this.UExcluir = true;
        }
    }
}
