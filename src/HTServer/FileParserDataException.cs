/*
 * Marks bad file data, which makes FileHandler move the file aside.
 */
using System;

namespace HTServer
{
    public class FileParserDataException : System.Exception
    {
        public FileParserDataException()
            : base()
        {
        }
    }
}
