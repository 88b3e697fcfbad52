/*
 * Part of the window class used to view and edit a concentrador's settings. It keeps the device
 * and form state in fields, reads and writes any control property by name through reflection from
 * any thread, closes a window from any thread, resets every input to its default, and fills each
 * of the fifteen group combo boxes with the same list of fuel types. The get, set and close
 * helpers share one pattern: work directly when already on the control's dispatcher thread,
 * otherwise re-invoke themselves synchronously on that thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using FensaZo.Classes;
using FensaZo.Estruturas;
using System.Data;
using System.IO.Ports;
using System.Windows.Threading;
using System.ComponentModel;
using Hiro.Classes;
using Hiro.Estruturas_de_Dados;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinConcentrador.xaml
    /// </summary>
    public partial class WinConcentrador : Window
    {
        #region Variáveis

        /// <summary>
        /// Taken from Principal.Current in the constructor, so every instance of this window shares
        /// the same object.
        /// </summary>
        private FensaZo.Classes.Principal principal;
        private Operacoes.Classes.Operacao operacoes;
        private string strID;
        private string strNumeroSerie;
        private bool bIntegraVeeder = false;
        private short iInterface = 0;
        private int iLanIP1 = 0;
        private int iLanIP2 = 0;
        private int iLanIP3 = 0;
        private int iLanIP4 = 0;
        private string strServBloqueio;
        /// <summary>
        /// Starts false and changes only through setIsBios.
        /// </summary>
        private bool isBios = false;
        private Hiro.Classes.Concentrador concentrador;
        private Hiro.Estruturas_de_Dados.SConfiguracaoEmail configuracaoEmail;
        private List<Hiro.Estruturas_de_Dados.SDestinatarioSMTP> lstDestinatariosPosto;
        private List<Hiro.Estruturas_de_Dados.SDestinatarioSMTP> lstDestinatariosTecnica;
        private List<Hiro.Estruturas_de_Dados.SHorarioEnvioTotais> lstHorarioEnvioTotais;

        private bool isOcupado;
        private bool isToBloquear;
        private bool wasLoadedCombustiveisPadrao;
        private bool wasLoadedConfiguracaoEmailPadrao;
        private bool wasLoadedNewFirmware;
        private bool isSendingFirmware;
        private string strFullPath;
        private FensaZo.Estruturas.ResultadoImportacao resultadoImportacao;
        private BackgroundWorker workerFirmware;
        private bool isFechando;
        private bool isGetTab;
        //Hiro Frota
        private Hiro.Estruturas_de_Dados.SHiroFrota dadosHiroFrota;
        private Hiro.Estruturas_de_Dados.SHiroFrota2 dadosHiroFrota2;
        private Hiro.Estruturas_de_Dados.SHiroFrota3 dadosHiroFrota3;
        private bool habRadio = false;
        private short iCanalRadio;
        private Hiro.Classes.HiroTank srvHiroTank;
        private short TicketTipo;
        private bool TicketComLitros;
        private string TicketFrase;
        private int PrnCanal;

        #endregion

        #region Construtores

        /// <summary>
        /// InitializeComponent runs first because the named controls the other methods touch exist
        /// only after it. The flags are then set to false explicitly.
        /// </summary>
        public WinConcentrador()
        {
            InitializeComponent();
            principal = FensaZo.Classes.Principal.Current;
            operacoes = new Operacoes.Classes.Operacao();
            isOcupado = false;
            isToBloquear = false;
            wasLoadedConfiguracaoEmailPadrao = false;
            wasLoadedCombustiveisPadrao = false;
            wasLoadedNewFirmware = false;
        }

        public void setIsBios(bool value)
        {
            this.isBios = value;
        }

        #endregion

        #region Métodos

        #region Métodos (Gerais)

        /// <summary>
        /// Matches property names without regard to case by upper-casing both sides, so "text" sets
        /// Text. If no property matches, nothing happens. If several match, each one is set. Called
        /// from a worker thread, it blocks on Dispatcher.Invoke and calls itself on the UI thread,
        /// where CheckAccess is true and the reflection branch runs. SetValue throws if
        /// objPropValue does not fit the property type.
        /// </summary>
        private void SetarValorDaPropriedadeDoControle(Control ctrControl, string strPropName, object objPropValue)
        {
            if (ctrControl.Dispatcher.CheckAccess())
            {
                Type tipoDoControle = ctrControl.GetType();
                System.Reflection.PropertyInfo[] propriedadesDoControle = tipoDoControle.GetProperties();
                // The Where filter is evaluated again for every property, so a long list is
                // scanned once per call.
                foreach (System.Reflection.PropertyInfo propriedade in propriedadesDoControle.Where(p => p.Name.ToUpper() == strPropName.ToUpper()))
                {
                    propriedade.SetValue(ctrControl, objPropValue, null);
                }
            }
            else
            {
                SetControlValueCallback d = new SetControlValueCallback(SetarValorDaPropriedadeDoControle);
                ctrControl.Dispatcher.Invoke(d, new object[] { ctrControl, strPropName, objPropValue });
            }
        }

        /// <summary>
        /// Returns null when no property matches the name. If several match case-insensitively, the
        /// last one read wins. Off the UI thread, Dispatcher.Invoke returns whatever the re-entered
        /// call returned, so the caller gets the same value either way.
        /// </summary>
        private object GetValorDaPropriedadeDoControle(Control ctrControl, string strPropName)
        {
            object conteudo = null;

            if (ctrControl.Dispatcher.CheckAccess())
            {
                Type tipoDoControle = ctrControl.GetType();
                System.Reflection.PropertyInfo[] propriedadesDoControle = tipoDoControle.GetProperties();
                foreach (System.Reflection.PropertyInfo propriedade in propriedadesDoControle.Where(p => p.Name.ToUpper() == strPropName.ToUpper()))
                {
                    conteudo = propriedade.GetValue(ctrControl, null);
                }
            }
            else
            {
                GetControlValueCallback d = new GetControlValueCallback(GetValorDaPropriedadeDoControle);
                conteudo = ctrControl.Dispatcher.Invoke(d, new object[] { ctrControl, strPropName });
            }

            return conteudo;
        }

        /// <summary>
        /// Close must run on the window's own dispatcher thread, so calls from other threads are
        /// marshalled there and block until the window has closed.
        /// </summary>
        private void EncerrarJanela(Window objeto)
        {
            if (objeto.Dispatcher.CheckAccess())
            {
                objeto.Close();
            }
            else
            {
                CloseJanela cj = new CloseJanela(EncerrarJanela);
                objeto.Dispatcher.Invoke(cj, new object[] { objeto });
            }
        }

        /// <summary>
        /// Touches the controls directly with no dispatcher check, so it must be called on the UI
        /// thread.
        /// </summary>
        private void LimparDados()
        {
            //Concentrador
            txtIDConcentrador.Text = string.Empty;
            txtNumeroSerieConcentrador.Text = string.Empty;
            txtFirmwareAplicativo.Text = string.Empty;
            txtFirmwareBios.Text = string.Empty;
            txtProtocolo.Text = string.Empty;
            txtVersaoHardware.Text = string.Empty;
            txtCaminhoDoArquivo.Text = string.Empty;
            // Cleared together with txtCaminhoDoArquivo so the stored path and the displayed path
            // cannot disagree.
            this.strFullPath = string.Empty;
            //Combustíveis
            txtCombustivel1.Text = string.Empty;
            txtCombustivel2.Text = string.Empty;
            txtCombustivel3.Text = string.Empty;
            txtCombustivel4.Text = string.Empty;
            txtCombustivel5.Text = string.Empty;
            txtCombustivel6.Text = string.Empty;
            txtCombustivel7.Text = string.Empty;
            txtCombustivel8.Text = string.Empty;
            txtCombustivel9.Text = string.Empty;
            txtCombustivel10.Text = string.Empty;
            txtCombustivel11.Text = string.Empty;
            txtCombustivel12.Text = string.Empty;
            txtCombustivel13.Text = string.Empty;
            txtCombustivel14.Text = string.Empty;
            txtCombustivel15.Text = string.Empty;
            //E-mail
            //Servidor SMTP
            txtEnderecoServidor.Text = string.Empty;
            txtPortaServidor.Text = string.Empty;
            txtUsuarioServidor.Text = string.Empty;
            txtSenhaServidor.Text = string.Empty;
            txtIdentificacaoPosto.Text = string.Empty;
            this.chbAutenticacao.IsChecked = false;
            //Destinatários
            txtDestinatarioTecnica1.Text = string.Empty;
            txtDestinatarioTecnica2.Text = string.Empty;
            txtDestinatarioTecnica3.Text = string.Empty;
            txtDestinatarioTecnica4.Text = string.Empty;
            
            txtDestinatarioPosto1.Text = string.Empty;
            txtDestinatarioPosto2.Text = string.Empty;
            txtDestinatarioPosto3.Text = string.Empty;
            txtDestinatarioPosto4.Text = string.Empty;
            //Horários
            InicializarHorarios();
            //Medidores
            txtVeederIP1.Text = string.Empty;
            txtVeederIP2.Text = string.Empty;
            txtVeederIP3.Text = string.Empty;
            txtVeederIP4.Text = string.Empty;
            this.chbIntegraVeederRoot.IsChecked = false;
            txtServHiroTank.Text = string.Empty;
            txtPortaHiroTank.Text = string.Empty;

            //Hiro Frota
            txtNomeEstabelecimento.Text = "";
            txtUsuarioFTP.Text = "";
            txtSenhaFTP.Text = "";
            txtServidorFTP.Text = "";
            txtLinhaCabecalho.Text = "";
            txtLinhaRodape.Text = "";
            optTecladoNum.IsChecked = true;
            chbUtilizaImpressora.IsChecked = false;
            chbEntradaKm.IsChecked = false;
            chbValidaV.IsChecked = false;
            chbRequisicao.IsChecked = false;
        }

        //HiroTank
        private void CargaGrupoCmb()
        {
            //PreencheCmbBombas1
            PreencheCmbGrupo(cbGrpCb1);
            //PreencheCmbBombas2
            PreencheCmbGrupo(cbGrpCb2);
            //PreencheCmbBombas3
            PreencheCmbGrupo(cbGrpCb3);
            //PreencheCmbBombas4
            PreencheCmbGrupo(cbGrpCb4);
            //PreencheCmbBombas5
            PreencheCmbGrupo(cbGrpCb5);
            //PreencheCmbBombas6
            PreencheCmbGrupo(cbGrpCb6);
            //PreencheCmbBombas7
            PreencheCmbGrupo(cbGrpCb7);
            //PreencheCmbBombas8
            PreencheCmbGrupo(cbGrpCb8);
            //PreencheCmbBombas9
            PreencheCmbGrupo(cbGrpCb9);
            //PreencheCmbBombas10
            PreencheCmbGrupo(cbGrpCb10);
            //PreencheCmbBombas11
            PreencheCmbGrupo(cbGrpCb11);
            //PreencheCmbBombas12
            PreencheCmbGrupo(cbGrpCb12);
            //PreencheCmbBombas13
            PreencheCmbGrupo(cbGrpCb13);
            //PreencheCmbBombas14
            PreencheCmbGrupo(cbGrpCb14);
            //PreencheCmbBombas15
            PreencheCmbGrupo(cbGrpCb15);

        }

        //HiroTank
        private void PreencheCmbGrupo(ComboBox ctrl)
        {
            // Clearing first keeps repeated calls from appending a second copy of the list. Each
            // entry's position is its index, so "Nenhum" is index 0 and "Não Estocável" is index
            // 9. Reordering these lines changes which item a given SelectedIndex refers to.
            ctrl.Items.Clear();
            ctrl.Items.Add("Nenhum");
            ctrl.Items.Add("Diesel Comum");
            ctrl.Items.Add("Diesel S10");
            ctrl.Items.Add("Diesel Aditivado");
            ctrl.Items.Add("Gasolina Comum");
            ctrl.Items.Add("Gasolina Aditivada");
            ctrl.Items.Add("Etanol Comum");
            ctrl.Items.Add("Etanol Aditivado");
            ctrl.Items.Add("Arla32");
            ctrl.Items.Add("Não Estocável");
        }

        #endregion
        #endregion
    }
}
