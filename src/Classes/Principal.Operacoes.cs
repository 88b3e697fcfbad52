using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using FensaZo.Controls;
using Hiro.Classes;

namespace FensaZo.Classes
{
    /// <summary>
    /// Membros de Principal usados pelas operações com o concentrador (WinOperacao) e pela leitura de abastecimentos.
    /// </summary>
    public partial class Principal
    {
        #region Métodos - Abastecimentos

        /// <summary>
        /// Lê do concentrador o abastecimento pendente mais antigo e o acrescenta à lista Abastecimentos.
        /// Sem apagarLidos o abastecimento continua pendente no concentrador, e uma nova leitura não o repete na lista.
        /// </summary>
        /// <param name="apagarLidos">Retira da memória do concentrador o abastecimento lido.</param>
        /// <param name="confirmarLeitura">Firmware que confirma a leitura por um comando à parte (155 ou mais);
        /// nos anteriores é a própria leitura que o apaga.</param>
        public void GetAbastecimentos(bool apagarLidos, bool confirmarLeitura)
        {
            try
            {
                Abastecimento abastecimento = Comunicacao.GetLeituraDeAbastecimento(apagarLidos && !confirmarLeitura);

                if (abastecimento == null)
                    return;

                AdicionarAbastecimento(abastecimento);

                if (apagarLidos && confirmarLeitura)
                    Comunicacao.SetConfirmacaoLeituraAbastecimento(abastecimento);
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao ler os abastecimentos do concentrador", "GetAbastecimentos"));
            }
        }

        /// <summary>
        /// Acrescenta à lista Abastecimentos um abastecimento lido do concentrador que ainda não está nela e, com
        /// "Gravar abastecimentos em arquivo", o grava no arquivo configurado.
        /// </summary>
        public void AdicionarAbastecimento(Abastecimento abastecimento)
        {
            if (Abastecimentos.Exists(a => a.ID == abastecimento.ID))
                return;
            Abastecimentos.Add(abastecimento);
            if (GravarEmArquivo && !string.IsNullOrEmpty(NomeArquivo))
                GravarAbastecimentoNoArquivo(abastecimento);
        }

        /// <summary>
        /// Acrescenta o abastecimento ao arquivo de leitura configurado (pasta DiretorioArquivo, arquivo do modelo NomeArquivo),
        /// uma linha por abastecimento: ID;bico;data e hora;litros;preço unitário;valor;encerrante;funcionário. No modelo
        /// "com matrícula cartão" o funcionário é a matrícula do frentista dono do cartão; nos outros, o código do cartão.
        /// </summary>
        private void GravarAbastecimentoNoArquivo(Abastecimento abastecimento)
        {
            string funcionario = abastecimento.CartaoFuncionario?.Codigo;
            Frentista frentista = Frentistas.Find(f => f.Cartao != null && f.Cartao.Codigo == funcionario);
            if (NomeArquivo.Contains("matrícula") && frentista != null)
                funcionario = frentista.Matricula.ToString();

            CultureInfo ci = CultureInfo.InvariantCulture;
            File.AppendAllText(Path.Combine(DiretorioArquivo, NomeArquivo.Split('(')[0].Trim()),
                string.Join(";", abastecimento.ID, abastecimento.Bico.Numero, abastecimento.DataHora.ToString("dd/MM/yyyy HH:mm:ss"),
                            abastecimento.LitrosAbastecidos.ToString("0.000", ci), abastecimento.ValorPorLitro.ToString("0.000", ci),
                            abastecimento.ValorAbastecido.ToString("0.00", ci), abastecimento.Bico.EncerranteLitro, funcionario) + Environment.NewLine);
        }

        #endregion

        #region Métodos - Mapa de bombas e templates

