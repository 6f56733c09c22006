/*
 * Creates block parsers by code type. Only the two inline Web Pages kinds get a
 * WebPageBlockParser; every other value, including Invalid, yields null. A FileNotFoundException
 * or FileLoadException thrown during creation also yields null, so callers must be ready for a
 * null parser.
 */
namespace Microsoft.WebMatrix.Editor
{
    public class WebPageBlockParserFactory
    {
        public enum CodeType
        {
            Invalid,
            NoCode,
            AspNetCS,
            AspNetVB,
            WebPagesInlineCS,
            WebPagesInlineVB,
        };

        // note: code returns an object that supports the parsing interface
        // and can optionally take a destination BlockList for return block results
        public static IWebPageBlockParser CreateBlockParser(CodeType codeType)
        {
            IWebPageBlockParser parser = null;
            try
            {
                switch (codeType)
                {
                    case CodeType.WebPagesInlineCS:
                    case CodeType.WebPagesInlineVB:
                        parser = new WebPageBlockParser(codeType);
                        break;
                    case CodeType.Invalid:
                    case CodeType.NoCode:
                    case CodeType.AspNetCS:
                    case CodeType.AspNetVB:
                    default:
                        break;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                return null;
            }
            catch (System.IO.FileLoadException)
            {
                return null;
            }
            return parser;
        }
    }
}
