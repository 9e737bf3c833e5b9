using System.Xml;

namespace TalteNex
{
    /// <summary>
    /// A name table that keeps nothing: every name is handed back as given, so names are not
    /// atomized. Parsing is faster on files with very many unique names, but prefixes can no
    /// longer be resolved, which is what FormOptions warns of.
    /// </summary>
    public class NoOpNameTable : XmlNameTable
    {
        public override string Add(string array)
        {
            return array;
        }
        public override string Add(char[] array, int offset, int length)
        {
            return new string(array, offset, length);
        }
        public override string Get(string array)
        {
            return array;
        }
        public override string Get(char[] array, int offset, int length)
        {
            return new string(array, offset, length);
        }
    }
}
