using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FensaZo.Controls;
using Hiro.Classes;
using Hiro.Enumeracoes;
using Microsoft.Win32;

namespace FensaZo.Classes
{
    /// <summary>
    /// Cartões do concentrador, arquivos de cartões e cadastro local de frentistas.
    /// </summary>
    public partial class Principal
    {
        /// <summary>
        /// Arquivo do cadastro local de frentistas (matrícula e cartão), na pasta de configurações.
        /// </summary>
        private const string ARQUIVO_FRENTISTAS = "Frentistas.xml";

        #region Cartões

        /// <summary>
        /// Lê do concentrador os cartões cadastrados de um tipo.
        /// </summary>
        public List<Cartao> GetCartoes(ETipoCartao tipo)
        {
            try
            {
                return this.Comunicacao.GetListaDeCartoes(tipo);
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao ler os cartões do concentrador", "GetCartoes"));
            }
        }

        /// <summary>
        /// Carrega um arquivo de cartões (XML ou TXT, escolhido pelo usuário) na lista Cartoes e
        /// grava esses cartões no concentrador com o tipo informado.
        /// </summary>
        public void CarregarArquivoDeCartoes(ETipoCartao tipo)
        {
            try
            {
                OpenFileDialog objDlg = new OpenFileDialog
                {
                    Title = "Carregar arquivo de cartões",
                    Filter = "Arquivo XML (*.xml)|*.xml|Arquivo texto (*.txt)|*.txt",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                };
                if (objDlg.ShowDialog() != true) return;

                this.Cartoes = LerArquivoDeCartoes(objDlg.FileName, tipo);

                // Mesma regra de gravação da lista de cartões da janela de operações: firmware
                // anterior a 175 só aceita o número; protocolo 1.46.0 ou maior aceita nome e nível.
                Concentrador concentrador = this.Comunicacao.GetVersaoConcentrador();
                if (concentrador == null)
                    throw new Exception("Erro: sem comunicação com o concentrador.");

                int intFalhas = 0;
                foreach (Cartao cartao in this.Cartoes)
                {
                    EStatusComando status;
                    if (int.Parse(concentrador.FirmwareAplicativo) < 175)
                        status = this.Comunicacao.SetCadastroDeCartao(cartao.Tipo, cartao.Codigo);
                    else if (concentrador.FmtProtocolo.CompareTo("1.46.0") >= 0)
                        status = this.Comunicacao.SetCadastroDeCartaoComNomeNivel(cartao.Tipo, cartao.Codigo, cartao.Nome, cartao.Nivel);
                    else
                        status = this.Comunicacao.SetCadastroDeCartaoComNome(cartao.Tipo, cartao.Codigo, cartao.Nome);

                    if (status != EStatusComando.Sucesso) intFalhas++;
                }

                if (intFalhas > 0)
                    throw new Exception(string.Format("Erro: {0} de {1} cartões do arquivo não foram gravados no concentrador.",
                                                      intFalhas, this.Cartoes.Count));
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao carregar o arquivo de cartões", "CarregarArquivoDeCartoes"));
            }
        }

        /// <summary>
        /// Salva os cartões do tipo informado, lidos do concentrador, num arquivo escolhido pelo
        /// usuário: XML, ou TXT quando blnTXT.
        /// </summary>
        public void SalvarArquivoDeCartoes(ETipoCartao tipo, bool blnTXT)
        {
            try
            {
                List<Cartao> cartoes = GetCartoes(tipo);
                if (cartoes == null)
                    throw new Exception("Erro: não foi possível ler os cartões do concentrador.");

                SaveFileDialog objDlg = new SaveFileDialog
                {
                    Title = "Salvar arquivo de cartões",
                    Filter = blnTXT ? "Arquivo texto (*.txt)|*.txt" : "Arquivo XML (*.xml)|*.xml",
                    FileName = string.Format("Cartoes.{0}{1}", tipo, blnTXT ? ".txt" : ".xml"),
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                };
                if (objDlg.ShowDialog() != true) return;

                EscreverArquivoDeCartoes(objDlg.FileName, cartoes, blnTXT);
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao salvar o arquivo de cartões", "SalvarArquivoDeCartoes"));
            }
        }

        /// <summary>
        /// Salva, sem perguntar ao usuário, os cartões do tipo informado na pasta de configurações:
        /// {diretorio_configs}\{NumeroSerie}-{arquivo_cartoes}.{tipo}.xml, no formato XML de
        /// SalvarArquivoDeCartoes.
        /// </summary>
        public void SalvarArquivoDeCartoesH(ETipoCartao tipo)
        {
            try
            {
                List<Cartao> cartoes = GetCartoes(tipo);
                Concentrador concentrador = this.Concentrador ?? this.Comunicacao.GetVersaoConcentrador();
                if (cartoes == null || concentrador == null) return;

                Directory.CreateDirectory(this.diretorio_configs);
                EscreverArquivoDeCartoes(Path.Combine(this.diretorio_configs,
                                                      string.Format("{0}-{1}.{2}.xml", concentrador.NumeroSerie, this.arquivo_cartoes, tipo)),
                                         cartoes, false);
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao salvar o arquivo de cartões", "SalvarArquivoDeCartoesH"));
            }
        }

