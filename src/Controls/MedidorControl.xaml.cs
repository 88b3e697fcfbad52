/*
 * Shows a tank gauge. DisplayTanque fills the labels and sets the bar ranges from ObjMedidor, and
 * DisplayProgress then animates the fuel and water bars up from zero on a 50 ms DispatcherTimer.
 * The timer is created only in the Loaded handler, so DisplayProgress must run after the control
 * has loaded. The Unloaded handler stops the timer. HiroTank switches the water reading to
 * millimetres and keeps the water bar from animating.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Hiro.Estruturas_de_Dados;
using FensaZo.Classes;

namespace FensaZo.Controls
{
    /// <summary>
    /// Interaction logic for MedidorControl.xaml
    /// </summary>
    public partial class MedidorControl : UserControl
    {
        #region PROPRIEDADES		

        public int NumeroTanque { get; set; }

        public SMedidor ObjMedidor { get; set; }

        public bool HiroTank { get; set; }

        #endregion

        #region CONSTRUTOR		

        public MedidorControl()
        {
            this.InitializeComponent();
            this.principal = Principal.Current;
        }

        #endregion

        private Principal principal;
        private DispatcherTimer dispatcherTimer;

        /// <summary>
        /// Exibe os dados do tanque 
        /// </summary>
        public void DisplayTanque()
        {
            this.lbNome.Content = string.Format("Tanque {0}", this.NumeroTanque);
            this.lbCapacidade.Content = string.Format("{0:#,##0}L", this.ObjMedidor.TotalLitros);
            // If reading Combustivel throws, the label falls back to the generic text.
            try
            {
                this.lbCombustivel.Content = this.ObjMedidor.Combustivel;
            }
            catch (Exception)
            {
                this.lbCombustivel.Content = "Combustível";
            }

            // On a read error every value shows placeholders, and both bars are set to zero with
            // fixed ranges of 0 to 20 and 0 to 10.
            if (this.ObjMedidor.ErroLeitura)
            {
                this.lbCapacidade.Content = ("ERR????L");
                this.lbLivre.Content = ("Espaço Livre ERR???");
                this.lbTemperatura.Content = ("ERR?? °C");
                this.lbAgua.Content = ("Água ERR???");

                this.pbComb.Minimum = 0;
                this.pbComb.Maximum = 20;
                this.pbComb.Value = 0;

                this.pbAgua.Minimum = 0;
                this.pbAgua.Maximum = 10;
                this.pbAgua.Value = 0;

                this.lbVolume.Content = ("?????? litros");
                this.lbPercent.Content = ("????%");
            }
            else
            {
                this.lbLivre.Content = string.Format("Espaço Livre {0:#,##0}L", this.ObjMedidor.EspacoLivre);
                this.lbTemperatura.Content = string.Format("{0:N1} °C", this.ObjMedidor.CombustivelTemperatura);
                if (this.HiroTank)
                    this.lbAgua.Content = string.Format("Água {0:#,##0}mm", this.ObjMedidor.AguaMilimetros);
                else
                    this.lbAgua.Content = string.Format("Água {0:#,##0}L", this.ObjMedidor.AguaLitros);

                this.pbComb.Minimum = 0;
                // Math.Max keeps the maximum at least 1 when TotalLitros is 0. Both bars use the
                // tank's total capacity as their range.
                this.pbComb.Maximum = Math.Max(1, this.ObjMedidor.TotalLitros);

                this.pbAgua.Minimum = 0;
                this.pbAgua.Maximum = Math.Max(1, this.ObjMedidor.TotalLitros);
            }
        }

        public void DisplayProgress()
        {
            this.pbComb.Value = 0;
            this.pbAgua.Value = 0;
            this.dispatcherTimer.Start();
        }

        private void dispatcherTimerDisplay_Tick(object sender, EventArgs e)
        {
            // Each tick adds 200 litres and snaps to the target on the last step. The animation
            // ends once both bars equal their targets. For example, 1,050 litres of fuel shows
            // 200, 400, 600, 800, 1,000 and then 1,050, which takes six ticks.
            if ((this.pbComb.Value == this.ObjMedidor.CombustivelLitros) &&
                (this.pbAgua.Value == this.ObjMedidor.AguaLitros))
            {
                this.dispatcherTimer.Stop();
            }
            else
            {
                if (this.pbComb.Value < this.ObjMedidor.CombustivelLitros)
                {
                    if (this.pbComb.Value + 200 > this.ObjMedidor.CombustivelLitros)
                        this.pbComb.Value = this.ObjMedidor.CombustivelLitros;
                    else
                        this.pbComb.Value += 200;
                }

                if (!this.HiroTank && (this.pbAgua.Value < this.ObjMedidor.AguaLitros))
                {
                    if (this.pbAgua.Value + 200 > this.ObjMedidor.AguaLitros)
                        this.pbAgua.Value = this.ObjMedidor.AguaLitros;
                    else
                        this.pbAgua.Value += 200;
                }

                this.lbVolume.Content = string.Format("{0:#,##0} litros", this.pbComb.Value);
                // The percentage comes from the bar's current value, so it rises with the
                // animation. For example, 1,050 of 5,000 litres shows 21.00%.
                this.lbPercent.Content = string.Format("{0:N2}%", this.pbComb.Value * 100 / this.ObjMedidor.TotalLitros);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.dispatcherTimer = new DispatcherTimer();
            this.dispatcherTimer.Tick += new EventHandler(this.dispatcherTimerDisplay_Tick);
            this.dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // If the control unloads without having loaded, dispatcherTimer is null and the empty
            // catch swallows the exception.
            try
            {
                this.dispatcherTimer.Stop();
                this.dispatcherTimer.IsEnabled = false;
            }
            catch
            { }
        }
    }
}
