/*
 * The equipment register behind the licence gate: NCREG_ANALYSE, NCREG_CONTROLE, NCREG_COPIES and
 * NCREG_EXPORT from a script on a small plan (registre.dwg: two EXTINCTEUR inserts E1 (handle F) and
 * E2 (handle 11), one RIA (13), one CARTOUCHE (14)); then the rules they rest on: moves, copies
 * (made as AutoCAD's COPY does, extension dictionary included) and erased objects found from one
 * run to the next, the register kept through save and reopen, copies settled each way, and a
 * register of a newer format left untouched.
 */
using System.Text.Json.Nodes;
using Acad;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BellaVel.Commandes;
using BellaVel.Profil;
using BellaVel.Registre;
using Xunit;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BellaVel.Tests;

/// <summary>
/// The tests look at the register through command output, the report, the register dictionaries
/// read back with Stockage, and the saved drawing text.
/// </summary>
public class RegistreTests
{
    /// <summary>
    /// Read afresh on each use, because Rouvrir replaces the active document.
    /// </summary>
    private static Document Doc => Core.DocumentManager.MdiActiveDocument;

    private static void Lancer(Action commande, params string[] reponses) { Hote.Saisir(reponses); commande(); }

    /// <summary>QSAVE, puis le dessin rouvert, changé d'abord dans son fichier si demandé.</summary>
    private static void Rouvrir(Action<JsonObject> changer)
    {
        string chemin = Doc.Database.Filename;
        // The saved drawing is JSON text here; it is parsed, changed and written back before being
        // reopened.
        Doc.Database.Enregistrer(chemin);
        var j = JsonNode.Parse(File.ReadAllText(chemin))!.AsObject();
        changer(j);
        File.WriteAllText(chemin, j.ToJsonString());
        Hote.Ouvrir(chemin);
    }

    /// <summary>Copie d'une insertion avec son dictionnaire d'extension, comme COPY : le fichier lui donne un nouveau handle.</summary>
    private static Action<JsonObject> Copier(string handle) => j =>
    {
        var entites = j["entities"]!.AsArray();
        var copie = entites.First(n => (string)n!["handle"] == handle)!.DeepClone();
        copie["position"] = new JsonArray(9, 9);
        entites.Add(copie);
    };

