// Stand-in do ColorComboBox da biblioteca TAlex.WPF.Controls (fora do projeto, não disponível):
// lista de cores com amostra e nome para escolher uma; SelectedColor é a cor escolhida.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TAlex.WPF.Controls
{
    public class ColorComboBox : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ColorComboBox),
                                        new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                                                      OnSelectedColorChanged));

        /// <summary>
        /// A cor escolhida. Uma cor que não está na lista entra nela com o seu código (#RRGGBB).
        /// </summary>
        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public ColorComboBox()
        {
            foreach (PropertyInfo cor in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                Color valor = (Color)cor.GetValue(null, null);
                if (valor.A == 255 && ItemDaCor(valor) == null)
                    Items.Add(NovoItem(valor, cor.Name));
            }
            SelectedItem = ItemDaCor(SelectedColor);
        }

        private static ComboBoxItem NovoItem(Color cor, string nome)
        {
            StackPanel painel = new StackPanel { Orientation = Orientation.Horizontal };
            painel.Children.Add(new Rectangle { Width = 24, Height = 12, Margin = new Thickness(0, 0, 5, 0), Fill = new SolidColorBrush(cor), Stroke = Brushes.Gray });
            painel.Children.Add(new TextBlock { Text = nome });
            return new ComboBoxItem { Content = painel, Tag = cor };
        }

        private ComboBoxItem ItemDaCor(Color cor)
        {
            foreach (ComboBoxItem item in Items)
                if ((Color)item.Tag == cor)
                    return item;
            return null;
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorComboBox combo = (ColorComboBox)d;
            Color cor = (Color)e.NewValue;
            ComboBoxItem item = combo.ItemDaCor(cor);
            if (item == null)
            {
                item = NovoItem(cor, string.Format("#{0:X2}{1:X2}{2:X2}", cor.R, cor.G, cor.B));
                combo.Items.Add(item);
            }
            combo.SelectedItem = item;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            ComboBoxItem item = SelectedItem as ComboBoxItem;
            if (item != null)
                SetCurrentValue(SelectedColorProperty, (Color)item.Tag);
        }
    }
}
