/*
 * Keeps a versioned table of pump models as a list of ModeloBomba name and code rows. The rows
 * come either from the EModelosBombas enum at version 1, loaded by the constructor or SetInterna,
 * or from a caller's version and list passed to SetExterna. Each load replaces the list, which the
 * TabelaDeModelos property exposes. ModeloExterno holds the same version and list in serializable
 * form.
 */
using FensaZo.Enumeracoes;
using System;
using System.Collections.Generic;

namespace FensaZo.Classes
{
    public class TabModelosBombas
    {
        private Int32 _VersaoTabela;
        private Dictionary<string, int> _TabelaInterna;
        private const Int32 _VersaoInterna = 1;
        private Dictionary<string, int> _TabelaDeModelos;
        private List<ModeloBomba> _ListaDeModelos;
        
        public void SetInterna()
        {
            _VersaoTabela = _VersaoInterna;
            CarregaInterna();
        }

        /// <summary>
        /// A duplicate Modelo keeps only its last Codigo in the dictionary, but every row,
        /// duplicates included, goes into the list; a null list throws.
        /// </summary>
        public void SetExterna(Int32 Versao, List<ModeloBomba> tabExterna)
        {
            _VersaoTabela = Versao;
            _TabelaDeModelos = new Dictionary<string, Int32>();
            _ListaDeModelos = new List<ModeloBomba>();
            foreach (ModeloBomba linha in tabExterna)
            {
                _TabelaDeModelos[linha.Modelo] = linha.Codigo;
                _ListaDeModelos.Add(linha);
            }
        }

        public TabModelosBombas()
        {
            _VersaoTabela = _VersaoInterna;
            CarregaInterna();
        }

        private void CarregaInterna()
        {
            _TabelaInterna = new Dictionary<string, Int32>();
            _ListaDeModelos = new List<ModeloBomba>();
            // GetNames and GetValues list members in the same order, so index j pairs a name with
            // its value; index 0 gives GILBARCO_LEGACY and 160.
            System.Array Lst = Enum.GetNames(typeof(EModelosBombas));
            for (int j = 0; j < Lst.Length; j++)
            {
                string a_key = Lst.GetValue(j).ToString();
                Int32 a_value = (Int32)Enum.GetValues(typeof(EModelosBombas)).GetValue(j);
                _TabelaInterna[a_key] = a_value;
                _ListaDeModelos.Add(new ModeloBomba { Codigo = a_value, Modelo = a_key });
            }
        }

        public List<ModeloBomba> TabelaDeModelos
        {
            // Replacing the list leaves the version and both dictionaries unchanged.
            set { _ListaDeModelos = value; }
            get { return _ListaDeModelos; }
        }

        public Int32 VersaoTabela
        {
            set { _VersaoTabela = value; }
            get { return _VersaoTabela; }
        }
    }

    [Serializable()]
    public class ModeloExterno
    {
        public Int32 VersaoTabela { get; set; }
        public List<ModeloBomba> TabelaDeModelos { get; set; }
    }
}
