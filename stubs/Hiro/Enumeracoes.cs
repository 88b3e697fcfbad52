// Parte do stand-in da biblioteca de comunicação do concentrador (ver Comunicacao.cs):
// as enumerações que o programa usa, com um nome por valor.
namespace Hiro.Enumeracoes
{
    public enum EStatusComando { Erro = 0, Sucesso = 1, ErroParametro = 2, ErroProcessamento = 3 }

    public enum EStatusDaComunicacaoConcentrador { SemEncontrarModulos = 0, Comunicado = 1 }

    public enum ETipoComunicacao { SERIAL = 0, USB = 1, USBPlus = 2, TCPIP = 3, GPRS = 4, UDP = 5, WiFi = 6 }

    public enum EStatusBico
    {
        Indefinido = 0, Inibido, Liberado, Reg, AguardandoAutorizacao, EmAbastecimento, BicoTravado, Desconectado, SemWiFi
    }

    public enum ETipoCartao
    {
        SmartCard = 1, CEM, DriveCarPetro, AbastecimentoInterno, Frentista, MotoristaFrota, MotoristaComPlaca,
        Apropriacao, AtendimentoCartao, Cortesia, Bloqueio, CartaoDesconto = 100
    }

    public enum ETipoDispositivo { Indefinido = 0, Bomba, Impressora, Repetidor }

    public enum EStatusGravacaoFirmware
    {
        ACK_OK = 0, ACK_ERRO, CanceladoUsuario, TamanhoArquivoExcedido, TamanhoArquivoIncorreto,
        MemoriaNaoInicializada, MemoriaCheia, MemoriaVazia, ErroDeContinuidade, ErroGravacaoMemoria
    }

    public enum ETankTypes { None = 0, LiquidHorizontalCylindrical, LiquidHorizontalCylindricalInclined, LiquidVertical }

    public enum ELeitorStatus { NL = 0 }

    public enum EProduto { Hydra = 1, Pipe = 5 }
}
