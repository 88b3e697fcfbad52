/*
 * Moves concentrator settings between the concentrator, this Principal instance and XML files.
 * GetConfiguracoesDoConcentradorXML and SetConfiguracoesDoConcentradorXML are a writer and reader
 * for one Concentrador element, both built on AdicionarElemento. ExportarHiro gathers that element
 * together with the pump map, cards, attendants, tank gauges and Hiro Frota, either into separate
 * files or under one Hiro root. ImportarHiro later splits that root by element name and reads each
 * part through Importar, so one malformed part does not stop the rest. The shared state is the
 * Concentrador object plus fields such as Combustiveis, Tanques, the radio and ticket values and
 * the gauge IP parts, which readers overwrite and writers serialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using Microsoft.Win32;
using FensaZo.Controls;
using FensaZo.Estruturas;
using Hiro.Classes;
using Hiro.Enumeracoes;
using Hiro.Estruturas_de_Dados;

namespace FensaZo.Classes
{
    /// <summary>
    /// Configurações do concentrador (WinConcentrador): arquivo de configuração, exportação e importação
    /// dos dados do Hiro, log do concentrador e valores padrão.
    /// </summary>
    public partial class Principal
    {
        #region Constantes

        /// <summary>
        /// Nomes dos grupos de combustível, na ordem dos códigos de grupo (WinConcentrador.PreencheCmbGrupo).
        /// </summary>
        private static readonly string[] COMBUSTIVEIS_PADRAO = { "", "Diesel Comum", "Diesel S10", "Diesel Aditivado", "Gasolina Comum", "Gasolina Aditivada", "Etanol Comum", "Etanol Aditivado", "Arla32" };

        /// <summary>
        /// Serves as both the root element of the combined export and its default file name;
        /// ImportarHiro accepts only a root with this name.
        /// </summary>
        private const string ARQUIVO_HIRO = "Hiro";

        #endregion

        #region Métodos - Arquivo de configuração do concentrador

        /// <summary>
        /// Salva as configurações do concentrador (Concentrador, combustíveis, rádio, ticket, servidor e tanques)
        /// num arquivo XML escolhido pelo usuário, no formato de XMLSchemaDefinition\Concentrador.xsd.
        /// Retorna false quando o usuário cancela.
        /// </summary>
        public bool SalvarConfiguracoesDoConcentradorNoArquivo()
        {
            try
            {
                // The dialog comes before any work, so a cancel returns false without building the
                // document.
                string arquivo = EscolherArquivo(true, "Arquivos de Configuração|*.xml", arquivo_concentrador + ".xml");
                if (arquivo == null)
                    return false;

                GetConfiguracoesDoConcentradorXML().Save(arquivo);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao salvar as configurações do concentrador", "SalvarConfiguracoesDoConcentradorNoArquivo"));
            }
        }

        /// <summary>
        /// Salva as configurações do concentrador, sem perguntar, em {diretorio_configs}\{NumeroSerie}-{arquivo_concentrador}.xml.
        /// Sem concentrador lido não há o que salvar.
        /// </summary>
        public void SalvarConfiguracoesDoConcentradorNoArquivoH()
        {
            try
            {
                // GetArquivoH needs Concentrador.NumeroSerie, so without a read concentrator
                // nothing is written and no error is raised.
                if (Concentrador == null)
                    return;
                // CreateDirectory does nothing when the folder already exists, so it can run on
                // every save.
                Directory.CreateDirectory(diretorio_configs);
                GetConfiguracoesDoConcentradorXML().Save(GetArquivoH(arquivo_concentrador));
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao salvar as configurações do concentrador", "SalvarConfiguracoesDoConcentradorNoArquivoH"));
            }
        }

        /// <summary>
        /// Documento das configurações do concentrador; a ordem dos elementos é a que
        /// WinConcentrador.CarregarConfiguracoesDoConcentradorDoArquivo lê. Horário sem uso: hora 24, minuto 60.
        /// </summary>
        private XmlDocument GetConfiguracoesDoConcentradorXML()
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "ISO-8859-1", null));
            XmlElement raiz = doc.CreateElement("Concentrador");
            doc.AppendChild(raiz);

            // Without a read concentrator, an empty one supplies these values, so nothing is
            // queried from the concentrator while building the document.
            Concentrador concentrador = Concentrador ?? new Concentrador();

            AdicionarElemento(AdicionarElemento(raiz, "IdConcentrador", null), "ID", concentrador.ID.ToString());

            XmlElement combustiveis = AdicionarElemento(raiz, "Combustiveis", null);
            // Always writes 15 Combustivel elements. Example: with 8 fuels in Combustiveis,
            // elements 9 to 15 are empty with Grupo "0", and reading the file back yields 15
            // entries numbered by position.
            for (int i = 0; i < 15; i++)
            {
                XmlElement combustivel = AdicionarElemento(combustiveis, "Combustivel", i < Combustiveis.Count ? Combustiveis[i].Descricao : "");
                combustivel.SetAttribute("Grupo", i < Combustiveis.Count ? Combustiveis[i].Grupo.ToString() : "0");
            }

            SConfiguracaoEmail email = concentrador.ConfiguracaoEmail;
            XmlElement servidor = AdicionarElemento(raiz, "ConfiguracoesServidor", null);
            AdicionarElemento(servidor, "Endereco", email.Endereco);
            // A porta vai como o usuário a digita; a janela acrescenta o "0" ao gravar.
            AdicionarElemento(servidor, "Porta", (email.Porta ?? "").TrimStart('0'));
            AdicionarElemento(servidor, "Usuario", email.Usuario);
            AdicionarElemento(servidor, "Senha", email.Senha);
            AdicionarElemento(servidor, "IdentificacaoPosto", email.IdentificacaoPosto);
            AdicionarElemento(servidor, "Autenticacao", email.Autenticacao ? "1" : "0");

            // The manager list goes under DestinatariosGerente and the technical list under
            // Relatorios; the reader relies on these names to restore each list with its own type
            // letter.
            AdicionarDestinatarios(AdicionarElemento(raiz, "DestinatariosGerente", null), concentrador.DestinatariosPosto);
            AdicionarDestinatarios(AdicionarElemento(raiz, "Relatorios", null), concentrador.DestinatariosTecnica);

            XmlElement horarios = AdicionarElemento(raiz, "HorariosEnvio", null);
            for (int codigo = 1; codigo <= 4; codigo++)
            {
                SHorarioEnvioTotais horario = concentrador.HorarioEnvioTotais == null ? new SHorarioEnvioTotais { Codigo = codigo, Hora = 24, Minuto = 60 }
                    : concentrador.HorarioEnvioTotais.FirstOrDefault(h => h.Codigo == codigo);
                // Whatever the stored list holds, exactly four Horario elements are written, in
                // code order 1 to 4, because the reader numbers them by position.
                if (horario.Codigo != codigo)
                    horario = new SHorarioEnvioTotais { Codigo = codigo, Hora = 24, Minuto = 60 };
                XmlElement elemento = AdicionarElemento(horarios, "Horario", null);
                AdicionarElemento(elemento, "Hora", horario.Hora.ToString());
                AdicionarElemento(elemento, "Minuto", horario.Minuto.ToString());
            }

            XmlElement radio = AdicionarElemento(raiz, "ConfiguracoesRadio", null);
            AdicionarElemento(radio, "Habilitado", HabRadio ? "1" : "0");
            AdicionarElemento(radio, "Canal", CanalRadio.ToString());

            XmlElement ticket = AdicionarElemento(raiz, "Ticket", null);
            AdicionarElemento(ticket, "ComLitros", TicketComLitros ? "1" : "0");
            AdicionarElemento(ticket, "Frase", TicketFrase);
            AdicionarElemento(ticket, "Tipo", TicketTipo.ToString());

            AdicionarElemento(AdicionarElemento(raiz, "ServidorDNS", null), "Servidor", ServidorDNS);

            XmlElement tanques = AdicionarElemento(raiz, "Tanques", null);
            // Tanks are written here as well as in the gauge part of the export; the reader
            // accepts a file without this element.
            foreach (int tanque in Tanques)
                AdicionarElemento(tanques, "Tanque", tanque.ToString());

            return doc;
        }

        /// <summary>
        /// Lê as configurações de um elemento Concentrador (GetConfiguracoesDoConcentradorXML) para o Concentrador e as listas.
        /// </summary>
        private void SetConfiguracoesDoConcentradorXML(XmlNode raiz)
        {
            // An existing Concentrador is updated in place, so values this element does not carry,
            // such as NumeroSerie, are kept.
            if (Concentrador == null)
                Concentrador = new Concentrador();

            // Elements are looked up by name. A missing one makes the indexer return null and the
            // call throw, which Importar reports as a failed part; values assigned before that
            // point keep their new contents.
            Concentrador.ID = int.Parse(raiz["IdConcentrador"]["ID"].InnerText);

            List<SCombustivel> combustiveis = new List<SCombustivel>();
            XmlNodeList nosCombustiveis = raiz["Combustiveis"].ChildNodes;
            for (int i = 0; i < nosCombustiveis.Count; i++)
            {
                // Codes come from position, not from the file: the third Combustivel element gets
                // code 3. Every element needs a numeric Grupo attribute.
                combustiveis.Add(new SCombustivel { Codigo = i + 1, Descricao = nosCombustiveis[i].InnerText, Grupo = int.Parse(nosCombustiveis[i].Attributes["Grupo"].Value) });
            }
            // Both the field and Concentrador.Combustiveis get the same list instance, so a later
            // change made through one is seen through the other.
            Combustiveis = combustiveis;
            Concentrador.Combustiveis = combustiveis;

            XmlNode servidor = raiz["ConfiguracoesServidor"];
            // The "0" prefix undoes the TrimStart done when writing.
            Concentrador.ConfiguracaoEmail = new SConfiguracaoEmail
            {
                Endereco = servidor["Endereco"].InnerText,
                Porta = "0" + servidor["Porta"].InnerText,
                Usuario = servidor["Usuario"].InnerText,
                Senha = servidor["Senha"].InnerText,
                IdentificacaoPosto = servidor["IdentificacaoPosto"].InnerText,
                Autenticacao = servidor["Autenticacao"].InnerText.Equals("1")
            };

            // Recipients get codes 1, 2 and so on by position, plus the type letter of their list,
            // matching where the writer put DestinatariosPosto and DestinatariosTecnica.
            Concentrador.DestinatariosPosto = GetDestinatariosXML(raiz["DestinatariosGerente"], 'P');
            Concentrador.DestinatariosTecnica = GetDestinatariosXML(raiz["Relatorios"], 'T');

            List<SHorarioEnvioTotais> horarios = new List<SHorarioEnvioTotais>();
            XmlNodeList nosHorarios = raiz["HorariosEnvio"].ChildNodes;
            for (int i = 0; i < nosHorarios.Count; i++)
                horarios.Add(new SHorarioEnvioTotais { Codigo = i + 1, Hora = int.Parse(nosHorarios[i]["Hora"].InnerText), Minuto = int.Parse(nosHorarios[i]["Minuto"].InnerText) });
            Concentrador.HorarioEnvioTotais = horarios;

            HabRadio = raiz["ConfiguracoesRadio"]["Habilitado"].InnerText.Equals("1");
            CanalRadio = short.Parse(raiz["ConfiguracoesRadio"]["Canal"].InnerText);
            TicketComLitros = raiz["Ticket"]["ComLitros"].InnerText.Equals("1");
            TicketFrase = raiz["Ticket"]["Frase"].InnerText;
            TicketTipo = short.Parse(raiz["Ticket"]["Tipo"].InnerText);
            ServidorDNS = raiz["ServidorDNS"]["Servidor"].InnerText;

            // Tanques is replaced even when the element is absent, leaving an empty list; unlike
            // the other sections, its absence is not a failure.
            Tanques = new List<int>();
            if (raiz["Tanques"] != null)
                foreach (XmlNode tanque in raiz["Tanques"].ChildNodes)
                    Tanques.Add(int.Parse(tanque.InnerText));
        }

        private static void AdicionarDestinatarios(XmlElement pai, List<SDestinatarioSMTP> destinatarios)
        {
            // Always writes four Email elements in code order 1 to 4, whatever the list size;
            // GetDestinatariosXML turns each position back into the code.
            for (int codigo = 1; codigo <= 4; codigo++)
            {
                SDestinatarioSMTP destinatario = destinatarios == null ? new SDestinatarioSMTP() : destinatarios.FirstOrDefault(d => d.Codigo == codigo);
                AdicionarElemento(pai, "Email", destinatario.Email);
            }
        }

        private static List<SDestinatarioSMTP> GetDestinatariosXML(XmlNode pai, char tipo)
        {
            List<SDestinatarioSMTP> destinatarios = new List<SDestinatarioSMTP>();
            // Every child counts as a recipient whatever its name, so the count follows the file,
            // not the four the writer produces.
            for (int i = 0; i < pai.ChildNodes.Count; i++)
                destinatarios.Add(new SDestinatarioSMTP { Codigo = i + 1, Tipo = tipo, Email = pai.ChildNodes[i].InnerText });
            return destinatarios;
        }

        private static XmlElement AdicionarElemento(XmlNode pai, string nome, string valor)
        {
            // An XmlDocument has no OwnerDocument, so the root element of a new document is
            // created from the document itself.
            XmlDocument doc = pai as XmlDocument ?? pai.OwnerDocument;
            XmlElement elemento = doc.CreateElement(nome);
            // Um valor vazio fica como elemento vazio: um texto vazio seria gravado como quebra de linha.
            if (!string.IsNullOrEmpty(valor))
                elemento.InnerText = valor;
            // Returning the new element lets calls nest, as in the IdConcentrador/ID pair, where
            // the inner call creates the parent of the outer one.
            pai.AppendChild(elemento);
            return elemento;
        }

        #endregion

        #region Métodos - Valores padrão

        /// <summary>
        /// Concentrador sem configurações: ID 1, sem combustíveis, email, destinatários e horários.
        /// </summary>
        public void IniciarConcentradorVazio()
        {
            // Only these members are reset; NumeroSerie and other values on an existing
            // Concentrador stay. The two fuel lists become separate empty lists, not one shared
            // instance.
            if (Concentrador == null)
                Concentrador = new Concentrador();
            Concentrador.ID = 1;
            Concentrador.Combustiveis = new List<SCombustivel>();
            Concentrador.ConfiguracaoEmail = new SConfiguracaoEmail();
            Concentrador.DestinatariosPosto = new List<SDestinatarioSMTP>();
            Concentrador.DestinatariosTecnica = new List<SDestinatarioSMTP>();
            Concentrador.HorarioEnvioTotais = new List<SHorarioEnvioTotais>();
            Combustiveis = new List<SCombustivel>();
        }

        /// <summary>
        /// Tabela de 15 combustíveis: um de cada grupo (Diesel Comum a Arla32), os demais vazios.
        /// </summary>
        public void SetListaDeCombustiveisPadrao()
        {
            Combustiveis = new List<SCombustivel>();
            for (int codigo = 1; codigo <= 15; codigo++)
            {
                // The name table has 9 entries, so codes 1 to 8 take their own group and name
                // (code 3 gives group 3, "Diesel Aditivado"). Codes 9 to 15 fail the check and get
                // group 0 with an empty name.
                int grupo = codigo < COMBUSTIVEIS_PADRAO.Length ? codigo : 0;
                Combustiveis.Add(new SCombustivel { Codigo = codigo, Descricao = COMBUSTIVEIS_PADRAO[grupo], Grupo = grupo });
            }
            // Without a concentrator only the field changes; with one, both refer to the same
            // list.
            if (Concentrador != null)
                Concentrador.Combustiveis = Combustiveis;
        }

        /// <summary>
        /// Servidor SMTP em branco, sem autenticação (porta "0", como a janela grava uma porta vazia).
        /// </summary>
        public void SetConfiguraçõesSMTPPadrao()
        {
            // This and the setters below require Concentrador to be set; unlike
            // IniciarConcentradorVazio, they do not create one.
            Concentrador.ConfiguracaoEmail = new SConfiguracaoEmail { Endereco = "", Porta = "0", Usuario = "", Senha = "", IdentificacaoPosto = "", Autenticacao = false };
        }

        public void SetDestinatariosTecnicaPadrao()
        {
            Concentrador.DestinatariosTecnica = GetDestinatariosVazios('T');
        }

        public void SetDestinatariosPostoPadrao()
        {
            Concentrador.DestinatariosPosto = GetDestinatariosVazios('P');
        }

        /// <summary>
        /// Os quatro horários sem uso (hora 24, minuto 60).
        /// </summary>
        public void SetHorariosPadrao()
        {
            // Codes 1 to 4 in order, the same numbering GetConfiguracoesDoConcentradorXML writes
            // and SetConfiguracoesDoConcentradorXML restores by position.
            Concentrador.HorarioEnvioTotais = Enumerable.Range(1, 4).Select(codigo => new SHorarioEnvioTotais { Codigo = codigo, Hora = 24, Minuto = 60 }).ToList();
        }

        private static List<SDestinatarioSMTP> GetDestinatariosVazios(char tipo)
        {
            // Four recipients with codes 1 to 4, empty addresses and the list's type letter.
            return Enumerable.Range(1, 4).Select(codigo => new SDestinatarioSMTP { Codigo = codigo, Tipo = tipo, Email = "" }).ToList();
        }

        /// <summary>
        /// Refaz os controles das bombas a partir da lista Bombas (importada de um arquivo).
        /// </summary>
        public void SetBombasControl()
        {
            // Each Bomba gets a new BombaControl, so the earlier controls are dropped rather than
            // updated.
            List<BombaControl> bombasControl = new List<BombaControl>();
            foreach (Bomba bomba in Bombas)
            {
                BombaControl bombaControl = new BombaControl();
                bombaControl.Bomba = bomba;
                bombasControl.Add(bombaControl);
            }
            BombasControl = bombasControl;
            // Runs only after BombasControl holds the new list, so it sees the imported pumps.
            VerificarBicosDisponiveis();
        }

        #endregion

        #region Métodos - Exportar / Importar

        /// <summary>
        /// Exporta os dados escolhidos do Hiro. As configurações gerais são lidas do concentrador; o mapa de bombas
        /// (com os preços dos bicos), os frentistas e a tabela de tanques vêm do que o programa tem; a integração dos
        /// medidores, o Hiro Frota e os cartões, de todos os tipos, são lidos do concentrador. Com blnAutomatico cada parte vai, sem perguntar, para o seu
        /// arquivo {NumeroSerie}-{nome}.xml em diretorio_configs (as configurações no formato de Concentrador.xsd);
        /// sem ele, todas vão para um arquivo escolhido pelo usuário. Retorna false quando o usuário cancela.
        /// </summary>
        public bool ExportarHiro(bool blnConfiguracao, bool blnMapa, bool blnCartoes, bool blnFrentistas, bool blnPrecos, bool blnMedidor, bool blnFrota, bool blnAutomatico)
        {
            try
            {
                // The concentrator is read only when none is held. Without one, export returns
                // false as if cancelled, since every file name needs NumeroSerie.
                if (Concentrador == null)
                    Concentrador = Comunicacao.GetVersaoConcentrador();
                if (Concentrador == null)
                    return false;

                Dictionary<string, XmlDocument> partes = new Dictionary<string, XmlDocument>();
                if (blnConfiguracao)
                {
                    // Reading the settings first refreshes Combustiveis and the other fields from
                    // the concentrator; a failed read throws and aborts the whole export.
                    LerConfiguracoesDoConcentrador();
                    partes.Add(arquivo_concentrador, GetConfiguracoesDoConcentradorXML());
                }
                // Os preços estão nos bicos do mapa de bombas.
                if (blnMapa || blnPrecos)
                {
                    // blnPrecos alone still exports the whole map, since prices have no part of
                    // their own.
                    XmlDocument mapa = new XmlDocument();
                    mapa.LoadXml(GetMapaDeBombasXML());
                    partes.Add(arquivo_mapa, mapa);
                }
                if (blnCartoes)
                    partes.Add(arquivo_cartoes + ".Todos", GetCartoesXML());
                if (blnFrentistas)
                {
                    XmlDocument frentistas = new XmlDocument();
                    // Attendants come from the in-memory list, not from the concentrator; each
                    // ToXML must be a complete element for LoadXml to succeed.
                    frentistas.LoadXml("<Frentistas>" + string.Concat(Frentistas.Select(f => f.ToXML())) + "</Frentistas>");
                    partes.Add("Frentistas", frentistas);
                }
                if (blnMedidor)
                {
                    LerIntegracaoVeederDoConcentrador();
                    partes.Add("Medidores", GetMedidoresXML());
                }
                if (blnFrota)
                {
                    SHiroFrota frota = Comunicacao.GetHiroFrota();
                    // ErroLeitura is checked before dadosHiroFrota is replaced, so a failed read
                    // leaves the held values unchanged and aborts the export.
                    if (frota.ErroLeitura)
                        throw new Exception("Erro: não foi possível ler o Hiro Frota do concentrador.");
                    dadosHiroFrota = frota;
                    partes.Add("HiroFrota", GetHiroFrotaXML());
                }

                if (blnAutomatico)
                {
                    Directory.CreateDirectory(diretorio_configs);
                    // Each part is saved under its dictionary key through GetArquivoH, so key
                    // "Medidores" becomes the file {serial}-Medidores.xml.
                    foreach (KeyValuePair<string, XmlDocument> parte in partes)
                        parte.Value.Save(GetArquivoH(parte.Key));
                    return true;
                }

                string arquivo = EscolherArquivo(true, "Arquivos do Hiro|*.xml", string.Format("{0}-{1}.xml", Concentrador.NumeroSerie, ARQUIVO_HIRO));
                if (arquivo == null)
                    return false;

                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", "ISO-8859-1", null));
                // ImportNode is needed because a node cannot be appended to a different document.
                // The root names of the parts are what ImportarHiro later looks up.
                XmlElement raiz = AdicionarElemento(doc, ARQUIVO_HIRO, null);
                foreach (XmlDocument parte in partes.Values)
                    raiz.AppendChild(doc.ImportNode(parte.DocumentElement, true));
                doc.Save(arquivo);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao exportar os dados do Hiro", "ExportarHiro"));
            }
        }

        /// <summary>
        /// Importa de um arquivo de ExportarHiro, escolhido pelo usuário, as partes pedidas que o arquivo tiver:
        /// configurações (Concentrador, Combustiveis...), mapa (Bombas), cartões, frentistas, medidores e Hiro Frota.
        /// Nada é enviado ao concentrador aqui (a janela faz isso com o resultado).
        /// </summary>
        public ResultadoImportacao ImportarHiro(bool blnConfiguracao, bool blnMapa, bool blnCartoes, bool blnFrentistas, bool blnPrecos, bool blnMedidor, bool blnFrota)
        {
            // The flags record how far the import got: a cancel returns with every flag false, and
            // a file of another kind returns with only ArquivoSelecionado true.
            ResultadoImportacao resultado = new ResultadoImportacao();
            try
            {
                string arquivo = EscolherArquivo(false, "Arquivos do Hiro|*.xml", null);
                if (arquivo == null)
                    return resultado;
                resultado.ArquivoSelecionado = true;

                XmlDocument doc = new XmlDocument();
                doc.Load(arquivo);
                XmlElement raiz = doc.DocumentElement;
                // Only a root named Hiro that has children counts as data. A single-part file
                // saved automatically has another root name and is not imported here.
                resultado.ArquivoTemDados = raiz != null && raiz.Name == ARQUIVO_HIRO && raiz.HasChildNodes;
                if (!resultado.ArquivoTemDados)
                    return resultado;

                XmlNode noConfiguracao = raiz["Concentrador"];
                // Each part needs both the caller's flag and the element: ArquivoTem flags say
                // whether it was requested and present, and Importado flags say whether it was
                // also read.
                resultado.ArquivoTemConfiguracao = blnConfiguracao && noConfiguracao != null;
                if (resultado.ArquivoTemConfiguracao)
                    resultado.ConfiguracaoImportada = Importar(() => SetConfiguracoesDoConcentradorXML(noConfiguracao));

                XmlNode noMapa = raiz["MapaDeBombas"];
                resultado.ArquivoTemMapa = blnMapa && noMapa != null;
                resultado.ArquivoTemPrecos = blnPrecos && noMapa != null;
                if (resultado.ArquivoTemMapa || resultado.ArquivoTemPrecos)
                {
                    // Bombas is replaced by the whole map. Fuels are matched against Combustiveis
                    // as it stands after the configuration step above, so importing both together
                    // uses the imported fuel table.
                    resultado.MapaImportado = Importar(() => Bombas = noMapa.SelectNodes("Bombas/Bomba").Cast<XmlNode>().Select(no => GetBombaDoXML(no, ModelosDeBombas, Combustiveis)).ToList());
                    resultado.PrecosImportados = resultado.ArquivoTemPrecos && resultado.MapaImportado;
                }

                XmlNode noCartoes = raiz["Cartoes"];
                resultado.ArquivoTemCartoes = blnCartoes && noCartoes != null;
                // Codes are taken as written, without padding. Tipo must be an ETipoCartao name,
                // as GetCartoesXML writes it, or Enum.Parse fails the part.
                if (resultado.ArquivoTemCartoes)
                    resultado.CartoesImportados = Importar(() => Cartoes = noCartoes.SelectNodes("Cartao").Cast<XmlNode>().Select(no => new Cartao
                    {
                        Codigo = no["Codigo"].InnerText,
                        Nome = no["Nome"].InnerText,
                        Nivel = short.Parse(no["Nivel"].InnerText),
                        Tipo = (ETipoCartao)Enum.Parse(typeof(ETipoCartao), no["Tipo"].InnerText)
                    }).ToList());

                XmlNode noFrentistas = raiz["Frentistas"];
                resultado.ArquivoTemFrentistas = blnFrentistas && noFrentistas != null;
                // As in LerCadastroDeFrentistas, only the matrícula and card code are restored,
                // but here the code is not padded.
                if (resultado.ArquivoTemFrentistas)
                    resultado.FrentistasImportados = Importar(() => Frentistas = noFrentistas.SelectNodes("Frentista").Cast<XmlNode>().Select(no => new Frentista
                    {
                        Matricula = int.Parse(no["Matricula"].InnerText),
                        Cartao = new Cartao { Codigo = no["Cartao"].InnerText, Tipo = ETipoCartao.Frentista }
                    }).ToList());

                XmlNode noMedidores = raiz["Medidores"];
                resultado.ArquivoTemMedidor = blnMedidor && noMedidores != null;
                // Because this step runs after the configuration step, Tanques from the gauge part
                // replaces any list that the configuration part set.
                if (resultado.ArquivoTemMedidor)
                    resultado.MedidorImportado = Importar(() =>
                    {
                        bIntegraVeeder = noMedidores["Integrar"].InnerText.Equals("1");
                        iInterface = short.Parse(noMedidores["Interface"].InnerText);
                        iLanIP1 = int.Parse(noMedidores["IP1"].InnerText);
                        iLanIP2 = int.Parse(noMedidores["IP2"].InnerText);
                        iLanIP3 = int.Parse(noMedidores["IP3"].InnerText);
                        iLanIP4 = int.Parse(noMedidores["IP4"].InnerText);
                        Tanques = noMedidores["Tanques"].ChildNodes.Cast<XmlNode>().Select(no => int.Parse(no.InnerText)).ToList();
                    });

                XmlNode noFrota = raiz["HiroFrota"];
                resultado.ArquivoTemFrota = blnFrota && noFrota != null;
                if (resultado.ArquivoTemFrota)
                    resultado.FrotaImportado = Importar(() => dadosHiroFrota = GetHiroFrotaDoXML(noFrota));

                return resultado;
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao importar os dados do Hiro", "ImportarHiro"));
            }
        }

        /// <summary>
        /// Executa a leitura de uma parte do arquivo; uma parte que não está no formato esperado não é importada.
        /// </summary>
        private static bool Importar(Action leitura)
        {
            // Only lookup and parse errors count as a bad part; any other exception goes up to
            // ImportarHiro's handler and ends the import. A part that fails midway keeps the
            // fields it already assigned.
            try
            {
                leitura();
                return true;
            }
            catch (Exception ex) when (ex is NullReferenceException || ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Lê do concentrador as configurações gerais: ID, tabela de combustíveis, email, destinatários, horários,
        /// rádio, ticket e servidor.
        /// </summary>
        private void LerConfiguracoesDoConcentrador()
        {
            List<SCombustivel> combustiveis = new List<SCombustivel>();
            for (int codigo = 1; codigo <= 15; codigo++)
            {
                // HiroTank products use a different read command. The table always has 15 codes,
                // and any failed read aborts before Combustiveis is replaced.
                SCombustivel combustivel = Concentrador.Produto_Id == (int)ProdutoId.HiroTank ? Comunicacao.GetTipoCombustivelHT(codigo) : Comunicacao.GetTipoCombustivel(codigo);
                if (combustivel == null || combustivel.ErroLeitura)
                    throw new Exception("Erro: não foi possível ler a tabela de combustíveis do concentrador.");
                combustiveis.Add(combustivel);
            }
            Combustiveis = combustiveis;
            Concentrador.Combustiveis = combustiveis;

            SConfiguracaoEmail configuracaoEmail = new SConfiguracaoEmail();
            if (Comunicacao.GetConfiguracaoEmail(ref configuracaoEmail) != EStatusComando.Sucesso)
                throw new Exception("Erro: não foi possível ler a configuração de email do concentrador.");
            Concentrador.ConfiguracaoEmail = configuracaoEmail;
            Concentrador.DestinatariosPosto = Comunicacao.GetDestinatariosSMTP('P');
            Concentrador.DestinatariosTecnica = Comunicacao.GetDestinatariosSMTP('T');
            Concentrador.HorarioEnvioTotais = Comunicacao.GetHorariosEnvioTotais();

            // An empty answer to the radio query leaves the radio and ticket values as they were.
            string habRadio = Comunicacao.GetAtivacaoRadio();
            if (!string.IsNullOrEmpty(habRadio))
            {
                HabRadio = habRadio.Equals("1");
                CanalRadio = Comunicacao.GetRadioCanal();
                List<object> layoutTicket = Comunicacao.GetLayoutTicket();
                // The ticket layout is used only with exactly three items, in the order type,
                // with-litres flag and phrase; any other count keeps the previous ticket values.
                if (layoutTicket.Count == 3)
                {
                    TicketTipo = Convert.ToInt16(layoutTicket[0]);
                    TicketComLitros = Convert.ToInt32(layoutTicket[1]) == 1;
                    TicketFrase = Convert.ToString(layoutTicket[2]);
                }
            }
            string servidor = Comunicacao.GetServidorDNS();
            // A "-1" answer leaves ServidorDNS unchanged; any other answer is stored without
            // surrounding spaces.
            if (!servidor.Equals("-1"))
                ServidorDNS = servidor.Trim();
        }

        /// <summary>
        /// Lê do concentrador a integração com o medidor de tanques (bIntegraVeeder, iInterface e o IP), que a exportação grava.
        /// </summary>
        private void LerIntegracaoVeederDoConcentrador()
        {
            bool integra = false;
            short interfaceVeeder = 0;
            int ip1 = 0, ip2 = 0, ip3 = 0, ip4 = 0;
            // Values go to locals first, so the fields change only after a successful read.
            if (Comunicacao.GetIntegracaoVeeder(ref integra, ref interfaceVeeder, ref ip1, ref ip2, ref ip3, ref ip4) != EStatusComando.Sucesso)
                throw new Exception("Erro: não foi possível ler a integração dos medidores do concentrador.");
            bIntegraVeeder = integra;
            iInterface = interfaceVeeder;
            iLanIP1 = ip1;
            iLanIP2 = ip2;
            iLanIP3 = ip3;
            iLanIP4 = ip4;
        }

        private XmlDocument GetCartoesXML()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement raiz = AdicionarElemento(doc, "Cartoes", null);
            // Every ETipoCartao value is queried in turn. A type whose list comes back null is
            // skipped, while an exception from GetCartoes ends the export.
            foreach (ETipoCartao tipo in Enum.GetValues(typeof(ETipoCartao)))
            {
                List<Cartao> cartoes = GetCartoes(tipo);
                if (cartoes == null)
                    continue;
                foreach (Cartao cartao in cartoes)
                {
                    XmlElement elemento = AdicionarElemento(raiz, "Cartao", null);
                    AdicionarElemento(elemento, "Codigo", cartao.Codigo);
                    AdicionarElemento(elemento, "Nome", cartao.Nome ?? "");
                    AdicionarElemento(elemento, "Nivel", cartao.Nivel.ToString());
                    // The type is stored per card because the document mixes all types and the
                    // importer restores Tipo from this element.
                    AdicionarElemento(elemento, "Tipo", tipo.ToString());
                }
            }
            return doc;
        }

        private XmlDocument GetMedidoresXML()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement raiz = AdicionarElemento(doc, "Medidores", null);
            // These names (Integrar, Interface, IP1 to IP4, Tanques) are the ones ImportarHiro
            // reads for the gauge part.
            AdicionarElemento(raiz, "Integrar", bIntegraVeeder ? "1" : "0");
            AdicionarElemento(raiz, "Interface", iInterface.ToString());
            AdicionarElemento(raiz, "IP1", iLanIP1.ToString());
            AdicionarElemento(raiz, "IP2", iLanIP2.ToString());
            AdicionarElemento(raiz, "IP3", iLanIP3.ToString());
            AdicionarElemento(raiz, "IP4", iLanIP4.ToString());
            XmlElement tanques = AdicionarElemento(raiz, "Tanques", null);
            foreach (int tanque in Tanques)
                AdicionarElemento(tanques, "Tanque", tanque.ToString());
            return doc;
        }

        /// <summary>
        /// Os campos do Hiro Frota, cada um num elemento com o nome do campo.
        /// </summary>
        private XmlDocument GetHiroFrotaXML()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement raiz = AdicionarElemento(doc, "HiroFrota", null);
            object dados = dadosHiroFrota;
            // Writes the same property set the reader expects: the writable ones except
            // ErroLeitura. On import each of them needs an element of its name. Values pass
            // through Convert.ToString here and Convert.ChangeType on reading, both using the
            // current culture.
            foreach (System.Reflection.PropertyInfo propriedade in typeof(SHiroFrota).GetProperties().Where(p => p.CanWrite && p.Name != "ErroLeitura"))
                AdicionarElemento(raiz, propriedade.Name, Convert.ToString(propriedade.GetValue(dados, null)));
            return doc;
        }

        private static SHiroFrota GetHiroFrotaDoXML(XmlNode raiz)
        {
            // A boxed instance lets each SetValue change the same value that is unboxed at the
            // end. If SHiroFrota is a struct, setting through a typed local would only change
            // copies.
            object dados = new SHiroFrota();
            foreach (System.Reflection.PropertyInfo propriedade in typeof(SHiroFrota).GetProperties().Where(p => p.CanWrite && p.Name != "ErroLeitura"))
                propriedade.SetValue(dados, Convert.ChangeType(raiz[propriedade.Name].InnerText, propriedade.PropertyType), null);
            return (SHiroFrota)dados;
        }

        #endregion

        #region Métodos - Log do concentrador

        /// <summary>
        /// Lê o log do concentrador e o grava num arquivo escolhido pelo usuário. Retorna null quando o usuário
        /// cancela, Sucesso quando o arquivo foi gravado e Erro quando o log não pôde ser lido.
        /// </summary>
        public EStatusComando? SalveOLogDoConcentrador()
        {
            try
            {
                // The file is chosen before the log is read, so a cancel costs no communication.
                string arquivo = EscolherArquivo(true, "Arquivos de log|*.txt", "LogConcentrador.txt");
                if (arquivo == null)
                    return null;

                List<string> log = Comunicacao.GetLogConcentrador();
                // A null log gives Erro without creating the file.
                if (log == null)
                    return EStatusComando.Erro;

                File.WriteAllLines(arquivo, log, Encoding.GetEncoding("ISO-8859-1"));
                return EStatusComando.Sucesso;
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao salvar o log do concentrador", "SalveOLogDoConcentrador"));
            }
        }

        #endregion

        #region Métodos - Auxiliares

        /// <summary>
        /// {diretorio_configs}\{NumeroSerie}-{nome}.xml
        /// </summary>
        private string GetArquivoH(string nome)
        {
            // Needs Concentrador set. Example: serial 1234 and nome "Medidores" give
            // {diretorio_configs}\1234-Medidores.xml.
            return Path.Combine(diretorio_configs, string.Format("{0}-{1}.xml", Concentrador.NumeroSerie, nome));
        }

        /// <summary>
        /// Mostra a janela de salvar ou abrir arquivo na thread da interface (os chamadores rodam em BackgroundWorker).
        /// Retorna o arquivo escolhido ou null quando o usuário cancela.
        /// </summary>
        private string EscolherArquivo(bool blnSalvar, string filtro, string nome)
        {
            Func<string> escolher = () =>
            {
                FileDialog dlg = blnSalvar ? (FileDialog)new SaveFileDialog() : new OpenFileDialog();
                dlg.Filter = filtro;
                if (nome != null)
                    dlg.FileName = nome;
                // The configuration folder is the start folder only when it exists; otherwise the
                // dialog picks its own.
                if (Directory.Exists(diretorio_configs))
                    dlg.InitialDirectory = diretorio_configs;
                return dlg.ShowDialog() == true ? dlg.FileName : null;
            };
            // With no WPF Application, or when already on the UI thread, the dialog runs directly.
            // Otherwise Dispatcher.Invoke runs it on the UI thread and blocks the caller until the
            // chosen file or null comes back.
            if (Application.Current == null || Application.Current.Dispatcher.CheckAccess())
                return escolher();
            return Application.Current.Dispatcher.Invoke(escolher);
        }

        #endregion
    }
}
