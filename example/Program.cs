using System;
using System.Xml;

namespace Example
{
    /// <summary>
    /// Looks up the ISBN or title words given on the command line and prints the Books XML.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            XmlDocument books = new Barnes.Barnes(string.Join(" ", args)).ReturnData();
            if (books != null)
                books.Save(Console.Out);
        }
    }
}
