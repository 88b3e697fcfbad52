// Stand-in do enum VirtualKeyCode da biblioteca WindowsInput (fora do projeto, não disponível):
// códigos de tecla virtual do Windows usados pelo programa.
namespace WindowsInput.Native
{
    public enum VirtualKeyCode
    {
        TAB = 0x09
    }
}
