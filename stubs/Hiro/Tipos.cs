// Parte do stand-in da biblioteca de comunicação do concentrador (ver Comunicacao.cs):
// os tipos de dados que as chamadas recebem e devolvem.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Hiro.Enumeracoes;
using Hiro.Estruturas_de_Dados;

namespace Hiro.Estruturas_de_Dados
{
    public class SCombustivel
    {
        public int Codigo { get; set; }
        public string Descricao { get; set; }
        public int Grupo { get; set; }
        public bool ErroLeitura { get; set; }
    }

    public struct SMedidor
    {
        public int NumeroTanque { get; set; }
        public string Combustivel { get; set; }
        public double TotalLitros { get; set; }
        public double CombustivelLitros { get; set; }
        public double CombustivelMilimetros { get; set; }
        public double CombustivelTemperatura { get; set; }
        public double AguaLitros { get; set; }
        public double AguaMilimetros { get; set; }
        public double EspacoLivre { get; set; }
        public bool ErroLeitura { get; set; }
    }

    public struct SConfiguracaoTCPIP
    {
        public string EnderecoIP { get; set; }
        public string Porta { get; set; }
        public string Mascara { get; set; }
        public string DNS { get; set; }
        public string Gateway { get; set; }
        public bool DHCP { get; set; }
    }

    public struct SHiroFrota
    {
        public bool ErroLeitura { get; set; }
        public string NomeEstabelecimento { get; set; }
        public string ServidorFTP { get; set; }
        public int PortaFTP { get; set; }
        public string UsuarioFTP { get; set; }
        public string SenhaFTP { get; set; }
        public int UtilizaImpressora { get; set; }
        public string LinhaCabecalho { get; set; }
        public string LinhaRodape { get; set; }
        public int TipoTeclado { get; set; }
        public int EntradaDeKm { get; set; }
        public int ValidarVeiculo { get; set; }
        public int Requisicao { get; set; }
        public int LeituraTAGFuncionario { get; set; }
        public int LeituraTAGVeiculo { get; set; }
        public int DigitaPlacaOuPrefixo { get; set; }
        public int ImprimirValorePU { get; set; }
        public int EntradaDeProduto { get; set; }
    }

    public struct SHiroFrota2
    {
        public bool ErroLeitura { get; set; }
        public short VersaoArquivoCad { get; set; }
        public int VersaoArquivoAbs { get; set; }
        public int LeituraTAGMot { get; set; }
        public int EntradaTecladoMot { get; set; }
        public int ValidaMot { get; set; }
        public int HabControleKm { get; set; }
        public int ModoKm { get; set; }
        public int TravaKmInvalido { get; set; }
        public int Digita2Km { get; set; }
        public int SalvaXLS { get; set; }
        public int SalvaHIR { get; set; }
    }

    public struct SHiroFrota3
    {
        public bool ErroLeitura { get; set; }
        public int TipoServico { get; set; }
        public int PortaServico { get; set; }
    }

    public struct SConfiguracaoEmail
    {
        public string Endereco { get; set; }
        public string Porta { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public bool Autenticacao { get; set; }
        public string IdentificacaoPosto { get; set; }
    }

    public struct SDestinatarioSMTP
    {
        public int Codigo { get; set; }
        public string Email { get; set; }
        public char Tipo { get; set; }
    }

    public struct SHorarioEnvioTotais
    {
        public int Codigo { get; set; }
        public int Hora { get; set; }
        public int Minuto { get; set; }
    }

    /// <summary>Dispositivo de rádio (bomba, impressora ou repetidor).</summary>
    public class Dispositivo
    {
        public ETipoDispositivo Tipo { get; set; }
        public byte[] MACBytes { get; set; } = new byte[8];
        public string StrMAC { get { return string.Join(":", (MACBytes ?? new byte[0]).Select(b => b.ToString("X2"))); } }
        public int Canal { get; set; }
        public int SinalRadio { get; set; }
        public bool Flag { get; set; }
    }
}

namespace Hiro.Classes
{
    /// <summary>Descrição do concentrador devolvida por GetVersaoConcentrador.</summary>
    public class Concentrador
    {
        public int ID { get; set; }
        public string NumeroSerie { get; set; }
        public string VersaoHardware { get; set; }
        public string FirmwareAplicativo { get; set; }
        public string FmtFirmwareAplicativo { get; set; }
        public string FmtFirmwareBIOS { get; set; }
        public string Protocolo { get; set; }
        public string FmtProtocolo { get; set; }
        public int Produto_Id { get; set; }
        public Version VersionFirmware { get { return new Version(0, 0, int.Parse(FirmwareAplicativo)); } }
        public List<SCombustivel> Combustiveis { get; set; } = new List<SCombustivel>();
        public SConfiguracaoEmail ConfiguracaoEmail { get; set; }
        public List<SDestinatarioSMTP> DestinatariosPosto { get; set; } = new List<SDestinatarioSMTP>();
        public List<SDestinatarioSMTP> DestinatariosTecnica { get; set; } = new List<SDestinatarioSMTP>();
        public List<SHorarioEnvioTotais> HorarioEnvioTotais { get; set; } = new List<SHorarioEnvioTotais>();

