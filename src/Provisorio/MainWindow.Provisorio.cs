// PROVISÓRIO (issue 5): enquanto MainWindow.xaml(.cs) está fora do build (issue 9), este arquivo dá à
// WinImpressora os quatro membros da janela principal que ela usa, para que ImpressoraControl -> WinImpressora
// -> MainWindow compile e Principal (que tem List<ImpressoraControl>) possa entrar no build.
// APAGAR este arquivo quando MainWindow.xaml e MainWindow.xaml.cs entrarem no build: lá estão os membros reais.
using System;
using System.Windows;
using System.Windows.Controls;

namespace FensaZo
{
    public partial class MainWindow : Window
    {
        public WrapPanel BombasControls
        {
            get { throw new NotSupportedException("MainWindow ainda fora do build."); }
            set { throw new NotSupportedException("MainWindow ainda fora do build."); }
        }

        public void RefreshBombas()
        {
            throw new NotSupportedException("MainWindow ainda fora do build.");
        }

        public bool GetCommActive()
        {
            throw new NotSupportedException("MainWindow ainda fora do build.");
        }

        public void SetCommActive(bool ativa)
        {
            throw new NotSupportedException("MainWindow ainda fora do build.");
        }
    }
}
