/*
 * Runs dwgexport_post through Host on drawings written as DXF text, then reads back the saved
 * drawing and the command-line output. For win_mlinien the LWPOLYLINEs stay and MLINEs are added
 * next to them, with style and scale taken from linetype names such as MTY1_50 and from an .mln
 * file written beside the drawing. For win_schraff_dialog, hatch scales come from
 * schraffur_mapping.xml beside the plug-in, for the plan picked in the dialog.
 */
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
            // Bulge 1 is on vertex (10,0), so the first polyline ends in a half circle of radius 5
            // about (15,0) up to (20,0); the closed second one bends its closing segment from
            // (10,40) back to (0,30).
            string drawing = Host.Drawing(
                "0 LWPOLYLINE 8 Leitung 6 MTY1_50 10 0 20 0 10 10 20 0 42 1 10 20 20 0" +
                " 0 LWPOLYLINE 8 Leitung 6 MTY1_50 70 1 10 0 20 30 10 10 20 30 10 10 20 40 42 0.5" +
                " 0 LWPOLYLINE 8 Leitung 6 MTY1_abc 10 0 20 45 10 20 20 45" +
                " 0 LWPOLYLINE 8 Rohr 6 WMTY 10 0 20 50 10 20 20 50" +
                " 0 LWPOLYLINE 8 Leitung 6 Continuous 10 0 20 60 10 1 20 60");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(drawing), "MTY1.mln"), "0\nMLSTYLE\n2\nMTY1\n");
            string output = Host.Run(drawing, "win_mlinien\n", null, Host.DwgExportPost);
            Assert.Contains("Anzahl Linien = 5", output);
            Assert.Contains("Linientyp 'MTY1_abc': Skalierung ist keine Zahl", output);
            Assert.Equal(5, Host.Of(drawing, "LWPOLYLINE").Count);
            List<Rec> mlines = Host.Of(drawing, "MLINE");
            // Five polylines give three MLINEs: MTY1_abc is reported instead, and the Continuous
            // polyline gets none.
            Assert.Equal(new[] { "Leitung", "Leitung", "Rohr" }, mlines.Select(m => m[8]));
            Assert.All(mlines, m => Assert.Equal(new[] { "MTY1", "5" }, new[] { m[2], m[40] }));   // no "_": previous style and scale
            Assert.Equal(12, mlines[0].All(11).Count);   // start, arc start, nine arc points, end
            // Index 6 is the fifth of the nine arc points (indices 2 to 10), the halfway point of
            // the half circle from (10,0) to (20,0).
            Assert.Equal(-5, mlines[0].Nums(21)[6], 9);   // the arc's middle: bulge 1 turns counter-clockwise, below the chord
            Assert.Equal(new[] { "1", "3", "1" }, mlines.Select(m => m[71]));   // the closed polyline gives a closed Mline
            Assert.Equal(12, mlines[1].All(11).Count);   // three vertices, nine points of the closing arc
            Assert.Empty(Host.Of(drawing, "POINT"));
        }

        [Fact]
        public void MlinienWithoutPolylinesOrStyleFile()
        {
            string drawing = Host.Drawing("0 POINT 8 0 10 1 20 2 30 0");
            Assert.Contains("Anzahl Linien = 0", Host.Run(drawing, "win_mlinien\n", null, Host.DwgExportPost));
            Assert.Single(Host.Read(drawing), r => r.Type == "POINT");

            // MTY7_20 has no MTY7.mln beside it: the error is printed, and the MLINE is still
            // made, with style STANDARD and the scale 2 read from the suffix 20.
            drawing = Host.Drawing("0 LWPOLYLINE 8 Leitung 6 MTY7_20 10 0 20 0 10 10 20 0");
            Assert.Contains("Could not find file \"MTY7.mln\".", Host.Run(drawing, "win_mlinien\n", null, Host.DwgExportPost));
            Assert.Equal(new[] { "STANDARD", "2" }, new[] { Host.Of(drawing, "MLINE")[0][2], Host.Of(drawing, "MLINE")[0][40] });
        }

        static string Hatches = "0 HATCH 8 A 2 ansi31 76 1 41 1 0 HATCH 8 A 2 ANSI37 76 1 41 1 0 HATCH 8 A 2 SOLID 76 1 41 1";

        [Fact]
        public void SchraffDialogSetsScalesOfTheChosenPlan()
        {
            string drawing = Host.Drawing(Hatches);
            string output = null;
            Host.InCulture("de-DE", () => output = Host.Run(drawing, "win_schraff_dialog\n", Host.Choose("Leitungsplan"), Host.DwgExportPost));   // a decimal comma; the mapping file has a point
            Assert.Contains("Schraffur ansi31 mit Skalierfaktor 1 - neuer Skalierfaktor: 5", output);
            Assert.Equal(new[] { "5", "7.5", "1" }, Host.Of(drawing, "HATCH").Select(h => h[41]));
        }

        [Fact]
        public void SchraffDialogCancelOrMissingMappingChangesNothing()
        {
            string drawing = Host.Drawing(Hatches);
            Host.Run(drawing, "win_schraff_dialog\n", f => Host.Find<Button>(f, "btnAbbrechen").PerformClick(), Host.DwgExportPost);
            Assert.DoesNotContain("Fehler", Host.Run(drawing, "win_schraff_dialog\n", f => Host.Find<Button>(f, "btnOK").PerformClick(), Host.DwgExportPost));
            string mapping = Path.Combine(Path.GetDirectoryName(Host.DwgExportPost), "schraffur_mapping.xml");
            // The mapping lies beside the plug-in and is shared by every run that loads it, so
            // finally moves it back even when the run throws.
            File.Move(mapping, mapping + ".weg");
            try
            {
                Host.Run(drawing, "win_schraff_dialog\n", Host.Choose("Leitungsplan"), Host.DwgExportPost);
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
