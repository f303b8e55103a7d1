/*
 * Loads dwgexport_post, types an unknown command and checks the printed usage line and error, and
 * that the POINT at (1,2) survives the save.
 */
using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void LoadPrintsUsageAndUnknownCommandIsReported()
        {
            string drawing = Host.Drawing("0 POINT 8 0 10 1 20 2 30 0");
            string output = Host.Run(drawing, "gibtsnicht\n", null, Host.DwgExportPost);
            Assert.Contains("Aufruf: win_mlinien.", output);
            Assert.Contains("Unbekannter Befehl \"gibtsnicht\"", output);
            Assert.Contains(Host.Read(drawing), r => r.Type == "POINT" && r[10] == "1" && r[20] == "2");
        }
    }
}
