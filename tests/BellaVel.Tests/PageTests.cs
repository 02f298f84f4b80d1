/*
 * NC_PARCOURS behind the licence check, on parcours.dwg (rooms with labels, extinguishers and
 * cameras, walls, background, axes with bubbles, a sensitive layer, a room named as sensitive,
 * zones of a plain and of a sensitive type, an xref) with a profile written by NC_PROFIL's core and
 * reviewed by NC_SENSIBLE's: the page, the report and the register; then the page's rules.
 */
using Acad;
using BellaVel.Commandes;
using BellaVel.Page;
using BellaVel.Profil;
using BellaVel.Registre;
using Xunit;

namespace BellaVel.Tests;

public class PageTests
{
    /// <summary>Le plan d'essai, son profil (NC_PROFIL en ligne de commande) et ses éléments sensibles revus.</summary>
    internal static Essai Plan()
    {
        var e = new Essai("parcours.dwg", true, "m", "", "", "");
        new CmdProfil().Executer();
        CmdSensible.Revoir(e.Doc, e.Fichier("_profil.json"), forcer: true);
        return e;
    }

    private static Generateur Generer(Essai e)
    {
        var profil = ProfilSite.Charger(e.Fichier("_profil.json"));
        var analyse = new Analyse(profil, true, true, ResolutionCopies.Laisser);
        var g = new Generateur(profil, analyse);
        var db = e.Doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        analyse.Executer(db, tr);
        g.Generer(db, tr, e.Fichier("_bellavel.html"));
        return g;
    }

    [Fact]
    public void ParcoursEcritLaPageLeRapportEtLeRegistre()
    {
        using var e = Plan();
        Hote.Saisir("");
        string profil = CmdParcours.ChoisirProfil(e.Doc.Editor, e.Doc.Database, false);
        Assert.Equal(e.Fichier("_profil.json"), profil);
        string html = File.ReadAllText(CmdParcours.GenererPage(e.Doc, profil, out string erreur));
        Assert.Equal("", erreur);
        foreach (var t in new[] { "<svg", "A101", "Salle de réunion", "Extincteur EXT-04", "Cardiologie", "id=\"donnees\">{\"site\"" })
            Assert.Contains(t, html);
        Assert.Contains("PAGE locaux=7 locaux_sans_code=2 equipements=5", File.ReadAllText(e.Fichier("_bellavel_rapport.txt")));
        Assert.StartsWith("{\"vb\":[", CmdParcours.DerniereVignette);
        // Deux nombres collés ou un point seul : le tracé est sauté, la vignette se fait.
        Assert.Equal("{\"vb\":[0,0,10,10],\"b\":\"M0 0L5 5\",\"l\":\"\"}", Vignette.Construire("M1.2.3 4 M. 1 M0 0 L5 5", [], [0, 0, 10, 10]));
        CmdParcours.GenererPage(e.Doc, profil, out _);
        Assert.Contains("BILAN nouveaux=0 retrouves=15", e.Sortie);
    }

    [Fact]
    public void RienDeSensibleDansLaPageNiDansSesDonnees()
    {
        using var e = Plan();
        var p = ProfilSite.Charger(e.Fichier("_profil.json"));
        p.Bati.Calques.Add("VIDEO_SURV");   // sans la règle, sa ligne serait dessinée
        p.Enregistrer(e.Fichier("_profil.json"));
        var g = Generer(e);
        Assert.Equal((1, 3, 1, 1), (g.NbExclusTraits, g.NbExclusEquipements, g.NbLocauxMasques, g.NbZonesExclues));
        Assert.Contains("Accueil", g.Json);
        foreach (var texte in new[] { File.ReadAllText(e.Fichier("_bellavel.html")), g.Json, g.VignetteJson })
            foreach (var mot in new[] { "VIDEO", "CAM", "Sûreté", "ZAC", "L15 -1" })
                Assert.DoesNotContain(mot, texte, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void EquipementsRattachesAConfirmerOuHorsLocalEtLocauxParZone()
    {
        using var e = Plan();
        var g = Generer(e);
        Assert.Equal((5, 3, 1, 1), (g.NbEquipements, g.NbRattaches, g.NbAConfirmer, g.NbHorsLocal));
        Assert.Contains("\"repere\":\"EXT-04\",\"local\":\"Stock\"", g.Json);
        Assert.Equal((7, 2, 1), (g.NbLocaux, g.NbLocauxSansCode, g.NbEcarts));
        Assert.Equal((1, 2, 3, 1), (g.NbTypesZones, g.NbZones, g.NbLocauxNonAffectes, g.NbLocauxACheval));
        Assert.Equal(2, g.Avertissements.Count(a => a.Contains("xref") || a.Contains("sans étiquette")));
    }

    [Fact]
    public void SansProfilOuSansPageRienNEstFait()
    {
        using var e = new Essai("parcours.dwg", true, "", "/nulle/part.json", "m", "", "", "");
        Assert.Null(CmdParcours.ChoisirProfil(e.Doc.Editor, e.Doc.Database, false));
        Assert.Null(CmdParcours.ChoisirProfil(e.Doc.Editor, e.Doc.Database, false));
        Assert.Contains("aucun profil indiqué", e.Sortie);
        Assert.Contains("profil introuvable, rien n'est fait : /nulle/part.json", e.Sortie);
        File.WriteAllText(e.Fichier("_x.json"), "pas un profil");
        Assert.Null(CmdParcours.GenererPage(e.Doc, e.Fichier("_x.json"), out string erreur));
        Assert.StartsWith("profil illisible", erreur);
        new CmdProfil().Executer();
        Directory.CreateDirectory(e.Fichier("_bellavel.html"));   // page impossible à écrire
        Assert.Null(CmdParcours.GenererPage(e.Doc, e.Fichier("_profil.json"), out erreur));
        Assert.StartsWith("parcours interrompu, le dessin n'est pas modifié.", erreur);
        using var tr = e.Doc.Database.TransactionManager.StartTransaction();
        Assert.Null(Stockage.Dictionnaire(tr, e.Doc.Database.NamedObjectsDictionaryId, "BELLAVEL", false));
    }
}
