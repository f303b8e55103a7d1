/*
    In order for this code to function properly, please ensure that the following assemblies are added to your Project References:

        AcCoreMgd.dll
        AcDbMgd.dll
        acmgd.dll

*/
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Reflection;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using win_postdwgexport;

[assembly: CommandClass(typeof(dwgexport_post.MyCommands))]
[assembly: ExtensionApplication(typeof(dwgexport_post.MyPlugin))]
namespace dwgexport_post
{
	/// <summary>
	/// Holds the two commands of the plug-in: win_mlinien turns prefixed polylines in model space
	/// into multilines, and win_schraff_dialog rescales hatch patterns from a plan chosen out of an
	/// XML mapping file.
	/// </summary>
	public class MyCommands
	{
		// Debug-Punkte an Bogenanfängen nur im Debug-Modus setzen
		bool debugOn = false;

		/// <summary>
		/// Mlinien collects every polyline in model space, then in a single transaction builds one
		/// Mline per polyline whose linetype name carries the prefix, copying layer, linetype scale
		/// and closed state and replacing each arc by short straight pieces.
		/// </summary>
		[CommandMethod("win_mlinien")]
		public void Mlinien()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			var polylines = ObjectsOfType(doc.Database, RXObject.GetClass(typeof(Polyline)));

            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nAnzahl Linien = " + polylines.Count());

			if (polylines.Count() <1 ) return;
			 

			using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
			{

				ObjectId modelSpaceId = SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
				// Opened for write because the new Mlines, and the debug points, are appended to
				// model space.
				BlockTableRecord model_space = (BlockTableRecord)tr.GetObject(modelSpaceId, OpenMode.ForWrite);
				// LoadMlineStyleFile adds loaded styles to this dictionary, so the Contains check
				// further down also finds a style loaded for an earlier polyline.
				DBDictionary mlstyles = (DBDictionary)tr.GetObject(doc.Database.MLStyleDictionaryId, OpenMode.ForRead);
				LayerTable lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);

				string mlStyleFile = "dummy";
				string layerName = "0";
				string mlineStyle = "";
				double scale = 1.0;

