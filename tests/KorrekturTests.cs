/*
 * Drives win_dwgkorrektur of win_postdwgexport through Host: each run types the command and then a
 * template file name for the file prompt, and a callback answers the plan dialog by picking
 * Leitungsplan and ticking the option under test. Drawings are built from DXF text with XDATA of
 * the application SAVE_MAP_TO_AUTOCAD. After each run, the saved drawing and the text files the
 * command writes beside it are read back. Each test checks one option or one failure path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>win_dwgkorrektur with the shipped template planvorlage.xml, one step a test.</summary>
    public class KorrekturTests
    {
        /// <summary>
        /// Starts an XDATA block of the application SAVE_MAP_TO_AUTOCAD; tests follow it with pairs
        /// of a 1000 name such as ART, BREITE or HOEHE and its 1000 or 1040 value.
        /// </summary>
        const string X = " 1001 SAVE_MAP_TO_AUTOCAD ";

        /// <summary>
        /// One boundary through (x,y), (x+10,y) and (x+10,y+10) at scale 1, so Hatch("Wald",
        /// "SOLID", 3.04, -2.96) spans (3.04,-2.96) to (13.04,7.04). The numbers are concatenated
        /// in the current culture, so build drawings outside InCulture or use whole numbers.
        /// </summary>
        static string Hatch(string layer, string pattern, double x = 0, double y = 0, string extra = "")
        {
            return " 0 HATCH 8 " + layer + " 2 " + pattern + " 76 1 41 1 91 1 92 1 10 " + x + " 20 " + y + " 10 " + (x + 10) + " 20 " + y + " 10 " + (x + 10) + " 20 " + (y + 10) + " " + extra;
        }

        /// <summary>
        /// The template name answers the file prompt after the command; an empty name cancels it,
        /// and a relative one is taken in the prompt's default folder.
        /// </summary>
        static string Korrektur(string drawing, Action<Form> answer, string template = "planvorlage.xml", string before = "")
        {
            return Host.Run(drawing, before + "win_dwgkorrektur\n" + template + "\n", answer, Host.WinPostDwgExport);
        }

        static string Beside(string drawing, string suffix)
        {
            return Path.Combine(Path.GetDirectoryName(drawing), "drawing" + suffix);
        }

        [Fact]
        public void SchraffurRowsSetScaleLineweightAndAngle()
        {
            // The two Gebaeude hatches differ only in their ART value, 2 or 3.
            string drawing = Host.Drawing(Hatch("Wald", "ANSI31") + Hatch("Gebaeude", "ANSI37", extra: X + "1000 ART 1040 2")
                                          + Hatch("Gebaeude", "ANSI37", extra: X + "1000 ART 1040 3"));
            List<string> plans = null;
            Host.InCulture("de-DE", () => Korrektur(drawing, f =>   // a decimal comma; the template has a point
            {
                plans = Host.Find<ListBox>(f, "lstPlanauswahl").Items.Cast<string>().ToList();
                Host.Choose("Leitungsplan")(f);
            }));
            Assert.Equal(new[] { "Leitungsplan" }, plans);
            List<Rec> hatches = Host.Of(drawing, "HATCH");
            Assert.Equal(2.5, hatches[0].Num(41));
            Assert.Equal("35", hatches[0][370]);
            Assert.Equal(405, hatches[0].Num(52), 6);   // 50 gon -> (500 - 50) / 200 * pi
            Assert.Equal(5, hatches[1].Num(41));        // row of the referenced plan, XDATA ART = 2
            Assert.Equal(1, hatches[2].Num(41));        // ART = 3 does not match
        }

        [Fact]
        public void MlinieReplacesPolylinesAndCountsMissingStyles()
        {
            // Polylines from the top: MTY1_50 with a half circle from (10,0) to (20,0); the closed
            // MTY1_50_B with BREITE 500; LINIENENDE; MTY1_abc without a numeric scale; MTY9_10,
            // for which no MTY9.mln exists.
            string drawing = Host.Drawing(
                "0 LWPOLYLINE 8 Leitung 6 MTY1_50 10 0 20 0 10 10 20 0 42 1 10 20 20 0" +
                " 0 LWPOLYLINE 8 Leitung 6 MTY1_50_B 70 1 10 0 20 50 10 20 20 50 10 20 20 55" + X + "1000 BREITE 1040 500" +
                " 0 LWPOLYLINE 8 Leitung 6 LINIENENDE 10 0 20 60 10 1 20 60" +
                " 0 LWPOLYLINE 8 Leitung 6 MTY1_abc 10 0 20 65 10 1 20 65" +
                " 0 LWPOLYLINE 8 Leitung 6 MTY9_10 10 0 20 70 10 1 20 70");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(drawing), "MTY1.mln"), "0\nMLSTYLE\n2\nMTY1\n");
            Korrektur(drawing, f =>
            {
                Host.Find<TextBox>(f, "txtBogensegmentierung").Text = "2";
                Host.Choose("Leitungsplan")(f);
            });
            List<Rec> mlines = Host.Of(drawing, "MLINE");
            Assert.Equal(2, mlines.Count);
            Assert.All(mlines, m => Assert.Equal("Leitung", m[8]));
            Assert.All(mlines, m => Assert.Equal("MTY1", m[2]));
            Assert.Equal(5, mlines[0].Num(40));
            Assert.Equal(1, mlines[1].Num(40));          // XDATA width 500 * 0.002
            Assert.Equal(new[] { "1", "3" }, mlines.Select(m => m[71]));   // the closed polyline gives a closed Mline
            // The half circle of radius 5 about (15,0) is 5π long, about 15.71. At spacing 2 that
            // is rounded down to 7 segments and six inner points, which with start, arc start and
            // end make nine. At spacing 1 it gives 15 segments and seventeen points.
            List<double> xs = mlines[0].Nums(11), ys = mlines[0].Nums(21);
            Assert.Equal(9, xs.Count);                   // arc length 15.7 at spacing 2: six points between
            for (int i = 2; i < 8; i++) Assert.Equal(5, Math.Sqrt(Math.Pow(xs[i] - 15, 2) + Math.Pow(ys[i], 2)), 9);
            Assert.Equal(new[] { "MTY1_abc", "MTY9_10" }, Host.Of(drawing, "LWPOLYLINE").Select(p => p[6]));
            Assert.Contains("MTY9", File.ReadAllText(Beside(drawing, "_dwg_nachbearbeitung.txt")));
            Assert.Contains("Linientyp 'MTY1_abc' hat keinen Skalierfaktor", File.ReadAllText(Beside(drawing, "_dwg_nachbearbeitung.txt")));
            Assert.Contains("Hinweis", Host.MessageBoxes);

            drawing = Host.Drawing("0 LWPOLYLINE 8 Leitung 6 MTY1_50 10 0 20 0 10 10 20 0 42 1 10 20 20 0");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(drawing), "MTY1.mln"), "0\nMLSTYLE\n2\nMTY1\n");
            Korrektur(drawing, f =>
            {
                Host.Find<TextBox>(f, "txtBogensegmentierung").Text = "0";
                Host.Choose("Leitungsplan")(f);
            });
            Assert.Equal(17, Host.Of(drawing, "MLINE").Single().All(11).Count);   // spacing 0 falls back to 1: fourteen points between
            Assert.Contains("Ungültige Eingabe für Bogensegmentierung", File.ReadAllText(Beside(drawing, "_dwg_nachbearbeitung.txt")));
        }

        [Fact]
        public void KoordinatenberichtSetsBlockHeightsFromXdata()
        {
            // An insert at (5,6,0) whose XDATA carries NUMMER P1 and HOEHE 412.5; the report line
            // has the number, then x, y and the height with three decimals.
            string drawing = Host.Drawing("0 INSERT 8 Schacht 2 S 10 5 20 6 30 0" + X + "1000 NUMMER 1000 P1 1000 HOEHE 1040 412.5");
            Korrektur(drawing, Host.Choose("Leitungsplan", "chkCoordinateFile"));
            Assert.Equal(412.5, Host.Of(drawing, "INSERT")[0].Num(30));
            Assert.Contains("P1        5.000      6.000      412.500", File.ReadAllText(Beside(drawing, "_koordinatenbericht.txt")));
        }

        [Fact]
        public void SchraffurursprungIsLowerLeftExtentsCorner()
        {
            // The second hatch lies at (20,20) yet gets the same origin, so the corner is taken
            // over the hatches together, not per hatch; 3.04 and -2.96 come out as 3 and -3.
            string drawing = Host.Drawing(Hatch("Wald", "SOLID", 3.04, -2.96) + Hatch("Wald", "SOLID", 20, 20));
            string output = Korrektur(drawing, Host.Choose("Leitungsplan", "chkSetHatchOrigin"));
            Assert.All(Host.Of(drawing, "HATCH"), h => Assert.Equal(new[] { "3", "-3" }, new[] { h[43], h[44] }));
            Assert.DoesNotContain("SOLID  ((", output);
        }

        [Fact]
        public void DebugModeTogglesAndShowsHatchBounds()
        {
            string drawing = Host.Drawing(Hatch("Wald", "SOLID", 3.04, -2.96));
            string output = Korrektur(drawing, Host.Choose("Leitungsplan", "chkSetHatchOrigin"), before: "win_dwgkorrektur_debug\n");
            Assert.Contains("Debug Mode = ': True", output);
            Assert.Contains("SOLID  ((3.04,-2.96,0),(13.04,7.04,0))", output);
            output = Host.Run(drawing, "win_dwgkorrektur_debug\nwin_dwgkorrektur_debug\n", null, Host.WinPostDwgExport);
            Assert.Contains("Debug Mode = ': False", output);
        }

        [Fact]
        public void LayerBereinigenRemovesUnusedLayers()
        {
            // Layer 0 is kept although the drawing written here defines only Leer and Wald; Leer
            // holds no entity.
            string drawing = Host.Drawing(Hatch("Wald", "SOLID"), "0 LAYER 2 Leer 62 3 0 LAYER 2 Wald 62 5");
            Korrektur(drawing, Host.Choose("Leitungsplan", "chkPurgeLayers"));
            Assert.Equal(new[] { "0", "Wald" }, Host.Of(drawing, "LAYER").Select(l => l[2]));
        }

        [Fact]
        public void SchraffurenAufloesenRepatternsAndExplodes()
        {
            string drawing = Host.Drawing(Hatch("0", "SOLID", extra: "420 16777215") + Hatch("Flaeche", "SOLID", extra: X + "1000 WINKEL 1040 100")
                                          + Hatch("Wald", "ANSI31"));
            // chkLogFile is ticked so that the angle note is written to the log.
            Korrektur(drawing, Host.Choose("Leitungsplan", "chkXplodeHatches", "chkLogFile"));
            Assert.Empty(Host.Of(drawing, "HATCH"));
            List<Rec> outlines = Host.Of(drawing, "LWPOLYLINE");
            Assert.Equal(new[] { "Flaeche", "Wald" }, outlines.Select(p => p[8]));   // the white hatch on 0 is gone
            Assert.Equal(new[] { "16711680", "25" }, new[] { outlines[0][420], outlines[0][370] });
            Assert.Contains("Winkel in XML 100 umgerechneter Wert", File.ReadAllText(Beside(drawing, "_dwg_nachbearbeitung.txt")));
        }

        [Fact]
        public void XdataLoeschenKeepsOtherApplications()
        {
            string drawing = Host.Drawing(Hatch("Wald", "SOLID", extra: X + "1000 ART 1001 ANDERE 1000 bleibt"));
            Korrektur(drawing, Host.Choose("Leitungsplan", "chkDelXdata"));
            // Codes 1000 and up are the XDATA: the SAVE_MAP_TO_AUTOCAD block with ART goes, while
            // the ANDERE block and its string stay.
            Assert.Equal(new[] { "ANDERE", "bleibt" }, Host.Of(drawing, "HATCH")[0].Pairs.Where(p => p.Key > 1000 - 1).Select(p => p.Value));
        }

        [Fact]
        public void AbdeckflaechenMoveToLayerSchraffur0()
        {
            string drawing = Host.Drawing(Hatch("0", "SOLID") + Hatch("Wald", "SOLID"));
            Korrektur(drawing, Host.Choose("Leitungsplan", "chkMoveHatchLayerOn0"));
            Assert.Equal(new[] { "Schraffur0", "Wald" }, Host.Of(drawing, "HATCH").Select(h => h[8]));
            // Schraffur0 is made once, with color 9.
            Assert.Equal("9", Host.Of(drawing, "LAYER").Single(l => l[2] == "Schraffur0")[62]);
        }

        [Fact]
        public void LogFileWhenTicked()
        {
            string drawing = Host.Drawing(Hatch("Wald", "ANSI31"));
            Korrektur(drawing, Host.Choose("Leitungsplan"));
            Assert.False(File.Exists(Beside(drawing, "_dwg_nachbearbeitung.txt")));
            Korrektur(drawing, Host.Choose("Leitungsplan", "chkLogFile"));
            string log = File.ReadAllText(Beside(drawing, "_dwg_nachbearbeitung.txt"));
            Assert.Contains("Anzahl Schraffuren bearbeitet: 1", log);
            Assert.Contains("Anzahl Hinweise: 0", log);
        }

        [Fact]
        public void InvalidTemplateCancelAndNoFileChangeNothing()
        {
            string drawing = Host.Drawing(Hatch("Wald", "ANSI31"));
            string template = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Host.WinPostDwgExport), "planvorlage.xml"));
            // Two templates, each broken by one edit: the last plan's Schraffur ID 2 becomes 7, or
            // the column name BREITE is removed. The Replace strings depend on the shipped file's
            // newline line ends and indentation.
            string[] broken =
            {
                template.Replace("<ID>2</ID>\n    </Schraffur>\n  </Plan>", "<ID>7</ID>\n    </Schraffur>\n  </Plan>"),
                template.Replace("<Spaltenname>BREITE</Spaltenname>", "")
            };
            foreach (string xml in broken)
            {
                // Fails the test if a Replace found nothing, so a reformatted template cannot pass
                // as broken.
                Assert.NotEqual(template, xml);
                string path = Beside(drawing, ".xml");
                File.WriteAllText(path, xml);
                Korrektur(drawing, Host.Choose("Leitungsplan", "chkLogFile"), path);
                Assert.Equal(new[] { "Fehler in Mapping-Datei" }, Host.MessageBoxes);
            }
            // The Abbrechen button and then an empty template name each end the command without
            // changes. Although chkLogFile was ticked in the broken runs, no log was written.
            Korrektur(drawing, f => Host.Find<Button>(f, "btnAbbrechen").PerformClick());
            Korrektur(drawing, null, "");
            Assert.Equal(1, Host.Of(drawing, "HATCH")[0].Num(41));
            Assert.False(File.Exists(Beside(drawing, "_dwg_nachbearbeitung.txt")));
        }
    }
}
