/*
 * Runs an interactive loop in which each click inside a room becomes a closed polyline on
 * BELLAVEL_LOCAUX, traced by Traceur from the site profile and a reading of the drawing. Each
 * click is first checked against the outlines already on that layer. The new contour is then
 * searched for an existing attributed label, and if none is found the user is asked for a code and
 * PoserEtiquette inserts a label at the contour's centroid. When a label surface can be read, it
 * is compared with the traced area, and every outcome goes into a report appended to the file
 * CmdRegistre.Chemin gives for _bellavel_rapport.txt. The known outlines and the last typed code
 * are the only state carried from one click to the next.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using BellaVel.Assistant;
using BellaVel.Geo;
using BellaVel.Locaux;
using BellaVel.Profil;
using BellaVel.Publication;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BellaVel.Commandes;

public class CmdLocal {
    /// <summary>
    /// Layer that holds the traced outlines; closed polylines on it are also what marks a room as
    /// already done.
    /// </summary>
    public const string Calque = "BELLAVEL_LOCAUX";
    /// <summary>Bloc fabriqué par l'outil quand le plan n'a pas d'étiquette à dupliquer.</summary>
    public const string BlocBellavel = "BELLAVEL_ETIQUETTE";
    /// <summary>
    /// Layer given to every label the tool inserts, whether it uses the site block or the tool's
    /// own block.
    /// </summary>
    public const string CalqueEtiquettes = "BELLAVEL_ETIQUETTES";

    /// <summary>
    /// Wraps Executer so that OSMODE is always restored, even when tracing throws. Bit 16384 is
    /// OR-ed onto the saved value, which keeps the other bits. Each get and set is guarded, so a
    /// failure there never stops the command.
    /// </summary>
    [CommandMethod("NC_LOCAL")]
    public void Local() {
        if (!Licence.Verifier()) return;
        object osmodeAvant = null;
        try { osmodeAvant = AcadApp.GetSystemVariable("OSMODE"); } catch (System.Exception) {}
        if (osmodeAvant != null) {
            try { AcadApp.SetSystemVariable("OSMODE", Convert.ToInt32(osmodeAvant) | 16384); } catch (System.Exception) {}
        }
        try { Executer(); } finally {
            BellaVel.Assistant.Echap.Terminer();
            if (osmodeAvant != null) {
                try { AcadApp.SetSystemVariable("OSMODE", osmodeAvant); } catch (System.Exception) {}
            }
        }
    }

    /// <summary>
    /// Validates the profile, obtains a reading of the drawing and builds the tracer, then loops on
    /// clicks until Enter or Escape. It finishes by printing and appending the report.
    /// </summary>
    internal void Executer() {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        var db = doc.Database;

        var profilChemin = CmdRegistre.Chemin(db, "_profil.json");
        if (!System.IO.File.Exists(profilChemin)) {
            ed.WriteMessage("\nBellaVel : ce plan n'a pas encore de profil. Lancer d'abord « Assistant de profil » : il faut savoir quels calques sont les murs et quelle est l'unité. Enregistrer le profil, puis revenir ici.");
            return;
        }
        ProfilSite profil;
        try {
            profil = ProfilSite.Charger(profilChemin);
        } catch (System.Exception ex) {
            ed.WriteMessage("\nBellaVel : profil illisible (" + profilChemin + "). " + ex.Message);
            return;
        }
        // Without wall layers the tracer would have nothing to close rooms with, so the command
        // stops before asking for any click.
        if (profil.Bati.Calques.Count == 0) {
            ed.WriteMessage("\nBellaVel : le profil ne désigne aucun calque de murs (onglet Bâti de l'assistant) : rien à tracer.");
            return;
        }
        // Metres per drawing unit: it converts areas for the report and sets the scale of the
        // tool's metre-based block.
        var metresParUnite = Geometrie.MetresParUnite(db, profil.Unite);

        // A memorised reading is reused when one exists. Otherwise the drawing is read in a
        // transaction that is aborted, so reading never modifies the database.
        var lecture = CmdProfil.LectureMemorisee(db);
        if (lecture == null) {
            lecture = new Lecture(new Vocabulaire());
            try {
                using (var t = db.TransactionManager.StartTransaction()) {
                    lecture.Lire(db, t);
                    t.Abort();
                }
            } catch (OperationCanceledException) {
                ed.WriteMessage("\nBellaVel : lecture interrompue (Échap), rien n'est tracé."); return;
            } catch (System.Exception ex) {
                ed.WriteMessage("\nBellaVel : lecture du dessin impossible. " + ex.Message);
                return;
            }
            BellaVel.Assistant.Echap.Terminer();
        }
        var traceur = new Traceur(lecture, profil, metresParUnite);
        ed.WriteMessage($"\nBellaVel : {traceur.NbTraits} traits de murs ({profil.Bati.Calques.Count} calques du profil), {traceur.NbPortes} portes fermées par leur battement. Les contours vont sur le calque {Calque}.");

        // Locaux déjà tracés (polylignes fermées sur BELLAVEL_LOCAUX) : on ne les retrace pas.
        var locaux = new List<List<Point2d>>();
        // Collects the outlines drawn by earlier runs so that clicking inside one of them is
        // skipped instead of traced twice.
        using (var t = db.TransactionManager.StartTransaction()) {
            var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms) {
                if (t.GetObject(id, OpenMode.ForRead) is Polyline pl && pl.Closed
                    && pl.Layer.Equals(Calque, StringComparison.OrdinalIgnoreCase)) locaux.Add(Geometrie.Points(pl));
            }
            t.Abort();
        }

        int traces = 0, echecs = 0, deja = 0, ecarts = 0, etiquettes = 0;
        // Last non-empty code typed; Suivant derives the suggestion for the next room from it.
        string codePrecedent = "";
        var rapport = new StringBuilder();
        rapport.AppendLine($"=== BellaVel LOCAUX · {DateTime.Now:s} · {System.IO.Path.GetFileName(db.Filename)} · profil {System.IO.Path.GetFileName(profilChemin)}");

        while (true) {
            var opt = new PromptPointOptions("\nCliquer à l'intérieur d'un local (Entrée ou Échap pour terminer) : ") { AllowNone = true };
            var res = ed.GetPoint(opt);
            if (res.Status != PromptStatus.OK) break;
            var clic = new Point2d(res.Value.X, res.Value.Y);

            // A click inside any known outline, including those added earlier in this loop, only
            // increments the "deja" count.
            if (locaux.Any(c => Geometrie.Contient(c, clic))) {
                deja++;
                ed.WriteMessage("\nBellaVel : ce local a déjà un contour sur BELLAVEL_LOCAUX (effacer la polyligne pour le retracer).");
                rapport.AppendLine($"LOCAL deja x={clic.X:0.##} y={clic.Y:0.##}");
                continue;
            }

            TraceLocal t;
            // Any exception from the tracer becomes an ordinary failure carrying its message, so
            // one bad room does not end the loop.
            try {
                t = traceur.Tracer(clic);
            } catch (System.Exception ex) {
                t = new TraceLocal { Echec = "erreur de calcul : " + ex.Message };
            }
            if (t.Contour == null) {
                echecs++;
                ed.WriteMessage("\nBellaVel : rien n'est tracé : " + t.Echec);
                rapport.AppendLine($"LOCAL echec x={clic.X:0.##} y={clic.Y:0.##} · {t.Echec}");
                continue;
            }

            // Étiquette déjà posée dans le local : on lit son code avant de saisir le suivant
            string code = "", surface = "";
            double? ecart = null;
            (string Code, string Surface, ObjectId Block, string NomBloc) existante;
            // The label lookup runs before the code prompt in a read-only transaction, so a room
            // that already has a label is never asked for a code.
            using (var tr = db.TransactionManager.StartTransaction()) {
                var bt = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                existante = Etiquette(tr, bt, t.Contour, profil);
                tr.Abort();
            }
            bool pasEtiquette = existante.Block.IsNull;
            bool annuler = false;
            string codeSaisi = "";
            // Example: after "A101" the prompt offers <A102>, and Enter accepts it. With no
            // previous code there is no default, and Enter means no code. Typing "." also means no
            // code. AllowSpaces is false, so a space ends the input.
            if (pasEtiquette) {
                var suggere = Suivant(codePrecedent);
                var po = new PromptStringOptions($"\nCode du local{(suggere != "" ? " <" + suggere + ">" : "")} (Entrée{(suggere != "" ? " pour accepter" : " = sans code")}, point = sans code) : ") {
                    AllowSpaces = false, DefaultValue = suggere, UseDefaultValue = suggere != ""
                };
                var rs = ed.GetString(po);
                // Escape at this prompt sets annuler. The outline and an empty-code label are
                // still written below, and the loop ends only afterwards.
                if (rs.Status != PromptStatus.OK) annuler = true; else codeSaisi = (rs.StringResult ?? "").Trim();
                if (codeSaisi == ".") codeSaisi = "";
                // Only a non-empty code moves the numbering on, so rooms left without a code do
                // not reset the suggestion.
                if (codeSaisi != "") codePrecedent = codeSaisi;
            }

            using (doc.LockDocument()) {
                using (var tr = db.TransactionManager.StartTransaction()) {
                    var calId = CalqueLocaux(db, tr);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var pl = new Polyline();
                    // Zero bulge and zero widths give straight segments between the traced
                    // vertices.
                    for (int i = 0; i < t.Contour.Count; i++) pl.AddVertexAt(i, t.Contour[i], 0, 0, 0);
                    pl.Closed = true;
                    pl.SetDatabaseDefaults(db);
                    pl.LayerId = calId;
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);

                    // A new label carries a freshly computed surface, so surface is left empty and
                    // no deviation is computed for this room.
                    if (pasEtiquette) {
                        // bloc du plan s'il existe, sinon BELLAVEL_ETIQUETTE : une étiquette toujours
                        var nouvelle = PoserEtiquette(db, tr, ms, t, clic, codeSaisi, profil, metresParUnite);
                        code = codeSaisi;
                        surface = "";
                        etiquettes++;
                        rapport.AppendLine($"ETIQUETTE posee bloc={nouvelle.Bloc} code={(code == "" ? "-" : code)} surface={nouvelle.Surface}");
                    } else {
                        (code, var surfExistante, var blocId, var nomBloc) = existante;
                        surface = surfExistante;
                        // Bloc propre à l'outil : surface recalculée depuis le contour
                        if (nomBloc.Equals(BlocBellavel, StringComparison.OrdinalIgnoreCase) && tr.GetObject(blocId, OpenMode.ForWrite) is BlockReference blocPropre) {
                            foreach (ObjectId ar in blocPropre.AttributeCollection)
                                if (tr.GetObject(ar, OpenMode.ForWrite) is AttributeReference att && att.Tag.Equals("SURFACE", StringComparison.OrdinalIgnoreCase))
                                    att.TextString = Surface(t.AireM2, "");
                            surface = "";
                        }
                    }
                    tr.Commit();
                }
            }
            // Adding the contour here makes a second click in the same room during this session
            // count as "deja".
            locaux.Add(t.Contour);
            traces++;

            var saisie = Nombre(surface);
            // Deviation is relative to the label value. Example: traced 21.2 m² against a label of
            // 20 m² gives 0.06, which is above 0.05 and is counted. Traced 21.0 gives exactly
            // 0.05, which is not counted. An empty or unreadable surface skips the comparison.
            if (saisie != null && saisie > 0) { ecart = Math.Abs(t.AireM2 - saisie.Value) / saisie.Value; if (ecart > 0.05) ecarts++; }
            string msg = $"local {(code == "" ? "sans étiquette" : code)} tracé : {t.AireM2:0.##} m²" +
                (saisie == null ? "" : $", étiquette {saisie:0.##} m² (écart {ecart:P1}{(ecart > 0.05 ? " : à vérifier" : "")})");
            ed.WriteMessage("\nBellaVel : " + msg);
            rapport.AppendLine(string.Format(CultureInfo.InvariantCulture, "LOCAL trace code={0} aire={1:0.##} etiquette={2} ecart={3} calage={4}",
                code == "" ? "-" : code, t.AireM2, saisie == null ? "-" : saisie.Value.ToString("0.##", CultureInfo.InvariantCulture),
                ecart == null ? "-" : (ecart.Value * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%", t.Calage));

            // Reached only after the commit, so a room whose code prompt was cancelled is still
            // traced and reported.
            if (annuler) break;
        }

        rapport.AppendLine($"LOCAUX traces={traces} echecs={echecs} deja={deja} ecarts_surface={ecarts} etiquettes={etiquettes}");
        ed.WriteMessage($"\nBellaVel : {traces} local(aux) tracé(s), {etiquettes} étiquette(s) posée(s), {echecs} clic(s) sans contour, {ecarts} écart(s) de surface de plus de 5 %. " + (traces > 0 ? "Relancer « Assistant de profil » : il proposera le calque " + Calque + " comme contours des locaux. Le DWG n'est pas enregistré." : ""));
        // Echoes the summary line, the only report line starting with "LOCAUX".
        ed.WriteMessage("\n" + rapport.ToString().Split('\n').Last(l => l.StartsWith("LOCAUX")));
        // Appended as UTF-8 without BOM. A write failure is ignored, so the command still ends
        // normally.
        try { System.IO.File.AppendAllText(CmdRegistre.Chemin(db, "_bellavel_rapport.txt"), rapport + Environment.NewLine, new UTF8Encoding(false)); } catch (System.Exception) {}
    }

    /// <summary>
    /// Returns the outline layer, creating it non-plottable with colour index 3 if absent. The
    /// table is upgraded for write only when a record must be added.
    /// </summary>
    private static ObjectId CalqueLocaux(Database db, Transaction tr) {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(Calque)) return lt[Calque];
        lt.UpgradeOpen();
        var ltr = new LayerTableRecord {
            Name = Calque,
            Color = Color.FromColorIndex(ColorMethod.ByAci, 3),
            IsPlottable = false
        };
        var id = lt.Add(ltr);
        tr.AddNewlyCreatedDBObject(ltr, true);
        return id;
    }

    /// <summary>Insère l'étiquette du local quand le plan n'en a pas : le bloc « étiquette de
    /// local » du site s'il existe, sinon le bloc <see cref="BlocBellavel"/> fabriqué sur place
    /// (code, nom, surface). Échelle : la plus fréquente des étiquettes du plan, sinon celle
    /// qui donne un bloc en mètres.</summary>
    private static (string Surface, string Bloc) PoserEtiquette(Database db, Transaction tr, BlockTableRecord ms, TraceLocal t, Point2d clic, string code, ProfilSite profil, double u) {
        BlockTableRecord def = null;
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var nomBloc = profil.Locaux?.BlocEtiquette ?? "";
        string attCode, attSurf, format = "";
        double echelle;
        // The site block is used only if the profile names it and the drawing defines it. Its
        // surface format and scale are copied from the labels already placed.
        if (nomBloc != "" && bt.Has(nomBloc)) {
            def = (BlockTableRecord)tr.GetObject(bt[nomBloc], OpenMode.ForRead);
            attCode = profil.Locaux.AttributCode ?? "";
            attSurf = profil.Locaux.AttributSurface ?? "";
            format = FormatSurfaceExistant(tr, def, attSurf);
            echelle = EchelleExistante(tr, def);
        } else {
            def = DefinitionBellavel(db, tr, bt);
            attCode = "CODE"; attSurf = "SURFACE";
            // The tool block is drawn in metres. Example: with millimetre units u is 0.001, so the
            // scale is 1000 and the 0.20 m code text becomes 200 units tall.
            echelle = 1.0 / u;
        }
        var surface = Surface(t.AireM2, format);
        // Étiquette posée au centroïde ; centroïde hors contour (forme en L) : repli sur le clic
        var n = t.Contour.Count;
        // Shoelace sums: aire is twice the signed area, so dividing by 3·aire gives the centroid.
        // Example: unit square (0,0),(1,0),(1,1),(0,1) gives aire=2, cx=cy=3, centre (0.5,0.5).
        double cx = 0, cy = 0, aire = 0;
        for (int i = 0; i < n; i++) {
            var a = t.Contour[i]; var b = t.Contour[(i + 1) % n];
            double c = a.X * b.Y - b.X * a.Y;
            aire += c; cx += (a.X + b.X) * c; cy += (a.Y + b.Y) * c;
        }
        // A degenerate contour of near-zero area falls back to the click, as does a centroid
        // outside the outline.
        var centre = Math.Abs(aire) > 1e-12 ? new Point2d(cx / (3 * aire), cy / (3 * aire)) : clic;
        if (!Geometrie.Contient(t.Contour, centre)) centre = clic;
        var refBloc = new BlockReference(new Point3d(centre.X, centre.Y, 0), def.ObjectId) {
            ScaleFactors = new Scale3d(echelle)
        };
        refBloc.SetDatabaseDefaults(db);
        refBloc.LayerId = CalqueEtiquettesId(db, tr);
        ms.AppendEntity(refBloc);
        tr.AddNewlyCreatedDBObject(refBloc, true);
        foreach (ObjectId id in def) {
            // Constant attributes have no per-reference value and are skipped. Tags other than
            // code and surface, such as NOM, keep the definition's default text.
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
            var ar = new AttributeReference();
            // Using the reference's BlockTransform places each attribute at the label's insertion
            // point and scale.
            ar.SetAttributeFromBlock(ad, refBloc.BlockTransform);
            ar.TextString = ad.Tag.Equals(attCode, StringComparison.OrdinalIgnoreCase) ? code
                : ad.Tag.Equals(attSurf, StringComparison.OrdinalIgnoreCase) ? surface : ad.TextString;
            // Justified text must be realigned against its alignment point, otherwise it would sit
            // at its raw position.
            if (!ar.IsDefaultAlignment) ar.AdjustAlignment(db);
            refBloc.AttributeCollection.AppendAttribute(ar);
            tr.AddNewlyCreatedDBObject(ar, true);
        }
        return (surface, def.Name);
    }

    /// <summary>Bloc fabriqué par l'outil : CODE, NOM et SURFACE empilés et centrés sur l'origine, en mètres.</summary>
    private static BlockTableRecord DefinitionBellavel(Database db, Transaction tr, BlockTable table) {
        if (table.Has(BlocBellavel)) return (BlockTableRecord)tr.GetObject(table[BlocBellavel], OpenMode.ForRead);
        table.UpgradeOpen();
        var def = new BlockTableRecord { Name = BlocBellavel, Origin = Point3d.Origin, Units = UnitsValue.Meters,
            Comments = "Étiquette de local BellaVel : code, nom, surface" };
        table.Add(def);
        tr.AddNewlyCreatedDBObject(def, true);
        foreach (var (tag, prompt, y, haut) in new[] {
                     ("CODE", "Code du local", 0.17, 0.20), ("NOM", "Nom du local", -0.03, 0.13), ("SURFACE", "Surface", -0.21, 0.13)}) {
            var att = new AttributeDefinition(new Point3d(0, y, 0), "", tag, prompt, db.Textstyle) { Height = haut, Justify = AttachmentPoint.MiddleCenter, AlignmentPoint = new Point3d(0, y, 0) };
            att.LockPositionInBlock = true;
            att.SetDatabaseDefaults(db);
            att.Layer = "0";
            def.AppendEntity(att); tr.AddNewlyCreatedDBObject(att, true);
        }
        return def;
    }

    /// <summary>
    /// Same pattern as CalqueLocaux for the label layer, but the layer stays plottable, with colour
    /// index 7.
    /// </summary>
    private static ObjectId CalqueEtiquettesId(Database db, Transaction tr) {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(CalqueEtiquettes)) return lt[CalqueEtiquettes];
        lt.UpgradeOpen();
        var ltr = new LayerTableRecord { Name = CalqueEtiquettes, Color = Color.FromColorIndex(ColorMethod.ByAci, 7) };
        var id = lt.Add(ltr);
        tr.AddNewlyCreatedDBObject(ltr, true);
        return id;
    }

    /// <summary>Modèle du format de la surface des étiquettes du plan, vide si aucun attribut lisible.</summary>
    private static string FormatSurfaceExistant(Transaction tr, BlockTableRecord bt, string attSurf) {
        if (attSurf == "") return "";
        foreach (ObjectId id in bt.GetBlockReferenceIds(true, false)) {
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference r) continue;
            foreach (ObjectId ar in r.AttributeCollection) {
                if (tr.GetObject(ar, OpenMode.ForRead) is not AttributeReference att || !att.Tag.Equals(attSurf, StringComparison.OrdinalIgnoreCase)) continue;
                var m = Regex.Match(att.TextString ?? "", @"^(\s*)(\d+)(?:([.,])(\d+))?(.*)$");
                if (!m.Success) continue;
                var decimales = m.Groups[4].Value.Length > 0 ? "." + new string('0', m.Groups[4].Value.Length) : "";
                var sep = m.Groups[3].Value == "," ? "," : ".";
                return "0" + decimales + "|" + sep + "|" + m.Groups[5].Value;
            }
        }
        return "";
    }

    /// <summary>
    /// Groups the existing references by X scale rounded to six decimals and keeps the most
    /// frequent. With no references, or a non-positive key, the scale is 1.0.
    /// </summary>
    private static double EchelleExistante(Transaction tr, BlockTableRecord bt)
        => bt.GetBlockReferenceIds(true, false).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>()
            .GroupBy(b => Math.Round(b.ScaleFactors.X, 6)).OrderByDescending(g => g.Count()).FirstOrDefault() is { Key: > 0 } plusFrequente ? plusFrequente.Key : 1.0;

    /// <summary>
    /// An empty format falls back to two decimals in French culture, for example 23.456 gives
    /// "23,46 m²". Otherwise the '.' in the pattern is rendered with the separator copied from the
    /// plan.
    /// </summary>
    private static string Surface(double m2, string format) {
        if (format == "") return m2.ToString("0.00", CultureInfo.GetCultureInfo("fr-FR")) + " m²";
        var parties = format.Split('|');
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberDecimalSeparator = parties[1];
        return m2.ToString(parties[0], culture) + parties[2];
    }

    /// <summary>Numéro suivant le code saisi, même largeur (A101 -> A102).</summary>
    private static string Suivant(string code) {
        var m = Regex.Match(code ?? "", @"(\d+)(?!.*\d)");
        if (!m.Success) return "";
        var n = (long.Parse(m.Value) + 1).ToString().PadLeft(m.Value.Length, '0');
        return code.Substring(0, m.Index) + n + code.Substring(m.Index + m.Length);
    }

    /// <summary>Bloc texte du local déjà posé dans le contour, reconnu soit par le bloc paramétré du site, soit par
    /// ses attributs (un numéro, et une surface ou un nom).</summary>
    private static (string Code, string Surface, ObjectId Block, string NomBloc) Etiquette(Transaction tr, BlockTableRecord ms, List<Point2d> contour, ProfilSite profil) {
        var (minX, maxX, minY, maxY) = (contour.Min(p => p.X), contour.Max(p => p.X), contour.Min(p => p.Y), contour.Max(p => p.Y));
        var nomVise = profil.Locaux?.BlocEtiquette ?? "";
        ObjectId dansLocal = ObjectId.Null; string nomDansLocal = "";
        foreach (ObjectId id in ms) {
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference b || b.AttributeCollection.Count == 0) continue;
            var pb = new Point2d(b.Position.X, b.Position.Y);
            if (pb.X < minX || pb.X > maxX || pb.Y < minY || pb.Y > maxY || !Geometrie.Contient(contour, pb)) continue;
            // Dynamic block references are named by their dynamic definition, so their anonymous
            // copies still match the profile's block name.
            var nom = ((BlockTableRecord)tr.GetObject(b.IsDynamicBlock ? b.DynamicBlockTableRecord : b.BlockTableRecord, OpenMode.ForRead)).Name;
            // When the profile names a label block, only that block or the tool's own block can be
            // the room's label.
            if (nomVise != "" && !nom.Equals(nomVise, StringComparison.OrdinalIgnoreCase) && !nom.Equals(BlocBellavel, StringComparison.OrdinalIgnoreCase)) continue;
            if (nomVise == "" && !nom.Equals(BlocBellavel, StringComparison.OrdinalIgnoreCase)) {
                // sans bloc reconnu du site : on reconnaît l'étiquette à ses attributs (un numéro et une surface), jamais à un bloc posé par hasard dans le local
                var tags = b.AttributeCollection.Cast<ObjectId>().Select(a => tr.GetObject(a, OpenMode.ForRead)).OfType<AttributeReference>().Select(a => a.Tag).ToList();
                if (!tags.Any(g => Regex.IsMatch(g, @"NUM|CODE|^ID|REF|^NO(?!M)|LOCAL|ROOM|PIECE", RegexOptions.IgnoreCase))
                    || !tags.Any(g => Regex.IsMatch(g, @"SURF|AREA|SUP|M2|NOM|NAME|DESIGN|LIBEL|USAGE|AFFECT", RegexOptions.IgnoreCase))) continue;
            }
            dansLocal = b.ObjectId; nomDansLocal = nom; break;
        }
        if (dansLocal.IsNull) return ("", "", ObjectId.Null, "");
        // Attribute values are trimmed and keyed case-insensitively, so profile tags match
        // regardless of case.
        var att = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId ar in ((BlockReference)tr.GetObject(dansLocal, OpenMode.ForRead)).AttributeCollection)
            if (tr.GetObject(ar, OpenMode.ForRead) is AttributeReference a) att[a.Tag] = a.TextString.Trim();
        string Champ(string tag) => tag != "" && att.TryGetValue(tag, out var v) ? v : "";
        var code = Champ(profil.Locaux?.AttributCode ?? "");
        // If the profile's code tag is missing or empty, the first non-empty attribute whose tag
        // looks like a number field is used instead; NOM is a name, not a number.
        if (code == "") code = att.FirstOrDefault(kv => Regex.IsMatch(kv.Key, @"NUM|CODE|ID|REF|NO(?!M)", RegexOptions.IgnoreCase) && kv.Value != "").Value ?? "";
        var surf = Champ(profil.Locaux?.AttributSurface ?? "");
        // The surface falls back to a tag that looks like an area field, or to any value shaped
        // like "12,5 m²" or "12 m2".
        if (surf == "") surf = att.FirstOrDefault(kv => Regex.IsMatch(kv.Key, @"SURF|AREA|SUP", RegexOptions.IgnoreCase) || Regex.IsMatch(kv.Value, @"^\s*\d+([.,]\d+)?\s*m[²2]\s*$")).Value ?? "";
        return (code, surf, dansLocal, nomDansLocal);
    }

    /// <summary>
    /// Reads the first number in the text, accepting a comma decimal. "12,50 m²" gives 12.5, and
    /// text without digits gives null.
    /// </summary>
    internal static double? Nombre(string texte) {
        var m = Regex.Match(texte ?? "", @"\d+(?:[.,]\d+)?");
        return m.Success && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