        #endregion

        #region Frentistas

        /// <summary>
        /// Carrega o cadastro local de frentistas (matrícula e cartão). Sem arquivo, a lista fica vazia.
        /// </summary>
        public void CarregarCadastroDeFrentistas()
        {
            try
            {
                this.Frentistas = LerCadastroDeFrentistas(Path.Combine(this.diretorio_configs, ARQUIVO_FRENTISTAS));
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao carregar o cadastro de frentistas", "CarregarCadastroDeFrentistas"));
            }
        }

        /// <summary>
        /// Salva a lista Frentistas no cadastro local, cada frentista pelo seu ToXML.
        /// </summary>
        public void SalvarCadastroDeFrentistas()
        {
            try
            {
                Directory.CreateDirectory(this.diretorio_configs);
                GravarCadastroDeFrentistas(Path.Combine(this.diretorio_configs, ARQUIVO_FRENTISTAS), this.Frentistas);
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao salvar o cadastro de frentistas", "SalvarCadastroDeFrentistas"));
            }
        }

        /// <summary>
        /// Vincula a matrícula ao cartão: substitui o frentista que tiver o mesmo cartão e salva o cadastro. O código
        /// fica com 8 caracteres (zeros à esquerda), como o concentrador o guarda.
        /// </summary>
        public void SetFrentista(Frentista frentista)
        {
            frentista.Cartao.Codigo = frentista.Cartao.Codigo.PadLeft(8, '0');
            this.Frentistas.RemoveAll(f => f.Cartao != null && Equals(f.Cartao.Codigo, frentista.Cartao.Codigo));
            this.Frentistas.Add(frentista);
            SalvarCadastroDeFrentistas();
        }

        /// <summary>
        /// Remove do cadastro o frentista do cartão informado e salva o cadastro.
        /// </summary>
        public void RemoveFrentistaByCartao(Frentista frentista)
        {
            this.Frentistas.RemoveAll(f => f.Cartao != null && Equals(f.Cartao.Codigo, frentista.Cartao.Codigo.PadLeft(8, '0')));
            SalvarCadastroDeFrentistas();
        }

        /// <summary>
        /// Grava no concentrador o nome (e, no protocolo 1.46.0 ou maior, o nível de preço) dos
        /// cartões dos frentistas da lista.
        /// </summary>
        public void AtualizarCartoesFrentistas()
        {
            try
            {
                Concentrador concentrador = this.Comunicacao.GetVersaoConcentrador();
                if (concentrador == null)
                    throw new Exception("Erro: sem comunicação com o concentrador.");

                foreach (Frentista frentista in this.Frentistas.Where(f => f.Cartao != null))
                {
                    if (concentrador.FmtProtocolo.CompareTo("1.46.0") >= 0)
                        this.Comunicacao.SetCadastroDeCartaoComNomeNivel(ETipoCartao.Frentista, frentista.Cartao.Codigo,
                                                                         frentista.Cartao.Nome, frentista.Cartao.Nivel);
                    else
                        this.Comunicacao.SetCadastroDeCartaoComNome(ETipoCartao.Frentista, frentista.Cartao.Codigo,
                                                                    frentista.Cartao.Nome);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao atualizar os cartões dos frentistas", "AtualizarCartoesFrentistas"));
            }
        }

        #endregion

        #region Leitores

        /// <summary>
        /// Bicos servidos pelos leitores de cartão do canal informado (1 a 16, como Bomba.GetSlotCanal).
        /// As versões dos leitores são lidas de novo do concentrador: [0] é o leitor do lado A (posições
        /// físicas 1 a 4), [1] o do lado B (posições 5 a 8); "0.0.0" quer dizer sem leitor.
        /// </summary>
        public List<Bico> GetBicosComLeitor(int canal)
        {
            List<Bico> bicos = new List<Bico>();
            Dictionary<int, List<string>> leitores = this.Comunicacao.GetVersaoLeitores();
            if (leitores != null) this.Leitores = leitores;

            List<string> versoes;
            if (this.Leitores == null || !this.Leitores.TryGetValue(canal, out versoes) || versoes.Count == 0) return bicos;
            bool blnLadoA = !versoes[0].Equals("0.0.0");
            bool blnLadoB = versoes.Count > 1 && !versoes[1].Equals("0.0.0");

            foreach (BombaControl bombaControl in this.BombasControl.Where(b => b.Bomba.GetSlotCanal() == canal))
            {
                bicos.AddRange(bombaControl.Bomba.Bicos.Where(b => b.Numero > 0 &&
                    ((b.PosicaoFisica >= 1 && b.PosicaoFisica <= 4 && blnLadoA) ||
                     (b.PosicaoFisica >= 5 && b.PosicaoFisica <= 8 && blnLadoB))));
            }
            return bicos;
        }

        #endregion
    }
}
