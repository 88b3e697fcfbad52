// Stand-in do NumericUpDown da biblioteca TAlex.WPF.Controls (fora do projeto, não disponível):
// caixa numérica com botões para subir e descer o valor, sempre entre Minimum e Maximum.
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TAlex.WPF.Controls
{
    public class NumericUpDown : UserControl
    {
        private const decimal Incremento = 1;
        private readonly TextBox txtValor;

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(decimal), typeof(NumericUpDown),
                                        new PropertyMetadata(decimal.MinValue, OnLimiteChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(decimal), typeof(NumericUpDown),
                                        new PropertyMetadata(decimal.MaxValue, OnLimiteChanged));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(decimal), typeof(NumericUpDown),
                                        new FrameworkPropertyMetadata(0m, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                                                      OnValueChanged, CoerceValue));

        public decimal Minimum
        {
            get { return (decimal)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public decimal Maximum
        {
            get { return (decimal)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>
        /// O valor, mantido entre Minimum e Maximum.
        /// </summary>
        public decimal Value
        {
            get { return (decimal)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public NumericUpDown()
        {
            txtValor = new TextBox { Text = Value.ToString(CultureInfo.CurrentCulture), VerticalContentAlignment = VerticalAlignment.Center };
            txtValor.LostFocus += (s, e) => LerTexto();
            txtValor.PreviewKeyDown += TxtValor_PreviewKeyDown;
            txtValor.PreviewTextInput += (s, e) => e.Handled = !EhNumero(e.Text);

            RepeatButton btnSobe = new RepeatButton { Content = "▲", FontSize = 7, Focusable = false };
            RepeatButton btnDesce = new RepeatButton { Content = "▼", FontSize = 7, Focusable = false };
            btnSobe.Click += (s, e) => Value += Incremento;
            btnDesce.Click += (s, e) => Value -= Incremento;

            Grid botoes = new Grid { Width = 16 };
            botoes.RowDefinitions.Add(new RowDefinition());
            botoes.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(btnDesce, 1);
            botoes.Children.Add(btnSobe);
            botoes.Children.Add(btnDesce);

            DockPanel painel = new DockPanel();
            DockPanel.SetDock(botoes, Dock.Right);
            painel.Children.Add(botoes);
            painel.Children.Add(txtValor);
            Content = painel;
        }

        private static bool EhNumero(string texto)
        {
            NumberFormatInfo formato = CultureInfo.CurrentCulture.NumberFormat;
            return texto.All(char.IsDigit) || texto == formato.NegativeSign || texto == formato.NumberDecimalSeparator;
        }

        private void TxtValor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up: Value += Incremento; e.Handled = true; break;
                case Key.Down: Value -= Incremento; e.Handled = true; break;
                case Key.Enter: LerTexto(); break;
            }
        }

        /// <summary>
        /// Leva o texto digitado para Value; um texto que não é número volta a mostrar o valor atual.
        /// </summary>
        private void LerTexto()
        {
            decimal digitado;
            if (decimal.TryParse(txtValor.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out digitado))
                Value = digitado;
            txtValor.Text = Value.ToString(CultureInfo.CurrentCulture);
        }

        private static object CoerceValue(DependencyObject d, object valor)
        {
            NumericUpDown controle = (NumericUpDown)d;
            return Math.Max(controle.Minimum, Math.Min(controle.Maximum, (decimal)valor));
        }

        private static void OnLimiteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericUpDown controle = (NumericUpDown)d;
            if (controle.txtValor != null)
                controle.txtValor.Text = ((decimal)e.NewValue).ToString(CultureInfo.CurrentCulture);
        }
    }
}
