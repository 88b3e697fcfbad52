/*
 * Tests for the fleet registry. DataSqlFrotaTests drives DataSqlFrota against a SQLite file in a
 * per-instance temporary folder: it creates the schema, writes and reads the four record tables,
 * and stores the two configuration records in one row. HiroFileDataTests generates .hir files,
 * decodes them with HiroFileConverter and compares the text with the fixed-width layout of each
 * file version. Tests that call GenerateFileHiro several times read hir.fileCreated after each
 * call, so they expect it to point at the latest file.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FensaZo.Classes;
using Hiro.Estruturas_de_Dados;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>Cadastro da frota (DataSqlFrota) num arquivo SQLite temporário.</summary>
    public class DataSqlFrotaTests : IDisposable
    {
        /// <summary>
        /// The folder is not created here. The missing-file test creates it itself so that only the
        /// database file is absent.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "fensazo-frota-" + Guid.NewGuid().ToString("N"));

        /// <summary>Aponta o cadastro para pasta/CadFrota.db, do jeito que o construtor monta a conexão.</summary>
        private DataSqlFrota NovoCadastro()
        {
            DataSqlFrota db = new DataSqlFrota { PathCommom = pasta, PathBD = Path.Combine(pasta, "CadFrota.db") };
            // cnxString is private and set by reflection. If the field is renamed, GetField
            // returns null and every test in this class fails with a NullReferenceException.
            typeof(DataSqlFrota).GetField("cnxString", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(db, string.Format("data source={0};pooling=True", db.PathBD));
            return db;
        }

        public void Dispose()
        {
            // With pooling=True, closed connections stay open in the pool and keep the file
            // locked, which would make the folder deletion fail on Windows.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(pasta, true); } catch { }
        }

        [Fact]
        public void CriaOBancoGravaELeDeVoltaOsQuatroCadastros()
        {
            DataSqlFrota db = NovoCadastro();
            Assert.True(db.CreateDatabase());

            Assert.True(db.InsertRegistro(new TabFuncionario { IDFUNC = "F2", NOME = "Ana", FLAGS = "1" }));
            Assert.True(db.InsertRegistro(new TabFuncionario { IDFUNC = "F1", NOME = "Bia", FLAGS = "0" }));
            Assert.True(db.InsertRegistro(new TabMotorista { IDMOT = "M1", NOME = "Caio", FLAGS = "0" }));
            Assert.True(db.InsertRegistro(new TabProduto { CDPRO = "7", DESC = "Diesel" }));
            Assert.True(db.InsertRegistro(new TabVeiculo { IDVEIC = "V1", TAGVEIC = "T1", VMAXKM = 900, VMINKM = 10, KM = 12345, FLAGS = "1" }));

            // F2 was inserted before F1 but must come back second, so the list is expected in key
            // order.
            Assert.Equal(new[] { "F1", "F2" }, db.GetFuncionarios().Select(f => f.IDFUNC));
            Assert.Equal("Caio", db.GetMotoristas().Single().NOME);
            Assert.Equal("Diesel", db.GetProdutos().Single().DESC);
            TabVeiculo v = db.GetVeiculos().Single();
            Assert.Equal((900, 10, 12345, "T1"), (v.VMAXKM, v.VMINKM, v.KM, v.TAGVEIC));
        }

        [Fact]
        public void ConfigGuardaUmaSoLinhaEAUltimaGravacaoVale()
        {
            DataSqlFrota db = NovoCadastro();
            db.CreateDatabase();

            // Two SetConfig1 calls must leave a single row holding the values of the second call.
            db.SetConfig1(new SHiroFrota { UsuarioFTP = "u1", SenhaFTP = "s1", ServidorFTP = "127.0.0.1", PortaFTP = 21 });
            db.SetConfig1(new SHiroFrota { UsuarioFTP = "u2", SenhaFTP = "s2", ServidorFTP = "127.0.0.1", PortaFTP = 2121 });
            db.SetConfig2(new SHiroFrota2 { VersaoArquivoCad = 2 });

            SHiroFrota c1 = db.GetConfig1();
            Assert.False(c1.ErroLeitura);
            Assert.Equal(("u2", "s2", 2121), (c1.UsuarioFTP, c1.SenhaFTP, c1.PortaFTP));
            SHiroFrota2 c2 = db.GetConfig2();
            Assert.False(c2.ErroLeitura);
            Assert.Equal(2, c2.VersaoArquivoCad);
            // A versão gravada depois não apaga os dados de FTP da mesma linha.
            Assert.Equal("u2", db.GetConfig1().UsuarioFTP);
        }

        [Fact]
        public void ConfigSemUsuarioFTPELeituraComErro()
        {
            DataSqlFrota db = NovoCadastro();
            db.CreateDatabase();
            // A row created by SetConfig2 alone has no FTP user, and GetConfig1 must flag that as
            // a read error.
            db.SetConfig2(new SHiroFrota2 { VersaoArquivoCad = 2 });

            Assert.True(db.GetConfig1().ErroLeitura);
        }

        [Fact]
        public void ArquivoQueNaoExisteDaListasVaziasEConfigComErro()
        {
            Directory.CreateDirectory(pasta);
            DataSqlFrota db = NovoCadastro();

            // Without a database file, every list getter returns empty rather than throwing.
            Assert.Empty(db.GetFuncionarios());
            Assert.Empty(db.GetMotoristas());
            Assert.Empty(db.GetProdutos());
            Assert.Empty(db.GetVeiculos());
            Assert.True(db.GetConfig1().ErroLeitura);
            SHiroFrota2 c2 = db.GetConfig2();
            Assert.True(c2.ErroLeitura);
            // Even on a read error, GetConfig2 reports file version 1 as its default.
            Assert.Equal(1, c2.VersaoArquivoCad);
        }

        [Fact]
        public void ImportacaoAtualizaOQueJaExisteELimparApagaOResto()
        {
            DataSqlFrota db = NovoCadastro();
            db.CreateDatabase();
            db.InsertRegistro(new TabProduto { CDPRO = "1", DESC = "Gasolina" });
            db.InsertRegistro(new TabProduto { CDPRO = "2", DESC = "Etanol" });

            // With false, import works as an upsert by key: product 1 is renamed and product 2 is
            // kept.
            Assert.True(db.ImportFileHiro(new List<TabProduto> { new TabProduto { CDPRO = "1", DESC = "Comum" } }, false));
            Assert.Equal(new[] { "Comum", "Etanol" }, db.GetProdutos().Select(p => p.DESC));

            // With true, the table is emptied first, so only the imported product 3 remains.
            Assert.True(db.ImportFileHiro(new List<TabProduto> { new TabProduto { CDPRO = "3", DESC = "Diesel" } }, true));
            Assert.Equal(new[] { "3" }, db.GetProdutos().Select(p => p.CDPRO));
        }

        [Fact]
        public void UpdateTrocaAChaveMasNaoPorUmaQueJaExiste()
        {
            DataSqlFrota db = NovoCadastro();
            db.CreateDatabase();
            db.InsertRegistro(new TabMotorista { IDMOT = "M1", NOME = "A", FLAGS = "0" });
            db.InsertRegistro(new TabMotorista { IDMOT = "M2", NOME = "B", FLAGS = "0" });

            // UpdateRegistro takes the old key and may move the record to a new key.
            Assert.True(db.UpdateRegistro("M1", new TabMotorista { IDMOT = "M3", NOME = "A", FLAGS = "0" }));
            // Moving M3 onto the existing key M2 must fail and leave both rows as they were.
            Assert.False(db.UpdateRegistro("M3", new TabMotorista { IDMOT = "M2", NOME = "A", FLAGS = "0" }));
            Assert.Equal(new[] { "M2", "M3" }, db.GetMotoristas().Select(m => m.IDMOT));
        }
    }

    /// <summary>Arquivos .hir da frota (HiroFileData): layout de cada versão e codificação XOR.</summary>
    public class HiroFileDataTests
    {
        /// <summary>
        /// Encoding.ASCII turns every byte above 127 into '?', so this helper suits only
        /// plain-ASCII content. The accent test inspects the raw bytes instead.
        /// </summary>
        private static string Decodifica(HiroFileData hir)
        {
            string bruto = Encoding.ASCII.GetString(File.ReadAllBytes(hir.fileCreated));
            return new string(hir.HiroFileConverter(bruto).ToArray());
        }

        [Fact]
        public void FuncionariosVersao1GravaRegistroCodificado()
        {
            HiroFileData hir = new HiroFileData { VersaoArquivo = 1 };
            Assert.True(hir.GenerateFileHiro(new List<TabFuncionario> { new TabFuncionario { IDFUNC = "12", NOME = "ANA", FLAGS = "1" } }));

            byte[] bytes = File.ReadAllBytes(hir.fileCreated);
            // Each byte on disk is expected to be the character XORed with 106, starting with the
            // opening '<'.
            Assert.Equal((byte)('<' ^ 106), bytes[0]);
            // Version 1 layout: "<01;", the ID right-aligned in 16 characters, ';', the name
            // left-aligned in 10 characters, then '>'.
            Assert.Equal("<01;" + "12".PadLeft(16) + ";ANA       >", Decodifica(hir));
        }

        [Fact]
        public void NomeComAcentoGravaUmByteSemVirarInterrogacao()
        {
            HiroFileData hir = new HiroFileData { VersaoArquivo = 1 };
            Assert.True(hir.GenerateFileHiro(new List<TabFuncionario> { new TabFuncionario { IDFUNC = "1", NOME = "JOSÉ", FLAGS = "1" } }));

            byte[] bytes = File.ReadAllBytes(hir.fileCreated);
            // Length is 4 + 16 + 1 + 10 + 1 = 32 bytes. The name starts at index 21, so 'É' sits
            // at 24 and must be stored as one byte (U+00C9 XOR 106), not as a multi-byte sequence
            // or '?'.
            Assert.Equal(32, bytes.Length);
            Assert.Equal((byte)('É' ^ 106), bytes[24]);
        }

        [Fact]
        public void Versao2AcrescentaFlagsEKmNosRegistros()
        {
            HiroFileData hir = new HiroFileData { VersaoArquivo = 2 };

            hir.GenerateFileHiro(new List<TabFuncionario> { new TabFuncionario { IDFUNC = "1", NOME = "A", FLAGS = "101" } });
            // Version 2 appends ';' and FLAGS zero-padded to eight characters, so "101" becomes
            // "00000101".
            Assert.Equal("<02;" + "1".PadLeft(16) + ";A         ;00000101>", Decodifica(hir));

            hir.GenerateFileHiro(new List<TabMotorista> { new TabMotorista { IDMOT = "9", NOME = "B", FLAGS = "1" } });
            Assert.Equal("<02;" + "9".PadLeft(16) + ";B         ;00000000>", Decodifica(hir));

            hir.GenerateFileHiro(new List<TabVeiculo> { new TabVeiculo { IDVEIC = "V", TAGVEIC = "T", VMAXKM = 1500, VMINKM = -1, KM = 0, FLAGS = "1" } });
            // The vehicle tag takes 8 characters, and the maximum km, minimum km and current km
            // take 10 characters each, right-aligned, with a negative value such as "-1" padded
            // the same way.
            Assert.Equal("<02;" + "V".PadLeft(16) + ";T       ;" + "1500".PadLeft(10) + ";" + "-1".PadLeft(10) + ";" + "0".PadLeft(10) + ";00000001>", Decodifica(hir));

            hir.GenerateFileHiro(new List<TabProduto> { new TabProduto { CDPRO = "7", DESC = "DIESEL" }, new TabProduto { CDPRO = "12", DESC = "GAS" } });
            // Products use a 3-character right-aligned code and a 10-character description, with
            // records concatenated and no separator between them.
            Assert.Equal("<02;  7;DIESEL    ><02; 12;GAS       >", Decodifica(hir));
        }

        [Fact]
        public void VeiculoVersao1NaoLevaKmNemFlags()
        {
            HiroFileData hir = new HiroFileData { VersaoArquivo = 1 };
            hir.GenerateFileHiro(new List<TabVeiculo> { new TabVeiculo { IDVEIC = "V", TAGVEIC = "T", KM = 5, FLAGS = "1" } });
            // Version 1 vehicles carry only the ID and the tag, and km and flags are left out.
            Assert.Equal("<01;" + "V".PadLeft(16) + ";T       >", Decodifica(hir));
        }

        [Fact]
        public void CampoNuloFalhaSemCriarArquivo()
        {
            HiroFileData hir = new HiroFileData { VersaoArquivo = 1 };
            // A null name makes generation return false, and fileCreated stays null.
            Assert.False(hir.GenerateFileHiro(new List<TabMotorista> { new TabMotorista { IDMOT = "1", NOME = null } }));
            Assert.Null(hir.fileCreated);
        }
    }
}
