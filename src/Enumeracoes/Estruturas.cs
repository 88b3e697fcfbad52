/*
 * Declares the enumerations shared by the program's classes, among them the pump model codes that
 * TabModelosBombas loads, plus the ResultadoImportacao struct of flags. Enums without explicit
 * values number their members from zero in declaration order.
 */
using System;
using System.Runtime.InteropServices;

namespace FensaZo.Enumeracoes
{
    public enum EOpcaoMenu { Nenhuma, Abrir, Excluir }
	
	/// <summary>
	/// Nenhuma comes last with value 22, so default(EOperacao) is LerMapaDeBombas, not Nenhuma.
	/// </summary>
	[Guid("92F013F8-D510-467C-8618-5A8C40727C75")]
    public enum EOperacao
    {
        LerMapaDeBombas,
        GravarMapaDeBombas,
        GravarMapaDeBombasSemFeedBack,
        LerAbastecimentos,
        LerTabelaDeCombustiveis,
        GravarTabelaDeCombustiveis,
        GravarTabelaDeCombustiveisSemFeedBack,
        GravarCartoesNoConcentrador,
        GravarCartoesNoConcentradorSemFeedBack,
        GravarCartoesEmArquivo,
        GravarFirmware,
        ClonarBomba,
        GravarNumerodeSerie,
        AtualizarTemplates,
        ConexRadio,
        Reconectar,
        LerTabelaDeTanques,
        LerTabelaDeTanquesHT,
        LerSensoresVazamento,
        LerBicoTanques,
        LerDispositivos,
        GravarServBloqueio,
        Nenhuma
    };

    public enum ETipoUsuario
    {
        Install,
        Master
    };

    /// <summary>
    /// Inserting a member shifts the value of every later one; the blank line and the trailing
    /// comma change nothing.
    /// </summary>
    public enum EParametrosDeConfiguracao
    {
        Gravar,
        Caminho,
        Nome,
        IniciarComWindows,
        CarregarMapa,
        MinimizarAutomatico,
        ConectarIniciar,
        Pass_Default,
        Password,

        Uses_WiTag,
        IntegracaoMedidorTanque,
        HiroFrota,
        HabAjusteMilhar,
    };

    /// <summary>
    /// Explicit codes run without gaps from 160 to 191, 32 members, and CarregaInterna turns each
    /// into a model row; default is 0, which names no member.
    /// </summary>
    public enum EModelosBombas
    {
        GILBARCO_LEGACY = 160,
        WAYNE_DUPLEX = 161,
        WAYNE_MINNOW = 162,
        WAYNE_3G = 163,
        WAYNE_3G_INDUSTRIAL = 164,
        WAYNE_DUPLEX_INDUSTRIAL = 165,
        GALILEO = 166,
        ASPRO_ABL = 167,
        ASPRO_DEVELCO = 168,
        MECANICA = 169,
        STRATEMA_485 = 170,
        STRATEMA_LOOP = 171,
        METROVAL = 172,
        COMPAQ = 173,
        WAYNE_3G_ANTIGA = 174,
        TOKHEIM = 175,
        MINNOW_MECANICA = 176,
        METROVAL_ANTIGA = 177,
        NUOVO_PIGNONE = 178,
        TOKHEIM_GILBARCO = 179,
        STRATEMA_485_2_CASAS = 180,
        WAYNE_DUPLEX_LITROS_CALCULO = 181,
        MCSH = 182,
        EMR3 = 183,
        METROVAL_S_CASAS = 184,
        TOKHEIM_3_CASAS_LITROS = 185,
        GALILEO_ADD = 186,
        DART = 187,
        TEMPORARIA_1 = 188,
        TEMPORARIA_2 = 189,
        TEMPORARIA_3 = 190,
        METROVAL_DGM = 191,
    };

    /// <summary>
    /// Values run from 0 to 4 in declaration order.
    /// </summary>
    public enum EtipoBomba
    {
        Simples,
        Dupla,
        Quadrupla,
        Sextupla,
        Octupla
    };
}

namespace FensaZo.Estruturas
{
    /// <summary>
    /// Seven ArquivoTem flags pair by subject with seven Importado flags; as a struct, a new
    /// instance starts with every flag false.
    /// </summary>
    public struct ResultadoImportacao
    {
        public bool ArquivoSelecionado;
        public bool ArquivoTemDados;

        public bool ArquivoTemConfiguracao;
        public bool ArquivoTemMapa;
        public bool ArquivoTemCartoes;
        public bool ArquivoTemFrentistas;
        public bool ArquivoTemPrecos;
        public bool ArquivoTemMedidor;
        public bool ArquivoTemFrota;

        public bool ConfiguracaoImportada;
        public bool MapaImportado;
        public bool CartoesImportados;
        public bool FrentistasImportados;
        public bool PrecosImportados;
        public bool MedidorImportado;
        public bool FrotaImportado;
    }
}
