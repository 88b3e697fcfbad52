// Stand-in do FolderBrowserDialog da biblioteca TAlex.WPF.Controls (fora do projeto, não disponível):
// escolha de pasta para janelas WPF, feita pelo diálogo de pastas do Windows Forms.
using System;
using System.Windows;
using System.Windows.Interop;

namespace TAlex.WPF.CommonDialogs
{
    public class FolderBrowserDialog
    {
        public string Description { get; set; }

        public string SelectedPath { get; set; }

        public bool ShowNewFolderButton { get; set; }

        /// <summary>
        /// Mostra o diálogo sobre a janela dona; verdadeiro quando o usuário confirmou uma pasta,
        /// que fica em SelectedPath.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialogo = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialogo.Description = Description;
                dialogo.SelectedPath = SelectedPath;
                dialogo.ShowNewFolderButton = ShowNewFolderButton;
                if (dialogo.ShowDialog(new Dono(new WindowInteropHelper(owner).Handle)) != System.Windows.Forms.DialogResult.OK)
                    return false;
                SelectedPath = dialogo.SelectedPath;
                return true;
            }
        }

        private class Dono : System.Windows.Forms.IWin32Window
        {
            public Dono(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }
    }
}
