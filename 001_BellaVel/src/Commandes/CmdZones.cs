/*
 * Backs the zone commands of the add-on: sorting drawing layers into zone types, creating a zone
 * polyline, checking rooms against zones, and writing zone values into room labels. Every command
 * first loads the site profile from a file next to the drawing and stops if it is missing or
 * unreadable. Read-only work (listing candidate layers, counting zones, preparing label changes)
 * runs in transactions that are always aborted. Only the final write runs under a document lock
 * and commits. When no screen is available, window dialogs are replaced by command-line prompts or
 * automatic choices, and results are written to the editor and appended to a report file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using NetTopologySuite.Operation.Union;
using NetTopologySuite.Simplify;
using BellaVel.Geo;
using BellaVel.Profil;
using BellaVel.Publication;
using BellaVel.Registre;
using BellaVel.Zones;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BellaVel.Commandes;

/// <summary>Zones fonctionnelles (pôle, UF, ZF, ZD…) : classement des calques, création de zones, écriture dans les étiquettes</summary>
public class CmdZones
{
    /// <summary>Couleur ACI des calques de zones, par code de type</summary>
    private static readonly Dictionary<string, short> Couleurs = new()
    {
        ["POLE"] = 1, ["SERVICE"] = 30, ["UF"] = 3, ["UA"] = 4,
        ["ZF"] = 6, ["ZD"] = 5, ["ZMS"] = 212, ["SECTEUR"] = 140,
    };

    /// <summary>Dernier type de zone créé, proposé par défaut</summary>
    private static string dernierCode = "";

    /// <summary>
    /// Treats the session as screenless when the CMDACTIVE system variable has its bit value 4 set,
    /// or when the host process is accoreconsole. Every command uses this test to choose between a
    /// window and prompts or automatic choices.
    /// </summary>
    internal static bool SansEcran()
        => (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE")) & 4) != 0
        || System.Diagnostics.Process.GetCurrentProcess().ProcessName
            .Equals("accoreconsole", StringComparison.OrdinalIgnoreCase);

    /// <summary>Profil du plan réel : refus net s'il n'y en a pas (le profil s'écrit depuis l'assistant)</summary>
    private static bool ChargerProfil(Editor ed, Database db, out string chemin, out ProfilSite? profil)
    {
        // The profile file sits next to the plan under a fixed suffix. Callers get false and must
        // stop; the message tells the operator which step to run first.
        chemin = CmdRegistre.Chemin(db, "_profil.json");
        profil = null;
        if (!File.Exists(chemin))
        {
            ed.WriteMessage("\nBellaVel : ce plan n'a pas encore de profil. Lancer d'abord « Assistant de profil ».");
            return false;
        }
        try
        {
            // A parse failure is reported with the path and message rather than thrown, so the
            // command ends quietly with profil left null.
            profil = ProfilSite.Charger(chemin);
            return true;
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nBellaVel : profil illisible ({chemin}). {ex.Message}");
            return false;
        }
    }

    /// <summary>Calques qui ne sont pas des zones : bâti, fond et axes de fond, locaux, étiquettes, contours de locaux</summary>
    internal static HashSet<string> CalquesExclus(ProfilSite profil)
    {
        // The comparison ignores case, so layer names from the profile match drawing layers
        // whatever their case; the two add-on layers are always excluded.
        var exclus = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { CmdLocal.Calque, CmdLocal.CalqueEtiquettes };
        exclus.UnionWith(profil.Bati.Calques);
        // Fond may be absent from the profile; an empty collection then adds nothing.
        exclus.UnionWith(profil.Fond?.Calques ?? []);
        exclus.UnionWith(profil.Fond?.CalquesAxes ?? []);
        if (!string.IsNullOrWhiteSpace(profil.Locaux.CalqueContours))
            exclus.Add(profil.Locaux.CalqueContours!);
        return exclus;
    }

    /// <summary>Polylignes fermées des calques de contours acceptés par le profil (locaux)</summary>
    internal static List<(string Handle, List<Point2d> Contour)> Locaux(Database db, Transaction tr,
        ProfilSite profil, double f)
    {
        // Rooms are read from the add-on's own room layer plus the contour layer the profile
        // names, if any.
        var calques = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { CmdLocal.Calque };
        if (!string.IsNullOrWhiteSpace(profil.Locaux.CalqueContours)) calques.Add(profil.Locaux.CalqueContours!);
        var res = new List<(string, List<Point2d>)>();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
        {
            // Only closed lightweight polylines on those layers count; open ones and other entity
            // types are skipped.
            if (tr.GetObject(id, OpenMode.ForRead) is not Polyline { Closed: true } pl || !calques.Contains(pl.Layer)) continue;
            // Coordinates are multiplied by f, so contours end up in the metre frame that zones
            // are read in and that areas are reported in.
            var c = Geometrie.Points(pl).Select(p => new Point2d(p.X * f, p.Y * f)).ToList();
            // The last point is dropped and contours with fewer than four points are skipped, so
            // every kept room has at least three vertices.
            if (c.Count >= 4) { c.RemoveAt(c.Count - 1); res.Add((pl.Handle.ToString(), c)); }
        }
        return res;
    }

    /// <summary>Contrôle en rapport : zones par type, locaux affectés ou pas, locaux à cheval ou surtout hors de leur zone</summary>
    internal static (List<string> Resume, List<(string Type, string Local, string Handle, string Constat)> Constats) Controler(
        Database db, ProfilSite profil)
    {
        List<string> resume = [];
        List<(string, string, string, string)> constats = [];
        // f converts drawing units to metres from the profile's unit; it is passed to both the
        // zone reader and the room reader so their geometries compare.
        double f = Geometrie.MetresParUnite(db, profil.Unite);
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            LecteurZones lu = new();
            // Nothing is written here; the transaction is aborted at the end.
            lu.Lire(db, tr, f, null);
            List<Zone> zones = lu.Zones(profil);
            var locaux = Locaux(db, tr, profil, f);
            // Grouping on the upper-case type merges zones whose type differs only in case. Each
            // group is checked on its own, so a room is tested once per type and can be counted in
            // several lines of the summary.
            foreach (IGrouping<string, Zone> parType in zones.GroupBy(z => z.Type.ToUpperInvariant()))
            {
                string nomType = LecteurZones.NomDuType(parType.Key, profil);
                int affectes = 0, mixtes = 0, horsZone = 0;
                foreach (var (handle, contour) in locaux)
                {
                    // Affecter.Local gives an empty zone when the room lies in none of this type's
                    // zones. Otherwise it gives the zone, plus a non-empty finding when the room
                    // straddles a boundary or lies mostly outside.
                    var aff = Affecter.Local(contour, parType);
                    string loc = $"local de {Geometrie.Aire(contour):0.#} m² (handle {handle})";
                    if (aff.Zone == "") { horsZone++; constats.Add((nomType, loc, handle, "hors de toute zone")); }
                    else { affectes++; if (aff.Constat != "") { mixtes++; constats.Add((nomType, loc, handle, aff.Constat)); } }
                }
                // Zones sharing a name are counted once. Only six names are listed: with eight
                // names, six appear followed by "…", and the "s" plural is added whenever there is
                // more than one.
                List<string> noms = [.. parType.Select(z => z.Nom).Distinct()];
                resume.Add($"{nomType} : {noms.Count} zone{(noms.Count > 1 ? "s" : "")} ({string.Join(", ", noms.Take(6))}{(noms.Count > 6 ? "…" : "")}) · {affectes} local(aux) affecté(s), {mixtes} à cheval ou surtout dehors, {horsZone} hors zone");
            }
            // With no classified zone at all, the summary holds only this hint, so callers never
            // print an empty report.
            if (resume.Count == 0) resume.Add("Aucune zone classée pour l'instant : choisir un type pour les calques de zones, ou créer des zones avec « Créer une zone ».");
            tr.Abort();
        }
        return (resume, constats);
    }

    /// <summary>Calques candidats du plan réel, avec proposition de type</summary>
    internal static List<CalqueCandidat> Candidats(Database db, ProfilSite profil)
    {
        double f = Geometrie.MetresParUnite(db, profil.Unite);
        using Transaction tr = db.TransactionManager.StartTransaction();
        LecteurZones lu = new();
        lu.Lire(db, tr, f, null);
        // Only the centre of each room is kept here; the reader uses those points to count the
        // rooms a candidate layer contains.
        var locaux = Locaux(db, tr, profil, f).Select(l => Geometrie.Centre(l.Contour)).ToList();
        // Excluded layers (building, background, rooms, labels) are never offered as zone
        // candidates.
        var candidats = lu.Candidats(profil, CalquesExclus(profil), locaux);
        tr.Abort();
        return candidats;
    }

    /// <summary>Applique un classement : génère les classes du profil, met à jour la liste et<br/>
    /// la sensibilité des types (null = calque ignoré). Un calque = une seule classe.</summary>
    internal static void Classer(ProfilSite profil, string calque, string? code, bool? sensible = null)
    {
        // Older profiles may have no zone rules yet; they are created on first use.
        profil.Zones ??= new ReglesZones();
        // The layer is first removed from every type and from the ignored list, which keeps the
        // rule that one layer belongs to exactly one class.
        foreach (TypeZone t in profil.Zones.Types) t.Calques.RemoveAll(c => c.Equals(calque, StringComparison.OrdinalIgnoreCase));
        profil.Zones.Ignores.RemoveAll(c => c.Equals(calque, StringComparison.OrdinalIgnoreCase));
        // null means "ignore this layer", whereas an empty code only clears its current class,
        // leaving it unclassified.
        if (code is null) { profil.Zones.Ignores.Add(calque); return; }
        if (code == "") return;
        TypeZone? type = profil.Zones.Types.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        if (type is null)
        {
            // An unknown code becomes a new type, seeded from the built-in catalogue when the code
            // is listed there. Otherwise the code serves as name, the group is "Général", there is
            // no parent and the type is not sensitive.
            Catalogue.Type? prevu = Catalogue.ParCode(code);
            type = new TypeZone { Code = code.ToUpperInvariant(), Nom = prevu?.Nom ?? code,
                Metier = prevu?.Metier ?? "Général", Parent = prevu?.Parent ?? "", Sensible = prevu?.Sensible ?? false };
            profil.Zones.Types.Add(type);
        }
        type.Calques.Add(calque);
        // The sensitivity flag is changed only when the caller passes one; an existing type keeps
        // its own flag otherwise.
        if (sensible is { } s) type.Sensible = s;
    }

    /// <summary>Classement des calques de zones : dans une fenêtre, ou automatique sans écran</summary>
    [CommandMethod("NC_ZONES", CommandFlags.Modal)]
    public void ClasserZones()
    {
        // The licence check runs before anything else; on failure the command simply returns.
        if (!Licence.Verifier()) return;
        try { ClasserZonesInterne(); }
        // ReSharper disable once GeneralCatchClauseSwallowsExceptions // commande AutoCAD : aucune exception ne doit remonter au noyau
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Document? doc = Application.DocumentManager.MdiActiveDocument;
            // Any failure is caught and printed with its full text, so no exception reaches the
            // host and the profile stays as saved before the error.
            doc?.Editor.WriteMessage("\nBellaVel : zones, erreur inattendue, rien n'est enregistré. " + ex);
        }
    }

    /// <summary>Invocation de l'outil sur le plan actif, fenêtre modeless non bloquante</summary>
    internal void ClasserZonesInterne()
    {
        Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        if (!ChargerProfil(ed, db, out string chemin, out ProfilSite? profil)) return;
        StringBuilder rapport = new();
        rapport.AppendLine($"=== BellaVel ZONES · {DateTime.Now:s} · {Path.GetFileName(db.Filename)}");
        // Without a screen the classification runs automatically and its report replaces the
        // window.
        if (SansEcran())
        {
            List<CalqueCandidat> candidats = Candidats(db, profil);
            foreach (CalqueCandidat c in candidats) rapport.AppendLine($"ZONES_CANDIDAT calque={c.Calque} deja={c.DejaType} propose={c.Propose}");
            // Automatic mode only classifies layers that have no type yet and for which a type is
            // proposed; layers already classified keep their type, and ignored layers stay ignored.
            foreach (CalqueCandidat c in candidats.Where(c => c.DejaType == "" && c.Propose != ""
                && profil.Zones?.Ignores.Contains(c.Calque, StringComparer.OrdinalIgnoreCase) != true))
            {
                Classer(profil, c.Calque, c.Propose);
                rapport.AppendLine($"ZONES_CLASSEMENT calque={c.Calque} type={c.Propose} zones={c.NbZones} locaux={c.NbLocauxContenus} noms={string.Join("|", c.Noms)}");
            }
            // The profile is saved before the check, so the file holds the new classification even
            // if the check fails.
            profil.Enregistrer(chemin);
            var (resume, constats) = Controler(db, profil);
            foreach (string l in resume) rapport.AppendLine("ZONES_TYPE " + l);
            foreach (var c in constats) rapport.AppendLine($"ZONES_CONSTAT {c.Type} · {c.Local} · {c.Constat}");
            ed.WriteMessage("\n" + rapport);
            // The same text goes to the command line and to the plan's report.
            CmdRegistre.EcrireRapport(doc, rapport.ToString());
            return;
        }
        // The window is modeless, so the command returns at once while the window stays open over
        // the drawing.
        OuvrirFenetre(doc, profil, chemin);
    }

    /// <summary>
    /// Keeping this call in its own non-inlined method means the window type is only loaded when a
    /// window actually opens, never on the screenless path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OuvrirFenetre(Autodesk.AutoCAD.ApplicationServices.Document doc, ProfilSite profil, string chemin)
        => Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(new FenetreZones(doc, profil, chemin));

    /// <summary>
    /// Creates one zone polyline with its label on the layer of its type, from selected rooms, an
    /// existing closed polyline or picked points.
    /// </summary>
    [CommandMethod("NC_ZONE", CommandFlags.Modal)]
    public void CreerZone()
    {
        if (!Licence.Verifier()) return;
        try { CreerZoneInterne(); }
        // ReSharper disable once GeneralCatchClauseSwallowsExceptions // commande AutoCAD : aucune exception ne doit remonter au noyau
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Document? doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage("\nBellaVel : création de zone, erreur inattendue, rien n'est créé. " + ex);
        }
    }

    internal void CreerZoneInterne()
    {
        Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        if (!ChargerProfil(ed, db, out string chemin, out ProfilSite? profil)) return;
        double f = Geometrie.MetresParUnite(db, profil.Unite);
        Dictionary<string, int> nbParType = new(StringComparer.OrdinalIgnoreCase);
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            LecteurZones lu = new();
            lu.Lire(db, tr, f, null);
            // Counting distinct names per type gives the next number for the proposed name: with
            // two UF zones, the proposal ends in 3.
            foreach (IGrouping<string, Zone> p in lu.Zones(profil).GroupBy(z => z.Type.ToUpperInvariant()))
                nbParType[p.Key] = p.Select(z => z.Nom).Distinct().Count();
            tr.Abort();
        }
        string code;
        string? nom;
        string mode;
        if (!SansEcran())
        {
            (string Code, string NomZone, string Mode)? fenetre = Dialogue(profil, nbParType, dernierCode);
            if (fenetre is null)
            {
                ed.WriteMessage("\nBellaVel : aucune zone créée.");
                return;
            }
            (code, nom, mode) = fenetre.Value;
        }
        else
        {
            // The prompt shows up to eight codes from the profile, or a fixed sample when the
            // profile has none yet.
            List<string> codes = [.. profil.Zones?.Types.Select(t => t.Code) ?? []];
            string libelles = string.Join(", ", (codes.Count > 0 ? codes : ["POLE", "SERVICE", "UF", "ZF", "SECTEUR"]).Take(8));
            PromptResult ps = ed.GetString(new PromptStringOptions($"\nType de zone (code : {libelles}… ; ? = liste) : ") { AllowSpaces = false });
            if (ps.Status != PromptStatus.OK) return;
            code = (ps.StringResult ?? "").Trim().ToUpperInvariant();
            // "?" or an empty answer lists the catalogue grouped by domain, then asks once more.
            if (code is "?" or "")
            {
                foreach (string g in Catalogue.Metiers)
                    ed.WriteMessage($"\n  {g} : {string.Join(", ", Catalogue.Types.Where(t => t.Metier == g).Select(t => t.Code + " (" + t.Nom + ")"))}");
                ps = ed.GetString(new PromptStringOptions("\nType de zone (code) : ") { AllowSpaces = false });
                if (ps.Status != PromptStatus.OK) return;
                code = (ps.StringResult ?? "").Trim().ToUpperInvariant();
            }
            PromptKeywordOptions mk = new("\nContour de la zone [Locaux/Polyligne/Dessiner] <Locaux> : ");
            mk.Keywords.Add("Locaux"); mk.Keywords.Add("Polyligne"); mk.Keywords.Add("Dessiner"); mk.Keywords.Default = "Locaux";
            mk.AllowNone = true; mk.AppendKeywordsToMessage = false;
            PromptResult pm = ed.GetKeywords(mk);
            // Pressing Enter returns None and selects the default keyword; any other status (such
            // as cancel) ends the command.
            if (pm.Status is not (PromptStatus.OK or PromptStatus.None)) return;
            // In screenless mode the zone name is asked later, after the contour, so its proposal
            // can use the type label.
            nom = null;
            mode = pm.Status == PromptStatus.None ? "Locaux" : pm.StringResult!;
        }
        // The code must be 1 to 30 upper-case letters, digits or underscores, because it becomes
        // part of a layer name.
        if (code == "" || !Regex.IsMatch(code, @"^[A-Z0-9_]{1,30}$"))
        {
            ed.WriteMessage("\nBellaVel : code de type invalide (lettres, chiffres, _).");
            return;
        }
        string libelle = LecteurZones.NomDuType(code, profil);
        // The type is remembered for the next call even if the contour step is later cancelled.
        dernierCode = code;
        List<Point2d>? contour = null;
        // Each source returns vertices in drawing units without repeating the first point;
        // DepuisLocaux converts back from metres itself.
        if (mode == "Locaux") contour = DepuisLocaux(ed, db, profil, f);
        else if (mode == "Polyligne") contour = DepuisPolyligne(ed, db);
        else contour = Dessiner(ed);
        // Fewer than three vertices cannot form a surface, so nothing is created.
        if (contour is null || contour.Count < 3)
        {
            ed.WriteMessage("\nBellaVel : pas de contour, aucune zone créée.");
            return;
        }
        if (nom is null)
        {
            string propose = $"{libelle} {(nbParType.TryGetValue(code, out int n) ? n : 0) + 1}";
            PromptResult pn = ed.GetString(new PromptStringOptions($"\nNom de la zone <{propose}> : ") { AllowSpaces = true, DefaultValue = propose, UseDefaultValue = true });
            if (pn.Status != PromptStatus.OK) return;
            nom = (pn.StringResult ?? "").Trim();
            // An empty answer falls back to the proposed name, such as the type label followed by
            // 3.
            if (nom == "") nom = propose;
        }
        // The area is computed on a copy scaled to metres; the contour itself stays in drawing
        // units for the polyline.
        double aireM2 = Geometrie.Aire(contour.Select(p => new Point2d(p.X * f, p.Y * f)).ToList());
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The layer is looked up or created inside the same transaction as the entities, so a
            // failure leaves no layer behind either.
            ObjectId couche = Calque(db, tr, code);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            Polyline zonePl = new();
            for (int i = 0; i < contour.Count; i++) zonePl.AddVertexAt(i, contour[i], 0, 0, 0);
            zonePl.Closed = true;
            zonePl.SetDatabaseDefaults(db);
            zonePl.LayerId = couche;
            ms.AppendEntity(zonePl);
            tr.AddNewlyCreatedDBObject(zonePl, true);
            // The type, name and creation time are stored in an xrecord in the polyline's
            // extension dictionary, which is how the entity is later recognised as a zone.
            zonePl.CreateExtensionDictionary();
            var ext = (DBDictionary)tr.GetObject(zonePl.ExtensionDictionary, OpenMode.ForWrite);
            Enregistrement rz = new();
            rz["type"] = code;
            rz["nom"] = nom;
            rz["cree"] = DateTime.Now.ToString("s");
            Stockage.EcrireXrecord(tr, ext, "BELLAVEL_ZONE", rz);
            // libellé au cœur de la surface, sur le calque de la zone
            var cœur = LecteurZones.Polygone(contour).InteriorPoint;
            // Text height is one fifteenth of the square root of the area, kept between 0.3 and 2
            // metres, then divided by f into drawing units. For 400 m²: 20/15 ≈ 1.33 m, which is
            // about 1333 units in a millimetre drawing. For 9 m²: 0.2 m is raised to 0.3 m.
            double hauteur = Math.Max(0.3, Math.Min(2.0, Math.Sqrt(aireM2) / 15.0)) / f;
            MText etiquette = new()
            {
                Contents = nom,
                TextHeight = hauteur,
                Location = new Point3d(cœur.X, cœur.Y, 0),
                Attachment = AttachmentPoint.MiddleCenter,
            };
            etiquette.SetDatabaseDefaults(db);
            etiquette.LayerId = couche;
            ms.AppendEntity(etiquette);
            tr.AddNewlyCreatedDBObject(etiquette, true);
            // The polyline, its record, the label and any new layer are committed together.
            tr.Commit();
        }
        // The invariant culture keeps a dot as the decimal separator in the report line, whatever
        // the system locale.
        string rapport = string.Format(CultureInfo.InvariantCulture, "ZONE creee type={0} nom={1} aire={2:0.##} mode={3}", code, nom, aireM2, mode);
        ed.WriteMessage($"\nBellaVel : zone « {nom} » ({libelle}) créée, {aireM2:0.#} m², sur le calque BELLAVEL_ZONES_{code}. Elle sera lue à la prochaine génération de la page.");
        // Failing to append to the report file is ignored; the zone already exists in the drawing.
        try { File.AppendAllText(CmdRegistre.Chemin(db, "_bellavel_rapport.txt"), rapport + Environment.NewLine, new UTF8Encoding(false)); } catch { }
    }

    /// <summary>Écrit les zones dans les étiquettes des locaux, après validation dans une fenêtre (hors mode sans écran)</summary>
    [CommandMethod("NC_ZONES_ETIQUETTES", CommandFlags.Modal)]
    public void EcrireEtiquettes()
    {
        if (!Licence.Verifier()) return;
        try { EcrireEtiquettesInterne(); }
        // ReSharper disable once GeneralCatchClauseSwallowsExceptions // commande AutoCAD : aucune exception ne doit remonter au noyau
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Document? doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage("\nBellaVel : écriture des zones, erreur inattendue, rien n'est écrit. " + ex);
        }
    }

    internal void EcrireEtiquettesInterne()
    {
        Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        if (!ChargerProfil(ed, db, out string chemin, out ProfilSite? profil)) return;
        EcritureEtiquettes? plan;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The plan of label changes is computed without writing anything, and the transaction
            // is aborted.
            plan = EcritureEtiquettes.Preparer(db, tr, profil, null);
            tr.Abort();
        }
        // No zone type at all means there is nothing to write.
        if (plan.Types == 0)
        {
            ed.WriteMessage("\nBellaVel : aucune zone classée ni créée dans ce plan : lancer d'abord « Classer les zones » ou « Créer une zone ».");
            return;
        }
        if (!SansEcran())
        {
            // In the window the operator can decide on each conflict; the edited plan comes back,
            // or null on cancel.
            plan = DialogueEtiquettes(db, profil, plan);
            if (plan is null)
            {
                ed.WriteMessage("\nBellaVel : rien n'est écrit.");
                return;
            }
        }
        StringBuilder rapport = new();
        rapport.AppendLine($"=== BellaVel ZONES DANS LES ÉTIQUETTES · {DateTime.Now:s} · {Path.GetFileName(db.Filename)}");
        // Every conflict between a label's current value and the computed one is logged, whether
        // or not it was replaced.
        foreach (EcritureEtiquettes.Changement c in plan.Changements.Where(c => c.Conflit))
            rapport.AppendLine($"ETIQUETTE_CONFLIT local={c.Local} attribut={c.Tag} actuelle={c.Ancien} calculee={c.Nouveau} remplacee={(c.Retenu ? "oui" : "non")}");
        int ecrits = 0, ajoutes = 0;
        // The document is locked and a transaction opened only when at least one change is kept;
        // otherwise both counts stay zero.
        if (plan.Changements.Any(c => c.Retenu))
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                (ecrits, ajoutes) = plan.Ecrire(db, tr);
                // The write is a single committed transaction, which is why one undo reverts it;
                // the drawing file itself is not saved.
                tr.Commit();
            }
        rapport.AppendLine($"ETIQUETTES_ZONES ecrits={ecrits} attributs_ajoutes={ajoutes} identiques={plan.Identiques} conflits={plan.Changements.Count(c => c.Conflit)} conflits_remplaces={plan.Changements.Count(c => c.Conflit && c.Retenu)} sans_etiquette={plan.SansEtiquette} locaux={plan.Locaux} types={plan.Types}");
        ed.WriteMessage($"\nBellaVel : {ecrits} valeur(s) de zone écrite(s) dans les étiquettes ({ajoutes} attribut(s) invisible(s) ajouté(s) aux étiquettes BellaVel), {plan.Identiques} déjà à jour, {plan.SansEtiquette} local(aux) sans étiquette. Annulable par U. Le DWG n'est pas enregistré.");
        // The report is appended with UTF-8 without a byte-order mark; a write failure is ignored
        // once the labels are written.
        try { File.AppendAllText(CmdRegistre.Chemin(db, "_bellavel_rapport.txt"), rapport.ToString(), new UTF8Encoding(false)); } catch { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static EcritureEtiquettes? DialogueEtiquettes(Database db, ProfilSite profil, EcritureEtiquettes plan)
    {
        using FenetreEcritureZones f = new(db, profil, plan);
        // Only OK returns the plan as edited in the window; closing it any other way returns null
        // and nothing is written.
        return Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f) == DialogResult.OK ? f.Plan : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (string Code, string NomZone, string Mode)? Dialogue(ProfilSite profil,
        Dictionary<string, int> nbParType, string dernier)
    {
        using FenetreZone f = new(profil, nbParType, dernier);
        // OK with an empty type code counts as cancel, so callers receive either a full choice or
        // null.
        return Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f) == DialogResult.OK && f.Code != "" ? (f.Code, f.NomZone, f.Mode) : null;
    }

    /// <summary>Calque BELLAVEL_ZONES_ suivi du code, créé au besoin avec la couleur ACI du type</summary>
    private static ObjectId Calque(Database db, Transaction tr, string code)
    {
        string nom = "BELLAVEL_ZONES_" + code;
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is reused as it is; its colour is not changed.
        if (table.Has(nom)) return table[nom];
        table.UpgradeOpen();
        LayerTableRecord rec = new()
        {
            Name = nom,
            Color = Color.FromColorIndex(ColorMethod.ByAci, Couleurs.TryGetValue(code, out short ci) ? ci : (short)(10 + Math.Abs(code.GetHashCode()) % 200)),
            LineWeight = LineWeight.LineWeight035,
        };
        ObjectId id = table.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    private static List<Point2d>? DepuisLocaux(Editor ed, Database db, ProfilSite profil, double f)
    {
        List<string> calques = [CmdLocal.Calque];
        if (!string.IsNullOrWhiteSpace(profil.Locaux.CalqueContours)) calques.Add(profil.Locaux.CalqueContours!);
        SelectionFilter filtre = new(
        [
            new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
            new TypedValue((int)DxfCode.LayerName, string.Join(",", calques.Select(c => Regex.Replace(c, @"([#@.*?~\[\]\-,`])", "`$1")))),
        ]);
        ed.WriteMessage($"\nSélectionner les locaux de la zone (contours sur {string.Join(" ou ", calques)}), puis Entrée.");
        PromptSelectionResult ps = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nLocaux de la zone : " }, filtre);
        if (ps.Status != PromptStatus.OK) return null;
        List<NetTopologySuite.Geometries.Geometry> parties = [];
        // Each room is grown by 0.35 m, the union taken, then shrunk by the same amount. A wall
        // gap up to 0.7 m between neighbouring rooms is thus filled while the outer edge returns
        // to its place.
        const double coussin = 0.35;    // dilatation puis érosion : referme les murs
                                        // jusqu'à ~0,7 m entre locaux contigus
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in ps.Value.GetObjectIds())
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Polyline { Closed: true } pl) continue;
                // Contours are converted to metres, so the buffer distances above are in metres
                // whatever the drawing unit.
                var c = Geometrie.Points(pl).Select(p => new Point2d(p.X * f, p.Y * f)).ToList();
                if (c.Count >= 4) { c.RemoveAt(c.Count - 1); parties.Add(LecteurZones.Polygone(c).Buffer(coussin)); }
            }
            tr.Abort();
        }
        if (parties.Count == 0) return null;
        // The cascaded union merges the grown rooms in one pass; the negative buffer then removes
        // the growth.
        var union = CascadedPolygonUnion.Union(parties).Buffer(-coussin);
        // Simplifying at 2 cm drops vertices left by the buffers while keeping the shape valid.
        union = NetTopologySuite.Simplify.TopologyPreservingSimplifier.Simplify(union, 0.02);
        // Anything other than one or several polygons, such as an empty result, yields no contour.
        if (union is not NetTopologySuite.Geometries.Polygon polygone)
        {
            // plusieurs groupes : on poursuit avec le plus grand, et on le signale à l'opérateur
            if (union is NetTopologySuite.Geometries.MultiPolygon multi)
                polygone = multi.Geometries.OfType<NetTopologySuite.Geometries.Polygon>().OrderByDescending(x => x.Area).FirstOrDefault()!;
            else return null;
        }
        if (polygone is null) return null;
        // The operator is told when rooms formed separate groups, because only the largest becomes
        // the zone.
        if (union is NetTopologySuite.Geometries.MultiPolygon mp && mp.NumGeometries > 1)
            ed.WriteMessage($"\nBellaVel : les locaux choisis forment {mp.NumGeometries} groupes séparés ; seul le plus grand devient la zone (en créer une autre pour le reste).");
        // Only the outer ring is used, so holes in the union are not part of the zone.
        // NetTopologySuite rings repeat the first coordinate at the end, hence the last one is
        // dropped before dividing by f back into drawing units.
        var anneau = polygone.ExteriorRing.Coordinates;
        return anneau.Take(anneau.Length - 1).Select(c => new Point2d(c.X / f, c.Y / f)).ToList();
    }

    private static List<Point2d>? DepuisPolyligne(Editor ed, Database db)
    {
        PromptEntityOptions peo = new("\nPolyligne fermée à copier comme zone : ");
        peo.SetRejectMessage("\nUne polyligne, s'il vous plaît.");
        // Only lightweight polylines can be picked; the flag also excludes derived classes.
        peo.AddAllowedClass(typeof(Polyline), false);
        PromptEntityResult r = ed.GetEntity(peo);
        if (r.Status != PromptStatus.OK) return null;
        using Transaction tr = db.TransactionManager.StartTransaction();
        var pl = (Polyline)tr.GetObject(r.ObjectId, OpenMode.ForRead);
        if (!pl.Closed) { ed.WriteMessage("\nBellaVel : cette polyligne n'est pas fermée."); tr.Abort(); return null; }
        var c = Geometrie.Points(pl);
        // The last point is dropped only when more than three remain, so a contour of three stays
        // intact.
        if (c.Count > 3) c.RemoveAt(c.Count - 1);
        tr.Abort();
        // Points stay in drawing units, matching what the caller expects for the new polyline.
        return c;
    }

    private static List<Point2d>? Dessiner(Editor ed)
    {
        List<Point2d> c = [];
        PromptPointResult ppr = ed.GetPoint("\nPremier point de la zone : ");
        if (ppr.Status != PromptStatus.OK) return null;
        c.Add(new Point2d(ppr.Value.X, ppr.Value.Y));
        Point3d dernier = ppr.Value;
        for (; ;)
        {
            // Each point is asked with a rubber band from the previous one; Enter closes the zone
            // only once three points exist.
            PromptPointOptions ppo = new(c.Count < 3 ? "\nPoint suivant : " : "\nPoint suivant (Entrée pour fermer la zone) : ")
            { UseBasePoint = true };
            ppo.BasePoint = dernier;
            ppo.AllowNone = c.Count >= 3;
            PromptPointResult nxt = ed.GetPoint(ppo);
            if (nxt.Status == PromptStatus.None) break;
            // Cancelling with three points or more keeps the zone drawn so far; with fewer,
            // nothing is returned.
            if (nxt.Status != PromptStatus.OK) return c.Count >= 3 ? c : null;
            // Only X and Y are kept, so the zone lies flat whatever the elevation of the picked
            // points.
            c.Add(new Point2d(nxt.Value.X, nxt.Value.Y));
            dernier = nxt.Value;
        }
        return c;
    }

    /// <summary>Zoom sur l'objet dont le handle est donné, cadré sur trois fois son étendue, puis sélection de l'objet</summary>
    internal static void ZoomerSur(Autodesk.AutoCAD.ApplicationServices.Document doc, string handle)
    {
        try
        {
            Database db = doc.Database;
            // The handle is read as hexadecimal text, the form in which the reports and findings
            // show it.
            ObjectId oid = db.GetObjectId(false, new Handle(long.Parse(handle, NumberStyles.HexNumber)), 0);
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ext = ((Entity)tr.GetObject(oid, OpenMode.ForRead)).GeometricExtents;
                // Each side is at least one drawing unit before tripling, so a point-like object
                // still gets a visible frame.
                double w = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, 1) * 3.0, h = Math.Max(ext.MaxPoint.Y - ext.MinPoint.Y, 1) * 3.0;
                var v = doc.Editor.GetCurrentView();
                v.CenterPoint = new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
                double ratio = v.Width / Math.Max(v.Height, 1e-9);
                // The wider side decides and the other follows the view's ratio. With an object 10
                // by 2 and a view ratio of 1.5, the frame 30 by 6 has ratio 5, so the view becomes
                // 30 wide and 20 high.
                if (w / h > ratio) { v.Width = w; v.Height = w / ratio; } else { v.Height = h; v.Width = h * ratio; }
                doc.Editor.SetCurrentView(v);
                // The object is left selected so the operator sees which one is meant.
                doc.Editor.SetImpliedSelection([oid]);
                tr.Commit();
            }
        }
        // ReSharper disable once GeneralCatchClauseSwallowsExceptions // outil d'interface : l'échec du zoom ne doit rien casser du dessin
        catch { }
    }
}