    private static void Modifier(string handle, Action<BlockReference> action)
    {
        var db = Doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        // Handles are hexadecimal strings: "11" gives 17.
        action((BlockReference)tr.GetObject(db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0), OpenMode.ForWrite));
        tr.Commit();
    }

    private static Dictionary<string, Enregistrement> Fiches(string section)
    {
        var db = Doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        // The register is found under the root dictionary held in the named objects dictionary,
        // then under the requested section; each record is read through string keys such as "bloc"
        // or "etat".
        var racine = Stockage.Dictionnaire(tr, db.NamedObjectsDictionaryId, Schema.Racine, false);
        return Stockage.Tout(tr, Stockage.Dictionnaire(tr, racine.ObjectId, section, false));
    }

    /// <summary>Le dessin tel que QSAVE l'écrit.</summary>
    private static string Dessin()
    {
        // Saving first puts any change held in memory into the file, so two calls compare the
        // whole drawing.
        Doc.Database.Enregistrer(Doc.Database.Filename);
        return File.ReadAllText(Doc.Database.Filename);
    }

    [Fact]
    public void AnalyseSuitLesBlocsDePasseEnPasse()
    {
        using var e = new Essai("registre.dwg");
        // Only the listed blocks are tracked, so CARTOUCHE never appears.
        Lancer(CmdRegistre.Analyser, "EXTINCTEUR,RIA");
        Assert.Contains("BILAN nouveaux=3 retrouves=0", e.Sortie);
        Assert.Contains("NOUVEAU EXTINCTEUR handle 11 repère E2", e.Sortie);
        Assert.Contains("NOUVEAU RIA handle 13", e.Sortie);
        Assert.Contains("=== BellaVel REGISTRE ANALYSE", File.ReadAllText(e.Fichier("_bellavel_rapport.txt")));

        // Enregistré puis rouvert avec une copie de E1 ; E2 déplacé, le RIA effacé.
        Rouvrir(Copier("F"));
        Modifier("11", b => b.Position = new Point3d(6, 2, 0));
        Modifier("13", b => b.Erase());
        Lancer(CmdRegistre.Analyser, "EXTINCTEUR,RIA");
        // One found in place (E1), one moved (E2), one copy and one missing (the RIA).
        Assert.Contains("BILAN nouveaux=0 retrouves=1 deplaces=1 rattaches=0 copies=1 etrangeres=0 manquantes=1 ", e.Sortie);
        Assert.Contains("DEPLACE EXTINCTEUR handle 11 repère E2 de (5 ; 1)", e.Sortie);
        Assert.Matches("COPIE EXTINCTEUR handle [0-9A-F]+ repère E1", e.Sortie);
        Assert.Contains("MANQUANTE RIA handle 13 (equipement ", e.Sortie);

        // La copie reste en attente ; la disparition n'est signalée qu'une fois, la fiche est gardée.
        Lancer(CmdRegistre.Analyser, "EXTINCTEUR,RIA");
        // E1 and E2 are both found at their current places; the copy is still pending, and the
        // missing RIA is not reported again.
        Assert.Contains("BILAN nouveaux=0 retrouves=2 deplaces=0 rattaches=0 copies=1 etrangeres=0 manquantes=0 ", e.Sortie);
        Assert.Equal("manquante", Fiches(Schema.Representations).Values.Single(r => r["bloc"] == "RIA")["etat"]);
        // The stored position follows the move: x is now 6.
        Assert.Equal("6", Fiches(Schema.Representations).Values.Single(r => r["handle"] == "11")["x"]);
    }

    [Fact]
    public void ControleSelonLeProfilSansRienEcrire()
    {
        using var e = new Essai("registre.dwg");
        Lancer(CmdRegistre.Analyser, "EXTINCTEUR,RIA");
        Modifier("11", b => b.Position = new Point3d(6, 2, 0));
        // The profile names RIA "Robinet incendie"; the output below uses that name.
        new ProfilSite { Equipements = { new RegleEquipement { Bloc = "RIA", Type = "Robinet incendie" } } }.Enregistrer(e.Fichier("_profil.json"));
        string avant = Dessin();
        CmdRegistre.Controler();
        Assert.Contains("REGISTRE CONTROLE · ", e.Sortie);
        // e.Fichier puts the plan's base name before the suffix, so "_profil.json" becomes
        // registre_profil.json.
        Assert.Contains(" · profil registre_profil.json", e.Sortie);
        Assert.Contains("RETROUVE Robinet incendie handle 13", e.Sortie);
        Assert.Contains("DEPLACE EXTINCTEUR handle 11 repère E2 de (5 ; 1)", e.Sortie);
        Assert.DoesNotContain("CARTOUCHE", e.Sortie);
        // The check reports the move of E2 but leaves the drawing unchanged.
        Assert.Equal(avant, Dessin());
    }

    [Fact]
    public void AnalyseApresLaPageSansDivergence()
    {
        using var e = PageTests.Plan();
        // The page is generated first; the analysis that follows must find no divergence with it.
        Assert.NotNull(CmdParcours.GenererPage(e.Doc, e.Fichier("_profil.json"), out _));
        Lancer(CmdRegistre.Analyser, "EXTINCTEUR,CAMERA");
        Assert.DoesNotContain("DIVERGENCE", e.Sortie);
    }

    [Fact]
    public void CopiesTrancheesDansLesDeuxSens()
    {
        using var e = new Essai("registre.dwg");
        Lancer(CmdRegistre.Analyser, "EXTINCTEUR,RIA");
        Rouvrir(Copier("F"));
        Lancer(CmdRegistre.TrancherCopies, "Nouvel");
        Assert.Matches("RESOLUE EXTINCTEUR handle [0-9A-F]+ repère E1 -> nouvelle entité", e.Sortie);
        // "Nouvel" makes the copy a new equipment: 3 + 1 = 4 of each.
        Assert.Equal((4, 4), (Fiches(Schema.Equipements).Count, Fiches(Schema.Representations).Count));

        Rouvrir(Copier("11"));
        Lancer(CmdRegistre.TrancherCopies, "Representation");
        Assert.Matches("RESOLUE EXTINCTEUR handle [0-9A-F]+ repère E2 -> représentation supplémentaire de ", e.Sortie);
        var reps = Fiches(Schema.Representations).Values;
        string e2 = reps.Single(r => r["handle"] == "11")["entity_id"];
        // "Representation" adds a fifth representation but no equipment; two representations now
        // share E2's entity_id.
        Assert.Equal((4, 5, 2), (Fiches(Schema.Equipements).Count, reps.Count, reps.Count(r => r["entity_id"] == e2)));

        CmdRegistre.TrancherCopies();
        Assert.Contains("aucune copie en attente, rien n'est modifié", e.Sortie);
    }

    [Fact]
    public void ExportDuRegistreACoteDuPlan()
    {
        using var e = new Essai("registre.dwg");
        CmdRegistre.Exporter();
        // Before any analysis there is no register, so no file is written.
        Assert.Contains("ce dessin n'a pas de registre, rien n'est exporté", e.Sortie);
        Assert.False(File.Exists(e.Fichier("_registre.json")));

        Lancer(CmdRegistre.Analyser, "EXTINCTEUR,RIA");
        CmdRegistre.Exporter();
        Assert.Contains("EXPORT equipements=3 locaux=0 representations=3", e.Sortie);
        var j = JsonNode.Parse(File.ReadAllText(e.Fichier("_registre.json")))!;
        Assert.Equal(("1", "SITE"), ((string)j["META"]!["schema_version"], (string)j["META"]!["site_id"]));
        // Sorted type and repere pairs; the RIA has an empty repere, hence "RIA ".
        Assert.Equal(new[] { "EXTINCTEUR E1", "EXTINCTEUR E2", "RIA " },
            j["EQUIPEMENTS"]!.AsObject().Select(x => $"{x.Value!["type"]} {x.Value["repere"]}").OrderBy(x => x));
        var rep = j["REPRESENTATIONS"]!.AsObject().Select(x => x.Value!).Single(r => (string)r["handle"] == "11");
        Assert.Equal("EXTINCTEUR 5 1 REPERE=E2 presente", $"{rep["bloc"]} {rep["x"]} {rep["y"]} {rep["attributs_lus"]} {rep["etat"]}");
    }

    [Fact]
    public void RegistreDUnFormatPlusRecentLaisseIntact()
    {
        using var e = new Essai("registre.dwg");
        Lancer(CmdRegistre.Analyser, "EXTINCTEUR,RIA");
        using (var tr = Doc.Database.TransactionManager.StartTransaction())
        {
            var racine = Stockage.Dictionnaire(tr, Doc.Database.NamedObjectsDictionaryId, Schema.Racine, false);
            var meta = Stockage.LireXrecord(tr, racine, Schema.Meta);
            // Only the version in META changes, to a newer format than "1".
            meta[Schema.SchemaVersion] = "2";
            Stockage.EcrireXrecord(tr, racine, Schema.Meta, meta);
            tr.Commit();
        }
        // Moving E2 gives the analysis something it would write, so an unchanged drawing proves
        // that the run stopped.
        Modifier("11", b => b.Position = new Point3d(6, 2, 0));
        string avant = Dessin();
        Lancer(CmdRegistre.Analyser, "EXTINCTEUR,RIA");
        Assert.Contains("analyse interrompue, le dessin n'est pas modifié. Registre au format 2", e.Sortie);
        Assert.Equal(avant, Dessin());
    }
}
