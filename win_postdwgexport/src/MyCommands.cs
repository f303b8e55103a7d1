/*
 * Post-processes the active drawing after a DWG export, driven by an XML mapping file and the plan
 * designation the user picks in frmSchraffPlanauswahl. DwgKorrektur first reads the file into one
 * string table per element kind through getPlandaten and getPlandetails. It then runs the steps in
 * a fixed order: re-pattern hatches, turn MTY/WMTY polylines into Mlines and make layer 0 current,
 * followed by the steps chosen in the form: block heights with a coordinate report, hatch origins,
 * layer purge, hatch remapping and explosion, XDATA removal and moving layer-0 hatches. Every step
 * writes into the shared log builder and notice counter on the instance, and the log is written
 * beside the drawing at the end. The steps find their objects through ObjectsOfType, which looks
 * in model space only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

using System.Windows.Forms;
using System.Reflection;
using System.Linq.Expressions;
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;

using System.Diagnostics;


using acap = Autodesk.AutoCAD.ApplicationServices;
using actr = Autodesk.AutoCAD.Runtime;
using adb = Autodesk.AutoCAD.DatabaseServices;
using aed = Autodesk.AutoCAD.EditorInput;
using subst = Autodesk.AutoCAD.DatabaseServices.SymbolTable;
using rec = Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;


[assembly: CommandClass(typeof(win_postdwgexport.MyCommands))]

namespace win_postdwgexport
{
    /// <summary>
    /// Keeps the per-run state in instance fields instead of passing it between methods. Because
    /// both commands are instance methods, AutoCAD creates one instance of this class per document,
    /// so debugOn set by win_dwgkorrektur_debug stays in effect for later win_dwgkorrektur runs in
    /// the same drawing.
    /// </summary>
    public class MyCommands
    {
        /// <summary>
        /// These counters and flags live on the command class instance, so every step writes into
        /// the shared log and the shared notice count. DwgKorrektur resets them at the start of each
        /// run.
        /// </summary>
        bool blLogging = false;
        /// <summary>
        /// Created anew at the start of DwgKorrektur. The step methods append to it without a null
        /// check, so calling one of them on its own requires this builder to be set first. Its text
        /// becomes the _dwg_nachbearbeitung.txt log.
        /// </summary>
        StringBuilder sbLogText;
        /// <summary>
        /// Hatch count in model space, set by whichever hatch step ran last; RemoveXdata reads it
        /// together with numPLines to size its progress bar.
        /// </summary>
        int numHatches;
        int numproHatches;
        /// <summary>
        /// Polyline count set by mlinien_skalieren and read again by RemoveXdata for its progress
        /// limit.
        /// </summary>
        int numPLines;
        int numproPLines;
        /// <summary>
        /// Polylines erased because their linetype begins with LINIENENDE; reported at the end of
        /// the Mline step.
        /// </summary>
        int numLinienende;
        /// <summary>
        /// Block references found in model space by bloeckhoehe_setzen; numproBlocks counts the
        /// ones it actually moved.
        /// </summary>
        int numBlocks;
        int numproBlocks;
        /// <summary>
        /// Spacing along arcs, in drawing units, between the points that approximate a bulged
        /// polyline segment in an Mline. DwgKorrektur overwrites it from the form and replaces 0 or
        /// a non-number with 1; a larger value gives fewer and longer chords.
        /// </summary>
        int abstand_usereingabe = 1;
        /// <summary>
        /// Count of notices across all steps. Any value above zero forces the log file to be
        /// written and opened, and shows a warning box at the end of DwgKorrektur.
        /// </summary>
        int numHinweise;
        /// <summary>
        /// Toggled by win_dwgkorrektur_debug; when set, setHatchpatternOrigin zooms to and
        /// highlights every hatch it processes and prints its pattern and bounds.
        /// </summary>
        bool debugOn;

        /// <summary>
        /// Target layer for hatches found on layer 0 by moveHatchesFromLayer0; created with color
        /// col if it does not exist yet.
        /// </summary>
        string LayerNameAbdeckflaechen = "Schraffur0";
        /// <summary>
        /// Index 9 of the AutoCAD Color Index, used only when the layer above has to be created; an
        /// existing layer keeps its own color.
        /// </summary>
        Autodesk.AutoCAD.Colors.Color col = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 9);

        #region Schraffuren Abdeckfläche von Layer 0 verschieben
       
        /// <summary>
        /// Moves hatches from layer 0 to LayerNameAbdeckflaechen. It is the last drawing step of
        /// DwgKorrektur, so when hatches were exploded earlier few or none of them are left for it
        /// to move.
        /// </summary>
        public void moveHatchesFromLayer0()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            numHatches = 0;
            var hatches = ObjectsOfType(doc.Database, RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Hatch)));
            numHatches = hatches.Count();
            // With no hatch in model space the method returns before the layer is created. With at
            // least one hatch the layer is created even when none of them sits on layer 0.
            if (numHatches < 1) return;

            // addLayer commits its own transaction before the one below starts, so the layer
            // record exists by the time a hatch is assigned to it by name.
            addLayer(doc.Database, LayerNameAbdeckflaechen, col);

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                ObjectId modelSpaceId = Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
                tr.GetObject(modelSpaceId, OpenMode.ForWrite);

                ProgressMeter progressMeter = new ProgressMeter();
                progressMeter.Start("Abeckflächen:");
                progressMeter.SetLimit(numHatches);
                // The ids come from ObjectsOfType, which built its list in an earlier transaction;
                // here each hatch is opened for read and upgraded only when it is actually
                // changed.
                foreach (ObjectId objId in hatches)
                {
                    DBObject obj = tr.GetObject(objId, OpenMode.ForRead);
                    Hatch hatch = obj as Hatch;
                    // Exact, case-sensitive comparison with the name "0"; a hatch on any other
                    // layer is left as it is.
                    if (hatch.Layer == "0")
                    {
                        hatch.UpgradeOpen();
                        hatch.Layer = LayerNameAbdeckflaechen;
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Creates a layer with the given name and color unless the layer table already has one by
        /// that name; an existing layer is not touched, so its color stays as it was. Runs and
        /// commits its own transaction on the given database.
        /// </summary>
        public void addLayer(adb.Database acCurDb, string layername, Color color)
        {
            using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
            {
                // Open the Layer table for read
                LayerTable acLyrTbl;

                acLyrTbl = acTrans.GetObject(acCurDb.LayerTableId,
                                                OpenMode.ForRead) as LayerTable;

                // The table is opened for read first and upgraded only when a record has to be
                // added, so an already existing layer leaves the table unopened for write.
                if (acLyrTbl.Has(layername) == false)
                {
                    LayerTableRecord acLyrTblRec = new LayerTableRecord();

                    // Assign the layer the given color and a name
                    acLyrTblRec.Color = color;
                    acLyrTblRec.Name = layername;

                    // Upgrade the Layer table for write
                    acLyrTbl.UpgradeOpen();

                    // Append the new layer to the Layer table and the transaction
                    acLyrTbl.Add(acLyrTblRec);
                    // The new record has to be added both to the table and to the transaction; the
                    // commit below then makes it part of the database.
                    acTrans.AddNewlyCreatedDBObject(acLyrTblRec, true);
                }
                // Commit the changes made to the table (even if nothing was added)
                acTrans.Commit();
            }
        }

        #endregion

        #region ML-Skalierung
       
        /// <summary>
        /// Converts polylines in model space by linetype. A linetype starting with LINIENENDE
        /// erases the polyline; one starting with MTY or WMTY and containing an underscore becomes
        /// an Mline whose style is the text before the first underscore and whose scale comes from
        /// the number after it, or from an XData width when a third part exists. mapping holds rows
        /// of [layer name, XData column name] from the Mlinie entries of the plan. Other polylines
        /// are left alone.
        /// </summary>
        public void mlinien_skalieren(string[,] mapping)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            numproPLines = 0;
            numLinienende = 0;
            // The Polyline class is the lightweight polyline; Polyline2d and Polyline3d are
            // separate classes and are not picked up by this filter.
            var polylines = ObjectsOfType(doc.Database, RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline)));
            numPLines = polylines.Count();

            sbLogText.Append("\n\n");
            sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        Linien - Anfang "); sbLogText.Append("\n ----------------------------------");
            string msg = "\n Anzahl der Polylinien (gesamt): " + numPLines;
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg); sbLogText.Append(msg);
            msg = "";
            // With no polylines the method returns right after logging the count, so the end
            // banner and the converted and erased counts are not logged.
            if (numPLines < 1) return;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                //zielobjekt
                ObjectId BlockTableRecordspaceID = Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
                // Model space is opened for write because the new Mlines are appended to it; its
                // draw order table is opened for write so each Mline can take its polyline's place
                // in the stacking order.
                BlockTableRecord space = tr.GetObject(BlockTableRecordspaceID, OpenMode.ForWrite) as BlockTableRecord;
                DrawOrderTable dot = tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite) as DrawOrderTable;
                ObjectIdCollection idcollection = new ObjectIdCollection();

                // The Mline style dictionary is opened once for the whole loop; a style loaded
                // from file inside the loop is added to it, so the Contains check after loading
                // sees that style.
                DBDictionary dict = (DBDictionary)tr.GetObject(doc.Database.MLStyleDictionaryId, OpenMode.ForRead);
                LayerTable lt = tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead) as LayerTable;

                ProgressMeter progressMeter = new ProgressMeter();
                progressMeter.Start("Linienanpassung:");
                progressMeter.SetLimit(numPLines);

                // Declared outside the loop so the catch below can name the file it tried to load.
                string dateiMLN = "dummy";
                string newMLineStyleRef= "";
                double mlscale = 1;
                foreach (ObjectId id in polylines)
                {
                    DBObject dbobj = tr.GetObject(id, OpenMode.ForRead);
                    Polyline pline = dbobj as Polyline;
                    // Reset for every polyline so a style name or scale from the previous polyline
                    // cannot carry over.
                    newMLineStyleRef = "";
                    mlscale = 1;
                    progressMeter.MeterProgress();
                    if (pline != null)
                    {
                        string pl_linetype = pline.Linetype;
                            
                        // Upper-cased before comparing, so "linienende" or "LinienEnde_1" match
                        // too. The polyline is open for read, hence UpgradeOpen before the erase.
                        if( pl_linetype.ToUpper().StartsWith("LINIENENDE")==true )
                        {
                            pline.UpgradeOpen();
                            pline.Erase(); 
                            numLinienende++;
                        }

                        else if ((pl_linetype.ToUpper().StartsWith("MTY") == true) || (pl_linetype.ToUpper().StartsWith("WMTY") == true)) // wenn die Linienart mit "mty" beginnt
                        {
                            // Splits at every underscore: "MTY_25" gives two parts and "WMTY_25_X"
                            // three. A name without an underscore gives one part, fails the length
                            // test, and the polyline stays unchanged with no notice.
                            string[] array = pl_linetype.Split('_');
                            sbLogText.Append("\n\n\nLinie gefunden: " + pl_linetype);
                            if(array.Length>=2)
                            {
                                // The style name keeps the case written in the linetype, and the
                                // dictionary lookups below use it as written.
                                newMLineStyleRef = array[0];
                                // The number after the underscore is divided by 10 to give the
                                // Mline scale. For example, linetype "MTY_25" gives style "MTY"
                                // and scale 2.5. It is read in the current culture; a part that
                                // is not a number skips the line with a notice.
                                if (!double.TryParse(array[1], out mlscale))
                                {
                                    sbLogText.Append("\n* * * Hinweis: Linientyp '" + pl_linetype + "' hat keinen Skalierfaktor nach '_'. Linie wird übergangen.");
                                    numHinweise++;
                                    continue;
                                }
                                mlscale = mlscale / 10;
                                //Zusätzlich mit XData prüfen ob eine konfigurierte Zuweisung vorliegt
                                //wenn ja dann hat die Länge des Arrays drei Felder
                                //und das Zweite ist der Spaltenname
                                ResultBuffer xdata=pline.XData;
                                // The try/finally disposes the XData buffer read from the polyline
                                // even when something inside throws.
                                try
                                {
                                    // The XData width is looked up only when the linetype has
                                    // exactly three parts; with two parts, or with four or more,
                                    // the scale from the linetype suffix is final.
                                    if (xdata != null && array.Length==3)
                                    {
                                        int blXdataFound = 0;
                                        string spaltenname_pline = "";
                                        // Takes the first mapping row whose layer equals the
                                        // polyline's layer, ignoring case. The column name is
                                        // upper-cased, and the XData scan below compares it
                                        // case-sensitively, so the column name stored in the XData
                                        // has to be in upper case to be found.
                                        for (int ip = 0; ip < mapping.GetLength(0); ip++)
                                        {
                                            if (mapping[ip, 0].ToUpper() == pline.Layer.ToUpper())
                                            {
                                                spaltenname_pline = mapping[ip, 1].ToUpper();
                                                sbLogText.Append("\nObjekt sollte Xdata haben - Skalierfaktor wird berechnet....");
          
                                                break;
                                            }
                                        }
                                        // No mapping row for this layer: the notice is counted and
                                        // the conversion goes on with the scale from the linetype
                                        // suffix.
                                        if (spaltenname_pline == "")
                                        {
                                            sbLogText.Append("\n * * * Hinweis: Objekt hat Xdata - aber keine passende Spalte ('"+spaltenname_pline+"')im Mapping gefunden!");
                                            numHinweise++;
                                        }
                                        else
                                        {
                                             double breite = 0;
                                             // The XData is a flat list of typed values; the width
                                             // is the entry directly after the string that equals
                                             // the column name. If that next entry is not a real
                                             // number, breite stays 0 and the zero-width notice
                                             // below is raised.
                                             foreach (TypedValue val in xdata)
                                             { 
                                                if(blXdataFound==1)
                                                {
                                                    if (val.TypeCode == (int)DxfCode.ExtendedDataReal)
                                                    {
                                                        breite = Convert.ToDouble(val.Value);
                                                    }
                                                    sbLogText.Append("\nObjekt hat 'Breite' gemäss '" + spaltenname_pline + "':" + breite);
                                                    break; //--> erste Spalte ist nun ja der XdataName "SAVE_MAP_TO_AUTOCAD" die ist erst mit der 2. Spalte interessant.
                                                }

                                                if (val.TypeCode == (int)DxfCode.ExtendedDataAsciiString && (val.Value).ToString() == spaltenname_pline)
                                                {
                                                    blXdataFound = 1;
                                                }
                                             }
                                             // In both notice cases mlscale keeps the value from
                                             // the linetype suffix, and the conversion below still
                                             // runs with it.
                                             if ( breite <= 0 && blXdataFound == 1)
                                             {                                                        
                                                sbLogText.Append("\n* * * Hinweis: Objekt hat 'Breite' gemäss '" + spaltenname_pline + "':" + breite+" --> Objekt wurde nicht bearbeitet!");
                                                numHinweise++;
                                             }
                                             else if(blXdataFound==0)
                                             {
                                                sbLogText.Append("\n* * * Hinweis: Keine Spalte '"+spaltenname_pline+" in den XDATA Objekt zum Objekt gefunden.");
                                                numHinweise++;
                                             }
                                             else
                                             {
                                                // The width is multiplied by 0.002, so a width of
                                                // 500 gives scale 1.0 and 250 gives 0.5; this
                                                // replaces the suffix scale.
                                                mlscale = breite * 0.002;
                                                sbLogText.Append("\nObjekt hat Skalierfaktor berechnet:" + mlscale);
                                             }
                                        }

                                    
                                    }
                                }
                                finally
                                {
                                    if (xdata != null)
                                        xdata.Dispose();
                                }
                                //Test - M-Linienstil in zeichnung?
                                //Ja --> 
                                //Nein: versuche ich aus Datei zu laden? 
                                try
                                {
                                    // A style missing from the drawing is loaded from a file named
                                    // after the style with extension .mln, for example style "MTY"
                                    // from "MTY.mln".
                                    if (!dict.Contains(newMLineStyleRef))
                                    {
                                        dateiMLN = newMLineStyleRef + ".mln";
                                        doc.Database.LoadMlineStyleFile(newMLineStyleRef, dateiMLN);
                                        string loadedMlineS = "\n\nM-Linienstil: '" + newMLineStyleRef + "' nicht in der Zeichnung gefunden. Geladen: '" + newMLineStyleRef + "' aus Datei '" + dateiMLN + "'\n";
                                        if (blLogging)
                                            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(loadedMlineS);
                                        sbLogText.Append(loadedMlineS);
                                    }
                                }
                                catch (Autodesk.AutoCAD.Runtime.Exception e)
                                {
                                    string logMessageMln = "";
                                    // FileNotFound and DuplicateName get their own text, any other
                                    // AutoCAD error its message; every case counts one notice, and
                                    // the existence check below then decides whether the polyline
                                    // is skipped.
                                    if (e.ErrorStatus == ErrorStatus.FileNotFound)
                                        logMessageMln += "\n\n Error: Could not find file '" + dateiMLN + "'.";
                                    else if (e.ErrorStatus == ErrorStatus.DuplicateName)
                                        logMessageMln += "\n\n Error: Cannot load already defined linetypes.";
                                    else
                                        logMessageMln += "\n\n Error Exception: " + e.Message + ".";
                                    if (blLogging)
                                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(logMessageMln);
                                    sbLogText.Append(logMessageMln);
                                    numHinweise++;
                                }
                                //Jetzt noch auf existenz checken, da eventuell das Laden nicht geklappt hat...?
                                if (dict.Contains(newMLineStyleRef))
                                {
                                    // Makes the found style the current Mline style of the working
                                    // database; the new Mline takes its style from
                                    // doc.Database.CmlstyleID, so this relies on the working
                                    // database being the active document's database.
                                    ObjectId mlinestyid = dict.GetAt(newMLineStyleRef);
                                    Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.CmlstyleID = mlinestyid;
                                    tr.GetObject(mlinestyid, OpenMode.ForWrite);
                                    sbLogText.Append("\n--- neuer M-Linienstil zugewiesen: " + newMLineStyleRef);
                                    sbLogText.Append("\n--- M-Skalierfaktor: " + mlscale);
                                }
                                else
                                {
                                    // The polyline is left in the drawing unchanged; continue
                                    // moves to the next polyline without creating an Mline.
                                    String logMessage = "\n\nM-Linienstil '" + newMLineStyleRef + "' nicht in der Zeichnung gefunden und konnte auch nicht geladen werden. Linie wird übergangen.\n\n";
                                        if(blLogging)
                                            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(logMessage);
                                        sbLogText.Append("\nError: "+logMessage);
                                        numHinweise++;
                                        continue;
                                }


                                //neue MLINE kreieren
                                Autodesk.AutoCAD.DatabaseServices.Mline newmline = new Autodesk.AutoCAD.DatabaseServices.Mline();
                                // Read back from the current-style setting made above instead of
                                // from mlinestyid.
                                newmline.Style = doc.Database.CmlstyleID;
                                // The Mline lies in the world XY plane; the intermediate arc
                                // points below are also created with Z 0.
                                newmline.Normal = Vector3d.ZAxis;
                                string plineLayer = pline.Layer;
                                // Makes the polyline's layer current. DwgKorrektur sets layer 0
                                // current again after this step. lt[plineLayer] throws if the
                                // layer is missing, but the layer cannot be missing because the
                                // polyline is on it.
                                doc.Database.Clayer= lt[plineLayer];

                                // The linetype scale is copied from the polyline, while Scale sets
                                // the Mline's own width factor from mlscale.
                                newmline.LinetypeScale = pline.LinetypeScale;
                                newmline.Scale = mlscale;
                                // A closed polyline gives a closed Mline, so its closing segment
                                // (or closing arc, from the last vertex) is drawn.
                                newmline.IsClosed = pline.Closed;

                                //Kreiert die Punkte für den neuen Bogen mit den Stützstellen
                                //mit float würde eine Präzision von +/- 1mm bereits kaum erreichbar sein!!
                                msg = "";
                                // Walks every vertex. A straight segment adds only its start
                                // vertex; a bulged segment adds its start vertex and then points
                                // along the arc, and the next vertex completes the arc. For a
                                // closed polyline the last segment back to the first vertex comes
                                // from IsClosed.
                                int maximum= pline.NumberOfVertices;
                                for (int i = 0; i < maximum; i++)
                                {
                                    Point3d p1 = pline.GetPoint3dAt(i);

                                    // The bulge of vertex i belongs to the segment from vertex i
                                    // to vertex i+1; zero means a straight line.
                                    if (pline.GetBulgeAt(i) != 0)
                                    {
                                        newmline.AppendSegment(p1);
                                        CircularArc3d bogen = pline.GetArcSegmentAt(i);
                                        double r = bogen.Radius;
                                        Point3d o = bogen.Center;
                                        double f = pline.GetBulgeAt(i);
                                        // A bulge is the tangent of a quarter of the included
                                        // angle, so the angle is 4·atan(bulge) in radians and
                                        // keeps its sign: a negative bulge gives a negative angle,
                                        // swept clockwise. A bulge of 1 is a half circle, teta =
                                        // π.
                                        double teta = Math.Atan(f) * 4;
                                        double dteta = teta * (180 / Math.PI);
                                        // Arc length r·π·degrees/180, which equals r·teta; for r =
                                        // 10 and bulge 1 it is about 31.42 drawing units.
                                        double arc = (r * Math.PI) * dteta / 180;
                                        double y = arc / abstand_usereingabe;
                                        // Number of steps for the chosen spacing: with spacing 1,
                                        // the 31.42 above rounds to 31, minus 1 gives 30. The
                                        // absolute value keeps the count positive for clockwise
                                        // arcs, while angincr keeps the sign of teta.
                                        // Convert.ToInt32 rounds to the nearest integer, with
                                        // halves going to the even number.
                                        int anzpts = Math.Abs(Convert.ToInt32(y)) - 1;
                                        // Angle per step, π/30 in the example. When anzpts is 0
                                        // the double division yields infinity, but the loop below
                                        // then does not run.
                                        double angincr = teta / anzpts;
                                        

                                        // The rotation starts at the arc's start point; every new
                                        // point is the previous one rotated by angincr about the
                                        // center.
                                        double rx = bogen.StartPoint.X;
                                        double ry = bogen.StartPoint.Y;
                                        double newx = rx;
                                        double newy = ry;
                                        double xpts = 0;
                                        double ypts = 0;
                                        // Runs anzpts-1 times, so with 30 steps 29 points are
                                        // added at 1 to 29 times angincr, and the arc end comes
                                        // from the next vertex. When y rounds to 2 or less, anzpts
                                        // is at most 1 and no point is added, so a short arc
                                        // becomes a single straight chord.
                                        for (int j = 0; j < anzpts - 1; j++)
                                        {
                                                // Plain 2D rotation of the point (newx, newy) about
                                                // the center o by angincr.
                                                xpts = (newx - o.X) * Math.Cos(angincr) - (newy - o.Y) * Math.Sin(angincr) + o.X;
                                                ypts = (newx - o.X) * Math.Sin(angincr) + (newy - o.Y) * Math.Cos(angincr) + o.Y;
                                                Point3d p2 = new Point3d(xpts, ypts, 0);
                                                newmline.AppendSegment(p2);
                                                newx = xpts;
                                                newy = ypts;
                                        }
                                    }
                                    
                                    else
                                    {
                                        newmline.AppendSegment(p1);
                                    }
                                }

                                //Neue Mline in Blockspace hinzufügen und Polyline löschen
                                space.AppendEntity(newmline);
                                // The Mline has to be appended to model space and registered with
                                // the transaction before its ObjectId can be used in the draw
                                // order call below.
                                tr.AddNewlyCreatedDBObject(newmline, true);
                                numproPLines++;
                                // The collection is reused for every polyline, so it is cleared to
                                // hold just the new Mline; MoveAbove then puts it directly above
                                // the polyline in draw order, before the polyline is erased.
                                idcollection.Clear();
                                idcollection.Add(newmline.ObjectId);
                                dot.MoveAbove(idcollection, pline.ObjectId);
                                    
                                // The polyline was opened for read and is upgraded only now, after
                                // its replacement exists.
                                pline.UpgradeOpen();
                                pline.Erase();
                            }
                        }
                    }
                }
                progressMeter.Stop();

                // All conversions and erasures of this step are committed together; an exception
                // before this line leaves the using block without commit, which discards every
                // change of the step.
                tr.Commit();
            }
            string msg2 = "\n Linien umgewandelt: " + numproPLines; Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg2);
            sbLogText.Append(msg2);
            msg2 = "\n Linienenden gelöscht: " + numLinienende; Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg2);
            sbLogText.Append(msg2);
            sbLogText.Append("\n "); sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        Linien Ende"); sbLogText.Append("\n ----------------------------------");
        }


        #endregion ML-Skalierung

        #region Schraffuren Anpassungen an Plan-Template

        /// <summary>
        /// Applies the hatch rows of the chosen plan. Rows are [pattern name, scale, layer,
        /// lineweight, angle in gon, optional XData column name, optional column value]. A hatch
        /// matches the first row with the same pattern name and layer, compared ignoring case, that
        /// also passes the XData filter when both optional fields are set; that row's scale,
        /// lineweight and angle are applied and the pattern name stays the same.
        /// </summary>
        public void modifyHatchpattern(string[,] mapping)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            var hatches = ObjectsOfType(doc.Database, RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Hatch)));
            numHatches = hatches.Count();
            numproHatches = 0;
            // Returns without logging a banner when model space holds no hatch.
            if (numHatches < 1) return;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                 ObjectId modelSpaceId = Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
                 tr.GetObject(modelSpaceId, OpenMode.ForWrite);
                 
                //NumHatches
                string msg = "\n Anzahl der Schraffuren (gesamt): " + numHatches;
                sbLogText.Append("\n\n"); sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        Schraffuren Anfang"); sbLogText.Append("\n ----------------------------------");
                sbLogText.Append(msg);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg);
                msg = "";
                // Reused for every row; TryParse overwrites it each time it runs.
                double defaultSchraffurwinkel = 0;
                ProgressMeter progressMeter = new ProgressMeter();
                progressMeter.Start("Schraffuranpassung");
                progressMeter.SetLimit(numHatches);
                foreach (ObjectId objId in hatches)
                {
                    DBObject obj = tr.GetObject(objId, OpenMode.ForRead);
                    Hatch hatch = obj as Hatch  ;
                    HatchPatternType htype=hatch.PatternType ;
                    string pname = hatch.PatternName ;  
                    string layername = hatch.Layer;

                    progressMeter.MeterProgress();

                    // Rows are tried in order; continue moves on to the next row and break ends
                    // the search after the first applied row, so a hatch is changed at most once.
                    // Rows of the main plan come before rows of referenced plans and so win on
                    // equal pattern and layer.
                    for (int i = 0; i < mapping.GetLength(0); i++)
                    {   
                        string newLayername =      mapping[i, 2];
                        string newPatternname =mapping[i, 0];
                        string conf_colname = mapping[i, 5];
                        double? xdata_colValue = null;
                        double? conf_colValue=null;
                        // Read with the invariant culture, so "2.5" means two and a half whatever
                        // the system's decimal separator is.
                        if(mapping[i, 6]!=null)
                            conf_colValue = Convert.ToDouble(mapping[i, 6], System.Globalization.CultureInfo.InvariantCulture);
                        double skalierfaktor;
                        bool blHatchok = true;
                        if (newPatternname.ToUpper() == pname.ToUpper() && newLayername.ToUpper() == layername.ToUpper())
                        {

                            //Xdaten checken: war da ein konfigurierter Spaltenname und Spaltenwert?
                            if (conf_colname != null && conf_colValue != null)
                            {
                                //Dann müssen diese in den Xdaten gefunden werden:
                                using (ResultBuffer testbuffer = obj.XData)
                                {
                                    // A hatch without any XData cannot pass the filter; the flag
                                    // set here also makes the test below skip hasXdataColumn,
                                    // which enumerates the buffer without a null check.
                                    if (testbuffer == null)
                                    {
                                        msg = "\n *** HINWEIS *** Schraffur '" + hatch.PatternName + "' auf Layer '" + layername + "'hat Spaltenname / und -wert konfiguriert aber keine XDATA!'";
                                        sbLogText.Append(msg);
                                        numHinweise++;
                                        blHatchok = false;
                                    }
                                }

                                if (blHatchok == false || hasXdataColumn(obj, conf_colname) == false)
                                {
                                    msg= "\n *** HINWEIS *** Schraffur '" + hatch.PatternName + "' auf Layer '" + layername + "' hat Spaltenname '" + conf_colname + "' in XML konfiguriert aber nicht in XDATA gefunden-"; 
                                    sbLogText.Append(msg);
                                    numHinweise++;
                                    blHatchok = false;
                                }
                                if (blHatchok == true)
                                {
                                    // Takes the first real value after the column name string;
                                    // null means the column exists but no real follows it.
                                    xdata_colValue = getDoubleXdataValue(obj, conf_colname);
                                    if (xdata_colValue == null) 
                                    { 
                                        msg= "\n *** HINWEIS *** Schraffur '" + hatch.PatternName + "' auf Layer '" + layername + "' hat Spaltenwert NULL in XML Konfig Datei?"; 
                                        sbLogText.Append(msg); 
                                        numHinweise++; 
                                        blHatchok = false;
                                    }
                                }
                                
                                if (blHatchok == false)
                                    continue;
                                // Compares the nullable doubles by exact value: configured "2.5"
                                // matches XData 2.5, while 2.5 and 2.50001 do not. A hatch with a
                                // different value skips this row without a notice and may still
                                // match a later row.
                                if (conf_colValue != xdata_colValue)
                                    continue;
                            } 
                                
                            if(blHatchok==true)
                            {
                            // Parsed with the invariant culture, so the scale uses a point as
                            // decimal separator.
                            skalierfaktor = Convert.ToDouble(mapping[i, 1], System.Globalization.CultureInfo.InvariantCulture);
                            
                            msg = "\n Schraffur '" + hatch.PatternName + "' auf Layer '" + layername + "' Skalierfaktor alt/neu '" + hatch.PatternScale + "' / '" + skalierfaktor + "'";
                            sbLogText.Append(msg);
                            hatch.UpgradeOpen();

                            msg = "";
                            int lwTemp=0;
                            int newlwint = 0;
                            // Parsed with the current culture. The number is then compared with
                            // the LineWeight enum values, which are hundredths of a millimetre, so
                            // "25" selects LineWeight025 and "-1" selects ByLayer.
                            bool lineweightParsed = int.TryParse(mapping[i, 3], out lwTemp);
                                    if (!lineweightParsed)
                                    {
                                        lwTemp = 0;
                                        msg = "HINWEIS: Schraffur - Linienstärke - Wert " + mapping[i, 3] + " nicht auswertbar, auf 0 gesetzt.";
                                        sbLogText.Append(msg);
                                        msg = "";
                                        numHinweise++;
                                    }
                            //möglichen Linientstärken vergleichen, wenn es einen Treffer gibt,
                            //diese übernehmen
                                    bool lineweightFound = false;
                                    // A number that is no member of the enum, such as 26, leaves
                                    // newlwint at 0 and the hatch gets lineweight 0.00 mm.
                                    foreach (int enumval in Enum.GetValues(typeof(LineWeight)))
                                    {
                                        if (lwTemp == enumval)
                                        {
                                            newlwint = enumval;
                                            lineweightFound = true;
                                            break;
                                        }
                                    }
                                    if(lineweightFound==false)
                                    {
                                        msg= "\n HINWEIS Schraffur - Linienstärke - Wert " + mapping[i, 3] + " entspricht keiner AutoCAD Linienstärke -  auf 0 gesetzt.";
                                        numHinweise++;
                                        sbLogText.Append(msg);
                                    }

                            msg = "";

                            //Schraffurwinkel aus XML Konfigdatei einholen und AutoCAD Werten umrechnen
                            bool winkelok = double.TryParse(mapping[i, 4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out defaultSchraffurwinkel);
                            if (winkelok)
                            {
                                // Converts gon (400 per full turn) counted clockwise from north
                                // into radians counted counter-clockwise from east: 0 gon gives
                                // 2.5π (pointing up), 100 gon gives 2π (pointing right). The
                                // result is not reduced to 0..2π. A value that cannot be parsed
                                // keeps the hatch's current angle.
                                double winkelrad = (500 - defaultSchraffurwinkel) / 200 * Math.PI;
                                hatch.PatternAngle = winkelrad;
                                msg = "\n Schraffur - Winkel in XML " + defaultSchraffurwinkel.ToString() + " umgerechneter Wert (rad): '" + winkelrad.ToString() + "'.";
                                sbLogText.Append(msg);
                            }
                            // SetHatchPattern with the existing type and name regenerates the
                            // pattern so the new scale and angle take effect.
                            hatch.LineWeight = (LineWeight)newlwint;
                            hatch.PatternScale = skalierfaktor;
                            hatch.SetHatchPattern(htype, pname);
                            numproHatches++;
                                    break;
                                }
                        }
                    }
                }
                // All matched hatches are committed at once; the processed count is logged after
                // the commit.
                tr.Commit();
                progressMeter.Stop();
             
                
                msg = "\n Anzahl Schraffuren bearbeitet: " + numproHatches;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg);
                sbLogText.Append(msg);
                sbLogText.Append("\n ");
                sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        Schraffuren Ende"); sbLogText.Append("\n ----------------------------------");
            }
        }
        #endregion Schraffuren Anpassungen an Plan-Template

        #region Schraffurursprung ändern
        /// <summary>
        /// Setzt den Schraffurursprung immer auf den Minimumpunkt des der Zeichnung (Modelspace) in der der M-Code aufgerufen wird.
        /// </summary>
        public void setHatchpatternOrigin()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            var hatches = ObjectsOfType(doc.Database, RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Hatch)));
            numHatches = hatches.Count();
            numproHatches = 0;
            if (numHatches < 1) return;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                 ObjectId modelSpaceId = Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
                 tr.GetObject(modelSpaceId, OpenMode.ForWrite);
                 
                //NumHatches
                string msg = "\n Anzahl der Schraffuren (gesamt): " + numHatches;
                sbLogText.Append("\n\n"); sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        Schraffuren Ursprung neu setzen Anfang"); sbLogText.Append("\n ----------------------------------");
                sbLogText.Append(msg);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg);
                msg = "";
                ProgressMeter progressMeter = new ProgressMeter();
                progressMeter.Start("Schraffurursprung");
                progressMeter.SetLimit(numHatches);

                // Extents are computed once before the loop, so every hatch gets the same origin:
                // the drawing's lower-left extent corner rounded to one decimal, for example
                // (123.46, 45.98) becomes (123.5, 46.0).
                double[] extents = getDatabaseExtentMinXYMaxXY();
                double minX = extents[0];
                double minY = extents[1];

                foreach (ObjectId objId in hatches)
                {
                    // Opened for write directly, since every hatch gets a new origin.
                    DBObject obj = tr.GetObject(objId, OpenMode.ForWrite);
                    Hatch hatch = obj as Hatch;
                    // Debug mode zooms to and highlights the current hatch; this happens for each
                    // hatch inside the loop.
                    if (debugOn == true)
                    {
                        Entity e;
                        e = obj as Entity;
                        Extents3d et = e.GeometricExtents;
                        // GeometricExtents are in world coordinates; the inverse UCS matrix turns
                        // the corners into current user coordinates for ZoomWin.
                        et.TransformBy(doc.Editor.CurrentUserCoordinateSystem.Inverse());
                        ZoomWin(doc.Editor, et.MinPoint, et.MaxPoint);
                        e.Highlight();
                        doc.Editor.WriteMessage(hatch.PatternName.ToString() + "  " + hatch.Bounds.ToString());
                    }
                    string pname = hatch.PatternName;
                    HatchPatternType htype = hatch.PatternType;

                    // The origin is set before SetHatchPattern so the pattern is regenerated from
                    // the new origin.
                    hatch.Origin = new Point2d(minX, minY);
                    progressMeter.MeterProgress();
                    // A hatch whose pattern cannot be regenerated counts a notice and is not
                    // counted as processed; the loop carries on with the next hatch.
                    try
                    {
                        hatch.SetHatchPattern(htype, pname);
                        numproHatches++;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        numHinweise++;
                        sbLogText.Append("\n Schraffurursprung konnte nicht geändert werden. Schraffurname bei Objekt: " + pname + ".");
                        sbLogText.Append("\n Meldung von ACAD: " + ex.Message);
                        sbLogText.Append("\n");
                    }
                }
                tr.Commit();
                progressMeter.Stop();

                msg = "\n Anzahl Schraffuren bearbeitet: " + numproHatches;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg);
                sbLogText.Append(msg);
                sbLogText.Append("\n ");
                sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        Schraffuren - Ursprung neu setzen  Ende"); sbLogText.Append("\n ----------------------------------");
            }
        }
        #endregion Schraffurursprung ändern

        #region Schraffurumwandlung gemäss Planvorlagendatei
        /// <summary>
        /// Fährt die Anpassungen der Schraffuren nach gemäss der XML-Konfig-Datei auf Basis der bestehenden Schraffuren und ihrer Lage.
        /// i.d.F. Lage = Layer
        /// Möglichkeit einer zusätzlichen weiteren Spaltenauswertung. Hierzu die XML Konfig Datei erweitern (siehe 2.Registerblatt - jetzt hier in "neu_1505")
        /// </summary>
        /// <param name="mapping"></param>
        internal void DXFforField(string[,] mapping)
        {
            // Rows here differ from modifyHatchpattern: [pattern name, scale, layer, lineweight,
            // XData column holding the angle, new pattern name, color as "r,g,b"]. A matched hatch
            // takes its angle from its own XData value and gets the new pattern and color, and at
            // the end every hatch is exploded.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            
            var hatches = ObjectsOfType(doc.Database, RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Hatch)));
            numHatches = hatches.Count();
            numproHatches = 0;
            // With no hatch in model space the method ends here, so no white layer-0 hatch is
            // deleted and nothing is exploded.
            if (numHatches < 1) return;

            // White hatches on layer 0 are deleted before the mapping runs, so they are neither
            // re-patterned nor exploded at the end; the hatches are listed again without them.
            deleteHatchesOnLayer0();
            hatches = ObjectsOfType(doc.Database, RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Hatch)));

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                ObjectId modelSpaceId = Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
                tr.GetObject(modelSpaceId, OpenMode.ForWrite);

                string msg = "";
                sbLogText.Append("\n\n"); sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        SchraffurenNeu Anfang"); sbLogText.Append("\n ----------------------------------");
                sbLogText.Append(msg);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg);
                msg = "";
                double defaultSchraffurwinkel=0;
    

                ProgressMeter progressMeter = new ProgressMeter();
                progressMeter.Start("Schraffuren Neu zuweisen");
                progressMeter.SetLimit(numHatches);
                // Uses the refreshed id list; numHatches still holds the count from before the
                // deletion and only sets the progress limit.
                foreach (ObjectId objId in hatches)
                {
                    DBObject obj = tr.GetObject(objId, OpenMode.ForRead);
                    Hatch hatch = obj as Hatch;
                    HatchPatternType htype = hatch.PatternType;
                    string pname = hatch.PatternName;
                    string layername = hatch.Layer;

                    progressMeter.MeterProgress();

                    for (int i = 0; i < mapping.GetLength(0); i++)
                    {
                        string newLayername = mapping[i, 2];
                        string newPatternname = mapping[i, 0];
                        // The new pattern name, applied at the end instead of the name the hatch
                        // had.
                        string newPatternnameNeu = mapping[i, 5];
                        //erweiterte Spaltenprüfung (siehe xml Konfigdatei 2. Tabellenblatt=neu_1505) 
                        string conf_colname = mapping[i, 4];
                        string newColorRGB = mapping[i, 6];
                        // Receives the hatch's own XData value, used as the angle; unlike
                        // modifyHatchpattern there is no configured value to compare with.
                        double? conf_colValue=null;
                            
                        double skalierfaktor;
                        bool blHatchok = true;

                        if (newPatternname.ToUpper() == pname.ToUpper() && newLayername.ToUpper() == layername.ToUpper())
                        {

                            //Xdaten checken: war da ein konfigurierter Spaltenname?
                            if (conf_colname != null)
                            {
                                //Dann müssen diese in den Xdaten gefunden werden:
                                using (ResultBuffer testbuffer = obj.XData)
                                {
                                    // getPlandetails fills the column name of every SchraffurNeu
                                    // row from an element that must exist, so conf_colname is not
                                    // null for these rows and every matched hatch needs XData with
                                    // that column; one without it goes on to the next row.
                                    if (testbuffer == null)
                                    {
                                        msg = "\n *** HINWEIS *** Schraffur '" + hatch.PatternName + "' auf Layer '" + layername + "'hat Spaltenname / und -wert konfiguriert aber keine XDATA!'";
                                        sbLogText.Append(msg);
                                        numHinweise++;
                                        blHatchok = false;
                                    }
                                }
                                if (blHatchok == false || hasXdataColumn(obj, conf_colname) == false)
                                {
                                    msg = "\n *** HINWEIS *** Schraffur '" + hatch.PatternName + "' auf Layer '" + layername + "' hat Spaltenname '" + conf_colname + "' in XML konfiguriert aber nicht in XDATA gefunden-";
                                    sbLogText.Append(msg);
                                    numHinweise++;
                                    blHatchok = false;
                                }
                                if (blHatchok == true)
                                {
                                    conf_colValue = getDoubleXdataValue(obj, conf_colname);
                                    if (conf_colValue == null)
                                    {
                                        msg = "\n *** HINWEIS *** Schraffur '" + hatch.PatternName + "' auf Layer '" + layername + "' hat Spaltenwert NULL in XML Konfig Datei?";
                                        sbLogText.Append(msg);
                                        numHinweise++;
                                        blHatchok = false;
                                    }
                                }
                                
                                // A hatch failing the XData checks tries the remaining rows; if
                                // none fits it keeps its pattern but is still exploded at the end.
                                if (blHatchok == false)
                                    continue;
                             
                            }

                            if (blHatchok == true)
                            {
                                skalierfaktor = Convert.ToDouble(mapping[i, 1], System.Globalization.CultureInfo.InvariantCulture);

                                msg = "\n Schraffur '" + hatch.PatternName + "' auf Layer '" + layername + "' Skalierfaktor alt/neu '" + hatch.PatternScale + "' / '" + skalierfaktor + "'";
                                sbLogText.Append(msg);
                                hatch.UpgradeOpen();

                                msg = "";
                                int lwTemp=0;
                                int newlwint = 0;
                                bool lineweightParsed = int.TryParse(mapping[i, 3], out lwTemp);
                                if (!lineweightParsed)
                                {
                                    lwTemp = 0;
                                    msg = "HINWEIS: Schraffur - Linienstärke - Wert " + mapping[i, 3] + " nicht auswertbar, auf 0 gesetzt.";
                                    sbLogText.Append(msg);
                                    msg = "";
                                    numHinweise++;
                                }
                                //möglichen Linientstärken vergleichen, wenn es einen Treffer gibt,
                                //diese übernehmen
                                bool lineweightFound = false;
                                foreach (int enumval in Enum.GetValues(typeof(LineWeight)))
                                {
                                    if (lwTemp == enumval)
                                    {
                                        newlwint = enumval;
                                        lineweightFound = true;
                                        break;
                                    }
                                }
                                if (lineweightFound == false)
                                {
                                    msg = "\n HINWEIS Schraffur - Linienstärke - Wert " + mapping[i, 3] + " entspricht keiner AutoCAD Linienstärke -  auf 0 gesetzt.";
                                    numHinweise++;
                                    sbLogText.Append(msg);
                                }

                                msg = "";

                                //Schraffurwinkel aus den XDATA einholen und in AutoCAD Werte umrechnen

                                defaultSchraffurwinkel = (500 - (double)conf_colValue) / 200 * Math.PI;
                                // conf_colValue is set at this point, because any failed XData
                                // check above continued the row loop. The same gon formula as in
                                // modifyHatchpattern applies: 50 gon gives 2.25π.
                                hatch.PatternAngle = defaultSchraffurwinkel;
                                msg = "\n Schraffur - Winkel in XML " + conf_colValue.ToString() + " umgerechneter Wert (rad): '" + defaultSchraffurwinkel + "'.";
                                sbLogText.Append(msg);
                                //Schraffurfarbe:
                                //aus 255,255,255 extrahieren und in Schraffur schreiben:
                                if(newColorRGB!="")
                                {
                                    // Expects three comma-separated parts such as "0,128,255";
                                    // each part is parsed as a byte, so a value above 255 or a
                                    // non-number does not parse. Any other number of parts leaves
                                    // the color unchanged, and an empty string skips the color.
                                    string[] rgb = newColorRGB.Split(',');
                                    if(rgb.Length==3)
                                    {
                                        byte red;
                                        byte green;
                                        byte blue;

                                        bool redOk = byte.TryParse(rgb[0], out red);
                                        bool greenOk = byte.TryParse(rgb[1], out green);
                                        bool blueOk = byte.TryParse(rgb[2], out blue);
                                        if (redOk && greenOk)
                                            hatch.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(red, green, blue);
                                    }
                                }

                                hatch.LineWeight = (LineWeight)newlwint;
                                hatch.PatternScale = skalierfaktor;
                                // The new pattern name replaces the old one with the same pattern
                                // type; the scale and angle set above apply to it.
                                hatch.SetHatchPattern(htype, newPatternnameNeu);
                                numproHatches++;
                                break;
                            }
                        }
                    }
                }
                // Committed before exploding, since explodeAllHatches opens the hatches in its own
                // transaction.
                tr.Commit();
                progressMeter.Stop();


                msg = "\n Anzahl Schraffuren bearbeitet: " + numproHatches;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg);
                sbLogText.Append(msg);
                sbLogText.Append("\n ");
                sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        SchraffurenNeu Ende"); sbLogText.Append("\n ----------------------------------");
            }
            // Explodes every hatch SelectAll finds, not only the ones matched above.
            explodeAllHatches();
        }

        /// <summary>
        /// Erases hatches on layer 0 whose color compares equal to Color.FromRgb(255, 255, 255).
        /// Returns false only when the selection fails for another reason than being empty;
        /// DXFforField does not look at the result.
        /// </summary>
        internal bool deleteHatchesOnLayer0()
        {
            string msg = "";

            sbLogText.Append("\n\n");
            sbLogText.Append("\n ----------------------------------"); 
            sbLogText.Append("\n        Schraffuren (Abdeckflächen) auf Layer0 löschen Anfang"); 
            sbLogText.Append("\n ----------------------------------"); 
            sbLogText.Append(msg);

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var  db=doc.Database;
            var ed = doc.Editor;

            // Build the filter list so that only
            // hatches on layer 0 chosen
            var filList = new SelectionFilter(new[]
            {
               new TypedValue(0, "HATCH") ,      
               new TypedValue(8,"0")    
            });
            // The filter pairs DXF group 0 (object type) with "HATCH" and group 8 (layer name)
            // with "0", so the editor returns only hatches on layer 0.
            var selres = ed.SelectAll(filList);
            // SelectAll reports an empty selection as Error: no hatches on layer 0, nothing to do.
            if (selres.Status == PromptStatus.Error)
                return true;
            // Any other status counts a notice and returns false without erasing anything.
            if (selres.Status != PromptStatus.OK)
            {
                sbLogText.Append("\n Hinweis: Fehler bei Auswahl der Schraffuren.");
                numHinweise++;
                return false;
            }
            var entIds = selres.Value.GetObjectIds();

            // Start a transaction
            using (var trans = doc.Database.TransactionManager.StartTransaction())
            {
                var  modelSpaceId = SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
                trans.GetObject(modelSpaceId, OpenMode.ForWrite);

                foreach (var id in entIds)
                {
                    // Every selected hatch is opened for write, but only the white ones are
                    // erased.
                    var dbObj = trans.GetObject(id, OpenMode.ForWrite);

                    var entity = dbObj as Hatch;
                    if (entity.Color== Autodesk.AutoCAD.Colors.Color.FromRgb(255, 255, 255))
                    {
                       dbObj.Erase();
                    }
                }
                trans.Commit();
            }
            sbLogText.Append("\n\n");
            sbLogText.Append("\n ----------------------------------");
            sbLogText.Append("\n        Schraffuren (Abdeckflächen) auf Layer0 löschen --- ENDE");
            sbLogText.Append("\n ----------------------------------");
            sbLogText.Append(msg);
            return true;
        }

        /// <summary>
        /// Replaces every hatch found by SelectAll with the entities Explode produces, appended to
        /// the current space. Any selection status other than OK, including an empty selection,
        /// counts a notice and returns false.
        /// </summary>
        internal bool explodeAllHatches()
        {
            string msg = "";

            sbLogText.Append("\n\n");
            sbLogText.Append("\n ----------------------------------");
            sbLogText.Append("\n        Schraffuren auflösen -  Anfang");
            sbLogText.Append("\n ----------------------------------");
            sbLogText.Append(msg);

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            // Build the filter list so that only
            // hatches are chosen
            var filList = new SelectionFilter(new[]
            {
               new TypedValue(0, "HATCH")
            });
            var selres = ed.SelectAll(filList);
            if (selres.Status != PromptStatus.OK)
            {
                sbLogText.Append("\n Hinweis: Fehler bei Auswahl der Schraffuren.");
                numHinweise++;
                return false;
            }
            var entIds = selres.Value.GetObjectIds();
            
            // Start a transaction
            using (var trans = doc.Database.TransactionManager.StartTransaction())
            {

                // Create the convenience collection class
                // expected by Explode()
                var objCol = new DBObjectCollection();

                // Collect the exploded output into coll...
                foreach (SelectedObject selObj in selres.Value)
                {
                        // Opened for read for Explode, which leaves the hatch itself unchanged; it
                        // is upgraded and erased only after its pieces are in objCol.
                        var ent = (Entity)trans.GetObject(selObj.ObjectId, OpenMode.ForRead);
                        try
                        {
                            // Explode fills objCol with new entities that are not yet in the
                            // database; they are gathered across all hatches and added in one pass
                            // below.
                            ent.Explode(objCol);
                            ent.UpgradeOpen();
                            ent.Erase();
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception aex)
                        {
                            if(blLogging)
                                doc.Editor.WriteMessage("\n Fehler (Schraffurmuster lässt sich nicht auflösen?) :" + aex.ErrorStatus);
                            sbLogText.Append("\n Hinweis: Schraffur läst sicht nicht auflösen.");
                            numHinweise++;
                            // A hatch that cannot be exploded stays; the others are exploded.
                            continue;
                        }
                }

                // Add each of the objects in the collection to the
                // modelspace and transaction
                var currentSpace = (BlockTableRecord)trans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Pieces go into the current space, whichever space the hatch was in, and each has
                // to be added to the transaction as well as to the block table record.
                foreach (DBObject dbObj in objCol)
                {
                    var  ent = (Entity)dbObj;
                    currentSpace.AppendEntity(ent);
                    trans.AddNewlyCreatedDBObject(ent, true);
                }
                trans.Commit();
            }
            sbLogText.Append("\n\n");
            sbLogText.Append("\n ----------------------------------");
            sbLogText.Append("\n        Schraffuren auflösen --- ENDE");
            sbLogText.Append("\n ----------------------------------");
            sbLogText.Append(msg);
            return true;
        }
        #endregion Schraffurumwandlung

        #region Blöcke anpassen
        /// <summary>
        /// Setzt die elevationen der Blöcke  anhand der jeweiligen Spaltenname / -werten vom aktuellen XDATA je Blockreferenz.
        /// </summary>
        public StringBuilder bloeckhoehe_setzen(string[,] mapping)
        {
            // Moves each block reference on a mapped layer to the height from its XData and
            // returns the coordinate report text. Rows are [layer name, XData column with the
            // height, XData column with the point number]. The report lists one line per moved
            // block: point number, X, Y and height, each with three decimals.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            
            StringBuilder sbKoordinaten = new StringBuilder();

            sbKoordinaten.AppendLine("Koordinatenverzeichnis");
            sbKoordinaten.AppendLine("Vermessungsamt");
            sbKoordinaten.AppendLine("Stadt Prilaren");
            sbKoordinaten.AppendLine();
            sbKoordinaten.AppendLine();
            // Today's date in day.month.year form.
            sbKoordinaten.AppendLine("Datum: "+System.DateTime.Today.Date.ToString("dd.MM.yyyy"));
            sbKoordinaten.AppendLine();
            sbKoordinaten.AppendLine();
            sbKoordinaten.AppendLine();
            // In the lines below, the drawing X value is written under the heading "Y" and the
            // drawing Y value under "X".
            sbKoordinaten.Append("Punktnummer").Append("     ").Append("Y").Append("               ").Append("X").Append("               ").Append("Hoehe");
            sbKoordinaten.AppendLine();
            // Block references in model space only; nested ones inside block definitions are not
            // included.
            var blocks = ObjectsOfType(doc.Database, RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.BlockReference)));
            numproBlocks = 0;
            int hinweisBlocks = 0;
            numBlocks = blocks.Count();

            sbLogText.Append("\n\n");
            sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        Blöcke - Anfang "); sbLogText.Append("\n ----------------------------------");
            string msg = "\nAnzahl der Blöcke (gesamt): " + numBlocks;
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg); sbLogText.Append(msg);
            msg = "";
            // With no block the report holds the header and one line saying so, without the end
            // marker.
            if (numBlocks < 1)
            {
                sbKoordinaten.AppendLine("Keine Blöcke gefunden."); 
                return sbKoordinaten;
            }
            ProgressMeter progressMeter = new ProgressMeter();
            progressMeter.Start("Blöckehöhe (Z) setzen:");
            progressMeter.SetLimit(numBlocks);
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
               
                foreach (ObjectId objId in blocks)
                {
                    progressMeter.MeterProgress();
                    DBObject blockObj = tr.GetObject(objId, OpenMode.ForRead);
                    BlockReference block = blockObj as BlockReference;
                     string blocklayer = block.Layer;

                     for (int i = 0; i < mapping.GetLength(0); i++)
                     {  
                        // Layer names are compared ignoring case; each mapping row whose layer
                        // matches is processed for this block.
                        if (mapping[i, 0].ToUpper() == blocklayer.ToUpper())
                        {
                            msg = "\n"+"Gefunden: Block '" + block.Name + "' auf Layer '" + block.Layer;
                            sbLogText.Append(msg);
                            string spaltennameHoehe = mapping[i, 1].ToUpper();
                            string spaltennameNummer = mapping[i, 2].ToUpper();
                            
                            //in den XDATA des aktuellen Blocks nach der Spalte
                            //mapping[i,1] suchen, ist diese gefunden
                            //dann den Wert in der folgenden Spalte als Z-Koordinate
                            //extrahieren und für den Block setzen.
                            using (ResultBuffer xdata = blockObj.XData)
                            {
                                if (xdata == null)
                                {
                                    msg = "  --> Hinweis: keine XDATA"; sbLogText.Append(msg);
                                    numHinweise++;
                                }
                                else
                                {
                                    // -1000 is the height used when no height column or no real
                                    // value is found; the block is then moved to Z -1000.
                                    double elevation = -1000;
                                    string elevationValString = "";
                                    int hoeheSpalteDetected = 0;
                                    // Same flat scan as in mlinien_skalieren, but the column name
                                    // is compared ignoring case: the entry directly after the
                                    // matching string has to be a real, otherwise elevation stays
                                    // -1000.
                                    foreach (TypedValue val in xdata)
                                    {
                                        if (hoeheSpalteDetected == 1)
                                        {
                                            if (val.TypeCode == (int)DxfCode.ExtendedDataReal)
                                            {
                                                elevation = Convert.ToDouble(val.Value);
                                            }
                                            sbLogText.Append("\nObjekt hat Höhe (Z) gemäss XDATA Spalte'"+spaltennameHoehe+"':" + elevation);
                                            // Rounded and formatted with three decimals in the
                                            // current culture, so 412.3456 becomes "412.346".
                                            elevationValString = Math.Round(elevation,3).ToString("0.000");
                                            
                                            break; //--> erste Spalte ist nun ja der XdataName "SAVE_MAP_TO_AUTOCAD" die ist erst mit der 2. Spalte interessant.
                                        }

                                        if (val.TypeCode == (int)DxfCode.ExtendedDataAsciiString && (val.Value).ToString().ToUpper() == spaltennameHoehe.ToUpper())
                                        {
                                            hoeheSpalteDetected = 1;
                                        }
                                    }
                                    
                                    
                                    //PunktNummer aus XDATA Spalte suchen:
                                    string blockPunktNummerValString = "";
                                    int numSpalteDetected = 0;
                                    // Second pass over the same buffer; the point number is the
                                    // string directly after the number column name. Any other type
                                    // there leaves the number empty while still counting the
                                    // column as found.
                                    foreach (TypedValue val in xdata)
                                    {
                                        if (numSpalteDetected == 1)
                                        {
                                            if (val.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                                            {
                                                blockPunktNummerValString = Convert.ToString(val.Value);
                                            }
                                            sbLogText.Append("\nObjekt hat P-Nummer gemäss XDATA Spalte'" + spaltennameNummer + "':" + blockPunktNummerValString);

                                            break; //--> erste Spalte ist nun ja der XdataName "SAVE_MAP_TO_AUTOCAD" die ist erst mit der 2. Spalte interessant.
                                        }

                                        if (val.TypeCode == (int)DxfCode.ExtendedDataAsciiString && (val.Value).ToString().ToUpper() == spaltennameNummer.ToUpper())
                                        {
                                            numSpalteDetected = 1;
                                        }
                                    }
                                    bool blockOk = true;
                                    if(hoeheSpalteDetected==0)
                                    {
                                        sbLogText.Append("\n* * * HINWEIS - in Mapping genannte Spalte '" + spaltennameHoehe + "' wurde nicht in den XDATA gefunden.");
                                        // blockOk stays true without a height column, so the block
                                        // is still moved and listed, to Z -1000 with the text
                                        // "keine Hoehe vorhanden". Only a missing number column
                                        // skips the block.
                                        blockOk = true;

                                        elevationValString = "keine Hoehe vorhanden";
                                        hinweisBlocks++;
                                    }
                                    // Without a point number column the block is neither moved nor
                                    // listed in the report.
                                    if (numSpalteDetected == 0)
                                    {
                                        sbLogText.Append("\n* * * HINWEIS - in Mapping genannte Spalte '" + spaltennameNummer + "' wurde nicht in den XDATA gefunden.");
                                        blockOk = false;
                                        numHinweise++;
                                    } 
                                        if(blockOk==true)
                                        {
                                            blockObj.UpgradeOpen();

                                            // Only Z changes: for a position (100, 200, 0) and
                                            // elevation 412.5 the displacement is (0, 0, 412.5).
                                            Point3d p = block.Position;
                                            Point3d p2 = new Point3d(p.X, p.Y, elevation);
                                            Vector3d mv = p.GetVectorTo(p2);
                                            //Position kann nicht verändert werden, daher verschieben:
                                            block.TransformBy(Matrix3d.Displacement(mv));
                                            numproBlocks++;
                                            // X and Y come from the position read before the move,
                                            // which the move leaves unchanged anyway.
                                            double px= Math.Round(p.X, 3);
                                            string pxString = px.ToString("0.000");
                                            string py = Math.Round(p.Y, 3).ToString("0.000"); 
                                            sbKoordinaten.AppendLine();sbKoordinaten.Append(blockPunktNummerValString).Append("        ").Append(pxString).Append("      ").Append(py).Append("      ").Append(elevationValString);
                                        }
                                }
                            }
                        }
                    }
                }
                
                // Committed once after all blocks, so every move of this step is stored together.
                tr.Commit();
                progressMeter.Stop();
                msg = "\n Anzahl Blöcke verarbeitet: " + numproBlocks;
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg);
                sbLogText.Append(msg);

                sbLogText.Append("\n ");
                sbLogText.Append("\n ");
                sbLogText.Append("\n ");
                // hinweisBlocks is not added to numHinweise, so missing heights alone do not force
                // the log file; they are only explained in it.
                if (hinweisBlocks>0)
                {
                    sbLogText.Append("\n* * * * * * * *Anzahl Hinweise bezüglich Hoehe: " + hinweisBlocks);
                    sbLogText.Append("\nWahrscheinliche Ursache: nicht alle Punkte haben eine Hoehe. Hat Punkt keine Hoehe dann fehlt das Hoehenattribut für das Objekt in der exportierten DWG. Daher kommt es dann zu der Meldung, dass die XDATA Spalte mit der Hoehe nicht gefunden wurde.");
                    sbLogText.Append("\nKontrolle: hat mindestens 1 Punkt vom gleichen Layer eine Höhe erhalten dann besagt die Meldung, dass der Punkt das Attribut mangels Hoehe nicht hat. Es liegt dann kein Konfigurationsfehler in der Mapping Datei vor. ");
                    sbLogText.Append("\n ");
                }
                sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        Block Ende"); sbLogText.Append("\n ----------------------------------");
                sbKoordinaten.AppendLine();
                sbKoordinaten.AppendLine();
                sbKoordinaten.AppendLine("--Ende--");
                return sbKoordinaten;
            }
        }

        #endregion Blöcke anpassen

        #region Generelle Methoden

        /// <summary>
        /// Makes the current view show exactly the rectangle from min to max with no margin. For
        /// min (0,0) and max (10,4) the center is (5,2), the width 10 and the height 4.
        /// </summary>
        private static void ZoomWin(aed.Editor ed, Point3d min, Point3d max)
        {
            Point2d minrectangle = new Point2d(min.X, min.Y);
            Point2d maxrectangle = new Point2d(max.X, max.Y);

            ViewTableRecord view = new ViewTableRecord();
            view.CenterPoint = minrectangle + ((maxrectangle - minrectangle) / 2.0);
            view.Height = maxrectangle.Y - minrectangle.Y;
            view.Width = maxrectangle.X - minrectangle.X;
            ed.SetCurrentView(view);
        }

        /// <summary>
        /// Filters an enumerable sequence of database objects by type into a new sequence
        /// </summary>
        /// <param name="db">The database to act upon.</param>
        /// <param name="cls">The runtime class of type of objects to keep in the result.</param>
        /// <returns>An enumerable sequence of ObjectId</returns>
        public static IEnumerable<ObjectId> ObjectsOfType(Database db, RXClass cls)
        {
            // Only model space is scanned; entities in paper space layouts or inside block
            // definitions are not returned. An open/close transaction serves this read-only pass.
            using (OpenCloseTransaction trans =
                       db.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTableRecord space = trans.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead) as BlockTableRecord;
                // The ids are collected into a list while model space is open, so callers can
                // enumerate them after this transaction has closed and while they append and
                // erase entities. ObjectClass can be read from an id without opening the object.
                IEnumerable<ObjectId> result =
                    space.Cast<ObjectId>().Where(id => id.ObjectClass.IsDerivedFrom(cls)).ToList();

                // Committing this read-only transaction changes nothing in the drawing.
                trans.Commit();
                return result;
            }
        }


        /// <summary>
        /// Makes the named layer current when the table has it; otherwise nothing changes and the
        /// transaction is disposed without commit.
        /// </summary>
        public static void SetLayerCurrent(string layername)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.DatabaseServices.Database acCurDb = doc.Database;
            using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
            {
                // Open the Layer table for read
                LayerTable acLyrTbl;
                acLyrTbl = acTrans.GetObject(acCurDb.LayerTableId, OpenMode.ForRead) as LayerTable;

                if (acLyrTbl.Has(layername) == true)
                {
                    //Database Nutzen anstatt der AV Methode:
                    acCurDb.Clayer = acLyrTbl[layername];

                    // Save the changes and dispose of the transaction
                    acTrans.Commit();
                }
            }
        }

        /// <summary>
        /// Runs after the hatch, Mline, block and origin steps and after layer 0 was made current,
        /// but before explosion and before moveHatchesFromLayer0 creates its layer, so that layer
        /// is not purged in the same run.
        /// </summary>
        public void purgeLayers()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = trans.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                ObjectIdCollection layerIds = new ObjectIdCollection();
                // Every layer record, including layer 0 and the current layer, is handed to Purge,
                // which decides what stays in the collection.
                foreach (ObjectId objId in lt) layerIds.Add(objId);
                db.Purge(layerIds); //layerIds now contains list of layers that can be erased.
                foreach (ObjectId objId in layerIds)
                {
                    DBObject dbobj = trans.GetObject(objId, OpenMode.ForWrite);
                    dbobj.Erase();
                }
                trans.Commit();
            }

        }

        /// <summary>
        /// Toggles debugOn and echoes the new value; the setting stays on the instance for later
        /// win_dwgkorrektur runs.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("win_dwgkorrektur_debug")]
        public void DwgKorrekturDebug()
        {
            debugOn = !debugOn;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Debug Mode = ': {0}\n", debugOn.ToString());
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("win_dwgkorrektur")]
        public void DwgKorrektur()
        {
            string chosenXmlFilename="";
            List<string> pblist = new List<string>();
            string chosenPlanbezeichnung = "";
            // Only the log and the notice count are reset here; the other counters are reset by
            // the steps that use them.
            sbLogText=new StringBuilder();
            numHinweise= 0;
            // The file dialog opens in the folder of this assembly, where the mapping file is
            // looked for first.
            string wd = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            Autodesk.AutoCAD.Windows.OpenFileDialog oFileDialog = new Autodesk.AutoCAD.Windows.OpenFileDialog(
                         "XML Mapping Datei",
                         wd ,
                         "xml",
                         "XML Mapping Datei",
                         Autodesk.AutoCAD.Windows.OpenFileDialog.OpenFileDialogFlags.DefaultIsFolder|Autodesk.AutoCAD.Windows.OpenFileDialog.OpenFileDialogFlags.ForceDefaultFolder
                       );
            // Any result other than OK ends the command before anything is read or changed.
            DialogResult pr = oFileDialog.ShowDialog();
            //auswertbar ist nur Ok
            if (pr != DialogResult.OK) return;

            chosenXmlFilename = oFileDialog.Filename;
            
            pblist = getPlanbezeichnungen(chosenXmlFilename);

            // Designations containing "ref_" are not offered, so a file with only reference plans
            // also ends the command here.
            if (pblist.Count < 1)
            {
                System.Windows.Forms.MessageBox.Show("Keine Planbezeichnungen in Mapping Datei gefunden.");
                return;
            }
            //ins Array kopieren
            string[] plbs = pblist.ToArray();
            //jetzt den Dialog für die Auswahl öffnen
            frmSchraffPlanauswahl planform = new frmSchraffPlanauswahl();
            try 
            {
                // An IndexOutOfRangeException from filling the list is only reported on the
                // command line, and the dialog is shown anyway.
                planform.fillListBox_Planauswahl(plbs);
            }
            catch(IndexOutOfRangeException)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nFehler in Anwendung (1).");
            }
            planform.Enabled = true;
            // Shown as a modal dialog; any result other than OK ends the command.
            DialogResult modalresult=Application.ShowModalDialog(planform);
            if (modalresult == System.Windows.Forms.DialogResult.OK)
            {    
               chosenPlanbezeichnung=planform.getSelectedPlan();
               // An entry that is not an integer, or 0 (the arc division would give infinity),
               // falls back to 1.
               if(!int.TryParse(planform.getEingabeBogensegmentierung(), out abstand_usereingabe) || abstand_usereingabe == 0)
                {
                    abstand_usereingabe = 1; 
                    sbLogText.Append("\n* * * Hinweis - Ungültige Eingabe für Bogensegmentierung!");
                    numHinweise++;
                }
                sbLogText.Append("\nWert für Bogensegmentierung: "+ abstand_usereingabe);

               // Decides whether loading and error messages of the Mline and explode steps are
               // echoed on the command line; they go into the log either way.
               blLogging = planform.getLogging();

            }
            else
            {
                return;
            }

            string[,] Schraffuren;
            string[,] Schraffuren_Neu;//erweiterter Bereich 15.05.2015
            string[,] Mlinien;
            string[,] Bloecke;


            // All four tables are built before the first change to the drawing, so a faulty
            // mapping file ends the command with a message box and leaves the drawing untouched.
            try
            {
                Schraffuren = getPlandaten(chosenPlanbezeichnung, chosenXmlFilename, "Schraffur");
                Mlinien = getPlandaten(chosenPlanbezeichnung, chosenXmlFilename, "Mlinie");
                Bloecke = getPlandaten(chosenPlanbezeichnung, chosenXmlFilename, "Block");

                Schraffuren_Neu = getPlandaten(chosenPlanbezeichnung, chosenXmlFilename, "SchraffurNeu");

            }
            catch (InvalidMappingFileException e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message, "Fehler in Mapping-Datei");
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;


            DateTime dtS = System.DateTime.Now;
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + "'Schritt - Schraffuren bearbeiten'" + "\n");
                        // The hatch and Mline steps always run; every later step except making
                        // layer 0 current depends on a check box in the form.
                        modifyHatchpattern(Schraffuren);
                        TimeSpan ts = DateTime.Now.Subtract(dtS);
                        // Whole seconds of the step, also past one minute.
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Ausführungszeit (sec) 'Schraffuren bearbeiten': {0}\n", (int)ts.TotalSeconds);
                        
            DateTime dtML = System.DateTime.Now;
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + "'Schritt - MLinien erstellen'" + "\n");
                        mlinien_skalieren(Mlinien);
                        TimeSpan timscalemlines = DateTime.Now.Subtract(dtML);
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Ausführungszeit (sec) 'Polylinien zu M-Linien': {0}\n", (int)timscalemlines.TotalSeconds);

        SetLayerCurrent("0");

             if (planform.getCoordinateFile())
                {
                    
                    DateTime dtBlock = System.DateTime.Now;
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + "'Schritt - Blöckhöhe Z setzen'" + "\n");
                        StringBuilder bloecktext = bloeckhoehe_setzen( Bloecke);
                        TimeSpan timblock = DateTime.Now.Subtract(dtBlock);
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Ausführungszeit (sec) 'Blöcke (Z) zuweisen': {0}\n", (int)timblock.TotalSeconds);

                        Autodesk.AutoCAD.DatabaseServices.HostApplicationServices hostapp = 
                            Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current;

                        // FindFile returns the full path of the drawing; the last four characters,
                        // the ".dwg" extension, are cut off, so "plan.dwg" gives
                        // "plan_koordinatenbericht.txt" in the same folder.
                        string coordinateFilename = hostapp.FindFile(doc.Name, doc.Database, Autodesk.AutoCAD.DatabaseServices.FindFileHint.Default);
                        coordinateFilename=coordinateFilename.Remove(coordinateFilename.Length - 4);
                        coordinateFilename += "_koordinatenbericht.txt";
                        
                        try
                        {
                            // A StreamWriter opened on a path creates or overwrites the file and
                            // writes UTF-8.
                            using (StreamWriter outfile = new StreamWriter(coordinateFilename))
                            {
                                outfile.Write(bloecktext.ToString());
                            }

                        }
                        catch (UnauthorizedAccessException exu)
                        {
                            doc.Editor.WriteMessage("Koordinatenbericht konnte nicht angelegt werden: " + exu.Message);
                        }
                        catch (IOException exio)
                        {
                            doc.Editor.WriteMessage("Koordinatenbericht konnte nicht angelegt werden: " + exio.Message);
                        }
                        try
                        {
                            // Process.Start with a file name opens it in the program associated
                            // with .txt; a failure is only reported.
                            Process.Start(coordinateFilename);
                        }
                        catch (System.Exception)
                        {
                            doc.Editor.WriteMessage("\nKonnte Koordinatenbericht nicht öffnen.");
                        }

                    }

                    // Runs after the block step and before explosion, so the origins are set on
                    // hatches that DXFforField may explode later.
                    if (planform.getSetHatchOrigin())
                    {
                         DateTime dtHatchorigin = System.DateTime.Now;
                             Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + "'Schritt - Schraffurenursprung setzen'" + "\n");
                        setHatchpatternOrigin();
                        TimeSpan tsHatchorigin = DateTime.Now.Subtract(dtHatchorigin);
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Ausführungszeit (sec) 'Schraffurursprung ändern': {0}\n", (int)tsHatchorigin.TotalSeconds);
                    }

            if (planform.getPurgeLayers())
            {
                DateTime dtpL = System.DateTime.Now;
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n'Schritt - Layer bereinigen'\n");               
                purgeLayers();
                TimeSpan tspL = DateTime.Now.Subtract(dtpL);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Ausführungszeit (sec) 'Layer bereinigen ': {0}\n", (int)tspL.TotalSeconds);
            }                   

            if (planform.getXplodeHatches())
            {
                // Length is 0 when neither the plan nor its references have SchraffurNeu entries,
                // since getPlandetails then builds a 0×7 array.
                if (Schraffuren_Neu.Length < 1)
                {
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Schraffuren Neu - kann nicht ausgeführt werden, Planvorlage ist nicvht aureichend konfiguriert.");
                }
                else
                {
                    DateTime dtS2 = System.DateTime.Now;
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + "'Schritt - Schraffuren auflösen'" + "\n");
                        DXFforField(Schraffuren_Neu);
                        TimeSpan tsDXFforField = DateTime.Now.Subtract(dtS2);
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Ausführungszeit (sec) 'RALREDOR Schraffuren auflösen ': {0}\n", (int)tsDXFforField.TotalSeconds);
                    }
            }
            
            // Runs after the hatch, Mline, block and explode steps, which all read XData columns.
            if (planform.getDelXdata())
            {
                DateTime dtXdata = System.DateTime.Now;
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n'Schritt - XDATA löschen'\n");
                RemoveXdata();
                TimeSpan tsXdata = DateTime.Now.Subtract(dtXdata);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Ausführungszeit (sec) 'XDATA löschen': {0}\n", (int)tsXdata.TotalSeconds);
            }


            // Runs last, after any explosion, so it only moves hatches still present at that
            // point.
            if (planform.getMoveHatchLayerOn0())
            {
                DateTime dthL = System.DateTime.Now;
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n'Schritt - Abeckflächen von Layer0 verschieben'\n");
                moveHatchesFromLayer0();
                TimeSpan tshL = DateTime.Now.Subtract(dthL);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Ausführungszeit (sec) 'Abdeckflächen verschieben': {0}\n", (int)tshL.TotalSeconds);
            }

                // The log is written when any notice was counted or the user asked for it in the
                // form.
                if (numHinweise>0 || planform.getLogFile())
                {
                    DateTime dtL = System.DateTime.Now;
                    Autodesk.AutoCAD.DatabaseServices.HostApplicationServices hostapp = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current;

                    string logFilename = hostapp.FindFile(doc.Name, doc.Database, Autodesk.AutoCAD.DatabaseServices.FindFileHint.Default);
                    logFilename = logFilename.Remove(logFilename.Length - 4);
                    logFilename += "_dwg_nachbearbeitung.txt";
                    // The notice total and the end marker are added only here, just before the log
                    // is written.
                    sbLogText.Append("\n\n Anzahl Hinweise: " + numHinweise);
                    sbLogText.Append("\n\n---- ENDE----");
                    try
                    {
                        using (StreamWriter outfile = new StreamWriter(logFilename))
                        {
                            outfile.Write(sbLogText.ToString());
                        }

                    }
                    catch (UnauthorizedAccessException exu)
                    {
                        doc.Editor.WriteMessage("Log Datei konnte nicht angelegt werden: " + exu.Message);
                    }
                    catch (IOException exio)
                    {
                        doc.Editor.WriteMessage("Log Datei konnte nicht angelegt werden: " + exio.Message);
                    }
                    TimeSpan tsL = DateTime.Now.Subtract(dtL);
                    doc.Editor.WriteMessage("\nAusführungszeit (sec) 'Logdatei anlegen': {0}\n", (int)tsL.TotalSeconds);
                    try
                    {
                        Process.Start(logFilename);
                    }
                    catch (System.Exception)
                    {
                        doc.Editor.WriteMessage("\nKonnte Log Datei nicht öffnen.");
                    }
                    if (numHinweise > 0)
                    {
                        // The warning box appears only when notices were counted, after the log
                        // file has been opened.
                        System.Windows.Forms.MessageBox.Show("Achtung - es sind Fehler aufgetreten. Log Datei wird automatisch angezeigt", "Hinweis");
                    }
                }
                if (numHinweise > 0)
                    doc.Editor.WriteMessage("\n\nAnzahl Hinweise: " + numHinweise + " - bitte Log Datei wegen Einzelheiten prüfen.");
        }
        #region helpers

        /// <summary>
        /// Writes a table to the command line, one row per line with cells separated by tabs; a
        /// null cell prints as empty.
        /// </summary>
        public static void Print2DArray<T>(T[,] matrix)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            for (int i = 0; i < matrix.GetLength(0); i++)
            {
                for (int j = 0; j < matrix.GetLength(1); j++)
                {
                    doc.Editor.WriteMessage(matrix[i, j] + "\t");
                }
                doc.Editor.WriteMessage("\n");
            }
        }

        /// <summary>
        ///  alle <Planbezeichnung>  ..aus der XML Planvorlage auslesen, leere ignorieren, diese aber in der zurückgebenden Liste gesammelt ausgeben.
        ///  außerdem die ref-Zeichnungen ignorieren
        /// </summary>
        /// <returns></returns>
        private List<string> getPlanbezeichnungen(string filename)
        {
            // Collects the text of every Planbezeichnung element under a Plan element of the root,
            // in document order. A designation containing "ref_" anywhere is left out of the list;
            // such plans can still be pulled in through Planreferenz.
            List <string> pblist= new List<string>();

            XDocument doc = XDocument.Load(filename);
            foreach (XElement el in doc.Root.Elements("Plan"))
            {
                foreach (XElement el2 in el.Elements("Planbezeichnung"))
                {
                    if (el2.Value.Contains("ref_"))
                    { }
                    else
                        pblist.Add(el2.Value);
                }
            }
            return pblist;
        }

        //das XML aus der Planvorlagendatei auslesen, das XELement zurückgeben
        //dieses wird anschließend mit getPlandaten weiter verarbeitet
        private XElement getPlanXElement(string Planbezeichnung, string filename)
        {
            // Loads the file again and returns the Plan element whose Planbezeichnung equals the
            // designation exactly, case included; the first match wins and null means no plan has
            // that name. getPlandetails turns null into InvalidMappingFileException.
            XDocument doc = XDocument.Load(filename);
            
            //nur noch ein XML Element je Planbezeichnung 
            XElement defaultElement=null;
            foreach (XElement el in doc.Root.Elements("Plan"))
            {
                foreach (XElement el2 in el.Elements("Planbezeichnung"))
                {
                    if(el2.Value==Planbezeichnung)
                    {
                    defaultElement = el2.Parent;
                        return defaultElement;
                    }
                }
            }
            return defaultElement;
        }

        /// <summary>
        /// True when any string entry in the object's XData equals the column name, case included.
        /// The caller has to make sure the object has XData, since the buffer is enumerated without
        /// a null check.
        /// </summary>
        private bool hasXdataColumn(DBObject obj, string spaltenname)
        {
            using (ResultBuffer xdata = obj.XData)
            {
                foreach (TypedValue val in xdata)
                {
                    if (val.TypeCode == (int)DxfCode.ExtendedDataAsciiString && (val.Value).ToString() == spaltenname)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first real value after the string equal to the column name. Unlike the scans
        /// in mlinien_skalieren and bloeckhoehe_setzen it skips non-real entries in between: for
        /// ["BREITE", "x", 3.0] it returns 3.0. null means no such string, or no real after it.
        /// </summary>
        private double? getDoubleXdataValue(DBObject obj, string spaltenname)
        {
            using (ResultBuffer xdata = obj.XData)
            {
                int headerSpalteFound = 0;
                foreach (TypedValue val in xdata)
                {
                    if (headerSpalteFound == 1 && val.TypeCode == (int)DxfCode.ExtendedDataReal)
                    {
                        return Convert.ToDouble(val.Value);
                    }

                    if (val.TypeCode == (int)DxfCode.ExtendedDataAsciiString && (val.Value).ToString() == spaltenname)
                    {
                        headerSpalteFound = 1;
                    }
                }            
                return null;
            }
        }
        /// <summary>
        /// returns the Xmin and Ymin and the Xmax and Ymax values in a double[4] array in this order.
        /// </summary>
        /// <returns></returns>
        public static double[] getDatabaseExtentMinXYMaxXY()
        {
            // UpdateExt recomputes the extents from the drawing's current content, so Extmin and
            // Extmax reflect the hatches and Mlines changed by earlier steps. Each value is
            // rounded to one decimal.
            Document doc = acap.Core.Application.DocumentManager.MdiActiveDocument;
            doc.Database.UpdateExt(false);
            double minX, minY, maxX,maxY;
            double[] ret;
            minX=Math.Round(doc.Database.Extmin.X, 1);
            minY=Math.Round(doc.Database.Extmin.Y, 1);
            maxX=Math.Round(doc.Database.Extmax.X, 1);
            maxY=Math.Round(doc.Database.Extmax.Y, 1);
            ret = new double[]{minX,minY,maxX,maxY};
            return ret;
        }




        /// <summary>
        /// Returns the value of the system variable as its ToString text.
        /// </summary>
        public static string getSystemVariable(string variable)
        {
            return acap.Core.Application.GetSystemVariable(variable).ToString();
        }
        public static void setSystemVariableDouble(string variable, double value)
        {
            acap.Core.Application.SetSystemVariable(variable, value);
        }




        #endregion helpers

        #region Ermittlung der Konfiguration aus der Planvorlage 

        /// <summary>
        /// Builds the table for one element kind: the chosen plan's rows first, then the rows of
        /// each plan named in a Planreferenz element under it, in document order. Only one level is
        /// followed; references inside a referenced plan are not read.
        /// </summary>
        private string[,] getPlandaten(string Planbezeichnung, string filename, string Planelement)
        {
            string[,] mapping = null;
            string[,] mappingneu=null;

            //1. Konfiguration für die gewählte Planvorlage extrahieren
            //   die Zeichnung wird nur relevante Elemente also normal nur das hier gewählte Planformat enthalten
            
            XElement planel = getPlanXElement(Planbezeichnung, filename);
                
            // getPlandetails throws InvalidMappingFileException when the plan is not found, so
            // planel is not null when it is used below.
            mapping = getPlandetails(Planbezeichnung, filename, Planelement);
                
            var referenzen = from seg in planel.Descendants("Planreferenz")
                             select seg;

            //Dimensionen auf der Basis der eigentlichen Planvorlage erstellen
            //um dann recht einfach das Array dann mit den zusätzlichen Daten
            //aus den Referenzen auffüllen zu können.
            foreach (XElement referenz in referenzen)
            {
                //... im 1.Schritt jeweils lese ich einfach alle Konfigurationen der einzelnen
                //Planbezeichnungen aus den refs (ich gehe also im 2. Schritt mit deren Konfigs dann wie im 1. mit der Hauptbezeichnung um..

                string neuePlannummer = referenz.Value;

                mappingneu = getPlandetails(neuePlannummer, filename, Planelement);

      
                // The new array has the rows of both tables and the same column count, which
                // matches because both come from the same element kind. Array.Copy treats a
                // two-dimensional array as one flat row-major sequence: for a 2×7 table (14 cells)
                // and a 3×7 reference, the reference cells start at flat index 14, the first cell
                // of row 2.
                string[,] result = new string[mapping.GetLength(0) + mappingneu.GetLength(0), mapping.GetLength(1)];
                Array.Copy(mapping, result, mapping.Length);
                Array.Copy(mappingneu, 0, result, mapping.Length, mappingneu.Length);
                mapping = result;
            }
            return mapping;
        }

        /// <summary>
        /// Reads the entries of one kind under the plan into a table with one row per entry:
        /// Schraffur and SchraffurNeu get 7 columns, Mlinie 2 and Block 3. A missing required
        /// element throws InvalidMappingFileException with the entry's XML in the message.
        /// </summary>
        private string[,] getPlandetails(string Planbezeichnung, string filename, string Planelement)
        {
            XElement planel = getPlanXElement(Planbezeichnung, filename);
            if (planel == null)
                throw new InvalidMappingFileException("Plan '" + Planbezeichnung + "' fehlt/ist nicht definiert. \n");

        var query = from seg in planel.Descendants(Planelement)
                            select seg;

            string[,] mapping = null;
            if (Planelement == "Schraffur")
                mapping = new string[query.Count(), 7];
            if(Planelement=="Mlinie")
                mapping = new string[query.Count(), 2];
            if (Planelement == "Block")
                mapping = new string[query.Count(), 3];
            if (Planelement == "SchraffurNeu")
                mapping = new string[query.Count(), 7];

            // Schraffur entries in a plan hold only an ID; their settings come from the Schraffur
            // entries under a Schraffuren element at the root, read from this reloaded document.
            XDocument doc = XDocument.Load(filename);
            XElement schraffurparent = doc.Root.Element("Schraffuren");
            // A file without that element gives an empty catalog, so every Schraffur ID is then
            // reported as not found.
            var schraffursegments = from seg in (schraffurparent == null ? Enumerable.Empty<XElement>() : schraffurparent.Descendants("Schraffur"))
                                    select seg;

            //
            // dem Knoten "Plan" entnehme ich die Referenzen auf die anderen Konfigurationen der Schraffuren.
            //

            int i = 0;
            foreach (XElement schraffur in query)
                {
                XElement seg;
                if (Planelement == "Schraffur")
                {
                seg = schraffur.Element("ID");
                if (seg == null)
                    throw new InvalidMappingFileException("Element <ID> fehlt \n" + schraffur.ToString());

                string pid = schraffur.Element("ID").Value;
                bool exists = false;
                foreach (XElement sidsearchsegment in schraffursegments)
                {
                    string sid = sidsearchsegment.Element("ID").Value;

                    // The first catalog entry with the same ID text is used and the search stops.
                    if (pid == sid)
                    {
                        exists = true;

                        seg = sidsearchsegment.Element("Schraffurname");
                        if (seg == null)
                            throw new InvalidMappingFileException("Element <Schraffurname> fehlt \n" + sidsearchsegment.ToString());
                        XElement Schraffurname = sidsearchsegment.Element("Schraffurname");

                        seg = sidsearchsegment.Element("Schraffurskalierung");
                        if (seg == null)
                            throw new InvalidMappingFileException("Element <Schraffurskalierung> fehlt \n" + sidsearchsegment.ToString());
                        XElement Schraffurskalierung = sidsearchsegment.Element("Schraffurskalierung");

                        seg = sidsearchsegment.Element("Layername");
                        if (seg == null)
                            throw new InvalidMappingFileException("Element <Layername> fehlt \n" + sidsearchsegment.ToString());
                        XElement NeuerLayername = sidsearchsegment.Element("Layername");

                        seg = sidsearchsegment.Element("Linienstaerke");
                        if (seg == null)
                            throw new InvalidMappingFileException("Element <Linienstaerke> fehlt \n" + sidsearchsegment.ToString());
                        XElement Neulinienstaerke = sidsearchsegment.Element("Linienstaerke");

                        seg = sidsearchsegment.Element("Schraffurwinkel");
                        if (seg == null)
                            throw new InvalidMappingFileException("Element <Schraffurwinkel> fehlt \n" + sidsearchsegment.ToString());
                        XElement Neuschraffurwinkel = sidsearchsegment.Element("Schraffurwinkel");


                        //  Erweiterung vom 15.05.2015 Elemente auslesen
                        //  und falls vorhanden in den Array eintragen.
                        //  falls nicht vorhanden wird null zurück gegeben.

                        seg = sidsearchsegment.Element("Spaltenname");
                        
                        // Spaltenname and Spaltenwert are optional; a missing one leaves its cell
                        // null, and modifyHatchpattern then applies the row without the XData
                        // filter.
                        string Spaltenname;
                        if (seg ==null)
                        {
                            Spaltenname = null;
                        }
                        else
                        {
                            Spaltenname = sidsearchsegment.Element("Spaltenname").Value.ToString();
                        }

                        seg = sidsearchsegment.Element("Spaltenwert");
                        string Spaltenwert;
                        if (seg == null)
                        {
                            Spaltenwert = null;
                        }
                        else
                        {
                            Spaltenwert = sidsearchsegment.Element("Spaltenwert").Value.ToString();
                        }
                      
                        mapping[i, 0] = Schraffurname.Value.ToString();

                        mapping[i, 1] = Schraffurskalierung.Value.ToString();

                        mapping[i, 2] = NeuerLayername.Value.ToString();
                        mapping[i, 3] = Neulinienstaerke.Value.ToString();
                        mapping[i, 4] = Neuschraffurwinkel.Value.ToString();
                        mapping[i, 5] = Spaltenname;
                        mapping[i, 6] = Spaltenwert;

                        break;
                    }
                }
                // An ID missing from the catalog stops the whole command through the catch in
                // DwgKorrektur.
                if (exists == false)
                    throw new InvalidMappingFileException("Schraffur mit ID '" + pid + "' nicht gefunden!");


                }
                if (Planelement == "Mlinie")
                {

                    seg = schraffur.Element("Layername");
                    if (seg == null)
                        throw new InvalidMappingFileException("Element <Layername> fehlt \n" + schraffur.ToString());
                    seg = schraffur.Element("Spaltenname");
                    if (seg == null)
                        throw new InvalidMappingFileException("Element <Spaltenname> fehlt \n" + schraffur.ToString());

                    XElement NeuerLayername = schraffur.Element("Layername");
                    XElement Spaltenname = schraffur.Element("Spaltenname");

                    // Mlinie row: [layer name, XData column holding the width].
                    mapping[i, 0] = NeuerLayername.Value.ToString();
                    mapping[i, 1] = Spaltenname.Value.ToString();
                
                }
                if (Planelement == "Block")
                {

                    seg = schraffur.Element("Layername");
                    if (seg == null)
                        throw new InvalidMappingFileException("Element <Layername> fehlt \n" + schraffur.ToString());
                    seg = schraffur.Element("SpaltennameHoehe");
                    if (seg == null)
                        throw new InvalidMappingFileException("Element <SpaltennameHoehe> fehlt \n" + schraffur.ToString());
                    seg = schraffur.Element("SpaltennameNummer");
                    if (seg == null)
                        throw new InvalidMappingFileException("Element <SpaltennameNummer> fehlt \n" + schraffur.ToString());

                    XElement NeuerLayername = schraffur.Element("Layername");
                    XElement SpaltennameHoehe = schraffur.Element("SpaltennameHoehe");
                    XElement SpaltennameNummer = schraffur.Element("SpaltennameNummer");

                    // Block row: [layer name, height column, point number column].
                    mapping[i, 0] = NeuerLayername.Value.ToString();
                    mapping[i, 1] = SpaltennameHoehe.Value.ToString();
                    mapping[i, 2] = SpaltennameNummer.Value.ToString();
                    
                }
                if (Planelement == "SchraffurNeu")
                {
                seg = schraffur.Element("Schraffurname");
                if (seg == null)
                    throw new InvalidMappingFileException("Element <Schraffurname> fehlt \n" + schraffur.ToString());
                XElement SchraffurnameNeu = schraffur.Element("Schraffurname");
                seg = schraffur.Element("Schraffurskalierung");
                if (seg == null)
                    throw new InvalidMappingFileException("Element <Schraffurskalierung> fehlt \n" + schraffur.ToString());
                XElement Schraffurskalierungneu = schraffur.Element("Schraffurskalierung");

                seg = schraffur.Element("Layername");
                if (seg == null)
                    throw new InvalidMappingFileException("Element <Layername> fehlt \n" + schraffur.ToString());
                XElement NeuerLayernameneu = schraffur.Element("Layername");
                seg = schraffur.Element("Linienstaerke");
                if (seg == null)
                    throw new InvalidMappingFileException("Element <Linienstaerke> fehlt \n" + schraffur.ToString());
                XElement Neulinienstaerkeneu = schraffur.Element("Linienstaerke");


                seg = schraffur.Element("SchraffurwinkelSpalte");
                if (seg == null)
                    throw new InvalidMappingFileException("Element <SchraffurwinkelSpalte> fehlt \n" + schraffur.ToString());
                XElement NeuschraffurwinkelSpalte = schraffur.Element("SchraffurwinkelSpalte");
                seg = schraffur.Element("SchraffurnameNeu");
                if (seg == null)
                    throw new InvalidMappingFileException("Element <SchraffurnameNeu> fehlt \n" + schraffur.ToString());
                XElement NeuschraffurnameNeu = schraffur.Element("SchraffurnameNeu");

                seg = schraffur.Element("SchraffurFarbeRGB");
                if (seg == null)
                    throw new InvalidMappingFileException("Element <SchraffurFarbeRGB> fehlt \n" + schraffur.ToString());
                XElement NewSchraffurFarbeRGB = schraffur.Element("SchraffurFarbeRGB");

                // The column order differs from Schraffur rows: index 4 is the XData column with
                // the angle, 5 the new pattern name and 6 the RGB color text.
                mapping[i, 0] = SchraffurnameNeu.Value.ToString();
                mapping[i, 1] = Schraffurskalierungneu.Value.ToString();
                mapping[i, 2] = NeuerLayernameneu.Value.ToString();
                mapping[i, 3] = Neulinienstaerkeneu.Value.ToString();
                mapping[i, 4] = NeuschraffurwinkelSpalte.Value.ToString();
                mapping[i, 5] = NeuschraffurnameNeu.Value.ToString();
                mapping[i, 6] = NewSchraffurFarbeRGB.Value.ToString();
                }


                // Advances once per entry, so row i holds entry i in document order.
                i++;
            }
            return mapping;
        }


        #endregion

        #region XData entfernen
        /// <summary>
        /// Removes the XData registered under the application name SAVE_MAP_TO_AUTOCAD from every
        /// model space entity that has it. Assigning a buffer holding only the application name
        /// clears that application's data and leaves XData of other applications in place.
        /// </summary>
        public void RemoveXdata()
        {
            int countXnumber=0;
            string xdataFehler = "";
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction();
            sbLogText.Append("\n\n");
            sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        XDATA Anfang"); sbLogText.Append("\n ----------------------------------");
            try
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead, false);

                ProgressMeter progressMeter = new ProgressMeter();
                progressMeter.Start("XDATA löschen:");
                // The progress limit is estimated from the hatch and polyline counts of earlier
                // steps rather than from the number of entities in model space.
                int ergesamt = (numHatches + numPLines)*2;
                progressMeter.SetLimit(ergesamt);

                foreach (ObjectId id in ms)
                {
                  Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead, false);
                    // GetXDataForApplication returns null for entities without data for this
                    // application; those stay opened for read only.
                    ResultBuffer appXdata = ent.GetXDataForApplication("SAVE_MAP_TO_AUTOCAD");

                      if (appXdata != null)
                      {
                         ent.UpgradeOpen();
                         ent.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "SAVE_MAP_TO_AUTOCAD"));

                        appXdata.Dispose();
                        countXnumber++;
                        }
                     
                      progressMeter.MeterProgress();
                }

                // All entity changes are committed together.
                tr.Commit();                

                progressMeter.Stop();

            }
            catch (System.Exception ex)
                {
                    // The transaction is aborted, so nothing was removed: no count, and a notice
                    // instead of the success line.
                    tr.Abort();
                    countXnumber = 0;
                    xdataFehler = "\n Hinweis: XDATA konnten nicht gelöscht werden: " + ex.Message;
                    numHinweise++;
                }
            finally
                {tr.Dispose();}

            string msg = "\nAnzahl Objekte mit Xdata mit App-Name 'SAVE_MAP_TO_AUTOCAD': " + countXnumber;
            // Without an error the success line is appended; otherwise the error text takes its
            // place.
            msg = msg + (xdataFehler == "" ? "\n Xdata gelöscht." : xdataFehler);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg);
            sbLogText.Append(msg);
            sbLogText.Append("\n ----------------------------------"); sbLogText.Append("\n        XDATA Ende"); sbLogText.Append("\n ----------------------------------");
        
        }
        #endregion

        #endregion Generelle Methoden
    }
}