        /// <summary>Verdadeiro quando o protocolo (1.x.y) é pelo menos 1.p.</summary>
        public bool IsMinProtocolo(int p)
        {
            string[] partes = (FmtProtocolo ?? "").Split('.');
            return partes.Length > 1 && int.TryParse(partes[1], out int menor) && menor >= p;
        }

        internal string NomeProduto { get; set; }

        /// <summary>Nome do produto, para o título da janela.</summary>
        public string StrProduto() { return NomeProduto ?? ""; }
    }

    public class LeitorDeCartao
    {
        public int IDCPU { get; set; }
        public int PortaCPU { get; set; }
    }

    /// <summary>Bico: configuração no mapa, situação, preço e encerrantes.</summary>
    public class Bico
    {
        public int Numero { get; set; }
        public int Canal { get; set; }
        public int Slot { get; set; }
        public int PosicaoFisica { get; set; }
        public int EnderecoLogico { get; set; }
        public int PosicaoLogica { get; set; }
        public char Modelo { get; set; }
        public char Modo { get; set; }
        public string Template { get; set; }
        public int VirgulaPU { get; set; }
        public byte[] MAC { get; set; } = new byte[8];
        public int Tanque { get; set; }
        public SCombustivel Combustivel { get; set; } = new SCombustivel { Descricao = "" }; // bico novo: sem combustível (código 0)
        public LeitorDeCartao LeitorDeCartao { get; set; }
        public ELeitorStatus LeitorStatus { get; set; }
        public EStatusBico Status { get; set; }
        public double ValorPorLitro { get; set; }
        public double LitrosNaBomba { get; set; }
        public double ValorNaBomba { get; set; }
        public string EncerranteLitro { get; set; }
        public string EncerranteLitroInicial { get; set; }
        public string EncerranteValor { get; set; }

        /// <summary>Lê do concentrador a situação, o preço e o último abastecimento do bico.</summary>
        public void SetStatus(Comunicacao comunicacao) { comunicacao.LerSituacao(this); }

        /// <summary>Lê do concentrador os encerrantes do bico.</summary>
        public void SetEncerrantes(Comunicacao comunicacao) { comunicacao.LerEncerrantes(this); }

        /// <summary>Preço por litro com as casas de VirgulaPU; vazio = só o formato, com zeros.</summary>
        public string StrFmtValorPorLitro(bool vazio)
        {
            return (vazio ? 0 : ValorPorLitro).ToString("F" + VirgulaPU, CultureInfo.CurrentCulture);
        }

        public string ToXML()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "<Bico Numero='{0}'><Combustivel>{1}</Combustivel><Tanque>{2}</Tanque><PosicaoFisica>{3}</PosicaoFisica>" +
                "<EnderecoLogico>{4}</EnderecoLogico><PosicaoLogica>{5}</PosicaoLogica><ValorPorLitro>{6}</ValorPorLitro></Bico>",
                Numero, Combustivel?.Codigo ?? 0, Tanque, PosicaoFisica, EnderecoLogico, PosicaoLogica, ValorPorLitro);
        }

