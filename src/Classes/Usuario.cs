/*
 * Holds a user's name and ETipoUsuario type, both set by the constructor and changeable afterwards
 * through the Nome and Tipo properties.
 */
using FensaZo.Enumeracoes;

namespace FensaZo.Classes
{
    public class Usuario
    {
        string strNome;
        ETipoUsuario tipo;

        public string Nome
        {
            get { return strNome; }
            set { strNome = value; }
        }

        public ETipoUsuario Tipo
        {
            get { return tipo; }
            set { tipo = value; }
        }

        public Usuario(string strNome, ETipoUsuario tipo)
        {
            this.strNome = strNome;
            this.tipo = tipo;
        }

        public void RegistrarLogOperacao(string strOperacao)
        {
        }
    }
}
