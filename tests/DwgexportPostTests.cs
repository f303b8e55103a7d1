using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>The commands of dwgexport_post.dll, through the host.</summary>
    public class DwgexportPostTests
    {
        [Fact]
        public void MlinienAddsMlinesBesideThePolylines()
        {
            string drawing = Host.Drawing(
                "0 LWPOLYLINE 8 Leitung 6 MTY1_50 10 0 20 0 10 10 20 0 42 1 10 20 20 0" +
                " 0 LWPOLYLINE 8 Rohr 6 WMTY 10 0 20 50 10 20 20 50" +
                " 0 LWPOLYLINE 8 Leitung 6 Continuous 10 0 20 60 10 1 20 60");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(drawing), "MTY1.mln"), "0\nMLSTYLE\n2\nMTY1\n");
            string output = Host.Run(drawing, "win_mlinien\n", null, Host.Plugin002);
            Assert.Contains("Anzahl Linien = 3", output);
            Assert.Equal(3, Host.Of(drawing, "LWPOLYLINE").Count);
            List<Rec> mlines = Host.Of(drawing, "MLINE");
            Assert.Equal(new[] { "Leitung", "Rohr" }, mlines.Select(m => m[8]));
            Assert.All(mlines, m => Assert.Equal(new[] { "MTY1", "5" }, new[] { m[2], m[40] }));   // no "_": previous style and scale
            Assert.Equal(12, mlines[0].All(11).Count);   // start, arc start, nine arc points, end
            Assert.Equal(-5, mlines[0].Nums(21)[6], 9);   // the arc's middle: bulge 1 turns counter-clockwise, below the chord
            Rec point = Host.Of(drawing, "POINT").Single();
            Assert.Equal(new[] { "Leitung", "10", "0" }, new[] { point[8], point[10], point[20] });
        }

        [Fact]
        public void MlinienWithoutPolylinesOrStyleFile()
        {
            string drawing = Host.Drawing("0 POINT 8 0 10 1 20 2 30 0");
            Assert.Contains("Anzahl Linien = 0", Host.Run(drawing, "win_mlinien\n", null, Host.Plugin002));
            Assert.Single(Host.Read(drawing), r => r.Type == "POINT");

            drawing = Host.Drawing("0 LWPOLYLINE 8 Leitung 6 MTY7_20 10 0 20 0 10 10 20 0");
            Assert.Contains("Exception -->: FileNotFound", Host.Run(drawing, "win_mlinien\n", null, Host.Plugin002));
            Assert.Equal(new[] { "STANDARD", "2" }, new[] { Host.Of(drawing, "MLINE")[0][2], Host.Of(drawing, "MLINE")[0][40] });
        }

        static string Hatches = "0 HATCH 8 A 2 ansi31 76 1 41 1 0 HATCH 8 A 2 ANSI37 76 1 41 1 0 HATCH 8 A 2 SOLID 76 1 41 1";

        [Fact]
        public void SchraffDialogSetsScalesOfTheChosenPlan()
        {
            string drawing = Host.Drawing(Hatches);
            string output = Host.Run(drawing, "win_schraff_dialog\n", Host.Choose("Leitungsplan"), Host.Plugin002);
            Assert.Contains("Schraffur ansi31 mit Skalierfaktor 1 - neuer Skalierfaktor: 5", output);
            Assert.Equal(new[] { "5", "10", "1" }, Host.Of(drawing, "HATCH").Select(h => h[41]));
        }

        [Fact]
        public void SchraffDialogCancelOrMissingMappingChangesNothing()
        {
            string drawing = Host.Drawing(Hatches);
            Host.Run(drawing, "win_schraff_dialog\n", f => Host.Find<Button>(f, "btnAbbrechen").PerformClick(), Host.Plugin002);
            string mapping = Path.Combine(Path.GetDirectoryName(Host.Plugin002), "schraffur_mapping.xml");
            File.Move(mapping, mapping + ".weg");
            try
            {
                Host.Run(drawing, "win_schraff_dialog\n", Host.Choose("Leitungsplan"), Host.Plugin002);
            }
            finally
            {
                File.Move(mapping + ".weg", mapping);
            }
            Assert.Single(Host.MessageBoxes);
            Assert.All(Host.Of(drawing, "HATCH"), h => Assert.Equal("1", h[41]));
        }
    }
}
