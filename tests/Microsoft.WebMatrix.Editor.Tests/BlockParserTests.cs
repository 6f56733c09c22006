using Xunit;

namespace Microsoft.WebMatrix.Editor.Tests
{
    public class BlockParserTests
    {
        [Fact]
        public void FactoryGivesParsersOnlyForWebPagesInlineCode()
        {
            Assert.Equal(WebPageBlockParserFactory.CodeType.WebPagesInlineCS,
                         WebPageBlockParserFactory.CreateBlockParser(WebPageBlockParserFactory.CodeType.WebPagesInlineCS).CodeType);
            Assert.Equal(WebPageBlockParserFactory.CodeType.WebPagesInlineVB,
                         WebPageBlockParserFactory.CreateBlockParser(WebPageBlockParserFactory.CodeType.WebPagesInlineVB).CodeType);
            Assert.Null(WebPageBlockParserFactory.CreateBlockParser(WebPageBlockParserFactory.CodeType.Invalid));
            Assert.Null(WebPageBlockParserFactory.CreateBlockParser(WebPageBlockParserFactory.CodeType.NoCode));
            Assert.Null(WebPageBlockParserFactory.CreateBlockParser(WebPageBlockParserFactory.CodeType.AspNetCS));
            Assert.Null(WebPageBlockParserFactory.CreateBlockParser(WebPageBlockParserFactory.CodeType.AspNetVB));
        }
    }
}
