using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FensaZo.Classes;
using FensaZo.Enumeracoes;
using FensaZo.Windows;
using Hiro.Classes;
using Hiro.Enumeracoes;
using Operacoes.Classes;

namespace FensaZo.Controls
{
    /// <summary>
    /// Interaction logic for BombaControl.xaml
    /// </summary>
    public partial class BombaControl : UserControl
    {
        #region Variaveis
        private Principal principal;
        private Operacao operacoes;
        private Bomba bomba;
        private Button[] btnBicos;
        private Label[] lblBicos;
        // Bico aberto no WinBico (um por vez); SubstituirNumeroBico não o zera.
        private static Bico bicoEmConfiguracao;
        #endregion

        #region Propriedades
        public Bomba Bomba
        {
            get { return bomba; }
            set { bomba = value; }
        }

        /// <summary>
        /// Nome do template da bomba (Bomba.Template, gravado no concentrador e no arquivo).
        /// </summary>
        public string TemplateUtilizado
        {
            get { return bomba.Template; }
            set { bomba.Template = value; }
        }

        /// <summary>
        /// Quando true, um clique no cabeçalho abre a configuração da bomba (WinBomba). Fica false na bomba
        /// mostrada dentro do próprio WinBomba.
        /// </summary>
        public bool Configuracao { get; set; }

        /// <summary>
        /// 0 = bomba; 1 = edição de template (o WinBico abre com endereço e posição editáveis).
        /// </summary>
        public int Modo { get; set; }

        public bool LiberarOperacoesBicos { get; set; }

        /// <summary>
        /// O usuário pediu para adicionar esta bomba rádio nova; quem lê este valor deve limpá-lo.
        /// </summary>
        public bool UserAdd { get; set; }

        /// <summary>
        /// Modo de seleção dos bicos de uma impressora (WinImpressora): o clique no bico o põe ou tira de PrintBicos.
        /// </summary>
        public bool PrintSelect { get; set; }
        public List<int> PrintBicos { get; set; }
        /// <summary>
        /// Bicos que já imprimem em outra impressora e não podem ser escolhidos.
        /// </summary>
        public List<int> LockBicos { get; set; }
        #endregion

        #region Construtor
        public BombaControl()
        {
            InitializeComponent();

            principal = Principal.Current;
            operacoes = new Operacao();
            // A bomba nova já tem um modo de operação, que o WinBomba mostra e o ToXML exige. Ainda não tem
            // bicos: quem a cria os inicia (InicializarBicos) ou, na leitura do mapa, os recebe do concentrador.
            bomba = new Bomba() { ModoOperacao = new ModoDeOperacao('A'), Bicos = null };
            Configuracao = true;
            PrintBicos = new List<int>();
            LockBicos = new List<int>();

            btnBicos = new Button[] { btnBico1, btnBico2, btnBico3, btnBico4, btnBico5, btnBico6, btnBico7, btnBico8 };
            lblBicos = new Label[] { lblBico1, lblBico2, lblBico3, lblBico4, lblBico5, lblBico6, lblBico7, lblBico8 };
        }
        #endregion

        #region Métodos públicos

        /// <summary>
        /// Mostra os bicos que o tipo da bomba usa: Simples 1; Dupla 1 e 5; Quadrupla 1, 2, 5 e 6;
        /// Sextupla 1, 2, 3, 5, 6 e 7; Octupla os oito. Cada bico mostra seu número e a cor do seu status.
        /// </summary>
        public void MostraBicos(EtipoBomba tipo)
        {
            try
            {
                int[] posicoes;
                switch (tipo)
                {
                    case EtipoBomba.Simples:
                        posicoes = new int[] { 0 };
                        break;
                    case EtipoBomba.Dupla:
                        posicoes = new int[] { 0, 4 };
                        break;
                    case EtipoBomba.Quadrupla:
                        posicoes = new int[] { 0, 1, 4, 5 };
                        break;
                    case EtipoBomba.Sextupla:
                        posicoes = new int[] { 0, 1, 2, 4, 5, 6 };
                        break;
                    default:
                        posicoes = new int[] { 0, 1, 2, 3, 4, 5, 6, 7 };
                        break;
                }

                grdBicos.Opacity = 1.0;
                grdBicos.IsEnabled = true;

                for (int i = 0; i < 8; i++)
                {
                    btnBicos[i].Visibility = Array.IndexOf(posicoes, i) >= 0 ? Visibility.Visible : Visibility.Collapsed;
                    btnBicos[i].IsEnabled = true;

                    if (i < bomba.Bicos.Count)
                    {
                        lblBicos[i].Content = bomba.Bicos[i].Numero > 0 ? bomba.Bicos[i].Numero.ToString() : string.Empty;
                        btnBicos[i].Background = GetCorDoStatus(bomba.Bicos[i]);
                        btnBicos[i].ToolTip = string.Format("Bico {0}: {1}", i + 1, bomba.Bicos[i].Status);
                    }
                }

                MostraDados();
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao mostrar os bicos da bomba", "MostraBicos"));
            }
        }

