/*
 * Checks that an empty folder fails the WebView2 file check with FileNotFoundException, which is
 * reported under FILES with that exception's HResult.
 */
using System.IO;
using Xunit;

namespace Elreza.ShopPC.Tests
{
    public class StartTests
    {
        [Fact]
        public void MissingWebView2FilesStopTheStartUnderFiles()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            FileNotFoundException missing = Assert.Throws<FileNotFoundException>(() => BootDiagnostics.CheckFiles(folder));
            Assert.Equal("FILES/0x80070002", BootDiagnostics.Code("FILES", missing));
        }
    }
}