        /// <summary>
        /// Acrescenta ao mapa uma cópia da última bomba: mesmo modelo, tipo, modo de operação, casas decimais e template,
        /// no primeiro canal livre, com os bicos nas mesmas posições e combustíveis e números de bico livres.
        /// </summary>
        public void ClonarBomba()
        {
            try
            {
                BombaControl origem = BombasControl[BombasControl.Count - 1];

                BombaControl clone = new BombaControl();
                clone.Bomba.Modelo = origem.Bomba.Modelo;
                clone.Bomba.Tipo = origem.Bomba.Tipo;
                clone.Bomba.ModoOperacao = origem.Bomba.ModoOperacao;
                clone.Bomba.VirgulaPU = origem.Bomba.VirgulaPU;
                clone.TemplateUtilizado = origem.TemplateUtilizado;
                clone.Bomba.InicializarBicos();

                int canal = GetCanalLivre();
                if (canal < 1) canal = 1; // Default, como na bomba rádio nova
                clone.Bomba.SetSlotCanal(canal);

                VerificarBicosDisponiveis();

                for (int i = 0; i < clone.Bomba.Bicos.Count && i < origem.Bomba.Bicos.Count; i++)
                {
                    Bico bicoOrigem = origem.Bomba.Bicos[i];
                    Bico bico = clone.Bomba.Bicos[i];

                    bico.PosicaoFisica = bicoOrigem.PosicaoFisica;
                    bico.EnderecoLogico = bicoOrigem.EnderecoLogico;
                    bico.PosicaoLogica = bicoOrigem.PosicaoLogica;
                    bico.Status = bicoOrigem.Status;

                    if (bicoOrigem.Numero == 0)
                        continue;

                    bico.Numero = BicosDisponiveis[0];
                    BicosDisponiveis.RemoveAt(0);
                    bico.Combustivel = bicoOrigem.Combustivel;
                    bico.Modelo = (char)clone.Bomba.Modelo.Codigo;
                    bico.Template = clone.TemplateUtilizado;
                    bico.Canal = clone.Bomba.Canal;
                    bico.Slot = clone.Bomba.Slot;
                    bico.Modo = clone.Bomba.ModoOperacao.Identificador;
                    bico.VirgulaPU = clone.Bomba.VirgulaPU;
                }

                BombasControl.Add(clone);
                AlteracaoBombas = true;
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao clonar a bomba", "ClonarBomba"));
            }
        }

        /// <summary>
        /// Templates usados pelas bombas do mapa que ainda não estão na lista de templates: cada um com o nome,
        /// o modelo, o tipo e as posições e combustíveis dos bicos da primeira bomba que o usa.
        /// </summary>
        public List<BombaControl> GetNovosTemplates()
        {
            try
            {
                List<BombaControl> novos = new List<BombaControl>();

                foreach (BombaControl bomba in BombasControl)
                {
                    string nome = bomba.TemplateUtilizado;

                    if (string.IsNullOrEmpty(nome)
                        || Templates.Exists(t => nome.Equals(t.TemplateUtilizado))
                        || novos.Exists(t => nome.Equals(t.TemplateUtilizado)))
                        continue;

                    // Chamado pela thread de trabalho de WinOperacao: o controle é criado na thread da interface.
                    BombaControl template = System.Windows.Application.Current.Dispatcher.Invoke(() => new BombaControl());
                    template.Configuracao = false;
                    template.Bomba.Modelo = bomba.Bomba.Modelo;
                    template.Bomba.Tipo = bomba.Bomba.Tipo;
                    template.TemplateUtilizado = nome;
                    template.Bomba.InicializarBicos();

                    for (int i = 0; i < template.Bomba.Bicos.Count && i < bomba.Bomba.Bicos.Count; i++)
                    {
                        template.Bomba.Bicos[i].PosicaoFisica = bomba.Bomba.Bicos[i].PosicaoFisica;
                        template.Bomba.Bicos[i].EnderecoLogico = bomba.Bomba.Bicos[i].EnderecoLogico;
                        template.Bomba.Bicos[i].PosicaoLogica = bomba.Bomba.Bicos[i].PosicaoLogica;
                        template.Bomba.Bicos[i].Combustivel = bomba.Bomba.Bicos[i].Combustivel;
                    }

                    novos.Add(template);
                }

                return novos;
            }
            catch (Exception ex)
            {
                throw new Exception(GetMensagem(ex, "Erro ao buscar os novos templates", "GetNovosTemplates"));
            }
        }

        #endregion
    }
}
