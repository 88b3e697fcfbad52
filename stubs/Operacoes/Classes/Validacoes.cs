// Stand-in da classe Validacoes da biblioteca auxiliar Operacoes (fora do projeto, não disponível):
// validações da partida do programa (outra instância, versão do .NET Framework) e da digitação de números.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;

namespace Operacoes.Classes
{
    public class Validacoes
    {
        /// <summary>
        /// Verdadeiro quando outro processo, que não este, roda com o nome do executável (sem a
        /// extensão) ou com o nome do aplicativo.
        /// </summary>
        public bool VerificaExisteInstancia(string exe, string app)
        {
            int idAtual = Process.GetCurrentProcess().Id;
            string nomeExe = Path.GetFileNameWithoutExtension(exe);
            foreach (Process processo in Process.GetProcesses())
            {
                if (processo.Id != idAtual &&
                    (string.Equals(processo.ProcessName, nomeExe, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(processo.ProcessName, app, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Verdadeiro quando a maior versão do .NET Framework instalada (chaves NDP do registro) é
        /// pelo menos a versão informada. Sem as chaves, vale a versão do runtime em execução.
        /// </summary>
        public bool FrameWorkCompativel(double versao)
        {
            Version maior = new Version(Environment.Version.Major, Environment.Version.Minor);
            using (RegistryKey ndp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
            {
                if (ndp != null)
                {
                    foreach (string nome in ndp.GetSubKeyNames())
                    {
                        using (RegistryKey chave = ndp.OpenSubKey(nome))
                        using (RegistryKey full = ndp.OpenSubKey(nome + @"\Full"))
                        {
                            foreach (RegistryKey k in new[] { chave, full })
                            {
                                Version v;
                                if (k != null && Version.TryParse(Convert.ToString(k.GetValue("Version")), out v) && v > maior)
                                    maior = new Version(v.Major, v.Minor);
                            }
                        }
                    }
                }
            }
            return maior >= new Version(versao.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Verdadeiro (tecla recusada) quando a tecla não é um algarismo nem uma tecla de edição ou
        /// de movimento; serve para o KeyDown marcar Handled.
        /// </summary>
        public bool ValidaCaracterNumero(KeyEventArgs e)
        {
            bool shift = (e.KeyboardDevice.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            if (e.Key >= Key.D0 && e.Key <= Key.D9) return shift;
            if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) return false;
            switch (e.Key)
            {
                case Key.Back:
                case Key.Delete:
                case Key.Tab:
                case Key.Enter:
                case Key.Left:
                case Key.Right:
                case Key.Up:
                case Key.Down:
                case Key.Home:
                case Key.End:
                    return false;
                default:
                    return true;
            }
        }
    }
}
