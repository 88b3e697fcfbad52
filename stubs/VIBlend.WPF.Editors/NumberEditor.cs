// Stand-in do NumberEditor da biblioteca VIBlend.WPF.Editors (fora do projeto, não disponível):
// caixa que aceita só um número decimal e o expõe em Value, ligado nos dois sentidos.
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VIBlend.WPF.Controls
{
    public class NumberEditor : TextBox
    {
        private bool atualizando;

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(decimal?), typeof(NumberEditor),
                                        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                                                      OnValueChanged));

        /// <summary>
        /// O número digitado (nulo com a caixa vazia).
        /// </summary>
        public decimal? Value
        {
            get { return (decimal?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumberEditor editor = (NumberEditor)d;
            if (editor.atualizando) return;
            decimal? valor = (decimal?)e.NewValue;
            editor.Text = valor.HasValue ? valor.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            NumberFormatInfo formato = CultureInfo.CurrentCulture.NumberFormat;
            e.Handled = !(e.Text.All(char.IsDigit) || e.Text == formato.NumberDecimalSeparator || e.Text == formato.NegativeSign);
            base.OnPreviewTextInput(e);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            decimal digitado;
            atualizando = true;
            if (string.IsNullOrEmpty(Text))
                SetCurrentValue(ValueProperty, null);
            else if (decimal.TryParse(Text, NumberStyles.Number, CultureInfo.CurrentCulture, out digitado))
                SetCurrentValue(ValueProperty, digitado);
            atualizando = false;
        }
    }
}
