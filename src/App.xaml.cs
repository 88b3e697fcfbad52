/*
 * Sets up a WPF application that catches unhandled UI-thread exceptions and runs checks at startup
 * before opening the main window. Application_Startup refuses to run if another instance is
 * already running or if the installed .NET Framework is older than 4.0. In either case, or if any
 * exception is thrown, it shows a message and shuts down. Otherwise it registers and shows
 * MainWindow.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Operacoes.Classes;

namespace FensaZo
{
    public partial class App : System.Windows.Application
    {
        MainWindow main;
        Validacoes validacoes;

        public App()
        {
            // Hooked in the constructor so exceptions on the dispatcher thread are caught from
            // startup onward.
            this.Dispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(OnDispatcherUnhandledException);
        }

        void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            String erro = string.Format("An unhandled exception occurred: {0}", e.Exception.Message);
            erro += "\n" + e.Exception.StackTrace;
            // Only one level of inner exception is added to the message.
            if (e.Exception.InnerException != null)
                {
                erro += "\n" + e.Exception.InnerException.Message;
                erro += "\n" + e.Exception.InnerException.StackTrace;
                }
            System.Windows.MessageBox.Show(erro, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box
            // instead of letting it terminate.
            e.Handled = true;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                validacoes = new Validacoes();

                String nomeExe = "FENSAZO.EXE";
                String nomeApp = "FensaZo";
                //se a aplicacao ja foi iniciada
                if (validacoes.VerificaExisteInstancia(nomeExe, nomeApp))
                {
                    MessageBox.Show("O FensaZo já se encontra em execução.", "Programa em execução", MessageBoxButton.OK, MessageBoxImage.Information);
                    System.Windows.Application.Current.Shutdown();
                    // Shutdown does not leave this method, so without the return the framework
                    // check and window creation would still run.
                    return;
                }

                //se a versao do .net framework nao for compativel
                if(!validacoes.FrameWorkCompativel(4.0))
                {
                    MessageBox.Show("A versão do .NETFrameWork instalado é inferior a versão utilizada pelo sistema. \nPor favor, instale a versão 4.0 do .NETFrameWork", "Versão do FrameWork", MessageBoxButton.OK, MessageBoxImage.Information);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                //instancio o aplicativo FensaZo
                main = new MainWindow();
                System.Windows.Application.Current.MainWindow = main;
                //a janela nao sera fechada pela forca
                main.EncerraForcado = false;
                //exibo o aplicativo FensaZo
                main.Show();
            }
            catch (Exception ex)
            {
                // Shows only the exception message here, not the stack trace.
                MessageBox.Show(string.Format("Falha na inicialização, o sistema precisa ser fechado. Erro: {0}", ex.Message), "FensaZo", MessageBoxButton.OK, MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown();
            }
        }
    }
}
