/*
 * Holds a clone count that can be read as an int or as text; setting the text parses it with
 * Int32.Parse.
 */
using System;

namespace FensaZo.Classes
{
    public class Clone
    {
        private int numeroClones;
        public int NumeroClones
        {
            set { numeroClones = value; }
            get { return numeroClones; }
        }

        public string NumeroClonesToString
        {
            set { numeroClones = Int32.Parse(value); }
            get { return numeroClones.ToString(); }
        }
    }
}