        internal Bico Copia()
        {
            Bico b = (Bico)MemberwiseClone();
            b.MAC = (byte[])(MAC ?? new byte[8]).Clone();
            if (LeitorDeCartao != null) b.LeitorDeCartao = new LeitorDeCartao { IDCPU = LeitorDeCartao.IDCPU, PortaCPU = LeitorDeCartao.PortaCPU };
            return b;
        }
    }

    public class Cartao
    {
        public string Codigo { get; set; }
        public ETipoCartao Tipo { get; set; }
        public string Nome { get; set; }
        public short Nivel { get; set; }
    }

    public class Abastecimento
    {
        public int ID { get; set; }
        public Bico Bico { get; set; }
        public double LitrosAbastecidos { get; set; }
        public double ValorAbastecido { get; set; }
        public double ValorPorLitro { get; set; }
        public DateTime DataHora { get; set; }
        public Cartao CartaoFuncionario { get; set; }
        public Cartao CartaoCliente { get; set; }
        public Cartao CartaoVeiculo { get; set; }
        public Cartao CartaoMotorista { get; set; }
        public int Endereco { get; set; }
        public string Status { get; set; }
    }

    /// <summary>Tanque do medidor (HT).</summary>
    public class Tank
    {
        public int Addr { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool ErroLeitura { get; set; }
        public ETankTypes TankType { get; set; }
        public int FuelType { get; set; }
        public int Capacity { get; set; }
        public int Diameter { get; set; }
        public int Length { get; set; }
        public int Offset { get; set; }
        public int SensorDistance { get; set; }
        public float Degrees { get; set; }
        public int TableId { get; set; }
        public bool AferNozzle { get; set; }
        public int AferProduct { get; set; }
        public int AferWater { get; set; }
        public int HighLevelAlarm { get; set; }
        public int LowLevelAlarm { get; set; }
        public int BuyoutLevelAlarm { get; set; }
        public int WaterLevelAlarm { get; set; }
        public bool SoundAlarm { get; set; }
        public byte[] LiquidColor { get; set; } = new byte[3];

        /// <summary>Inclinação do tanque, em graus, pelas alturas h1 e h2 medidas a uma distância l.</summary>
        public double GetTankInclination(double h1, double h2, double l)
        {
            return l == 0 ? 0 : Math.Atan(Math.Abs(h2 - h1) / l) * 180.0 / Math.PI;
        }

        /// <summary>Lê a cor gravada por ToXML ("R,G,B").</summary>
        public void SetLColorArBytes(string cor)
        {
            LiquidColor = cor.Split(',').Select(s => byte.Parse(s.Trim())).ToArray();
        }

        internal Tank Copia()
        {
            Tank t = (Tank)MemberwiseClone();
            t.LiquidColor = (byte[])(LiquidColor ?? new byte[3]).Clone();
            return t;
        }

        public string ToXML()
        {
            Func<bool, string> b = v => v ? "1" : "0";
            // Na cultura corrente: o programa lê Degrees de volta com float.Parse.
            return string.Format(CultureInfo.CurrentCulture,
                "<Tank Addr='{0}'><AferNozzle>{1}</AferNozzle><AferProduct>{2}</AferProduct><AferWater>{3}</AferWater>" +
                "<BuyoutLevelAlarm>{4}</BuyoutLevelAlarm><Capacity>{5}</Capacity><Degrees>{6}</Degrees><Diameter>{7}</Diameter>" +
                "<Enabled>{8}</Enabled><FuelType>{9}</FuelType><HighLevelAlarm>{10}</HighLevelAlarm><Length>{11}</Length>" +
                "<LiquidColor>{12}</LiquidColor><LowLevelAlarm>{13}</LowLevelAlarm><Name>{14}</Name><Offset>{15}</Offset>" +
                "<SensorDistance>{16}</SensorDistance><SoundAlarm>{17}</SoundAlarm><TableId>{18}</TableId><TankType>{19}</TankType>" +
                "<WaterLevelAlarm>{20}</WaterLevelAlarm></Tank>",
                Addr, b(AferNozzle), AferProduct, AferWater, BuyoutLevelAlarm, Capacity, Degrees, Diameter, b(Enabled), FuelType,
                HighLevelAlarm, Length, string.Join(",", LiquidColor ?? new byte[3]), LowLevelAlarm,
                System.Security.SecurityElement.Escape(Name ?? ""), Offset, SensorDistance, b(SoundAlarm), TableId, (int)TankType, WaterLevelAlarm);
        }
    }

    /// <summary>Servidor do Hiro Tank configurado no concentrador.</summary>
    public class HiroTank
    {
        public string SERVIDOR { get; set; }
        public int PORTA { get; set; }
    }

    public class EnvironmentSensor
    {
        public int Addr { get; set; }
        public string Name { get; set; }

        public string ToXML()
        {
            return string.Format("<Sensor Addr='{0}'><Name>{1}</Name></Sensor>", Addr, System.Security.SecurityElement.Escape(Name ?? ""));
        }
    }
}
