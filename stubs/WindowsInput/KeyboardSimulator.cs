// Stand-in do KeyboardSimulator da biblioteca WindowsInput (fora do projeto, não disponível):
// envia a tecla pelo SendKeys do Windows Forms.
using System.Collections.Generic;
using System.Windows.Forms;
using WindowsInput.Native;

namespace WindowsInput
{
    public class KeyboardSimulator
    {
        private static readonly Dictionary<VirtualKeyCode, string> codigosSendKeys = new Dictionary<VirtualKeyCode, string>
        {
            { VirtualKeyCode.TAB, "{TAB}" }
        };

        /// <summary>
        /// Pressiona e solta a tecla, esperando que ela seja processada.
        /// </summary>
        public void KeyPress(VirtualKeyCode tecla)
        {
            SendKeys.SendWait(codigosSendKeys[tecla]);
        }
    }
}