        /// <summary>
        /// Atualiza os bicos na tela; com lerStatus o status de cada bico é lido antes: da leitura de todos os
        /// bicos (principal.StatusTodosBicos) quando o firmware a tem, senão do concentrador bico a bico.
        /// </summary>
        public void SetBicos(bool lerStatus)
        {
            try
            {
                if (lerStatus)
                    LerStatusDosBicos();

                MostraBicos(bomba.Tipo);

                if (!PrintSelect) return;

                // Seleção de bicos da impressora: verde os escolhidos, desabilitados os de outra impressora.
                for (int i = 0; i < 8 && i < bomba.Bicos.Count; i++)
                {
                    int numero = bomba.Bicos[i].Numero;

                    btnBicos[i].IsEnabled = numero > 0 && !LockBicos.Contains(numero);
                    btnBicos[i].Background = PrintBicos.Contains(numero) ? Brushes.LightGreen : Brushes.White;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao atualizar os bicos da bomba", "SetBicos"));
            }
        }

        /// <summary>
        /// Mostra os leitores de cartão da bomba e suas versões.
        /// </summary>
        public void SetLeitores()
        {
            lblLeitor1.Content = string.Format("Leitor 1: {0}", bomba.VersaoLeitor1);
            lblLeitor1.Visibility = bomba.TemLeitor1 ? Visibility.Visible : Visibility.Collapsed;
            lblLeitor2.Content = string.Format("Leitor 2: {0}", bomba.VersaoLeitor2);
            lblLeitor2.Visibility = bomba.TemLeitor2 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Mostra uma bomba rádio nova, ainda não adicionada: MAC, sinal, bicos apagados; uma bomba com Flag
        /// fica com a borda em destaque.
        /// </summary>
        public void MostraNova()
        {
            MostraDados();
            grdBicos.Opacity = 0.2;
            grdBicos.IsEnabled = false;
            grdHeaderDados.Cursor = Cursors.Cross;
            brdBomba.BorderBrush = bomba.Flag ? Brushes.Orange : Brushes.DarkGray;
            brdBomba.BorderThickness = new Thickness(bomba.Flag ? 3 : 1);
            SetSinalRadio();
        }

        public void SetSinalRadio()
        {
            if (!bomba.TemRadio)
            {
                wrRadio.Visibility = Visibility.Collapsed;
                return;
            }

            int canal = bomba.GetSlotCanal();

            // SinaisRadio tem um dígito por canal; o da bomba fica na posição canal - 1. Uma bomba nova ainda
            // não tem canal no concentrador e mostra o sinal que veio na busca.
            if (!bomba.NovaBomba && principal.SinaisRadio.Length >= canal)
                bomba.SinalRadio = Convert.ToInt32(principal.SinaisRadio.Substring(canal - 1, 1));

            // Um valor negativo (sem leitura) aparece como sinal cheio (4).
            if (bomba.SinalRadio < 0)
                bomba.SinalRadio = 4;

            string[] sinais = { "Sem sinal", "Ruim", "Bom", "Ótimo", "Excelente" };

            wrRadio.Visibility = Visibility.Visible;

            SolidColorBrush corBarraOff = new SolidColorBrush { Color = Color.FromArgb(255, 255, 255, 255) };
            SolidColorBrush corBarraOn = new SolidColorBrush { Color = Color.FromArgb(255, 0, 100, 0) };
            rtSinal1.Fill = bomba.SinalRadio >= 1 ? corBarraOn : corBarraOff;
            rtSinal2.Fill = bomba.SinalRadio >= 2 ? corBarraOn : corBarraOff;
            rtSinal3.Fill = bomba.SinalRadio >= 3 ? corBarraOn : corBarraOff;
            rtSinal4.Fill = bomba.SinalRadio >= 4 ? corBarraOn : corBarraOff;

            spBarraRadio.ToolTip = "Nivel de sinal: " + sinais[bomba.SinalRadio];
        }

        /// <summary>
        /// Outro bico passou a usar este número: o bico desta bomba que o tinha fica sem número.
        /// </summary>
        public void SubstituirNumeroBico(int numero)
        {
            foreach (Bico bico in bomba.Bicos)
            {
                if (bico.Numero == numero && bico != bicoEmConfiguracao)
                    bico.Numero = 0;
            }

            principal.AlteracaoBombas = true;
            SetBicos(false);
        }

        /// <summary>
        /// Tira a bomba do mapa de bombas (o controle do mapa que tem esta Bomba).
        /// </summary>
        public bool RemoverBomba()
        {
            bool blnRemovida = principal.BombasControl.RemoveAll(b => b.Bomba == bomba) > 0;

            if (blnRemovida)
                principal.VerificarBicosDisponiveis();

            return blnRemovida;
        }

        #endregion

        #region Métodos privados

        private void MostraDados()
        {
            if (bomba.NovaBomba)
                lblBomba.Content = "Nova bomba";
            else
                lblBomba.Content = string.Format("Bomba - Canal {0}", bomba.GetSlotCanal());

            lblModelo.Content = bomba.Modelo.Modelo;
            lblTemplate.Content = bomba.Template;
            lblMAC.Text = string.Format("MAC {0}", bomba.StringMAC);
            lblMAC.Visibility = bomba.TemRadio ? Visibility.Visible : Visibility.Collapsed;
            grdHeaderDados.Cursor = Configuracao || bomba.NovaBomba ? Cursors.Hand : Cursors.Arrow;
            brdBomba.BorderBrush = Brushes.DarkGray;
            brdBomba.BorderThickness = new Thickness(1);
        }

        private void LerStatusDosBicos()
        {
            bool blnTodosBicos = principal.Concentrador != null &&
                                 (principal.HiroTemSG || int.Parse(principal.Concentrador.FirmwareAplicativo) >= 205);

            foreach (Bico bico in bomba.Bicos)
            {
                if (bico.Numero <= 0) continue;

                if (blnTodosBicos)
                {
                    if (principal.StatusTodosBicos.Length >= bico.Numero)
                    {
                        // Um dígito por bico, o valor de EStatusBico; outro caractere ('p', sem resposta) fica indefinido.
                        int valor = principal.StatusTodosBicos[bico.Numero - 1] - '0';
                        bico.Status = Enum.IsDefined(typeof(EStatusBico), valor) ? (EStatusBico)valor : EStatusBico.Indefinido;
                    }
                }
                else
                {
                    Bico bicoLido = principal.Comunicacao.GetStatusBico(bico.Numero);
                    if (bicoLido != null)
                        bico.Status = bicoLido.Status;
                }
            }
        }

        /// <summary>
        /// Cores da legenda de status dos bicos da janela principal.
        /// </summary>
        private Brush GetCorDoStatus(Bico bico)
        {
            if (bico.Numero <= 0)
                return Brushes.White;

            switch (bico.Status)
            {
                case EStatusBico.Liberado:                  // Livre
                    return Brushes.LightGreen;
                case EStatusBico.Reg:                       // Livre bloqueado
                    return Brushes.Khaki;
                case EStatusBico.EmAbastecimento:           // Ocupado
                    return Brushes.LightSkyBlue;
                case EStatusBico.Desconectado:              // Sem comunicação
                case EStatusBico.SemWiFi:
                    return Brushes.LightGray;
                case EStatusBico.AguardandoAutorizacao:     // Solicitando liberação
                    return Brushes.Orange;
                case EStatusBico.BicoTravado:               // Bloqueado
                    return Brushes.Salmon;
                default:                                    // Sem configuração
                    return Brushes.White;
            }
        }

        /// <summary>
        /// Abre o WinBomba para editar ou remover esta bomba do mapa. O WinBomba mostra a mesma Bomba num controle
        /// próprio, e este continua no painel da janela principal. Os combos do WinBomba escrevem direto na Bomba:
        /// a edição cancelada a devolve como estava; a confirmada passa a configuração da bomba para os bicos.
        /// </summary>
        private void EditarBomba()
        {
            BombaControl bombaEdicao = new BombaControl() { Bomba = bomba, Configuracao = false };
            ModeloBomba modelo = bomba.Modelo;
            EtipoBomba tipo = bomba.Tipo;
            int slot = bomba.Slot, canal = bomba.Canal, virgulaPU = bomba.VirgulaPU;
            ModoDeOperacao modo = bomba.ModoOperacao;

            WinBomba winBomba = new WinBomba();
            winBomba.Bomba = bombaEdicao;
            winBomba.Modo = 0;
            winBomba.Operacao = 1;
            winBomba.StayRadio = false;
            winBomba.Owner = Window.GetWindow(this);
            winBomba.InicializarJanela(0);
            winBomba.ShowDialog();

            if (!winBomba.OperacaoOK)
            {
                bomba.Modelo = modelo;
                bomba.Tipo = tipo;
                bomba.Slot = slot;
                bomba.Canal = canal;
                bomba.VirgulaPU = virgulaPU;
                bomba.ModoOperacao = modo;
            }
            else if (principal.BombasControl.Contains(this))
                bomba.CopiarConfiguracaoParaBicos();

            principal.VerificarBicosDisponiveis();
            SetBicos(false);
        }

        private string GetMensagem(Exception ex, string mensagem, string metodo)
        {
            if (ex.Message.Contains("Erro:"))
                return ex.Message;

            return operacoes.GetMensagemDeErro(ex, mensagem, GetType().Namespace, GetType().ToString(), metodo);
        }

        #endregion

        #region Eventos

        /// <summary>
        /// Abre o WinBico do bico clicado; na seleção de bicos da impressora, põe ou tira o bico da seleção.
        /// </summary>
        private void btnBico_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int indice = Array.IndexOf(btnBicos, sender);
                Bico bico = bomba.Bicos[indice];

                if (PrintSelect)
                {
                    if (bico.Numero <= 0 || LockBicos.Contains(bico.Numero)) return;

                    if (PrintBicos.Contains(bico.Numero))
                        PrintBicos.Remove(bico.Numero);
                    else
                        PrintBicos.Add(bico.Numero);

                    SetBicos(false);
                    return;
                }

                // O número do próprio bico fica livre para ele enquanto o WinBico está aberto.
                if (bico.Numero > 0 && !principal.BicosDisponiveis.Contains(bico.Numero))
                    principal.BicosDisponiveis.Add(bico.Numero);

                principal.ConfigurarBico = true;
                bicoEmConfiguracao = bico;

                WinBico winBico = new WinBico(Modo) { Bico = bico, LiberarOperacoes = LiberarOperacoesBicos };
                winBico.Owner = Window.GetWindow(this);
                winBico.ShowDialog();

                bicoEmConfiguracao = null;

                if (winBico.ConfirmarOperacao && principal.BombasControl.Contains(this))
                    principal.AlteracaoBombas = true;

                // Os números desta bomba saem dos livres também quando ela ainda não está no mapa (WinBomba).
                principal.VerificarBicosDisponiveis();
                foreach (Bico b in bomba.Bicos)
                    principal.BicosDisponiveis.Remove(b.Numero);

                SetBicos(false);
            }
            catch (Exception ex)
            {
                bicoEmConfiguracao = null;
                MessageBox.Show(GetMensagem(ex, "Erro ao configurar o bico", "btnBico_Click"), "Configurar bico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Numa bomba rádio nova pergunta se ela deve ser adicionada (UserAdd, lido pela janela principal); numa
        /// bomba do mapa abre a sua configuração.
        /// </summary>
        private void grdHeaderDados_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (bomba.NovaBomba)
                {
                    if (MessageBox.Show("Deseja adicionar a Bomba no Hiro?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        UserAdd = true;
                    return;
                }

                if (Configuracao && !PrintSelect && principal.BombasControl.Contains(this))
                    EditarBomba();
            }
            catch (Exception ex)
            {
                MessageBox.Show(GetMensagem(ex, "Erro ao abrir a configuração da bomba", "grdHeaderDados_MouseLeftButtonUp"), "Configurar bomba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
