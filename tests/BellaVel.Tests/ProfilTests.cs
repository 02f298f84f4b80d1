/*
 * The site profile and the commands that make and read it, behind the licence gate: NC_PROFIL from a
 * script and in its window, NC_SENSIBLE, NC_BATIMENT, on a small clinic plan (clinique.dwg: double
 * walls, door swings, room outlines, a label block in most rooms, equipment and furniture blocks,
 * hatch layers, sensitive names); then the rules of the profile file itself.
 */
using System.Windows.Forms;
using Acad;
using Autodesk.AutoCAD.DatabaseServices;
using BellaVel.Assistant;
using BellaVel.Commandes;
using BellaVel.Profil;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace BellaVel.Tests;

/// <summary>
/// Each test reads its outcome from the command output (e.Sortie), from files written next to the
/// plan (_profil.json, _bellavel_rapport.txt) or from layer states read straight from the database.
/// Profil is internal so that PublicationTests can build the same profile.
/// </summary>
public class ProfilTests
{
    /// <summary>NC_PROFIL tel qu'il tourne après la licence, avec ces réponses ; le profil écrit à côté du plan, s'il y en a un.</summary>
    internal static ProfilSite Profil(Essai e, params string[] reponses)
    {
        // The answers are handed over before the command starts, so they must follow NC_PROFIL's
        // prompt order: the first is the unit ("" takes the proposed one, "km" is rejected), then
        // the site name and level. A fifth answer is read only when a profile already exists:
        // "Non" keeps it and "Oui" replaces it.
        Hote.Saisir(reponses);
        // The finally block makes Echap.Terminer run even when Executer throws.
        try { new CmdProfil().Executer(); } finally { Echap.Terminer(); }
        // The check is only File.Exists, so a profile written by an earlier call in the same Essai
        // is loaded again. A run that writes nothing therefore returns null only while no profile
        // exists yet.
        return File.Exists(e.Fichier("_profil.json")) ? ProfilSite.Charger(e.Fichier("_profil.json")) : null;
    }

    /// <summary>
    /// Walks the controls depth first, each one before its own children because of Prepend. The
    /// control passed in is not part of the result.
    /// </summary>
    private static IEnumerable<Control> Tous(Control c) => c.Controls.Cast<Control>().SelectMany(x => Tous(x).Prepend(x));
    /// <summary>
    /// Strips the "&amp;" mnemonic markers before comparing a prefix, so "&amp;Enregistrer" matches
    /// "Enregistrer". First throws when no button matches.
    /// </summary>
    private static Button Bouton(Control c, string texte) => Tous(c).OfType<Button>().First(b => b.Text.Replace("&", "").StartsWith(texte));

