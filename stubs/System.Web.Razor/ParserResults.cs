// Stand-in for ASP.NET Web Pages' Razor parser (System.Web.Razor): what one parse of a page gives.
using System.Collections.Generic;
using System.Web.Razor.Parser.SyntaxTree;

namespace System.Web.Razor
{
    public class ParserResults
    {
        public ParserResults(Block document, IList<RazorError> parserErrors)
        {
            Document = document;
            ParserErrors = parserErrors;
        }

        public Block Document
        {
            get;
            private set;
        }

        public IList<RazorError> ParserErrors
        {
            get;
            private set;
        }
    }
}