				// mlineStyle and scale are declared outside the loop, so they carry over from one
				// polyline to the next.
				foreach (ObjectId pObjId in polylines)
				{
					DBObject pObj = tr.GetObject(pObjId, OpenMode.ForRead);
					Polyline pline = pObj as Polyline;

					if (pline != null)
					{
						String LineTypeName = pline.Linetype;
						// The prefix test is case-insensitive, so a name such as "mty1_50" also
						// qualifies; other polylines are left untouched.
						if (LineTypeName.ToUpper().StartsWith("MTY") || LineTypeName.ToUpper().StartsWith("WMTY")) // Name muss mit MTY oder WMTY anfangen.
						{
							string[] parts = LineTypeName.Split('_');
							if (parts.Length==2)
							{
								// The line type name is split at '_' into style and scale;
								// "MTY1_50" gives style "MTY1" and scale 5.0. With no '_' or more
								// than one, the style and scale of the previous polyline are
								// reused. A scale that is not a number (current culture) skips
								// the polyline.
								double skalierung;
								if (!Double.TryParse(parts[1], out skalierung))
								{
									Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nLinientyp '{0}': Skalierung ist keine Zahl, Linie wird übergangen.", LineTypeName);
									continue;
								}
								mlineStyle = parts[0];
								scale = skalierung/10;
							}

							Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("MLininetype, Skalierfaktor: {0},{1}",mlineStyle,scale); 
							
							try
							{
								// A missing style is loaded from a file whose name is the style
								// name plus ".mln". Any AutoCAD exception is only reported, and
								// the polyline is still converted.
								if (!mlstyles.Contains(mlineStyle))
								{
									// Multilinienstildefdinition muss manuell mit Befehl _mlstyle gemacht werden
                                    // der autocad suchpfad muss die MLN dateien enthalten.
									mlStyleFile = mlineStyle + ".mln";
									doc.Database.LoadMlineStyleFile(mlineStyle, mlStyleFile);
									Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nM-Linienstil '" + mlineStyle + "' nicht in der Zeichnung gefunden. Geladen: " +mlineStyle+" aus Datei "+ mlStyleFile);
								}
							}
							catch (Autodesk.AutoCAD.Runtime.Exception ex)
							{
								if (ex.ErrorStatus == ErrorStatus.FileNotFound)
								{
									Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nCould not find file \"{0}\".", mlStyleFile);
								}
								else if (ex.ErrorStatus == ErrorStatus.DuplicateRecordName)
								{
									Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nCannot load already defined linetypes.");
								}
								else
								{
									Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nException -->: {0}", ex.Message);
								}
							}
                           
                            // Aktuellen Style holen und merken
							if (mlstyles.Contains(mlineStyle))
							{
								ObjectId mlID = mlstyles.GetAt(mlineStyle);
								HostApplicationServices.WorkingDatabase.CmlstyleID = mlID;
								tr.GetObject(mlID, OpenMode.ForWrite);
							}


							Mline myMline = new Mline();
							// The Mline reads its style from the current multiline style that was
							// just set above, not from mlineStyle directly.
							myMline.Style = doc.Database.CmlstyleID;
							myMline.Normal = Vector3d.ZAxis;
 	
							// Setze Layer aus PLine
							layerName = pline.Layer;
							// Changes the drawing's current layer to the polyline's layer and does
							// not restore it, so after the command the current layer is the one of
							// the last converted polyline.
							doc.Database.Clayer = lt[layerName];

                            // setze Linientypskalierung aus PLine
							myMline.LinetypeScale = pline.LinetypeScale;

                            // setze Multilinien Massstab
							myMline.Scale = scale;

							// A closed polyline gives a closed Mline; its closing segment, and the
							// points of a closing arc, come from the last vertex.
							myMline.IsClosed = pline.Closed;
							int inAnzahlSegmente = pline.NumberOfVertices; 
                            for (int idx = 0; idx < inAnzahlSegmente; ++idx)
							{
								Autodesk.AutoCAD.Geometry.Point3d pnt3d = pline.GetPoint3dAt(idx); // Get next point in polyline
								// A nonzero bulge means the segment from this vertex to the next
								// one is an arc; it is replaced by straight pieces, and the vertex
								// itself is still appended as the start point.
								if (pline.GetBulgeAt(idx) != 0)
								{
									myMline.AppendSegment(pnt3d); // Für Multilinen Segemnte wird der Startpunkt benötigt
									// DEBUG: Punkt setzen
									if (debugOn)
									{
										DBPoint pt = new DBPoint(pnt3d);
										pt.SetDatabaseDefaults();
										model_space.AppendEntity(pt);
										tr.AddNewlyCreatedDBObject(pt, true);
									}


									CircularArc3d arcSeg3d = pline.GetArcSegmentAt(idx);
									Point3d center = arcSeg3d.Center;
									double bulgeValue = pline.GetBulgeAt(idx);
									// The included angle is four times the arctangent of the
									// bulge, and its sign gives the direction. Example: bulge 1
									// gives 4·atan(1) = π, a half circle; bulge −1 gives −π,
									// turning clockwise.
									double included = Math.Atan(bulgeValue) * 4;

									//Winkel aufteilen
									int numSegs = 10; // Anzahl Teilsegmente
									// With the half circle from above, each piece spans π/10, i.e.
									// 18°.
									double segArcAngle = included / numSegs;

									// jeweils Teilsegment errechnen
									double startX = arcSeg3d.StartPoint.X;
									double startY = arcSeg3d.StartPoint.Y;
									double oldX = startX;
									double oldY = startY;

									// Only numSegs−1 = 9 intermediate points are added (18°, 36° …
									// 162° for the half circle). The arc's end point is the next
									// vertex, which the following loop pass appends.
									for (int i = 0; i < numSegs-1; i++)
									{
										// Startpunkt um Mittelpunkt drehen	
										double xRot = (oldX - center.X) * Math.Cos(segArcAngle) - (oldY - center.Y) * Math.Sin(segArcAngle) + center.X;
										double yRot = ((oldX - center.X) * Math.Sin(segArcAngle) + (oldY - center.Y) * Math.Cos(segArcAngle)) + center.Y;

										// Punkt hinzufügen
										Point3d seg = new Point3d(xRot, yRot, 0);

										myMline.AppendSegment(seg);

                                        // Punkt in alten Punkt zurückschreiben
										oldX = xRot;
										oldY = yRot;
									}

								}
								else
								{
									// A straight segment needs only its start vertex; its end
									// comes from the next vertex, or from the first vertex when
									// IsClosed is set.
									myMline.AppendSegment(pnt3d); 							// Koordinaten fuer Mline
								}
							}

							// Mline in Zeichnung erzeugen
							model_space.AppendEntity(myMline);
							// Registers the new Mline with the transaction so that it is written
							// by the Commit below.
							tr.AddNewlyCreatedDBObject(myMline, true);

						}
					}
				}


