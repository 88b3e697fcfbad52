// Stand-in da biblioteca de comunicação do concentrador (a DLL do fabricante, namespaces Hiro.*) e do
// próprio concentrador. Não abre porta serial: um único concentrador em memória por processo,
// compartilhado por todos os objetos Comunicacao, guarda o que é gravado nele e responde às leituras a
// partir desse estado. O único socket aceita conexões em 127.0.0.1, na porta da sua rede (3001), para a
// busca do assistente TCP/IP. A identidade (firmware, protocolo, produto, hardware) vem de Hiro.ini, ao
// lado da DLL. A parte da bomba, dos rádios e dos medidores vem de Bomba.txt, ao lado de Comunicacao.ini:
// cada linha passa por Abastecer, LigarDispositivoRadio ou pelos tanques na próxima leitura (ver AplicarBomba).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Hiro.Enumeracoes;
using Hiro.Estruturas_de_Dados;

namespace Hiro.Classes
{
    /// <summary>
    /// Canal de comunicação com o concentrador. O meio (serial, USB, TCP/IP) e seus parâmetros vêm da
    /// configuração gravada por SetConfiguracoesNoRegistro, ou de SetTestParams durante um teste.
    /// </summary>
    public class Comunicacao
    {
        #region Concentrador em memória (um por processo)

        private class EstadoBico
        {
            public Bico Config;                       // null = bico fora do mapa
            public int[] Precos = new int[3];         // por nível, em unidades de VirgulaPU casas
            public decimal Litros, Valor;             // encerrantes
            public bool Bloqueado;
            public double UltimosLitros, UltimoValor; // último abastecimento (mostrador da bomba)
        }

        private static readonly object trava = new object();
        private static readonly Dictionary<int, EstadoBico> bicos = new Dictionary<int, EstadoBico>();
        private static readonly Dictionary<int, SCombustivel> combustiveis = new Dictionary<int, SCombustivel>();
        private static readonly Dictionary<int, Tank> tanques = new Dictionary<int, Tank>();
        private static readonly Dictionary<int, double> litrosTirados = new Dictionary<int, double>();
        // Tanques da tabela (produto padrão): capacidade e litros postos, pelas linhas de Bomba.txt.
        private static readonly Dictionary<int, (double Capacidade, double Postos)> medidores = new Dictionary<int, (double, double)>();
        private static readonly Dictionary<ETipoCartao, Dictionary<string, Cartao>> cartoes = new Dictionary<ETipoCartao, Dictionary<string, Cartao>>();
        private static readonly Dictionary<int, List<string>> leitores = new Dictionary<int, List<string>>();
        private static readonly Dictionary<int, EnvironmentSensor> sensores = new Dictionary<int, EnvironmentSensor>();
        private static readonly Dictionary<int, string> nomesImpressoras = new Dictionary<int, string>();
        private static readonly Dictionary<int, SHorarioEnvioTotais> horarios = new Dictionary<int, SHorarioEnvioTotais>();
        private static readonly List<Dispositivo> noAlcance = new List<Dispositivo>();
        private static readonly List<Dispositivo> registrados = new List<Dispositivo>();
        private static readonly List<Abastecimento> memoria = new List<Abastecimento>();
        private static readonly HashSet<string> witags = new HashSet<string>();
        // Um concentrador novo tem a tabela dos 16 tanques sem combustível (0 = sem tanque), como o programa a lê.
        private static List<int> tabelaTanques = Enumerable.Repeat(0, 16).ToList(), bicosTanques = new List<int>(), bicosImpressoras = new List<int>();
        private static readonly Dictionary<string, string> identidade = LerIdentidade();
        private static int id = 1, ultimoAbastecimento, qtdMapa, radioCanal = 11;
        private static short ticketTipo, modoPreco;
        private static bool ticketLitros, radioAtivo, buscaRadio, ajusteMilhao, precoPorCartao, cadastroWiTag;
        private static string numeroSerie = "0", servidorDNS = "", ticketFrase = "";
        private static int? leitorEmConfiguracao;
        private static DateTime relogio = DateTime.Now, relogioAcertadoEm = DateTime.Now;
        private static SConfiguracaoTCPIP lan = new SConfiguracaoTCPIP
        { EnderecoIP = "127.0.0.1", Porta = "3001", Mascara = "255.0.0.0", DNS = "127.0.0.1", Gateway = "127.0.0.1", DHCP = false };
        private static readonly TcpListener escuta = Escutar(int.Parse(lan.Porta));
        private static SHiroFrota frota;
        private static SHiroFrota2 frota2 = new SHiroFrota2 { VersaoArquivoCad = 1, VersaoArquivoAbs = 1 };
        private static SHiroFrota3 frota3 = new SHiroFrota3();
        private static HiroTank servHiroTank = new HiroTank { SERVIDOR = "", PORTA = 0 };
        private static bool veederIntegra;
        private static short veederInterface;
        private static int[] veederIP = new int[4];
        private static long fwAnunciado, fwRecebido;
        private static int fwProximoPacote;
        private static bool fwIniciado, fwCompleto;

        /// <summary>Lê Hiro.ini (chave=valor) ao lado da DLL; sem o arquivo, as versões mais novas que o programa verifica.</summary>
        private static Dictionary<string, string> LerIdentidade()
        {
            var d = new Dictionary<string, string>
            { ["FirmwareAplicativo"] = "236", ["FirmwareBIOS"] = "1", ["Protocolo"] = "1.61.0", ["ProdutoId"] = "1", ["VersaoHardware"] = "1.0", ["VersaoLeitor"] = "1.00", ["Produto"] = "Hiro" };
            string arquivo = Path.Combine(Path.GetDirectoryName(typeof(Comunicacao).Assembly.Location) ?? "", "Hiro.ini");
            if (File.Exists(arquivo))
                foreach (string linha in File.ReadAllLines(arquivo))
                {
                    int i = linha.IndexOf('=');
                    if (i > 0 && !linha.TrimStart().StartsWith(";")) d[linha.Substring(0, i).Trim()] = linha.Substring(i + 1).Trim();
                }
            return d;
        }