    /// <summary>Lance l'action ; chaque fenêtre modale qu'elle ouvre (boîte de message, revue) reçoit « reponse ».</summary>
    private static void AvecFenetres(Action action, Action<Form> reponse)
    {
        // A WinForms Timer ticks on the UI thread's message loop, which a modal ShowDialog keeps
        // pumping. While action is blocked inside a dialog, every 100 ms each visible modal form
        // is passed to reponse. The using stops the ticks once action returns.
        using var t = new Timer { Interval = 100 };
        // ToList takes a copy first because closing a form changes Application.OpenForms during
        // the loop. The Modal filter leaves out non-modal windows such as the profile window
        // Fenetre.
        t.Tick += (s, e) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList()) reponse(f); };
        t.Start();
        action();
    }

    /// <summary>
    /// Maps each layer name to its (off, frozen) pair. The transaction is only read from and never
    /// committed.
    /// </summary>
    private static Dictionary<string, (bool eteint, bool gele)> Calques(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        return ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).ToDictionary(l => l.Name, l => (l.IsOff, l.IsFrozen));
    }

    [Fact]
    public void ProfilEcritDepuisUnScript()
    {
        using var e = new Essai("clinique.dwg");
        var p = Profil(e, "", "Clinique Sainte-Anne", "RDC", "");
        // bati=2 in the proposals line matches the two layers checked below.
        Assert.Contains("PROPOSITIONS unite=m confiance=sûre bati=2", e.Sortie);
        Assert.Contains("[x] LOCAUX · sûr", e.Sortie);
        Assert.Equal(("m", "Clinique Sainte-Anne", "RDC", "ligne de commande"), (p.Unite, p.Site.Nom, p.Site.Niveau, p.Origine.Mode));
        Assert.Equal(new[] { "MURS", "PORTES" }, p.Bati.Calques);
        Assert.Equal(("LOCAUX", "ETIQUETTE_LOCAL", "NUM", "NOM", "SURFACE"),
            (p.Locaux.CalqueContours, p.Locaux.BlocEtiquette, p.Locaux.AttributCode, p.Locaux.AttributNom, p.Locaux.AttributSurface));
        // The order of the equipment rules is checked as well as their content.
        Assert.Equal(new[] { "PRISE Électricité", "EXTINCTEUR Sécurité incendie", "CAMERA Sûreté" }, p.Equipements.Select(q => q.Bloc + " " + q.Famille));
        Assert.Equal(3, p.Familles.Count);
        // BUREAU is not kept as equipment; it is only listed as waiting to be validated.
        Assert.Equal(new[] { "BUREAU" }, p.Origine.NonRetenusAValider);
        var rapport = File.ReadAllText(e.Fichier("_bellavel_rapport.txt"));
        // The proposals section opens the report and the profile summary line comes after it.
        Assert.StartsWith("PROPOSITIONS", rapport);
        Assert.Contains("PROFIL ecrit unite=m bati=2 contours=oui etiquette=oui equipements=3 non_retenus_a_valider=1", rapport);
    }

    [Fact]
    public void ProfilRefuseOuConserve()
    {
        using (var vide = new Essai(null))
        {
            // Without a usable plan the command writes no profile, yet the report still records
            // the refusal.
            Assert.Null(Profil(vide, "m"));
            Assert.Contains("plan non exploitable", vide.Sortie);
            Assert.Contains("refusé", File.ReadAllText(vide.Fichier("_bellavel_rapport.txt")));
        }
        using var e = new Essai("clinique.dwg");
        Assert.Null(Profil(e, "km"));
        Assert.Contains("unité « km » non reconnue", e.Sortie);
        // "mm" is a known unit but is refused. Like "km", it leaves no _profil.json, so Profil
        // returns null.
        Assert.Null(Profil(e, "mm"));
        Assert.Contains("unité refusée", e.Sortie);
        Profil(e, "", "", "", "");
        var avant = File.ReadAllText(e.Fichier("_profil.json"));
        // "Non" answers the replace question, so the file keeps the earlier content byte for byte
        // despite the new name.
        Profil(e, "", "Autre nom", "", "", "Non");
        Assert.Contains("profil existant conservé", e.Sortie);
        Assert.Equal(avant, File.ReadAllText(e.Fichier("_profil.json")));
    }

    [Fact]
    public void AssistantEnFenetre()
    {
        // With script: false the command opens its window instead of reading answers.
        using var e = new Essai("clinique.dwg", script: false);
        new CmdProfil().Executer();
        var f = Application.OpenForms.OfType<Fenetre>().Single();
        // The window is non-modal, so Executer returns while it stays open and the test can drive
        // it directly.
        Assert.True(f.Visible && !f.Modal);
        Assert.Equal(5, Tous(f).OfType<TabControl>().Single().TabPages.Count);
        // Chemin du profil effacé : « … » ouvre quand même la boîte d'enregistrement.
        var chemin = Tous(f).OfType<TextBox>().Single(t => t.Text == e.Fichier("_profil.json"));
        chemin.Text = "";
        string boite = null;
        // "…" opens a modal dialog; its title is captured and the dialog closed. A non-null title
        // proves the dialog opened even with an empty path.
        AvecFenetres(() => Bouton(f, "…").PerformClick(), d => { boite = d.Text; d.Close(); });
        Assert.NotNull(boite);
        // The path is put back so that Enregistrer writes the file that Charger reads below.
        chemin.Text = e.Fichier("_profil.json");
        // PORTES décoché reste décoché quand le calque des contours change (deux recalculs).
        Tous(f).OfType<DataGridView>().SelectMany(g => g.Rows.Cast<DataGridViewRow>()).Single(r => (r.Tag as LigneBati)?.Calque == "PORTES").Cells["ret"].Value = false;
        var contours = Tous(f).OfType<ComboBox>().Single(c => c.Items.Contains("(aucun : pas de locaux)"));
        contours.SelectedIndex = 0;
        contours.SelectedIndex = 1;
        // Saving shows a modal confirmation, which is answered with OK; the window is disposed
        // afterwards.
        AvecFenetres(() => Bouton(f, "Enregistrer").PerformClick(), b => Bouton(b, "OK").PerformClick());
        Assert.True(f.IsDisposed);
        var p = ProfilSite.Charger(e.Fichier("_profil.json"));
        Assert.Equal(("fenêtre", "MURS", "LOCAUX"), (p.Origine.Mode, string.Join(",", p.Bati.Calques), p.Locaux.CalqueContours));

        // Rouvert sans changement du dessin : la lecture est reprise ; « Relire » ferme et relance la commande, qui relit.
        new CmdProfil().Executer();
        Assert.Contains("lecture reprise sans relire le dessin", e.Sortie);
        Bouton(Application.OpenForms.OfType<Fenetre>().Single(), "Relire").PerformClick();
        Assert.Contains("fenêtre fermée, profil non enregistré", e.Sortie);
        // The relaunch shows up as NC_PROFIL being the next string the editor hands out.
        Assert.Equal("NC_PROFIL", e.Doc.Editor.GetString(new("")).StringResult);
        // This is the output length in characters; Substring from it limits the next check to the
        // text written by the following run.
        var lignes = e.Sortie.Length;
        new CmdProfil().Executer();
        Assert.Contains("BellaVel : dessin lu", e.Sortie.Substring(lignes));
        // Le dessin fermé, sa fenêtre se ferme avec lui.
        Hote.Ouvrir(Path.Combine(e.Dossier, "autre.dwg"));
        Assert.Empty(Application.OpenForms.OfType<Fenetre>());
    }

    [Fact]
    public void SansProfilRienNeSeFait()
    {
        using var e = new Essai("clinique.dwg");
        new CmdSensible().Executer();
        new CmdBatiment().Executer();
        new CmdLocal().Executer();
        // Splitting on the phrase and subtracting one counts its occurrences: exactly one refusal
        // per command.
        Assert.Equal(3, e.Sortie.Split(new[] { "n'a pas encore de profil" }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void SensiblesDepuisUnScript()
    {
        using var e = new Essai("clinique.dwg");
        Profil(e, "", "", "", "");
        new CmdSensible().Executer();
        // One item of each kind: the VIDEO_SURV layer, the CAMERA block, the Sûreté family and the
        // PC SURETE room.
        Assert.Contains("1 calque(s), 1 bloc(s), 1 famille(s), 1 nom(s) de local masqué(s)", e.Sortie);
        // « LOCAL SERVEURS » est proposé décoché (réseaux) : seule la sûreté est prise d'office.
        var s = ProfilSite.Charger(e.Fichier("_profil.json")).Sensible;
        Assert.Equal(("VIDEO_SURV", "CAMERA", "Sûreté", "PC SURETE", "script : propositions acceptées", true),
            (s.Calques.Single(), s.Blocs.Single(), s.Familles.Single(), s.NomsLocaux.Single(), s.RevuPar, s.Revu));
        // Un nouveau profil du même plan garde la revue.
        Assert.Equal(s.NomsLocaux, Profil(e, "", "", "", "", "Oui").Sensible.NomsLocaux);
        // Un autre dessin du site, sans ces calques ni blocs : ce qui a été retenu ou écarté ailleurs reste.
        using var autre = new Essai(null);
        // Only the profile is copied into the second session; that drawing has none of these
        // layers or blocks, yet the kept items survive the review.
        File.Copy(e.Fichier("_profil.json"), autre.Fichier("_profil.json"));
        new CmdSensible().Executer();
        s = ProfilSite.Charger(autre.Fichier("_profil.json")).Sensible;
        Assert.Equal(("VIDEO_SURV", "CAMERA", "PC SURETE"), (s.Calques.Single(), s.Blocs.Single(), s.NomsLocaux.Single()));
        // Entries in Ecartes are written as kind:value, for example local:… or bloc:….
        Assert.Contains("local:LOCAL SERVEURS", s.Ecartes);
    }

    [Fact]
    public void SensiblesEnFenetre()
    {
        using var e = new Essai("clinique.dwg");
        Profil(e, "", "", "", "");
        // The profile was made in script mode; from here the review opens its modal window.
        Hote.Script = false;
        AvecFenetres(() => new CmdSensible().Executer(), f =>
        {
            var liste = Tous(f).OfType<CheckedListBox>().Single();
            // The items are CandidatSensible objects, found by their Valeur rather than by a fixed
            // index.
            var valeurs = liste.Items.Cast<CandidatSensible>().Select(c => c.Valeur).ToList();
            liste.SetItemChecked(valeurs.IndexOf("LOCAL SERVEURS"), true);
            liste.SetItemChecked(valeurs.IndexOf("CAMERA"), false);
            Bouton(f, "Valider").PerformClick();
        });
        var s = ProfilSite.Charger(e.Fichier("_profil.json")).Sensible;
        // The room checked by hand is added after the one already kept.
        Assert.Equal(new[] { "PC SURETE", "LOCAL SERVEURS" }, s.NomsLocaux);
        Assert.Empty(s.Blocs);
        Assert.Contains("bloc:CAMERA", s.Ecartes);
        var avant = File.ReadAllText(e.Fichier("_profil.json"));
        AvecFenetres(() => new CmdSensible().Executer(), f => Bouton(f, "Annuler").PerformClick());
        Assert.Contains("revue des éléments sensibles annulée", e.Sortie);
        // Cancelling leaves the profile file byte-identical.
        Assert.Equal(avant, File.ReadAllText(e.Fichier("_profil.json")));
        // Un script accepte les propositions sans reprendre ce qui a été écarté.
        Hote.Script = true;
        new CmdSensible().Executer();
        // A second script run checks that CAMERA, now listed in Ecartes, is not proposed and
        // accepted again.
        new CmdSensible().Executer();
        Assert.Empty(ProfilSite.Charger(e.Fichier("_profil.json")).Sensible.Blocs);
    }

    [Fact]
    public void BatimentSeulPuisRetour()
    {
        using var e = new Essai("clinique.dwg");
        Profil(e, "", "", "", "");
        var db = e.Doc.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            ((LayerTableRecord)tr.GetObject(lt["PORTES"], OpenMode.ForWrite)).IsFrozen = true;
            tr.Commit();
        }
        var avant = Calques(db);
        new CmdBatiment().Executer();
        // Two layers are shown and nine turned off, two of those being hatch layers.
        Assert.Contains("2 calques affichés (bâti du profil et BELLAVEL_LOCAUX), 9 éteints dont 2 calques de hachures", e.Sortie);
        Assert.Contains("qui portent aussi des murs : MURS.", e.Sortie);
        // Only MURS and PORTES end up both on and thawed, so PORTES was thawed by the command.
        Assert.Equal(new[] { "MURS", "PORTES" }, Calques(db).Where(c => c.Value == (false, false)).Select(c => c.Key));
        // A second run on an isolated view restores the saved states, PORTES frozen again.
        new CmdBatiment().Executer();
        Assert.Contains("tous les calques sont revenus", e.Sortie);
        Assert.Equal(avant, Calques(db));

        var p = ProfilSite.Charger(e.Fichier("_profil.json"));
        // With an empty bati list the command refuses and leaves every layer as it was.
        p.Bati.Calques.Clear();
        p.Enregistrer(e.Fichier("_profil.json"));
        new CmdBatiment().Executer();
        Assert.Contains("ne désigne aucun calque du bâti", e.Sortie);
        Assert.Equal(avant, Calques(db));
    }

    [Fact]
    public void ProfilRelu()
    {
        using var e = new Essai(null);
        var chemin = e.Fichier("_profil.json");
        new ProfilSite
        {
            Site = new InfosSite { Nom = "Hôpital Nord", Niveau = "R+1" },
            Equipements = { new RegleEquipement { Bloc = "CAM", Type = "Caméra", Famille = "Sûreté" } },
            Familles = { ["Sûreté"] = "#2e9e44" },
            Sensible = new ReglesSensible { NomsLocaux = { "PC SÛRETÉ" } },
        }.Enregistrer(chemin);
        var octets = File.ReadAllBytes(chemin);
        // 0xEF would start a UTF-8 byte order mark; the file must not begin with one.
        Assert.NotEqual(0xEF, octets[0]);
        Assert.Contains("\"PC SÛRETÉ\"", File.ReadAllText(chemin));
        var p = ProfilSite.Charger(chemin);
        Assert.Equal(("Hôpital Nord", "R+1", "Caméra", "#2e9e44", "PC SÛRETÉ"),
            (p.Site.Nom, p.Site.Niveau, p.Equipements[0].Type, p.Familles["Sûreté"], p.Sensible.NomsLocaux[0]));
        // Zones, never set, stays null after the round trip.
        Assert.Null(p.Zones);

        // Un fichier partiel : ce qu'il ne dit pas garde sa valeur par défaut.
        File.WriteAllText(chemin, "{\"unite\": \"cm\", \"bati\": {\"calques\": [\"MURS\"]}}");
        p = ProfilSite.Charger(chemin);
        // Sections that are missing get defaults: empty strings and empty lists or maps.
        Assert.Equal(("cm", "MURS", "", "", 0, 0), (p.Unite, p.Bati.Calques.Single(), p.Site.Nom, p.Locaux.CalqueContours, p.Equipements.Count, p.Familles.Count));
        // Optional sections stay null rather than being filled in.
        Assert.True(p.Fond == null && p.Origine == null && p.Sensible == null && p.Zones == null);
    }

    [Fact]
    public void ProfilIllisibleOuNonEcrit()
    {
        using var e = new Essai(null);
        var chemin = e.Fichier("_profil.json");
        // bati is an array here where an object is expected; it sits on the file's third line.
        File.WriteAllText(chemin, "{\n\"unite\": \"m\",\n\"bati\": [\"MURS\"]\n}");
        var ex = Assert.Throws<InvalidDataException>(() => ProfilSite.Charger(chemin));
        // The message gives both the line and the JSON path of the error.
        Assert.Equal("ce n'est pas un profil BellaVel : JSON invalide à la ligne 3 ($.bati).", ex.Message);

        // L'écriture échoue (ici, son fichier temporaire ne peut pas être créé) : l'ancien profil reste entier.
        new ProfilSite { Unite = "m" }.Enregistrer(chemin);
        var avant = File.ReadAllText(chemin);
        // A directory with the temporary file's name is what makes the write fail.
        Directory.CreateDirectory(chemin + ".tmp");
        // ThrowsAny accepts any exception type, whatever the failure is.
        Assert.ThrowsAny<Exception>(() => new ProfilSite { Unite = "mm" }.Enregistrer(chemin));
        Assert.Equal(avant, File.ReadAllText(chemin));
    }
}
