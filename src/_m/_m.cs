using System.IO;

namespace _m
{
    public class _IO
    {
        /// <summary>
        /// The folder part of a file path.
        /// </summary>
        public static string DirectoryFromFile(string file)
        {
            return Path.GetDirectoryName(file);
        }
    }

    public class _Xml
    {
        /// <summary>
        /// Wraps a value in CDATA so that it can stand inside an XML element as it is.
        /// </summary>
        public static string CDDATA(string input)
        {
            return "<![CDATA[" + input + "]]>";
        }
    }
}