                // All Mlines, loaded styles and current-layer changes are committed together. If
                // an exception leaves the block first, the transaction is disposed without Commit
                // and all of them are discarded.
                tr.Commit();

			}

		}


        /// <summary>
        /// Searches model space only, not paper space or block definitions. The filter uses each
        /// id's ObjectClass without opening the object, and IsDerivedFrom also matches subclasses
        /// of cls. Both commands call it before opening their own transaction.
        /// </summary>
        public static IEnumerable<ObjectId> ObjectsOfType(Database db, RXClass cls)
        {
            // An open-close transaction is enough here, since model space is only read.
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                // The ids are collected while model space is open; callers enumerate the list after
                // this transaction has ended.
                var ids = modelSpace.Cast<ObjectId>().Where(id => id.ObjectClass.IsDerivedFrom(cls)).ToList();
                tr.Commit();

                return ids;
            }
        }

        /// <summary>
        /// Each row of mapping is [pattern name, scale text]. Every hatch in model space whose
        /// pattern name matches a row, ignoring case, gets that row's scale. Hatches without a
        /// matching row keep their scale.
        /// </summary>
        public void modifyHatchpattern(string[,] mapping)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var hatches = ObjectsOfType(doc.Database, RXObject.GetClass(typeof(Hatch)));

            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nAnzahl Schraffuren = " + hatches.Count());

            if (hatches.Count() < 1) return;


            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {

                ObjectId modelSpaceId = SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
                BlockTableRecord model_space = (BlockTableRecord)tr.GetObject(modelSpaceId, OpenMode.ForWrite);
                // Overwritten by the matching row before every use, so this starting value never
                // reaches a hatch.
                double neueSchraffurskalierung = 10;
                foreach (ObjectId pObjId in hatches)
                {
                    DBObject pObj = tr.GetObject(pObjId, OpenMode.ForRead);
                    Hatch h = pObj as Hatch;
                    // The pattern type is stored so the same pattern can be set again after the
                    // scale changes.
                    HatchPatternType t = h.PatternType;
                    string schraffurname = h.PatternName;
                    for (int i = 0; i < mapping.GetLength(0); i++)
                    {
   
                        // The first matching row wins because of the break; later rows with the
                        // same name are ignored.
                        if (mapping[i,0].ToUpper() == schraffurname.ToUpper())
                        {
                            // neuen Wert holen
                            neueSchraffurskalierung = Convert.ToDouble(mapping[i,1], System.Globalization.CultureInfo.InvariantCulture);
                            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n Schraffur {0} mit Skalierfaktor {1} - neuer Skalierfaktor: {2}",
                                                                                               h.PatternName, h.PatternScale, neueSchraffurskalierung);
                            // The hatch was opened for read and must be upgraded before it can be
                            // written.
                            pObj.UpgradeOpen();

                            h.PatternScale = neueSchraffurskalierung;
                            // Setting the same pattern again after the scale is what makes the
                            // hatch rebuild its lines with the new scale.
                            h.SetHatchPattern(t, schraffurname);
                            break;
                        }

                    }


                }


                tr.Commit();

            }
        }


        /// <summary>
        /// The flow is: check that the file exists, read plan names, let the user pick one in a
        /// modal dialog, read that plan's pattern/scale rows, and apply them to the drawing's
        /// hatches.
        /// </summary>
        [CommandMethod("win_schraff_dialog")]
        public void SchraffDialog()
        {
            // Mapping-Datei im Ordner der Dll
            string filename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "schraffur_mapping.xml");
            List<String> Planbezeichnungen = new List<String>();
            string selectedPlan = "";
            // kontrolle ob die Mapping-Datei vorhanden ist
            if (!checkIfMappingFileExists(filename))
            {
                System.Windows.Forms.MessageBox.Show("Mapping-Datei '"+filename+"' nicht gefunden. Datei muss im gleichen Ordner wie Dll liegen");
                return;
            }

            // Planbezeichnungen einlesen 
            Planbezeichnungen = getPlanbezeichnungen(filename);
            if (Planbezeichnungen.Count  < 1 )
            {
                System.Windows.Forms.MessageBox.Show("Keine Planbezeichnungen in Mapping Datei gefunden.");
                return; 
            }

            string[] items = Planbezeichnungen.ToArray();

            // Planbezeichnungennamen in Listbox eintragen
            frmSchraffPlanauswahl dialog = new frmSchraffPlanauswahl();
            try
            {
                // When filling the list throws IndexOutOfRangeException, only a message is written
                // and the dialog is still shown.
                dialog.fillListBox_Planauswahl(items);
            }
            catch (System.IndexOutOfRangeException)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nFehler in Anwendung (1).");
            }

            // dialog anzeigen lsassen und pruefen ob OK gdedrueckt wurde          
            dialog.Enabled = true;
            // Shown through AutoCAD's modal dialog call; only OK with a selected plan goes on, and
            // any other result ends the command.
            System.Windows.Forms.DialogResult status = Application.ShowModalDialog(dialog);
            if ((status == System.Windows.Forms.DialogResult.OK))
            {
                selectedPlan = dialog.getSelectedPlan();
                // OK ohne gewählten Plan: nichts zu tun
                if (selectedPlan == "") return;
            }
            else
            {
                return;
            }

            // kontrolle ob die Mapping-Datei vorhanden ist
            if (!checkIfMappingFileExists(filename))
            {
                System.Windows.Forms.MessageBox.Show("Mapping-Datei '"+filename+"' nicht gefunden. Datei muss im gleichen Ordner wie Dll liegen");
                return;
            }


            // Schraffurkonfiguration in Array einlesen
            String[,] mapping = getSchraffurskalierungen(selectedPlan, filename);
 

            // in Zeichnung die Hatches anpassen
            modifyHatchpattern(mapping);  

        }

        /// <summary>
        /// Expects the layout Root › Plan › Planbezeichnung and returns every such name in file
        /// order; duplicates are kept, and a file without Plan elements gives an empty list.
        /// </summary>
        private List<string> getPlanbezeichnungen(string filename)
        {
            XDocument mappingFile = XDocument.Load(filename);
            List<string> _Planbezeichnungen = new List<string>();

            foreach (XElement Elemente in mappingFile.Root.Elements("Plan"))
            {
                foreach (XElement segment in Elemente.Elements("Planbezeichnung"))
                {
                    _Planbezeichnungen.Add(segment.Value);
                }
  
            }
            return _Planbezeichnungen;

        }

        /// <summary>
        /// Finds the Plan whose Planbezeichnung equals the selected name exactly (case-sensitive)
        /// and returns one row per Schraffur element below it, in the form modifyHatchpattern
        /// expects.
        /// </summary>
        private string[,] getSchraffurskalierungen(string Planbezeichnung, string filename)
        {
            XDocument mappingFile = XDocument.Load(filename);
 
            XElement GesuchterPlan = null;
            // GesuchtenPlan holen
            foreach (XElement Knoten in mappingFile.Root.Elements("Plan"))
            {
                foreach (XElement Elem in Knoten.Elements("Planbezeichnung"))
             {
                    if (Elem.Value == Planbezeichnung)
                    {
                        GesuchterPlan = Elem.Parent;
                        // The break only leaves the inner loop, so when several plans share the
                        // name, the last one in the file is used.
                        break;
                    }
                }
            }

            // Segemente werden durchgegangen, Werte in String Array geschrieben
            IEnumerable<XElement> segments = from seg in GesuchterPlan.Descendants("Schraffur") select seg;
            // One row per Schraffur element; for example three elements give a 3×2 array, with the
            // name in column 0 and the scale text in column 1.
            String[,] ReturnValue = new String[segments.Count(),2];
            int i = 0;
            foreach (XElement Element in segments)
            {
                XElement Schraffurname = Element.Element("Schraffurname");
                XElement Schraffurskalierung = Element.Element("Schraffurskalierung");
                ReturnValue[i,0] = Schraffurname.Value.ToString();
                ReturnValue[i,1] = Schraffurskalierung.Value.ToString();
                i += 1;
            }

            return ReturnValue;

        }


        private bool checkIfMappingFileExists(string filename)
        {
            // File.Exists also returns false when the path is invalid or cannot be accessed, so
            // those cases give the same "not found" message.
            if (!System.IO.File.Exists(filename))
            {
                return false;
            }

            return true;
        }

    }



	public class MyPlugin : IExtensionApplication
	{
		/// <summary>
		/// Runs once when AutoCAD loads the assembly and only writes usage notes to the command
		/// line of the active document.
		/// </summary>
		void IExtensionApplication.Initialize()
		{
			Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
			ed.WriteMessage("\n Aufruf: win_mlinien. \n M-Linienstile müssen vorab manuell gelden werden mit Befehl _mlstyle.");
			ed.WriteMessage("\n Umgewandelt werden nur die Polylinien, deren Linientypname mit 'MType' beginnt.");
			ed.WriteMessage("\n Die Multilinienstile müssen in einem AC Supportpfad liegen. Stilname muss identisch mit Dateinamen sein. Es ist daher nur ein M-Stil pro MLN Datei möglich.");
			ed.WriteMessage("\n Breite auf 5 fix festgelegt (Mlinie-Massstab), Globale Breite der Plinie wird ausgewertet.");
            ed.WriteMessage("\n \n");
			ed.WriteMessage("\n Aufruf: win_schraff. \n Setzt Schraffurskalierung für unterschiedliche Schraffuren neu.");
			ed.WriteMessage("\n Neue Schraffurskalierung wird später aus eienr Mappingtabelle übernommen.");
		}

		void IExtensionApplication.Terminate()
		{
		}
	}
}
