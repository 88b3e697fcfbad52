// Stand-in do InputSimulator da biblioteca WindowsInput (fora do projeto, não disponível):
// simula o teclado enviando as teclas de verdade à janela que tem o foco.
namespace WindowsInput
{
    public class InputSimulator
    {
        public InputSimulator()
        {
            Keyboard = new KeyboardSimulator();
        }

        public KeyboardSimulator Keyboard { get; private set; }
    }
}
