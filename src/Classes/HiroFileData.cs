/*
 * Writes each of the four record lists to a fixed-name file in the temp folder, as a sequence of
 * "<...>" records whose fixed-width fields are separated by semicolons. The layout depends on
 * VersaoArquivo. Each GenerateFileHiro overload builds the text, passes it through
 * HiroFileConverter to XOR every character, then hands the result to CreateFile to write as
 * ISO-8859-1 bytes. On success fileCreated holds the written path, so it names the most recent
 * file generated. Nothing here assigns VersaoArquivo, so it must be set before generating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace FensaZo.Classes
{
    public class HiroFileData
    {
        /// <summary>
        /// Fixed names in the temp folder: each generation deletes and replaces the previous file
        /// of the same kind.
        /// </summary>
        public const string file_func = "funcionarios.hir";
        public const string file_mot = "motoristas.hir";
        public const string file_prod = "produtos.hir";
        public const string file_veic = "veiculos.hir";

        private string path_tmp;
        public string fileCreated { get; set; }

        /// <summary>
        /// Written as "0" followed by the number, so 2 gives "02" and 10 gives "010"; only the
        /// value 2 adds the extra fields.
        /// </summary>
        public int VersaoArquivo { get; set; }

        public HiroFileData()
        {
            path_tmp = Path.GetTempPath();
        }


        /// <summary>
        /// Example with version 2, IDFUNC "12", NOME "ABC" and FLAGS "1": the record is "&lt;02;" +
        /// 14 spaces + "12;ABC" + 7 spaces + ";00000001&gt;". Padding sets only a minimum width, so
        /// longer values are written whole. A null field throws, and the method returns false.
        /// </summary>
        public bool GenerateFileHiro(List<TabFuncionario> RegsFunc)
        {
            bool success;
            try
            {
                string filecsv = Path.Combine(path_tmp, file_func);
                if (File.Exists(filecsv))
                    File.Delete(filecsv);

                string strCont = "";
                foreach (TabFuncionario reg in RegsFunc)
                {
                    strCont += "<";
                    strCont += "0" + this.VersaoArquivo.ToString();
                    strCont += ";" + reg.IDFUNC.TrimEnd().PadLeft(16);
                    strCont += ";" + reg.NOME.TrimEnd().PadRight(10);
                    if (VersaoArquivo == 2)
                    {
                        strCont += ";" + reg.FLAGS.TrimEnd().PadLeft(8, '0');
                    }
                    strCont += ">";
                }

                success = this.CreateFile(filecsv, this.HiroFileConverter(strCont));

                if (success)
                    this.fileCreated = filecsv;
            }
            catch
            {
                success = false;
            }

            return success;
        }


        /// <summary>
        /// Same layout as the Funcionario file, except that version 2 writes a constant ";00000000"
        /// instead of a FLAGS value.
        /// </summary>
        public bool GenerateFileHiro(List<TabMotorista> RegsMot)
        {
            bool success;
            try
            {
                string filecsv = Path.Combine(path_tmp, file_mot);
                if (File.Exists(filecsv))
                    File.Delete(filecsv);

                string strCont = "";
                foreach (TabMotorista reg in RegsMot)
                {
                    strCont += "<";
                    strCont += "0" + this.VersaoArquivo.ToString();
                    strCont += ";" + reg.IDMOT.TrimEnd().PadLeft(16);
                    strCont += ";" + reg.NOME.TrimEnd().PadRight(10);
                    if (VersaoArquivo == 2)
                    {
                        strCont += ";00000000";
                    }
                    strCont += ">";
                }

                success = this.CreateFile(filecsv, this.HiroFileConverter(strCont));

                if (success)
                    this.fileCreated = filecsv;
            }
            catch
            {
                success = false;
            }

            return success;
        }


        /// <summary>
        /// Produto records have no version-dependent fields: the code is right-aligned to 3
        /// characters and DESC is left-aligned to 10.
        /// </summary>
        public bool GenerateFileHiro(List<TabProduto> RegsProd)
        {
            bool success;
            try
            {
                string filecsv = Path.Combine(path_tmp, file_prod);
                if (File.Exists(filecsv))
                    File.Delete(filecsv);

                string strCont = "";
                foreach (TabProduto reg in RegsProd)
                {
                    strCont += "<";
                    strCont += "0" + this.VersaoArquivo.ToString();
                    strCont += ";" + reg.CDPRO.TrimEnd().PadLeft(3);
                    strCont += ";" + reg.DESC.TrimEnd().PadRight(10);
                    strCont += ">";
                }

                success = this.CreateFile(filecsv, this.HiroFileConverter(strCont));

                if (success)
                    this.fileCreated = filecsv;
            }
            catch
            {
                success = false;
            }

            return success;
        }


        /// <summary>
        /// Version 2 adds VMAXKM, VMINKM and KM right-aligned to 10 characters, then FLAGS
        /// zero-padded to 8. Example: KM 1500 becomes six spaces followed by "1500".
        /// </summary>
        public bool GenerateFileHiro(List<TabVeiculo> RegsVeic)
        {
            bool success;
            try
            {
                string filecsv = Path.Combine(path_tmp, file_veic);
                if (File.Exists(filecsv))
                    File.Delete(filecsv);

                string strCont = "";
                foreach (TabVeiculo reg in RegsVeic)
                {
                    strCont += "<";
                    strCont += "0" + this.VersaoArquivo.ToString();
                    strCont += ";" + reg.IDVEIC.TrimEnd().PadLeft(16);
                    strCont += ";" + reg.TAGVEIC.TrimEnd().PadRight(8);
                    if (VersaoArquivo == 2)
                    {
                        strCont += ";" + reg.VMAXKM.ToString().PadLeft(10);
                        strCont += ";" + reg.VMINKM.ToString().PadLeft(10);
                        strCont += ";" + reg.KM.ToString().PadLeft(10);
                        strCont += ";" + reg.FLAGS.TrimEnd().PadLeft(8, '0');
                    }
                    strCont += ">";
                }

                success = this.CreateFile(filecsv, this.HiroFileConverter(strCont));

                if (success)
                    this.fileCreated = filecsv;
            }
            catch
            {
                success = false;
            }

            return success;
        }


        /// <summary>
        /// The byte count equals the character count only because Latin-1 encodes one byte per char.
        /// Characters above 255 turn into '?' when encoded.
        /// </summary>
        private bool CreateFile(string FullPath, List<char> Content)
        {
            try
            {
                // FileMode.Create truncates any existing file, so a shorter content never leaves
                // old bytes at the end.
                FileStream fs = new FileStream(FullPath, FileMode.Create, FileAccess.Write);
                fs.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes(Content.ToArray()), 0, Content.Count);
                fs.Dispose();
                fs.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// XORs each character with 106, so applying it twice restores the text; for example '&lt;'
        /// (60) becomes 86 and back. Since 106 is below 128, only the low seven bits change, and
        /// characters below 256 stay below 256 and survive CreateFile's Latin-1 encoding.
        /// </summary>
        public List<char> HiroFileConverter(string Str)
        {
            List<char> r = new List<char>();

            foreach (char c in Str)
            {
                r.Add((char)(c ^ 106));
            }

            return r;
        }
    }
}
