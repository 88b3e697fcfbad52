// Stand-in do MaskedTextBox da biblioteca AvalonControlsLibrary (fora do projeto, não disponível):
// caixa de texto que aceita só o que a máscara permite ("0" = algarismo, demais caracteres literais,
// "." e "," os separadores da cultura atual) e mostra o caractere de aviso "_" onde nada foi digitado.
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AC.AvalonControlsLibrary.Controls
{
    public class MaskedTextBox : TextBox
    {
        private bool formatando;

        public static readonly DependencyProperty MaskProperty =
            DependencyProperty.Register("Mask", typeof(string), typeof(MaskedTextBox),
                                        new PropertyMetadata(null, OnMaskChanged));

        /// <summary>
        /// Máscara no formato do MaskedTextProvider ("00.00", "000000000"). Sem máscara a caixa
        /// aceita qualquer texto.
        /// </summary>
        public string Mask
        {
            get { return (string)GetValue(MaskProperty); }
            set { SetValue(MaskProperty, value); }
        }

        /// <summary>
        /// O interpretador da máscara; IncludePrompt diz se o texto mostra o "_" nas posições vazias.
        /// </summary>
        public MaskedTextProvider MaskProvider { get; private set; }

        public MaskedTextBox()
        {
            DataObject.AddPastingHandler(this, OnPasting);
        }

        private static void OnMaskChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MaskedTextBox caixa = (MaskedTextBox)d;
            caixa.MaskProvider = string.IsNullOrEmpty(caixa.Mask) ? null :
                                 new MaskedTextProvider(caixa.Mask, CultureInfo.CurrentCulture) { PromptChar = '_', IncludePrompt = true };
            caixa.Formatar(caixa.Text);
        }

        /// <summary>
        /// Passa o texto pela máscara, do início: cada caractere vai para a próxima posição que o
        /// aceite, o "_" deixa a posição vazia e o que a máscara não aceita é descartado.
        /// </summary>
        private void Formatar(string texto)
        {
            if (MaskProvider == null) return;
            MaskProvider.Clear();
            Mostrar(Escrever(texto ?? string.Empty, 0));
        }

        private int Escrever(string texto, int posicao)
        {
            foreach (char c in texto)
            {
                int testada;
                MaskedTextResultHint dica;
                if (posicao < MaskProvider.Length && MaskProvider.Replace(c, posicao, out testada, out dica))
                    posicao = testada + 1;
            }
            return posicao;
        }

        private void Mostrar(int cursor)
        {
            formatando = true;
            SetCurrentValue(TextProperty, MaskProvider.ToString());
            formatando = false;
            CaretIndex = System.Math.Max(0, System.Math.Min(cursor, Text.Length));
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // Texto vindo do código, de uma ligação de dados ou de um recorte passa de novo pela máscara.
            if (!formatando && MaskProvider != null && Text != MaskProvider.ToString())
                Formatar(Text);
            base.OnTextChanged(e);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (MaskProvider == null) { base.OnPreviewTextInput(e); return; }
            e.Handled = true;
            Digitar(e.Text);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (MaskProvider == null) return;
            e.CancelCommand();
            if (e.DataObject.GetDataPresent(DataFormats.UnicodeText))
                Digitar((string)e.DataObject.GetData(DataFormats.UnicodeText));
        }

        /// <summary>
        /// Escreve os caracteres a partir do cursor, sobre a seleção se houver.
        /// </summary>
        private void Digitar(string texto)
        {
            int posicao = SelectionStart;
            if (SelectionLength > 0 && posicao < MaskProvider.Length)
                MaskProvider.RemoveAt(posicao, System.Math.Min(posicao + SelectionLength, MaskProvider.Length) - 1);
            Mostrar(Escrever(texto, posicao));
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (MaskProvider != null && (e.Key == Key.Back || e.Key == Key.Delete))
            {
                e.Handled = true;
                int inicio = SelectionStart, fim = SelectionStart + SelectionLength - 1;
                if (SelectionLength == 0)
                {
                    if (e.Key == Key.Back) inicio = fim = SelectionStart - 1;
                    else fim = inicio;
                }
                if (inicio >= 0 && inicio < MaskProvider.Length)
                    MaskProvider.RemoveAt(inicio, System.Math.Min(fim, MaskProvider.Length - 1));
                Mostrar(System.Math.Max(inicio, 0));
                return;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