        /// <summary>
        /// Aceita conexões TCP em 127.0.0.1 na porta da rede do concentrador, uma das que o assistente TCP/IP procura,
        /// e as fecha: a busca o acha nesta máquina e lê a rede como pela USB. Com a porta ocupada, segue sem.
        /// </summary>
        private static TcpListener Escutar(int porta)
        {
            try
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, porta);
                l.Start();
                new Thread(() => { try { while (true) l.AcceptTcpClient().Close(); } catch { } }) { IsBackground = true }.Start();
                return l;
            }
            catch { return null; }
        }

        private static EstadoBico EstadoDe(int numero)
        {
            if (!bicos.TryGetValue(numero, out EstadoBico e)) bicos[numero] = e = new EstadoBico();
            return e;
        }

        private static Dictionary<string, Cartao> Cartoes(ETipoCartao tipo)
        {
            if (!cartoes.TryGetValue(tipo, out var d)) cartoes[tipo] = d = new Dictionary<string, Cartao>();
            return d;
        }

        private static DateTime Agora { get { return relogio + (DateTime.Now - relogioAcertadoEm); } }

        private static string Fmt(decimal v) { return v.ToString("0000000.00", CultureInfo.CurrentCulture); }

        #endregion

        #region Meio de comunicação

        private static readonly string arquivoMeio = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hiro", "Comunicacao.ini");
        private static readonly string arquivoBomba = Path.Combine(Path.GetDirectoryName(arquivoMeio), "Bomba.txt");

        private ETipoComunicacao tipoGravado, tipoTeste;
        private List<string> parametrosGravados = new List<string>(), parametrosTeste;
        private bool aberta;

        public Comunicacao()
        {
            // Sem meio gravado: serial "COM0", o valor que a janela principal trata como porta não configurada.
            tipoGravado = ETipoComunicacao.SERIAL;
            parametrosGravados = new List<string> { "COM0" };
            try
            {
                if (File.Exists(arquivoMeio))
                {
                    string[] linhas = File.ReadAllLines(arquivoMeio);
                    tipoGravado = (ETipoComunicacao)Enum.Parse(typeof(ETipoComunicacao), linhas[0]);
                    parametrosGravados = linhas.Skip(1).ToList();
                }
            }
            catch { parametrosGravados = new List<string>(); }
        }

        public ETipoComunicacao TipoComunicacao { get { return parametrosTeste != null ? tipoTeste : tipoGravado; } }

        public List<string> Parametros { get { return new List<string>(parametrosTeste ?? parametrosGravados); } }

        public int PortaTCPConecta
        {
            get { return TipoComunicacao == ETipoComunicacao.TCPIP && Parametros.Count > 1 && int.TryParse(Parametros[1], out int p) ? p : 0; }
        }

        public string ProtocoloSerial { get { return Parametros.Count > 1 ? string.Join(",", Parametros.Skip(1)) : "115200,None,8,1"; } }

        public bool ErroDeComunicacao { get; private set; }

        public bool PAF_ECF_COMM { get; set; }

        /// <summary>O meio está definido: nome de porta serial, endereço e porta TCP, ou PID/VID do USB.</summary>
        private bool MeioDefinido()
        {
            List<string> p = Parametros;
            string p0 = p.Count > 0 ? (p[0] ?? "").Trim() : "";
            switch (TipoComunicacao)
            {
                case ETipoComunicacao.SERIAL:
                    // Não há COM0 no Windows: é a porta não configurada.
                    return Regex.IsMatch(p0, @"^(COM[1-9]\d*|/dev/tty\w+)$", RegexOptions.IgnoreCase);
                case ETipoComunicacao.USB:
                    return p.Count > 1 && ushort.TryParse(p0, out _) && ushort.TryParse(p[1], out _);
                case ETipoComunicacao.USBPlus:
                    return true;
                default:
                    return p.Count > 1 && (IPAddress.TryParse(p0, out _) || Uri.CheckHostName(p0) == UriHostNameType.Dns)
                        && int.TryParse(p[1], out int porta) && porta > 0 && porta < 65536;
            }
        }

        /// <summary>Abre o meio, se definido, e diz se o concentrador foi alcançado.</summary>
        private bool Alcanca()
        {
            aberta = MeioDefinido();
            ErroDeComunicacao = !aberta;
            return aberta;
        }

        private EStatusComando Comando(Func<EStatusComando> acao, [CallerMemberName] string comando = "")
        {
            if (!Alcanca()) return EStatusComando.Erro;
            lock (trava)
            {
                EStatusComando status = acao();
                // O log do concentrador (GetLogConcentrador): um registro por comando recebido.
                log.Add(string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy HH:mm:ss} {1} {2}", Agora, comando, status));
                return status;
            }
        }

        private EStatusComando Comando(Action acao, [CallerMemberName] string comando = "")
        {
            return Comando(() => { acao(); return EStatusComando.Sucesso; }, comando);
        }

        private T Ler<T>(Func<T> leitura, T falha)
        {
            if (!Alcanca()) return falha;
            lock (trava)
            {
                AplicarBomba();
                return leitura();
            }
        }

        public void StartComm() { Alcanca(); }

        public void StopComm() { aberta = false; }

        public void AbrirComunicacaoPorta() { Alcanca(); }

        public void FecharComunicacaoPorta() { aberta = false; }

        public EStatusDaComunicacaoConcentrador TestarComunicacao()
        {
            return Alcanca() ? EStatusDaComunicacaoConcentrador.Comunicado : EStatusDaComunicacaoConcentrador.SemEncontrarModulos;
        }

        public EStatusDaComunicacaoConcentrador StatusConnection()
        {
            return aberta && MeioDefinido() ? EStatusDaComunicacaoConcentrador.Comunicado : EStatusDaComunicacaoConcentrador.SemEncontrarModulos;
        }

        /// <summary>Parâmetros só deste objeto, para um teste: "1" serial, "2" TCP/IP, "3" USB.</summary>
        public void SetTestParams(string tipo, string[] parametros)
        {
            tipoTeste = tipo == "2" ? ETipoComunicacao.TCPIP : tipo == "3" ? ETipoComunicacao.USB : ETipoComunicacao.SERIAL;
            parametrosTeste = new List<string>(parametros ?? new string[0]);
        }

        public void ClearTestParams() { parametrosTeste = null; aberta = false; }

        /// <summary>
        /// Grava o meio para os próximos objetos Comunicacao. valores tem 9 posições: [0] porta serial,
        /// [1..2] PID e VID do USB, [3..8] IP, porta, máscara, DNS, gateway e DHCP ("1").
        /// </summary>
        public bool SetConfiguracoesNoRegistro(ETipoComunicacao tipo, string[] valores)
        {
            try
            {
                IEnumerable<string> p = tipo == ETipoComunicacao.SERIAL ? valores.Take(1)
                    : tipo == ETipoComunicacao.USB || tipo == ETipoComunicacao.USBPlus ? valores.Skip(1).Take(2) : valores.Skip(3).Take(6);
                Directory.CreateDirectory(Path.GetDirectoryName(arquivoMeio));
                File.WriteAllLines(arquivoMeio, new[] { tipo.ToString() }.Concat(p.Select(v => v ?? "")));
                return true;
            }
            catch { return false; }
        }

        public void ResetDevice() { Alcanca(); lock (trava) fwIniciado = false; }

        public EStatusComando ResetHiro() { return Comando(() => { fwIniciado = false; buscaRadio = false; cadastroWiTag = false; }); }

        #endregion

        #region Identificação, relógio e rede

        public Concentrador GetVersaoConcentrador()
        {
            return Ler(() =>
            {
                string fw = identidade["FirmwareAplicativo"], protocolo = identidade["Protocolo"];
                return new Concentrador
                {
                    ID = id,
                    NumeroSerie = numeroSerie,
                    VersaoHardware = identidade["VersaoHardware"],
                    FirmwareAplicativo = fw,
                    FmtFirmwareAplicativo = fw,
                    FmtFirmwareBIOS = identidade["FirmwareBIOS"],
                    Protocolo = protocolo,
                    FmtProtocolo = protocolo,
                    Produto_Id = int.Parse(identidade["ProdutoId"]),
                    NomeProduto = identidade["Produto"],
                    Combustiveis = Enumerable.Range(1, 15).Select(c => LerCombustivel(c)).ToList(),
                    HorarioEnvioTotais = horarios.Values.OrderBy(h => h.Codigo).ToList()
                };
            }, null);
        }

        public EStatusComando SetIDConcentrador(int novoId) { return Comando(() => { id = novoId; }); }

        public EStatusComando SetNumeroSerieConcentrador(string numero)
        {
            return Comando(() => { if (!long.TryParse(numero, out _)) return EStatusComando.ErroParametro; numeroSerie = numero; return EStatusComando.Sucesso; });
        }

        public DateTime GetRelogioConcentrador() { return Ler(() => Agora, DateTime.MinValue); }

        /// <summary>Acerta o relógio com "yyMMddHHmmss"; ele corre a partir daí.</summary>
        public EStatusComando SetRelogioConcentrador(string yyMMddHHmmss)
        {
            return Comando(() =>
            {
                if (!DateTime.TryParseExact(yyMMddHHmmss, "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime novo))
                    return EStatusComando.ErroParametro;
                relogio = novo; relogioAcertadoEm = DateTime.Now;
                return EStatusComando.Sucesso;
            });
        }

        public SConfiguracaoTCPIP GetConfiguracaoLan() { return Ler(() => lan, new SConfiguracaoTCPIP { EnderecoIP = "" }); }

        public EStatusComando SetConfiguracaoLan(SConfiguracaoTCPIP configuracao)
        {
            return Comando(() =>
            {
                if (!configuracao.DHCP && !IPAddress.TryParse(configuracao.EnderecoIP ?? "", out _)) return EStatusComando.ErroParametro;
                lan = configuracao;
                return EStatusComando.Sucesso;
            });
        }

        public string GetServidorDNS() { return Ler(() => servidorDNS, "-1"); }

        public EStatusComando UpdateServidorDNS(string servidor) { return Comando(() => { servidorDNS = servidor ?? ""; }); }

        /// <summary>O concentrador está bloqueado pelo servidor de bloqueio (Bloqueado=1 em Hiro.ini).</summary>
        public bool GetEstadoBloqueio() { return Ler(() => identidade.TryGetValue("Bloqueado", out string b) && b == "1", false); }

        /// <summary>
        /// [0] relógio, [1] e [2] "1" se há abastecimento na memória (lido pela janela principal com e sem apagar),
        /// [3] situação dos bicos, [4] leitores.
        /// </summary>
        public List<string> GetStatusFast()
        {
            return Ler(() => new List<string>
            {
                Agora.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("pt-BR")), memoria.Count > 0 ? "1" : "0", memoria.Count > 0 ? "1" : "0",
                StatusTodosBicos(), new string(Enumerable.Range(1, 16).Select(k => leitores.ContainsKey(k) ? '1' : '0').ToArray())
            }, new List<string>());
        }

        #endregion

        #region Bicos: mapa, situação, preços e encerrantes

        private static EStatusBico Situacao(EstadoBico e)
        {
            return e.Config == null ? EStatusBico.Inibido : e.Bloqueado ? EStatusBico.BicoTravado : EStatusBico.Liberado;
        }

        /// <summary>Um caractere por bico (1 a 100): o valor de EStatusBico em dígito ('1' = Inibido, '2' = Liberado...).</summary>
        private static string StatusTodosBicos()
        {
            return new string(Enumerable.Range(1, 100).Select(n => (char)('0' + (int)Situacao(EstadoDe(n)))).ToArray());
        }

        public string LeStatusTodosBicos() { return Ler(StatusTodosBicos, ""); }

        /// <summary>O bico do mapa num canal de bomba com leitor de cartões configurado traz o leitor gravado por último com ele (ou um novo, porta 0).</summary>
        private Bico LerConfiguracaoBico(int numero)
        {
            return Ler(() =>
            {
                EstadoBico e = EstadoDe(numero);
                Bico b = e.Config != null ? e.Config.Copia() : new Bico { Numero = numero };
                if (e.Config != null && leitores.ContainsKey(b.Slot * 4 + b.Canal + 1)) b.LeitorDeCartao = b.LeitorDeCartao ?? new LeitorDeCartao();
                b.Status = Situacao(e);
                return b;
            }, null);
        }

        public Bico GetConfiguracaoBicoComLeitor(int numero) { return LerConfiguracaoBico(numero); }

        public Bico GetConfiguracaoBicoComRadio(int numero) { return LerConfiguracaoBico(numero); }

        private EStatusComando GravarConfiguracaoBico(Bico bico)
        {
            return Comando(() =>
            {
                if (bico == null || bico.Numero < 1 || bico.Numero > 100) return EStatusComando.ErroParametro;
                EstadoDe(bico.Numero).Config = bico.Copia();
                return EStatusComando.Sucesso;
            });
        }

        public EStatusComando SetConfiguracaoBicoComLeitor(Bico bico) { return GravarConfiguracaoBico(bico); }

        public EStatusComando SetConfiguracaoBicoComRadio(Bico bico) { return GravarConfiguracaoBico(bico); }

        /// <summary>Com a quantidade de bicos começa um mapa novo (apaga o anterior); com 0 o fecha, conferindo a quantidade.</summary>
        public bool SetMapaBomboas(int qtdBicos)
        {
            return Ler(() =>
            {
                if (qtdBicos > 0)
                {
                    foreach (EstadoBico e in bicos.Values) e.Config = null;
                    qtdMapa = qtdBicos;
                    return true;
                }
                bool ok = qtdMapa == 0 || bicos.Values.Count(b => b.Config != null) == qtdMapa;
                qtdMapa = 0;
                return ok;
            }, false);
        }

        public bool ApagarConfiguracao()
        {
            return Comando(() => { foreach (EstadoBico e in bicos.Values) e.Config = null; }) == EStatusComando.Sucesso;
        }

        internal void LerSituacao(Bico bico)
        {
            Bico lido = GetStatusBico(bico.Numero);
            if (lido == null) { bico.Status = EStatusBico.Desconectado; return; }
            bico.Status = lido.Status;
            bico.VirgulaPU = lido.VirgulaPU;
            bico.ValorPorLitro = lido.ValorPorLitro;
            bico.LitrosNaBomba = lido.LitrosNaBomba;
            bico.ValorNaBomba = lido.ValorNaBomba;
        }

        internal void LerEncerrantes(Bico bico)
        {
            Ler(() =>
            {
                EstadoBico e = EstadoDe(bico.Numero);
                bico.EncerranteLitro = (ajusteMilhao ? "0" : "") + Fmt(e.Litros);
                bico.EncerranteValor = Fmt(e.Valor);
                return true;
            }, false);
        }

        public Bico GetStatusBico(int numero)
        {
            return Ler(() =>
            {
                EstadoBico e = EstadoDe(numero);
                int casas = e.Config?.VirgulaPU ?? 2;
                return new Bico
                {
                    Numero = numero, Status = Situacao(e), VirgulaPU = casas, ValorPorLitro = e.Precos[0] / Math.Pow(10, casas),
                    LitrosNaBomba = e.UltimosLitros, ValorNaBomba = e.UltimoValor
                };
            }, null);
        }

        public EStatusComando BloquearBico(int numero) { return Travar(numero, true); }

        public EStatusComando DesbloquearBico(int numero) { return Travar(numero, false); }

        private EStatusComando Travar(int numero, bool bloquear)
        {
            return Comando(() =>
            {
                EstadoBico e = EstadoDe(numero);
                if (e.Config == null) return EStatusComando.ErroParametro;
                e.Bloqueado = bloquear;
                return EStatusComando.Sucesso;
            });
        }

        /// <summary>Preço em dígitos, sem separador, com as casas de VirgulaPU do bico ("549" = 5,49).</summary>
        public EStatusComando SetPrecoBicoNivel(int numero, int nivel, string preco)
        {
            return Comando(() =>
            {
                EstadoBico e = EstadoDe(numero);
                if (e.Config == null || nivel < 0 || nivel > 2 || !int.TryParse(preco, out int valor) || valor < 0) return EStatusComando.ErroParametro;
                e.Precos[nivel] = valor;
                return EStatusComando.Sucesso;
            });
        }

        public EStatusComando SetPrecoBico(int numero, string preco) { return SetPrecoBicoNivel(numero, 0, preco); }

        public Bico GetPrecoDoBicoNivel(int numero, int nivel)
        {
            return Ler(() =>
            {
                EstadoBico e = EstadoDe(numero);
                if (e.Config == null || nivel < 0 || nivel > 2) return null;
                return new Bico { Numero = numero, VirgulaPU = e.Config.VirgulaPU, ValorPorLitro = e.Precos[nivel] / Math.Pow(10, e.Config.VirgulaPU), Status = Situacao(e) };
            }, null);
        }

        /// <summary>Dois caracteres: troca de preço por cartão ligada ("1"/"0") e o modo.</summary>
        public string GetModoPrecoPorCartao() { return Ler(() => (precoPorCartao ? "1" : "0") + modoPreco, ""); }

        public EStatusComando SetModoPrecoPorCartao(bool ativo, short modo)
        {
            return Comando(() => { if (modo < 0 || modo > 9) return EStatusComando.ErroParametro; precoPorCartao = ativo; modoPreco = modo; return EStatusComando.Sucesso; });
        }

        public string GetAjusteMilhao() { return Ler(() => ajusteMilhao ? "1" : "0", ""); }

        public EStatusComando SetAjusteMilhao(bool ativar) { return Comando(() => { ajusteMilhao = ativar; }); }

        /// <summary>Troca o dígito do milhão do encerrante em litros.</summary>
        public EStatusComando SetMilhaoEncerrante(int numero, short digito)
        {
            return Comando(() =>
            {
                EstadoBico e = EstadoDe(numero);
                if (e.Config == null || digito < 0 || digito > 9) return EStatusComando.ErroParametro;
                e.Litros = e.Litros % 1000000m + digito * 1000000m;
                return EStatusComando.Sucesso;
            });
        }

        #endregion

        #region Abastecimentos

        /// <summary>
        /// A parte da bomba, dos rádios e dos medidores: as linhas de Bomba.txt, aplicadas na leitura seguinte e
        /// apagadas, uma por evento, com campos separados por ";" e litros com ponto ou vírgula:
        /// "abastecimento;bico;litros[;cartão do frentista]", "radio;tipo;MAC;sinal" (MAC em hexa separado por ":")
        /// e "tanque;número;capacidade;litros postos". A linha que não se lê é pulada.
        /// </summary>
        private void AplicarBomba()
        {
            string[] linhas;
            try
            {
                if (!File.Exists(arquivoBomba)) return;
                linhas = File.ReadAllLines(arquivoBomba);
                File.Delete(arquivoBomba);
            }
            catch { return; }
            Func<string, double> numero = v => double.Parse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
            foreach (string[] c in linhas.Select(l => l.Split(';').Select(v => v.Trim()).ToArray()))
                try
                {
                    switch (c[0].ToLowerInvariant())
                    {
                        case "abastecimento":
                            Abastecer(int.Parse(c[1]), numero(c[2]), c.Length > 3 ? c[3].PadLeft(8, '0') : "");
                            break;
                        case "radio":
                            LigarDispositivoRadio((ETipoDispositivo)Enum.Parse(typeof(ETipoDispositivo), c[1], true),
                                c[2].Split(':').Select(h => Convert.ToByte(h, 16)).ToArray(), int.Parse(c[3]));
                            break;
                        case "tanque":
                            int tanque = int.Parse(c[1]);
                            medidores[tanque] = (numero(c[2]), (medidores.TryGetValue(tanque, out var m) ? m.Postos : 0) + numero(c[3]));
                            break;
                    }
                }
                catch { }
        }

        /// <summary>
        /// A parte da bomba (linhas "abastecimento" de Bomba.txt): o bico entrega litros, ao preço do nível 0; os
        /// encerrantes avançam e o abastecimento fica na memória, com o cartão do frentista, até ser confirmado ou apagado.
        /// </summary>
        public EStatusComando Abastecer(int numero, double litros, string cartaoFuncionario = "")
        {
            return Comando(() =>
            {
                EstadoBico e = EstadoDe(numero);
                if (e.Config == null || litros <= 0) return EStatusComando.ErroParametro;
                if (e.Bloqueado) return EStatusComando.ErroProcessamento;
                double precoLitro = e.Precos[0] / Math.Pow(10, e.Config.VirgulaPU);
                double valor = Math.Round(litros * precoLitro, 2);
                Bico b = e.Config.Copia();
                b.EncerranteLitroInicial = Fmt(e.Litros);
                e.Litros += (decimal)litros; e.Valor += (decimal)valor;
                e.UltimosLitros = litros; e.UltimoValor = valor;
                b.EncerranteLitro = Fmt(e.Litros);
                b.EncerranteValor = Fmt(e.Valor);
                b.ValorPorLitro = precoLitro;
                b.Status = Situacao(e);
                b.Combustivel = LerCombustivel(b.Combustivel?.Codigo ?? 0);
                if (b.Tanque > 0) litrosTirados[b.Tanque] = (litrosTirados.TryGetValue(b.Tanque, out double t) ? t : 0) + litros;
                memoria.Add(new Abastecimento
                {
                    ID = ++ultimoAbastecimento, Bico = b, LitrosAbastecidos = litros, ValorAbastecido = valor, ValorPorLitro = precoLitro,
                    DataHora = Agora, Endereco = b.EnderecoLogico, Status = "Pendente",
                    CartaoFuncionario = new Cartao { Codigo = cartaoFuncionario }, CartaoCliente = new Cartao { Codigo = "" },
                    CartaoVeiculo = new Cartao { Codigo = "" }, CartaoMotorista = new Cartao { Codigo = "" }
                });
                return EStatusComando.Sucesso;
            });
        }

        /// <summary>O abastecimento mais antigo ainda não confirmado (null se não há); com apagar, já o retira.</summary>
        public Abastecimento GetLeituraDeAbastecimento(bool apagar)
        {
            return Ler(() =>
            {
                Abastecimento a = memoria.FirstOrDefault();
                if (a != null && apagar) memoria.Remove(a);
                return a;
            }, null);
        }

        public void SetConfirmacaoLeituraAbastecimento(Abastecimento abastecimento)
        {
            Comando(() => { memoria.RemoveAll(a => a.ID == abastecimento.ID); });
        }

        public bool ApagarAbastecimentos() { return Comando(() => memoria.Clear()) == EStatusComando.Sucesso; }

        #endregion

        #region Combustíveis, tanques e medidores

        private static SCombustivel LerCombustivel(int codigo)
        {
            return combustiveis.TryGetValue(codigo, out SCombustivel c)
                ? new SCombustivel { Codigo = c.Codigo, Descricao = c.Descricao, Grupo = c.Grupo }
                : new SCombustivel { Codigo = codigo, Descricao = "" };
        }

        public SCombustivel GetTipoCombustivel(int codigo)
        {
            return Ler(() => codigo < 1 || codigo > 15 ? new SCombustivel { Codigo = codigo, ErroLeitura = true } : LerCombustivel(codigo),
                new SCombustivel { Codigo = codigo, ErroLeitura = true });
        }

        public SCombustivel GetTipoCombustivelHT(int codigo) { return GetTipoCombustivel(codigo); }

        public EStatusComando SetTipoCombustivel(SCombustivel combustivel)
        {
            return Comando(() =>
            {
                if (combustivel == null || combustivel.Codigo < 1 || combustivel.Codigo > 15) return EStatusComando.ErroParametro;
                combustiveis[combustivel.Codigo] = new SCombustivel { Codigo = combustivel.Codigo, Descricao = combustivel.Descricao ?? "", Grupo = combustivel.Grupo };
                return EStatusComando.Sucesso;
            });
        }

        public List<int> GetTabelaTanques() { return Ler(() => new List<int>(tabelaTanques), new List<int>()); }

        public EStatusComando SetTabelaTanques(List<int> tabela) { return Comando(() => { tabelaTanques = new List<int>(tabela); }); }

        public List<int> GetBicosTanques() { return Ler(() => new List<int>(bicosTanques), new List<int>()); }

        public EStatusComando SetBicosTanques(List<int> tabela) { return Comando(() => { bicosTanques = new List<int>(tabela); }); }

        /// <summary>Tanque 1 a 36; um endereço sem tanque volta com TankType None.</summary>
        public Tank GetTankConfig(int addr)
        {
            return Ler(() => addr < 1 || addr > 36 ? null : tanques.TryGetValue(addr, out Tank t) ? t.Copia() : new Tank { Addr = addr, Name = "" }, null);
        }

        public EStatusComando SetTankConfig(Tank tanque)
        {
            return Comando(() =>
            {
                if (tanque == null || tanque.Addr < 1 || tanque.Addr > 36) return EStatusComando.ErroParametro;
                tanques[tanque.Addr] = tanque.Copia();
                return EStatusComando.Sucesso;
            });
        }

        /// <summary>
        /// Medição do tanque. Tanque HT (SetTankConfig): capacidade do cadastro menos o que os bicos ligados a ele entregaram.
        /// Tanque da tabela (SetTabelaTanques) com a integração do medidor ligada: os litros postos menos o que os bicos
        /// entregaram, na capacidade e com o combustível da tabela. Outro tanque: leitura com erro.
        /// </summary>
        public SMedidor GetStatusMedidor(int numeroTanque)
        {
            return Ler(() =>
            {
                double tirado = litrosTirados.TryGetValue(numeroTanque, out double l) ? l : 0;
                int codigo = tabelaTanques.ElementAtOrDefault(numeroTanque - 1), diametro = 0;
                double capacidade, postos;
                if (tanques.TryGetValue(numeroTanque, out Tank t) && t.Enabled && t.TankType != ETankTypes.None)
                {
                    codigo = t.FuelType; capacidade = postos = t.Capacity; diametro = t.Diameter;
                }
                else if (codigo > 0 && veederIntegra)
                    (capacidade, postos) = medidores.TryGetValue(numeroTanque, out var m) ? m : (0, 0);
                else
                    return new SMedidor { NumeroTanque = numeroTanque, ErroLeitura = true };
                double combustivel = Math.Max(0, postos - tirado);
                return new SMedidor
                {
                    NumeroTanque = numeroTanque, Combustivel = LerCombustivel(codigo).Descricao, TotalLitros = capacidade,
                    CombustivelLitros = combustivel, EspacoLivre = capacidade - combustivel, CombustivelTemperatura = 20.0,
                    CombustivelMilimetros = capacidade > 0 ? diametro * combustivel / capacidade : 0
                };
            }, new SMedidor { NumeroTanque = numeroTanque, ErroLeitura = true });
        }

        public EStatusComando GetIntegracaoVeeder(ref bool integra, ref short interface_, ref int ip1, ref int ip2, ref int ip3, ref int ip4)
        {
            if (!Alcanca()) return EStatusComando.Erro;
            lock (trava)
            {
                integra = veederIntegra; interface_ = veederInterface;
                ip1 = veederIP[0]; ip2 = veederIP[1]; ip3 = veederIP[2]; ip4 = veederIP[3];
            }
            return EStatusComando.Sucesso;
        }

        public EStatusComando SetIntegracaoVeeder(bool integra, short interface_, int ip1, int ip2, int ip3, int ip4)
        {
            return Comando(() =>
            {
                if (new[] { ip1, ip2, ip3, ip4 }.Any(b => b < 0 || b > 255)) return EStatusComando.ErroParametro;
                veederIntegra = integra; veederInterface = interface_; veederIP = new[] { ip1, ip2, ip3, ip4 };
                return EStatusComando.Sucesso;
            });
        }

        public HiroTank GetServHiroTank() { return Ler(() => new HiroTank { SERVIDOR = servHiroTank.SERVIDOR, PORTA = servHiroTank.PORTA }, null); }

        public EStatusComando SetServHiroTank(HiroTank servidor)
        {
            return Comando(() =>
            {
                if (servidor == null || servidor.PORTA < 0 || servidor.PORTA > 65535) return EStatusComando.ErroParametro;
                servHiroTank = new HiroTank { SERVIDOR = servidor.SERVIDOR ?? "", PORTA = servidor.PORTA };
                return EStatusComando.Sucesso;
            });
        }

        #endregion

        #region Cartões, leitores e Wi-Tag

        /// <summary>O código do cartão é um campo de 8 caracteres: o que chega mais curto é completado com zeros à esquerda.</summary>
        public Cartao GetCadastroDeCartao(string numero, ETipoCartao tipo)
        {
            return Ler(() => Cartoes(tipo).TryGetValue((numero ?? "").Trim().PadLeft(8, '0'), out Cartao c)
                ? new Cartao { Codigo = c.Codigo, Tipo = c.Tipo, Nome = c.Nome, Nivel = c.Nivel } : null, null);
        }

        private EStatusComando GravarCartao(ETipoCartao tipo, string numero, string nome, short nivel)
        {
            return Comando(() =>
            {
                string codigo = (numero ?? "").Trim();
                if (codigo.Length == 0 || codigo.Length > 16 || nivel < 0 || nivel > 3) return EStatusComando.ErroParametro;
                codigo = codigo.PadLeft(8, '0');
                Cartoes(tipo)[codigo] = new Cartao { Codigo = codigo, Tipo = tipo, Nome = nome ?? "", Nivel = nivel };
                return EStatusComando.Sucesso;
            });
        }

        public EStatusComando SetCadastroDeCartao(ETipoCartao tipo, string numero) { return GravarCartao(tipo, numero, "", 0); }

        public EStatusComando SetCadastroDeCartaoComNome(ETipoCartao tipo, string numero, string nome) { return GravarCartao(tipo, numero, nome, 0); }

        public EStatusComando SetCadastroDeCartaoComNomeNivel(ETipoCartao tipo, string numero, string nome, short nivel) { return GravarCartao(tipo, numero, nome, nivel); }

        public EStatusComando SetCadastroDeCartaoDesconto(ETipoCartao tipo, string numero, short nivel) { return GravarCartao(tipo, numero, "", nivel); }

        public EStatusComando DeletaRegistroDeCartao(string numero, ETipoCartao tipo)
        {
            return Comando(() => Cartoes(tipo).Remove((numero ?? "").Trim().PadLeft(8, '0')) ? EStatusComando.Sucesso : EStatusComando.ErroParametro);
        }

        public EStatusComando DeletaRegistroDeCartao(ETipoCartao tipo) { return Comando(() => Cartoes(tipo).Clear()); }

        /// <summary>Os cartões cadastrados de um tipo, em ordem de código (null sem comunicação).</summary>
        public List<Cartao> GetListaDeCartoes(ETipoCartao tipo)
        {
            return Ler(() => Cartoes(tipo).Values.OrderBy(c => c.Codigo, StringComparer.Ordinal)
                .Select(c => new Cartao { Codigo = c.Codigo, Tipo = c.Tipo, Nome = c.Nome, Nivel = c.Nivel }).ToList(), null);
        }

        /// <summary>Configura o leitor no canal (slot*4 + canal + 1) até EndConfiguracaoDeLeitorDeCartoes.</summary>
        public EStatusComando StartConfiguracaoDeLeitorDeCartoes(int slot, int canal)
        {
            return Comando(() =>
            {
                if (slot < 0 || slot > 3 || canal < 0 || canal > 3) return EStatusComando.ErroParametro;
                if (leitorEmConfiguracao != null) return EStatusComando.ErroProcessamento;
                leitorEmConfiguracao = slot * 4 + canal + 1;
                return EStatusComando.Sucesso;
            });
        }

        public EStatusComando EndConfiguracaoDeLeitorDeCartoes()
        {
            return Comando(() =>
            {
                if (leitorEmConfiguracao == null) return EStatusComando.ErroProcessamento;
                string versao = identidade["VersaoLeitor"];
                leitores[leitorEmConfiguracao.Value] = new List<string> { versao, versao };
                leitorEmConfiguracao = null;
                return EStatusComando.Sucesso;
            });
        }

        /// <summary>Versões dos dois leitores de cada canal de bomba (1 a 16); "0.0.0" onde não há leitor.</summary>
        public Dictionary<int, List<string>> GetVersaoLeitores()
        {
            return Ler(() => Enumerable.Range(1, 16).ToDictionary(c => c,
                c => leitores.TryGetValue(c, out List<string> v) ? new List<string>(v) : new List<string> { "0.0.0", "0.0.0" }),
                new Dictionary<int, List<string>>());
        }

        public EStatusComando StartCadastroWiTag()
        {
            return Comando(() => { if (cadastroWiTag) return EStatusComando.ErroProcessamento; cadastroWiTag = true; return EStatusComando.Sucesso; });
        }

        public EStatusComando StopCadastroWiTag()
        {
            return Comando(() => { if (!cadastroWiTag) return EStatusComando.ErroProcessamento; cadastroWiTag = false; return EStatusComando.Sucesso; });
        }

        public EStatusComando CleanCadastroWiTag()
        {
            return Comando(() => { if (cadastroWiTag) return EStatusComando.ErroProcessamento; witags.Clear(); return EStatusComando.Sucesso; });
        }

        #endregion

        #region Rádio, impressoras e ticket

        /// <summary>
        /// A parte dos rádios (linhas "radio" de Bomba.txt): um dispositivo de rádio passa a estar ao alcance;
        /// uma busca de rádio o acha enquanto não estiver registrado.
        /// </summary>
        public void LigarDispositivoRadio(ETipoDispositivo tipo, byte[] mac, int sinal)
        {
            lock (trava)
            {
                noAlcance.RemoveAll(d => d.MACBytes.SequenceEqual(mac));
                noAlcance.Add(new Dispositivo { Tipo = tipo, MACBytes = (byte[])mac.Clone(), SinalRadio = sinal });
            }
        }

        public string GetAtivacaoRadio() { return Ler(() => radioAtivo ? "1" : "0", ""); }

        public EStatusComando SetAtivacaoRadio(bool ativo) { return Comando(() => { radioAtivo = ativo; }); }

        public short GetRadioCanal() { return Ler(() => (short)radioCanal, (short)0); }

        public EStatusComando SetRadioCanal(short canal)
        {
            return Comando(() => { if (canal < 11 || canal > 26) return EStatusComando.ErroParametro; radioCanal = canal; return EStatusComando.Sucesso; });
        }

        /// <summary>As bombas rádio ficam registradas pelo mapa: os bicos gravados com o MAC da bomba.</summary>
        private static IEnumerable<Bico> BicosRadio()
        {
            return bicos.Values.Where(e => e.Config?.MAC != null && e.Config.MAC.Any(b => b != 0)).Select(e => e.Config);
        }

        /// <summary>
        /// Um dígito de sinal (0 a 4, os níveis que os controles mostram) por canal, 1 a 50, dos dispositivos registrados ao alcance; a bomba rádio
        /// no canal do seu bico (slot * 4 + canal + 1).
        /// </summary>
        private static string SinaisRadio()
        {
            char[] s = new string('0', 50).ToCharArray();
            var canais = registrados.Select(r => new { r.Canal, MAC = r.MACBytes })
                .Concat(BicosRadio().Select(b => new { Canal = b.Slot * 4 + b.Canal + 1, b.MAC }));
            foreach (var d in canais.Where(r => r.Canal >= 1 && r.Canal <= 50))
            {
                Dispositivo a = noAlcance.FirstOrDefault(n => n.MACBytes.SequenceEqual(d.MAC));
                if (a != null) s[d.Canal - 1] = (char)('0' + Math.Max(0, Math.Min(4, a.SinalRadio)));
            }
            return new string(s);
        }

        public string GetSinalRadio() { return Ler(SinaisRadio, ""); }

        public EStatusComando SetBuscaRadio(bool iniciar)
        {
            return Comando(() => { if (iniciar && !radioAtivo) return EStatusComando.ErroProcessamento; buscaRadio = iniciar; return EStatusComando.Sucesso; });
        }

        /// <summary>Durante a busca, os dispositivos ao alcance ainda não registrados nem no mapa (bomba rádio); sem resposta, um de tipo Indefinido.</summary>
        public List<Dispositivo> GetNovosRadios()
        {
            return Ler(() => buscaRadio
                    ? noAlcance.Where(n => !registrados.Any(r => r.MACBytes.SequenceEqual(n.MACBytes)) && !BicosRadio().Any(b => b.MAC.SequenceEqual(n.MACBytes)))
                        .Select(n => new Dispositivo { Tipo = n.Tipo, MACBytes = (byte[])n.MACBytes.Clone(), SinalRadio = n.SinalRadio, Flag = n.Flag }).ToList()
                    : new List<Dispositivo>(),
                new List<Dispositivo> { new Dispositivo { Tipo = ETipoDispositivo.Indefinido } });
        }

        public EStatusComando RegistrarDispositivo(Dispositivo dispositivo)
        {
            return Comando(() =>
            {
                if (dispositivo?.MACBytes == null || dispositivo.Tipo == ETipoDispositivo.Indefinido) return EStatusComando.ErroParametro;
                registrados.RemoveAll(r => r.MACBytes.SequenceEqual(dispositivo.MACBytes));
                registrados.Add(new Dispositivo
                {
                    Tipo = dispositivo.Tipo, MACBytes = (byte[])dispositivo.MACBytes.Clone(), Canal = dispositivo.Canal,
                    SinalRadio = noAlcance.FirstOrDefault(n => n.MACBytes.SequenceEqual(dispositivo.MACBytes))?.SinalRadio ?? 0
                });
                return EStatusComando.Sucesso;
            });
        }

        public EStatusComando ExcluirDispositivo(Dispositivo dispositivo)
        {
            return Comando(() => registrados.RemoveAll(r => r.MACBytes.SequenceEqual(dispositivo.MACBytes ?? new byte[0])) > 0
                ? EStatusComando.Sucesso : EStatusComando.ErroParametro);
        }

        private List<Dispositivo> Registrados(ETipoDispositivo tipo)
        {
            return Ler(() => registrados.Where(r => r.Tipo == tipo).Select(r => new Dispositivo
            { Tipo = r.Tipo, MACBytes = (byte[])r.MACBytes.Clone(), Canal = r.Canal, SinalRadio = r.SinalRadio }).ToList(), new List<Dispositivo>());
        }

        public List<Dispositivo> GetRepetidores() { return Registrados(ETipoDispositivo.Repetidor); }

        public List<Dispositivo> GetImpressoras() { return Registrados(ETipoDispositivo.Impressora); }

        public string GetNomeImpressora(int canal) { return Ler(() => nomesImpressoras.TryGetValue(canal, out string n) ? n : "", null); }

        public EStatusComando SetNomeImpressora(int canal, string nome) { return Comando(() => { nomesImpressoras[canal] = nome ?? ""; }); }

        /// <summary>Para cada bico (índice = bico - 1), o canal da impressora que imprime seus tickets (0 = nenhuma).</summary>
        public List<int> GetBicosImpressoras() { return Ler(() => new List<int>(bicosImpressoras), new List<int>()); }

        public EStatusComando SetBicosImpressoras(List<int> bicosCanais) { return Comando(() => { bicosImpressoras = new List<int>(bicosCanais); }); }

        public EStatusComando DeleteBicosImpressoras() { return Comando(() => { bicosImpressoras = new List<int>(); }); }

        /// <summary>[0] tipo do ticket, [1] 1 = com litros, [2] frase.</summary>
        public List<object> GetLayoutTicket() { return Ler(() => new List<object> { ticketTipo, ticketLitros ? 1 : 0, ticketFrase }, new List<object>()); }

        public EStatusComando SetLayoutTicket(short tipo, bool comLitros, string frase)
        {
            return Comando(() => { ticketTipo = tipo; ticketLitros = comLitros; ticketFrase = frase ?? ""; });
        }

        /// <summary>
        /// Ticket de teste na impressora do canal: "S" impresso, "N" a impressora registrada não está ao alcance,
        /// "C" nenhuma impressora registrada no canal; vazio sem comunicação.
        /// </summary>
        public string TestePrint(int canal)
        {
            return Ler(() =>
            {
                Dispositivo impressora = registrados.FirstOrDefault(r => r.Tipo == ETipoDispositivo.Impressora && r.Canal == canal);
                if (impressora == null) return "C";
                return noAlcance.Any(n => n.MACBytes.SequenceEqual(impressora.MACBytes)) ? "S" : "N";
            }, "");
        }

        #endregion

        #region Frota, sensores, horários e firmware

        public SHiroFrota GetHiroFrota() { return Ler(() => frota, new SHiroFrota { ErroLeitura = true }); }

        public SHiroFrota2 GetHiroFrota2() { return Ler(() => frota2, new SHiroFrota2 { ErroLeitura = true }); }

        public SHiroFrota3 GetHiroFrota3() { return Ler(() => frota3, new SHiroFrota3 { ErroLeitura = true }); }

        public string GetHiroFrotaServFTP() { return Ler(() => frota.ServidorFTP ?? "", "-1"); }

        public string GetHiroFrotaPortFTP() { return Ler(() => frota.PortaFTP.ToString(), "-1"); }

        public EStatusComando SetHiroFrota(SHiroFrota dados) { return Comando(() => { frota = dados; frota.ErroLeitura = false; }); }

        public EnvironmentSensor GetEnvironmentSensorConfig(int addr)
        {
            return Ler(() => addr < 1 || addr > 64 ? null : sensores.TryGetValue(addr, out EnvironmentSensor s)
                ? new EnvironmentSensor { Addr = s.Addr, Name = s.Name } : new EnvironmentSensor { Addr = 0, Name = "" }, null);
        }

        public EStatusComando SetEnvironmentSensorConfig(EnvironmentSensor sensor)
        {
            return Comando(() =>
            {
                if (sensor == null || sensor.Addr < 1 || sensor.Addr > 64) return EStatusComando.ErroParametro;
                sensores[sensor.Addr] = new EnvironmentSensor { Addr = sensor.Addr, Name = sensor.Name ?? "" };
                return EStatusComando.Sucesso;
            });
        }

        public EStatusComando SetResetSensorConfig() { return Comando(() => sensores.Clear()); }

        public EStatusComando SetHorarioEnvioTotais(SHorarioEnvioTotais horario)
        {
            return Comando(() =>
            {
                // Hora 24 e minuto 60 marcam o horário sem uso.
                bool semUso = horario.Hora == 24 && horario.Minuto == 60;
                if (!semUso && (horario.Hora < 0 || horario.Hora > 23 || horario.Minuto < 0 || horario.Minuto > 59)) return EStatusComando.ErroParametro;
                horarios[horario.Codigo] = horario;
                return EStatusComando.Sucesso;
            });
        }

        private static SConfiguracaoEmail configuracaoEmail = new SConfiguracaoEmail { Endereco = "", Porta = "0", Usuario = "", Senha = "", IdentificacaoPosto = "" };
        private static readonly Dictionary<char, SDestinatarioSMTP[]> destinatarios = new Dictionary<char, SDestinatarioSMTP[]>();
        private static readonly List<string> log = new List<string>();

        /// <summary>Os quatro horários de envio de totais; o que nunca foi gravado está sem uso (hora 24, minuto 60).</summary>
        public List<SHorarioEnvioTotais> GetHorariosEnvioTotais()
        {
            return Ler(() => Enumerable.Range(1, 4).Select(c => horarios.TryGetValue(c, out SHorarioEnvioTotais h) ? h
                : new SHorarioEnvioTotais { Codigo = c, Hora = 24, Minuto = 60 }).ToList(), new List<SHorarioEnvioTotais>());
        }

        public EStatusComando GetConfiguracaoEmail(ref SConfiguracaoEmail configuracao)
        {
            if (!Alcanca()) return EStatusComando.Erro;
            lock (trava) configuracao = configuracaoEmail;
            return EStatusComando.Sucesso;
        }

        public EStatusComando SetConfiguracaoEmail(SConfiguracaoEmail configuracao) { return Comando(() => { configuracaoEmail = configuracao; }); }

        /// <summary>Os quatro destinatários do tipo ('P' posto, 'T' técnica), códigos 1 a 4.</summary>
        public List<SDestinatarioSMTP> GetDestinatariosSMTP(char tipo)
        {
            return Ler(() => Enumerable.Range(1, 4).Select(c => destinatarios.TryGetValue(tipo, out SDestinatarioSMTP[] d) && d[c - 1].Codigo == c ? d[c - 1]
                : new SDestinatarioSMTP { Codigo = c, Tipo = tipo, Email = "" }).ToList(), new List<SDestinatarioSMTP>());
        }

        public EStatusComando SetDestinatarioSMTP(SDestinatarioSMTP destinatario)
        {
            return Comando(() =>
            {
                if (destinatario.Codigo < 1 || destinatario.Codigo > 4 || (destinatario.Tipo != 'P' && destinatario.Tipo != 'T')) return EStatusComando.ErroParametro;
                if (!destinatarios.ContainsKey(destinatario.Tipo)) destinatarios[destinatario.Tipo] = new SDestinatarioSMTP[4];
                destinatarios[destinatario.Tipo][destinatario.Codigo - 1] = destinatario;
                return EStatusComando.Sucesso;
            });
        }

        public EStatusComando SetHiroFrota2(SHiroFrota2 dados) { return Comando(() => { frota2 = dados; frota2.ErroLeitura = false; }); }

        public EStatusComando SetHiroFrota3(SHiroFrota3 dados) { return Comando(() => { frota3 = dados; frota3.ErroLeitura = false; }); }

        /// <summary>O log do concentrador: os comandos recebidos, com data e resultado. Null sem comunicação.</summary>
        public List<string> GetLogConcentrador() { return Ler(() => new List<string>(log), null); }

        /// <summary>Capacidade da memória de firmware do concentrador simulado.</summary>
        private const long MemoriaFirmware = 1024 * 1024;

        private static EStatusGravacaoFirmware Firmware(Comunicacao c, Func<EStatusGravacaoFirmware> passo)
        {
            if (!c.Alcanca()) return EStatusGravacaoFirmware.ErroGravacaoMemoria;
            lock (trava) return passo();
        }

        public EStatusGravacaoFirmware StartGravacaoFirmware(long tamanhoArquivo)
        {
            return Firmware(this, () =>
            {
                if (tamanhoArquivo <= 0) return EStatusGravacaoFirmware.TamanhoArquivoIncorreto;
                if (tamanhoArquivo > MemoriaFirmware) return EStatusGravacaoFirmware.TamanhoArquivoExcedido;
                fwAnunciado = tamanhoArquivo; fwRecebido = 0; fwProximoPacote = 0; fwIniciado = true; fwCompleto = false;
                return EStatusGravacaoFirmware.ACK_OK;
            });
        }

        /// <summary>Pacotes numerados de 0 a 255, em sequência; um reenvio do último pacote é aceito sem gravar de novo.</summary>
        public EStatusGravacaoFirmware SendPacoteFirmware(byte[] pacote, int numeroPacote, bool reenvio)
        {
            return Firmware(this, () =>
            {
                if (!fwIniciado) return EStatusGravacaoFirmware.MemoriaNaoInicializada;
                if (pacote == null || pacote.Length == 0) return EStatusGravacaoFirmware.ACK_ERRO;
                if (numeroPacote == (fwProximoPacote + 255) % 256 && fwRecebido > 0 && reenvio) return EStatusGravacaoFirmware.ACK_OK;
                if (numeroPacote != fwProximoPacote) return EStatusGravacaoFirmware.ErroDeContinuidade;
                if (fwRecebido + pacote.Length > fwAnunciado) return EStatusGravacaoFirmware.MemoriaCheia;
                fwRecebido += pacote.Length;
                fwProximoPacote = (fwProximoPacote + 1) % 256;
                return EStatusGravacaoFirmware.ACK_OK;
            });
        }

        public EStatusGravacaoFirmware StopGravacaoFirmware()
        {
            return Firmware(this, () =>
            {
                if (!fwIniciado) return EStatusGravacaoFirmware.MemoriaNaoInicializada;
                fwIniciado = false;
                if (fwRecebido == 0) return EStatusGravacaoFirmware.MemoriaVazia;
                if (fwRecebido != fwAnunciado) return EStatusGravacaoFirmware.TamanhoArquivoIncorreto;
                fwCompleto = true;
                return EStatusGravacaoFirmware.ACK_OK;
            });
        }

        public EStatusGravacaoFirmware ExecuteFirmware()
        {
            return Firmware(this, () =>
            {
                if (!fwCompleto) return EStatusGravacaoFirmware.MemoriaVazia;
                fwCompleto = false;
                return EStatusGravacaoFirmware.ACK_OK;
            });
        }

        #endregion
    }
}
