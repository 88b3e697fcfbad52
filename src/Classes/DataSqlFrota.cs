/*
 * Keeps Funcionario, Motorista, Produto and Veiculo records, plus one Config row, in a SQLite file
 * under the common documents folder. The constructor fixes the file path and connection string
 * that every method reuses. Reads open their own connection, fill a DataTable and map each row
 * into a Tab class. Writes go through ExecSqlite, which opens a new connection for each statement
 * and turns any exception into a false result. CreateDatabase builds the folder and tables the
 * other methods expect. The ImportFileHiro overloads combine delete, insert and update to merge
 * incoming lists into the tables.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using Hiro.Estruturas_de_Dados;
using System.IO;

namespace FensaZo.Classes
{
    class DataSqlFrota
    {
        /// <summary>
        /// Built once in the constructor from PathBD with pooling on, so the many short open/close
        /// cycles below can reuse pooled connections instead of reopening the file each time.
        /// </summary>
        private string cnxString = "";


        /// <summary>
        /// Only computes paths. The folder and database file are not touched until CreateDatabase
        /// or the first Open, so constructing an instance never fails on a missing folder.
        /// </summary>
        public DataSqlFrota()
        {
            this.PathCommom = Path.Combine(
                                   Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                                   "FensaZo",
                                   "Cadastros");

            this.PathBD = Path.Combine(this.PathCommom, "CadFrota.db");
            // The connection string is fixed here, so assigning PathBD or PathCommom later does
            // not change which file the methods open.
            cnxString = string.Format("data source={0};pooling=True", this.PathBD);
        }

        /// <summary>
        /// Set only by CreateDatabase when opening the connection throws, holding the exception
        /// message; nothing here clears it, so it can hold an error from an earlier call.
        /// </summary>
        public string ErroConex { get; set; }
        public string PathBD { get; set; }
        public string PathCommom { get; set; }

        /// <summary>
        /// Returns every Funcionario row ordered by IDFUNC, with each column turned into a string,
        /// so a NULL column becomes an empty string. Any failure, such as a missing table, is
        /// swallowed and the list built so far is returned, usually empty. A caller cannot tell an
        /// error from an empty table.
        /// </summary>
        public List<TabFuncionario> GetFuncionarios()
        {
            List<TabFuncionario> list = new List<TabFuncionario>();
            string cmdSql = "SELECT IDFUNC,NOME,FLAGS FROM Funcionario ORDER BY IDFUNC";
            using (SQLiteConnection cnx = new SQLiteConnection(cnxString))
            {
                try
                {
                    cnx.Open();
                    SQLiteDataAdapter ada = new SQLiteDataAdapter(cmdSql, cnx);
                    DataTable Tabela = new DataTable();
                    ada.Fill(Tabela);
                    foreach (DataRow row in Tabela.Rows)
                    {
                        list.Add(new TabFuncionario()
                        {
                            IDFUNC = row["IDFUNC"].ToString(),
                            NOME = row["NOME"].ToString(),
                            FLAGS = row["FLAGS"].ToString()
                        });
                    }
                }
                catch { }
                finally
                {
                    // The using block also disposes the connection; this explicit close returns it
                    // to the pool as soon as the read ends.
                    if (cnx.State == ConnectionState.Open) cnx.Close();
                }
            }

            return list;
        }

        /// <summary>
        /// Same read pattern as GetFuncionarios, against Motorista ordered by IDMOT; errors give an
        /// empty or partial list.
        /// </summary>
        public List<TabMotorista> GetMotoristas()
        {
            List<TabMotorista> list = new List<TabMotorista>();
            string cmdSql = "SELECT IDMOT,NOME,FLAGS FROM Motorista ORDER BY IDMOT";
            using (SQLiteConnection cnx = new SQLiteConnection(cnxString))
            {
                try
                {
                    cnx.Open();
                    SQLiteDataAdapter ada = new SQLiteDataAdapter(cmdSql, cnx);
                    DataTable Tabela = new DataTable();
                    ada.Fill(Tabela);
                    foreach (DataRow row in Tabela.Rows)
                    {
                        list.Add(new TabMotorista()
                        {
                            IDMOT = row["IDMOT"].ToString(),
                            NOME = row["NOME"].ToString(),
                            FLAGS = row["FLAGS"].ToString()
                        });
                    }
                }
                catch { }
                finally
                {
                    if (cnx.State == ConnectionState.Open) cnx.Close();
                }
            }

            return list;
        }

        /// <summary>
        /// Same read pattern for Produto ordered by CDPRO, mapping only the code and DESC columns.
        /// </summary>
        public List<TabProduto> GetProdutos()
        {
            List<TabProduto> list = new List<TabProduto>();
            string cmdSql = "SELECT CDPRO,DESC FROM Produto ORDER BY CDPRO";
            using (SQLiteConnection cnx = new SQLiteConnection(cnxString))
            {
                try
                {
                    cnx.Open();
                    SQLiteDataAdapter ada = new SQLiteDataAdapter(cmdSql, cnx);
                    DataTable Tabela = new DataTable();
                    ada.Fill(Tabela);
                    foreach (DataRow row in Tabela.Rows)
                    {
                        list.Add(new TabProduto()
                        {
                            CDPRO = row["CDPRO"].ToString(),
                            DESC = row["DESC"].ToString()
                        });
                    }
                }
                catch { }
                finally
                {
                    if (cnx.State == ConnectionState.Open) cnx.Close();
                }
            }

            return list;
        }

        /// <summary>
        /// Reads Veiculo rows ordered by IDVEIC; text columns go through ToString, while the three
        /// numeric columns are copied only when not NULL.
        /// </summary>
        public List<TabVeiculo> GetVeiculos()
        {
            List<TabVeiculo> list = new List<TabVeiculo>();
            string cmdSql = "SELECT IDVEIC,TAGVEIC,VMAXKM,VMINKM,KM,FLAGS FROM Veiculo ORDER BY IDVEIC";
            using (SQLiteConnection cnx = new SQLiteConnection(cnxString))
            {
                try
                {
                    cnx.Open();
                    SQLiteDataAdapter ada = new SQLiteDataAdapter(cmdSql, cnx);
                    DataTable Tabela = new DataTable();
                    ada.Fill(Tabela);
                    foreach (DataRow row in Tabela.Rows)
                    {
                        TabVeiculo dados = new TabVeiculo()
                        {
                            IDVEIC = row["IDVEIC"].ToString(),
                            TAGVEIC = row["TAGVEIC"].ToString(),
                            FLAGS = row["FLAGS"].ToString()
                        };
                        // A NULL column leaves the property at 0, so NULL and a stored 0 look the
                        // same to callers. A value outside the int range makes Convert.ToInt32
                        // throw, which ends the loop and returns only the rows read before it.
                        if (row["VMAXKM"] != DBNull.Value) dados.VMAXKM = Convert.ToInt32(row["VMAXKM"]);
                        if (row["VMINKM"] != DBNull.Value) dados.VMINKM = Convert.ToInt32(row["VMINKM"]);
                        if (row["KM"] != DBNull.Value) dados.KM = Convert.ToInt32(row["KM"]);

                        list.Add(dados);
                    }
                }
                catch { }
                finally
                {
                    if (cnx.State == ConnectionState.Open) cnx.Close();
                }
            }

            return list;
        }

        /// <summary>
        /// Returns false on any failure, including a duplicate IDFUNC primary key; ImportFileHiro
        /// relies on that false to fall back to an update.
        /// </summary>
        public bool InsertRegistro(TabFuncionario dadosFunc)
        {
            bool sucess;

            string cmdSql = "INSERT INTO Funcionario (IDFUNC,NOME,FLAGS) VALUES (@IDFUNC,@NOME,@FLAGS)";

            sucess = this.ExecSqlite(cmdSql,
                                     new SQLiteParameter("@IDFUNC", (object)dadosFunc.IDFUNC),
                                     new SQLiteParameter("@NOME", (object)dadosFunc.NOME),
                                     new SQLiteParameter("@FLAGS", (object)dadosFunc.FLAGS));

            return sucess;
        }

        /// <summary>
        /// Same as the Funcionario insert, keyed by IDMOT; a duplicate key returns false.
        /// </summary>
        public bool InsertRegistro(TabMotorista dadosMot)
        {
            bool sucess;

            string cmdSql = "INSERT INTO Motorista (IDMOT,NOME,FLAGS) VALUES (@IDMOT,@NOME,@FLAGS)";

            sucess = this.ExecSqlite(cmdSql,
                                     new SQLiteParameter("@IDMOT", (object)dadosMot.IDMOT),
                                     new SQLiteParameter("@NOME", (object)dadosMot.NOME),
                                     new SQLiteParameter("@FLAGS", (object)dadosMot.FLAGS));

            return sucess;
        }

        /// <summary>
        /// Inserts a Produto row keyed by CDPRO; a duplicate code returns false.
        /// </summary>
        public bool InsertRegistro(TabProduto dadosProd)
        {
            bool sucess;

            string cmdSql = "INSERT INTO Produto (CDPRO,DESC) VALUES (@CDPRO,@DESC)";

            sucess = this.ExecSqlite(cmdSql,
                                     new SQLiteParameter("@CDPRO", (object)dadosProd.CDPRO),
                                     new SQLiteParameter("@DESC", (object)dadosProd.DESC));

            return sucess;
        }

        /// <summary>
        /// All three numeric properties are always bound, so a vehicle read with NULL kilometre
        /// columns is written back with 0 in them.
        /// </summary>
        public bool InsertRegistro(TabVeiculo dadosVeic)
        {
            bool sucess;

            string cmdSql = "INSERT INTO Veiculo (IDVEIC,TAGVEIC,VMAXKM,VMINKM,KM,FLAGS) " +
                            " VALUES (@IDVEIC,@TAGVEIC,@VMAXKM,@VMINKM,@KM,@FLAGS)";
            sucess = this.ExecSqlite(cmdSql,
                                     new SQLiteParameter("@IDVEIC", (object)dadosVeic.IDVEIC),
                                     new SQLiteParameter("@TAGVEIC", (object)dadosVeic.TAGVEIC),
                                     new SQLiteParameter("@VMAXKM", (object)dadosVeic.VMAXKM),
                                     new SQLiteParameter("@VMINKM", (object)dadosVeic.VMINKM),
                                     new SQLiteParameter("@KM", (object)dadosVeic.KM),
                                     new SQLiteParameter("@FLAGS", (object)dadosVeic.FLAGS));

            return sucess;
        }

        /// <summary>
        /// True means only that the statement ran. Deleting an IDFUNC that does not exist also
        /// returns true, because no rows affected is not an error.
        /// </summary>
        public bool DeleteFuncionario(string IDFUNC)
        {
            bool sucess;

            string cmdSql = "DELETE FROM Funcionario WHERE IDFUNC=@IDFUNC";

            sucess = this.ExecSqlite(cmdSql, new SQLiteParameter("@IDFUNC", (object)IDFUNC));

            return sucess;
        }

        /// <summary>
        /// Same behaviour as DeleteFuncionario for Motorista: a missing IDMOT still returns true.
        /// </summary>
        public bool DeleteMotorista(string IDMOT)
        {
            bool sucess;

            string cmdSql = "DELETE FROM Motorista WHERE IDMOT=@IDMOT";

            sucess = this.ExecSqlite(cmdSql, new SQLiteParameter("@IDMOT", (object)IDMOT));

            return sucess;
        }

        /// <summary>
        /// Same behaviour for Produto; a missing CDPRO still returns true.
        /// </summary>
        public bool DeleteProduto(string CDPRO)
        {
            bool sucess;

            string cmdSql = "DELETE FROM Produto WHERE CDPRO=@CDPRO";

            sucess = this.ExecSqlite(cmdSql, new SQLiteParameter("@CDPRO", (object)CDPRO));

            return sucess;
        }

        /// <summary>
        /// Same behaviour for Veiculo; a missing IDVEIC still returns true.
        /// </summary>
        public bool DeleteVeiculo(string IDVEIC)
        {
            bool sucess;

            string cmdSql = "DELETE FROM Veiculo WHERE IDVEIC=@IDVEIC";

            sucess = this.ExecSqlite(cmdSql, new SQLiteParameter("@IDVEIC", (object)IDVEIC));

            return sucess;
        }

        /// <summary>
        /// IDFUNC selects the existing row and dadosFunc.IDFUNC becomes its new key, so a record
        /// can be renamed. Example: IDFUNC "5" with dadosFunc.IDFUNC "9" moves row 5 to key 9. If 9
        /// already exists, the primary key rejects the change and the method returns false. If 5
        /// does not exist, nothing changes and it still returns true.
        /// </summary>
        public bool UpdateRegistro(string IDFUNC, TabFuncionario dadosFunc)
        {
            bool sucess;

            string cmdSql = "UPDATE Funcionario SET IDFUNC=@NOVO_IDFUNC,NOME=@NOME,FLAGS=@FLAGS WHERE IDFUNC=@IDFUNC";

            sucess = this.ExecSqlite(cmdSql,
                                     new SQLiteParameter("@IDFUNC", (object)IDFUNC),
                                     new SQLiteParameter("@NOVO_IDFUNC", (object)dadosFunc.IDFUNC),
                                     new SQLiteParameter("@NOME", (object)dadosFunc.NOME),
                                     new SQLiteParameter("@FLAGS", (object)dadosFunc.FLAGS));

            return sucess;
        }

        /// <summary>
        /// Same key-renaming update for Motorista: IDMOT picks the row and dadosMot.IDMOT becomes
        /// its key.
        /// </summary>
        public bool UpdateRegistro(string IDMOT, TabMotorista dadosMot)
        {
            bool sucess;

            string cmdSql = "UPDATE Motorista SET IDMOT=@NOVO_IDMOT,NOME=@NOME,FLAGS=@FLAGS WHERE IDMOT=@IDMOT";

            sucess = this.ExecSqlite(cmdSql,
                                     new SQLiteParameter("@IDMOT", (object)IDMOT),
                                     new SQLiteParameter("@NOVO_IDMOT", (object)dadosMot.IDMOT),
                                     new SQLiteParameter("@NOME", (object)dadosMot.NOME),
                                     new SQLiteParameter("@FLAGS", (object)dadosMot.FLAGS));

            return sucess;
        }

        /// <summary>
        /// Same key-renaming update for Produto, where the new CDPRO comes from dadosProd.
        /// </summary>
        public bool UpdateRegistro(string CDPRO, TabProduto dadosProd)
        {
            bool sucess;

            string cmdSql = "UPDATE Produto SET CDPRO=@NOVO_CDPRO,DESC=@DESC WHERE CDPRO=@CDPRO";

            sucess = this.ExecSqlite(cmdSql,
                                     new SQLiteParameter("@CDPRO", (object)CDPRO),
                                     new SQLiteParameter("@NOVO_CDPRO", (object)dadosProd.CDPRO),
                                     new SQLiteParameter("@DESC", (object)dadosProd.DESC));

            return sucess;
        }

        /// <summary>
        /// Same key-renaming update for Veiculo; the numeric columns are overwritten with the int
        /// values, including 0.
        /// </summary>
        public bool UpdateRegistro(string IDVEIC, TabVeiculo dadosVeic)
        {
            bool sucess;

            string cmdSql = "UPDATE Veiculo SET IDVEIC=@NOVO_IDVEIC,TAGVEIC=@TAGVEIC,VMAXKM=@VMAXKM,VMINKM=@VMINKM,KM=@KM,FLAGS=@FLAGS WHERE IDVEIC=@IDVEIC";

            sucess = this.ExecSqlite(cmdSql,
                                     new SQLiteParameter("@IDVEIC", (object)IDVEIC),
                                     new SQLiteParameter("@NOVO_IDVEIC", (object)dadosVeic.IDVEIC),
                                     new SQLiteParameter("@TAGVEIC", (object)dadosVeic.TAGVEIC),
                                     new SQLiteParameter("@VMAXKM", (object)dadosVeic.VMAXKM),
                                     new SQLiteParameter("@VMINKM", (object)dadosVeic.VMINKM),
                                     new SQLiteParameter("@KM", (object)dadosVeic.KM),
                                     new SQLiteParameter("@FLAGS", (object)dadosVeic.FLAGS));

            return sucess;
        }

        /// <summary>
        /// Table names cannot be bound as parameters, so the name is placed in double quotes with
        /// any embedded quote doubled, and SQLite reads it as a single identifier. For example,
        /// Produto becomes DELETE FROM "Produto". A null name becomes an empty quoted identifier,
        /// the statement fails, and the method returns false.
        /// </summary>
        public bool DeleteAllRegs(string TABLE)
        {
            bool success;
            string cmdSql = string.Format("DELETE FROM \"{0}\"", (TABLE ?? "").Replace("\"", "\"\""));

            success = this.ExecSqlite(cmdSql);

            return success;
        }


        /// <summary>
        /// Reads the FTP settings from the Config row with ID_REG 1. ErroLeitura is true when the
        /// row is missing, UsuarioFTP is NULL or empty, or anything throws.
        /// </summary>
        public SHiroFrota GetConfig1()
        {
            SHiroFrota dados = new SHiroFrota();

            string cmdSql = string.Format("SELECT UsuarioFTP,SenhaFTP,ServidorFTP,PortaFTP FROM Config WHERE ID_REG={0}", 1);
            using (SQLiteConnection cnx = new SQLiteConnection(cnxString))
            {
                try
                {
                    cnx.Open();
                    SQLiteDataAdapter ada = new SQLiteDataAdapter(cmdSql, cnx);
                    DataTable Tabela = new DataTable();
                    ada.Fill(Tabela);
                    if (Tabela.Rows.Count > 0)
                    {
                        if ((Tabela.Rows[0]["UsuarioFTP"] == null) ||
                            (Tabela.Rows[0]["UsuarioFTP"] == DBNull.Value) ||
                            string.IsNullOrEmpty(Tabela.Rows[0]["UsuarioFTP"].ToString()))
                        {
                            dados.ErroLeitura = true;
                        }
                        else
                        {
                            // These assignments run in order. If PortaFTP is empty or not numeric,
                            // int.Parse throws after the three strings are already set, and the
                            // caller gets them filled in with ErroLeitura true.
                            dados.UsuarioFTP = Tabela.Rows[0]["UsuarioFTP"].ToString();
                            dados.SenhaFTP = Tabela.Rows[0]["SenhaFTP"].ToString();
                            dados.ServidorFTP = Tabela.Rows[0]["ServidorFTP"].ToString();
                            dados.PortaFTP = int.Parse(Tabela.Rows[0]["PortaFTP"].ToString());
                            dados.ErroLeitura = false;
                        }
                    }
                    else
                        dados.ErroLeitura = true;
                }
                catch
                {
                    dados.ErroLeitura = true;
                }
                finally
                {
                    if (cnx.State == ConnectionState.Open) cnx.Close();
                }
            }

            return dados;
        }


        /// <summary>
        /// Reads the VersaoArquivoCad column of Config row 1 into an Int16.
        /// </summary>
        public SHiroFrota2 GetConfig2()
        {
            SHiroFrota2 dados = new SHiroFrota2();
            // Preset so callers get 1 whenever the read fails, the row is missing or the column is
            // NULL.
            dados.VersaoArquivoCad = 1;

            string cmdSql = string.Format("SELECT VersaoArquivoCad FROM Config WHERE ID_REG={0}", 1);
            using (SQLiteConnection cnx = new SQLiteConnection(cnxString))
            {
                try
                {
                    cnx.Open();
                    SQLiteDataAdapter ada = new SQLiteDataAdapter(cmdSql, cnx);
                    DataTable Tabela = new DataTable();
                    ada.Fill(Tabela);
                    if (Tabela.Rows.Count > 0)
                    {
                        if ((Tabela.Rows[0]["VersaoArquivoCad"] == null) ||
                            (Tabela.Rows[0]["VersaoArquivoCad"] == DBNull.Value))
                        {
                            dados.ErroLeitura = true;
                        }
                        else
                        {
                            // A stored value above 32767 or below -32768 makes Int16.Parse throw.
                            // The catch then marks the read as failed and VersaoArquivoCad keeps
                            // the preset 1.
                            dados.VersaoArquivoCad = Int16.Parse(Tabela.Rows[0]["VersaoArquivoCad"].ToString());

                            dados.ErroLeitura = false;
                        }
                    }
                    else
                        dados.ErroLeitura = true;
                }
                catch
                {
                    dados.ErroLeitura = true;
                }
                finally
                {
                    if (cnx.State == ConnectionState.Open) cnx.Close();
                }
            }

            return dados;
        }


        /// <summary>
        /// Writes the four FTP settings into Config row 1. Nothing is returned, so a failed update
        /// goes unreported.
        /// </summary>
        public void SetConfig1(SHiroFrota dados)
        {
            // Insere o registro Config se não existir
            string cmdSql = string.Format("INSERT INTO Config (ID_REG) VALUES ({0})", 1);
            // When row 1 already exists, this insert fails on the primary key and the failure is
            // ignored. Together with the update below, this creates the row when missing and
            // overwrites it otherwise.
            this.ExecSqlite(cmdSql);

            // Atualiza com os dados passados
            cmdSql = string.Format("UPDATE Config SET UsuarioFTP=@UsuarioFTP,SenhaFTP=@SenhaFTP,ServidorFTP=@ServidorFTP,PortaFTP=@PortaFTP " +
                                 "WHERE ID_REG={0}",
                                 1);

            this.ExecSqlite(cmdSql,
                            new SQLiteParameter("@UsuarioFTP", (object)dados.UsuarioFTP),
                            new SQLiteParameter("@SenhaFTP", (object)dados.SenhaFTP),
                            new SQLiteParameter("@ServidorFTP", (object)dados.ServidorFTP),
                            new SQLiteParameter("@PortaFTP", (object)dados.PortaFTP));
        }


        /// <summary>
        /// Writes VersaoArquivoCad into Config row 1, using the same insert-then-update pair as
        /// SetConfig1; failures are not reported.
        /// </summary>
        public void SetConfig2(SHiroFrota2 dados)
        {
            // Insere o registro Config se não existir
            string cmdSql = string.Format("INSERT INTO Config (ID_REG) VALUES ({0})", 1);
            this.ExecSqlite(cmdSql);

            // Atualiza com os dados passados
            cmdSql = string.Format("UPDATE Config SET VersaoArquivoCad=@VersaoArquivoCad " +
                                 "WHERE ID_REG={0}",
                                 1);

            this.ExecSqlite(cmdSql, new SQLiteParameter("@VersaoArquivoCad", (object)dados.VersaoArquivoCad));
        }


        /// <summary>
        /// Prepares the folder, file and tables. It returns true only when the connection opened
        /// and the final Config query succeeded; each CREATE and ALTER is allowed to fail, so
        /// calling it on an existing database is harmless.
        /// </summary>
        public bool CreateDatabase()
        {
            bool criado = false;

            // A failure to create the folder is ignored here; it shows up as the Open below
            // throwing, which fills ErroConex and returns false.
            if (!Directory.Exists(this.PathCommom))
            {
                try
                {
                    Directory.CreateDirectory(this.PathCommom);
                }
                catch
                {
                }
            }

            using (SQLiteConnection cnx = new SQLiteConnection(cnxString))
            {
                try
                {
                    // Opening a SQLite connection to a file that does not exist creates an empty
                    // database file.
                    cnx.Open();
                    criado = (cnx.State == ConnectionState.Open);
                }
                catch (Exception ex)
                {
                    this.ErroConex = ex.Message;
                    criado = false;
                }

                if (criado)
                {
                    criado = false;
                    try
                    {
                        string cmdSql = "CREATE TABLE Config " +
                                        "( ID_REG INTEGER PRIMARY KEY ASC\r\n" +
                                        ", UsuarioFTP nvarchar(255) \r\n" +
                                        ", SenhaFTP nvarchar(255) \r\n" +
                                        ", ServidorFTP nvarchar(255) \r\n" +
                                        ", PortaFTP INTEGER \r\n" +
                                        ", VersaoArquivoCad INTEGER\r\n" +
                                        ")";
                        // Each schema statement runs through ExecSqlite on its own pooled
                        // connection while cnx stays open. On an existing database the CREATE
                        // fails because the table exists, and that false result is ignored.
                        this.ExecSqlite(cmdSql);

                        // Para atualizar nas bases existentes
                        cmdSql = "ALTER TABLE Config " +
                                        "ADD VersaoArquivoCad INTEGER";
                        // On a database created by the statement above, the column already exists,
                        // so this fails and is ignored; it changes only Config tables that lack
                        // the column.
                        this.ExecSqlite(cmdSql);

                        cmdSql = "CREATE TABLE Funcionario" +
                                        "( IDFUNC varchar(32) PRIMARY KEY ASC\r\n" +
                                        ", NOME varchar(32)\r\n" +
                                        ", FLAGS varchar(16)\r\n" +
                                        ")";
                        this.ExecSqlite(cmdSql);

                        cmdSql = "CREATE TABLE Motorista" +
                                        "( IDMOT varchar(32) PRIMARY KEY ASC\r\n" +
                                        ", NOME varchar(32)\r\n" +
                                        ", FLAGS varchar(16)\r\n" +
                                        ")";
                        this.ExecSqlite(cmdSql);

                        cmdSql = "CREATE TABLE Produto" +
                                        "( CDPRO varchar(16) PRIMARY KEY ASC\r\n" +
                                        ", DESC varchar(16)\r\n" +
                                        ")";
                        this.ExecSqlite(cmdSql);

                        cmdSql = "CREATE TABLE Veiculo" +
                                        "( IDVEIC varchar(32) PRIMARY KEY ASC\r\n" +
                                        ", TAGVEIC varchar(32)\r\n" +
                                        ", VMAXKM INTEGER\r\n" +
                                        ", VMINKM INTEGER\r\n" +
                                        ", KM INTEGER\r\n" +
                                        ", FLAGS varchar(16)\r\n" +
                                        ")";
                        this.ExecSqlite(cmdSql);

                        // Serves as the final check: if Config still does not exist, this throws
                        // and the method returns false, even when the other tables were created.
                        cmdSql = "SELECT COUNT(*) FROM Config";
                        SQLiteCommand cmd = new SQLiteCommand(cmdSql, cnx);
                        cmd.ExecuteScalar();

                        criado = true;

                    }
                    catch (Exception)
                    {
                        criado = false;
                    }
                    finally
                    {
                        if (cnx.State == ConnectionState.Open) cnx.Close();
                    }
                }
            }

            return criado;
        }


        /// <summary>
        /// Runs one statement with optional named parameters on a new connection and reports only
        /// whether an exception occurred, not how many rows changed. No transaction spans several
        /// calls, so each statement commits on its own.
        /// </summary>
        private bool ExecSqlite(string cmdSql, params SQLiteParameter[] parametros)
        {
            bool success;

            try
            {
                using (SQLiteConnection cnx = new SQLiteConnection(cnxString))
                {
                    cnx.Open();

                    SQLiteCommand cmd = new SQLiteCommand(cmdSql, cnx);
                    cmd.Parameters.AddRange(parametros);
                    cmd.ExecuteNonQuery();

                }

                success = true;
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }


        /// <summary>
        /// Merges RegsFunc into Funcionario. When LimparRegs is set, the table is emptied first,
        /// and a failed delete stops the merge and returns false. Each record is then inserted; if
        /// that fails, as it does when the key exists, the row with the same IDFUNC is updated
        /// instead. Example: IDFUNC "7" already stored gives a failed insert, then an update that
        /// overwrites its NOME and FLAGS and keeps key 7. The return value reflects only the
        /// clearing step, not the individual records.
        /// </summary>
        public bool ImportFileHiro(List<TabFuncionario> RegsFunc, bool LimparRegs)
        {
            bool success = true;
            if (LimparRegs)
                success = DeleteAllRegs("Funcionario");

            if (success)
            {
                foreach (TabFuncionario dados in RegsFunc)
                {
                    if (!InsertRegistro(dados))
                        UpdateRegistro(dados.IDFUNC, dados);
                }
            }
            return success;
        }


        /// <summary>
        /// Same merge for Motorista keyed by IDMOT; per-record insert or update failures are not
        /// reported.
        /// </summary>
        public bool ImportFileHiro(List<TabMotorista> RegsMot, bool LimparRegs)
        {
            bool success = true;
            if (LimparRegs)
                success = DeleteAllRegs("Motorista");

            if (success)
            {
                foreach (TabMotorista dados in RegsMot)
                {
                    if (!InsertRegistro(dados))
                        UpdateRegistro(dados.IDMOT, dados);
                }
            }
            return success;
        }


        /// <summary>
        /// Same merge for Produto keyed by CDPRO.
        /// </summary>
        public bool ImportFileHiro(List<TabProduto> RegsProd, bool LimparRegs)
        {
            bool success = true;
            if (LimparRegs)
                success = DeleteAllRegs("Produto");

            if (success)
            {
                foreach (TabProduto dados in RegsProd)
                {
                    if (!InsertRegistro(dados))
                        UpdateRegistro(dados.CDPRO, dados);
                }
            }
            return success;
        }


        /// <summary>
        /// Same merge for Veiculo keyed by IDVEIC.
        /// </summary>
        public bool ImportFileHiro(List<TabVeiculo> RegsVeic, bool LimparRegs)
        {
            bool success = true;
            if (LimparRegs)
                success = DeleteAllRegs("Veiculo");

            if (success)
            {
                foreach (TabVeiculo dados in RegsVeic)
                {
                    if (!InsertRegistro(dados))
                        UpdateRegistro(dados.IDVEIC, dados);
                }
            }
            return success;
        }
    }

    #region TABELAS


    /// <summary>
    /// One Funcionario row, as read by GetFuncionarios and written by the insert and update
    /// overloads and by HiroFileData.
    /// </summary>
    [Serializable]
    public class TabFuncionario
    {
        public string IDFUNC { get; set; }
        public string NOME { get; set; }
        public string FLAGS { get; set; }
    }


    /// <summary>
    /// One Motorista row; same shape as TabFuncionario with IDMOT as the key.
    /// </summary>
    [Serializable]
    public class TabMotorista
    {
        public string IDMOT { get; set; }
        public string NOME { get; set; }
        public string FLAGS { get; set; }
    }


    /// <summary>
    /// One Produto row: the CDPRO key and its DESC text.
    /// </summary>
    [Serializable]
    public class TabProduto
    {
        public string CDPRO { get; set; }
        public string DESC { get; set; }
    }


    /// <summary>
    /// One Veiculo row; the three int fields hold 0 when the database column was NULL.
    /// </summary>
    [Serializable]
    public class TabVeiculo
    {
        public string IDVEIC { get; set; }
        public string TAGVEIC { get; set; }
        public int VMAXKM { get; set; }
        public int VMINKM { get; set; }
        public int KM { get; set; }
        public string FLAGS { get; set; }
    }

    #endregion
}
