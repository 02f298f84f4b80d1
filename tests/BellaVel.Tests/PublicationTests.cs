/*
 * Publishing against the client space stand-in, behind the licence check: the first publication
 * through the publishing window, the next one in one click, from a script, NC_ESPACE, NC_RETIRER and
 * NC_SUPPRIMER_PAGES, on the small clinic plan (clinique.dwg) whose profile NC_PROFIL's core makes.
 */
using System.Windows.Forms;
using Acad;
using BellaVel.Commandes;
using BellaVel.Publication;
using Xunit;
using static BellaVel.Tests.PortailEssai;

namespace BellaVel.Tests;

/// <summary>
/// xUnit never runs tests of the same collection in parallel, so these tests do not share the
/// portal's accounts, stored session or published files at the same time.
/// </summary>
[Collection("Portail")]
public class PublicationTests
{
    /// <summary>Le plan de la clinique avec son profil, revu depuis un script ; puis en mode <paramref name="script"/>.</summary>
    private static Essai Clinique(bool script)
    {
        // Essai runs in script mode by default, so this setup answers no windows; Hote.Script is
        // set last so the setup is not affected.
        var e = new Essai("clinique.dwg");
        ProfilTests.Profil(e, "", "", "", "");
        // The sensitive review runs directly, without the command wrapper, and writes into the
        // same profile file.
        CmdSensible.Revoir(e.Doc, e.Fichier("_profil.json"), forcer: false);
        Hote.Script = script;
        return e;
    }

    /// <summary>Le plan publié à ce classement dans « Atelier Sud », vu par le compte de la session.</summary>
    private static EspaceClient.PlanEnLigne Trouver(string site, string batiment, string niveau) => Task.Run(async () =>
    {
        var client = new EspaceClient();
        // Reprendre comes before TrouverPlan so the lookup runs under the session's account.
        // TrouverPlan returns null when no plan matches.
        await client.Reprendre(CancellationToken.None);
        return await client.TrouverPlan("atelier-sud", site, batiment, niveau, "Architecture", CancellationToken.None);
    }).GetAwaiter().GetResult();

    [Fact]
    public void PremierePublicationParLaFenetre()
    {
        // PosteNeuf comes before anything else so this is a first publication, which goes through
        // the window.
        PosteNeuf();
        using var e = Clinique(script: false);
        FenetrePublier w = null;
        // The Piloter steps fill these values while Publier is blocked in the window. They are
        // asserted only after the window closes.
        string refus = null, vide = null, publie = null; string[] espaces = null; int n = 0; var suggestions = AutoCompleteSource.None;
        // Each step is a condition that returns true once it holds; the steps that act return true
        // at once. Publier runs inside the using, so the steps drive its window.
        using (Piloter(
            () => (w = Ouverte<FenetrePublier>()) != null,
            () => { w.tEmail.Text = "editeur@atelier.example"; w.tMdp.Text = "faux"; w.bConnexion.PerformClick(); return true; },
            () => !w.UseWaitCursor && (refus = w.lConnexion.Text) != null,
            () => { w.tMdp.Text = "editeur-mdp"; w.bConnexion.PerformClick(); return true; },
            () => !w.UseWaitCursor && (espaces = w.cEspace.Items.Cast<object>().Select(x => x.ToString()).ToArray()).Length > 0,
            () => { w.cEspace.SelectedIndex = 1; w.bPublier.PerformClick(); vide = w.lPublier.Text; return true; },
            () => ++n > 20, // 1 s : les classements de l'espace choisi se chargent, puis leur indication remplit lPublier
            () => { suggestions = w.tSite.AutoCompleteSource; w.tSite.Text = "Site P"; w.tBatiment.Text = "A"; w.tNiveau.Text = "R+1"; w.bPublier.PerformClick(); return true; },
            () => !w.UseWaitCursor && (publie = w.lPublier.Text) != null))
            CmdPublier.Publier(e.Doc, reglages: false);
        Assert.Equal("Échec : email ou mot de passe incorrect.", refus);
        Assert.Equal(new[] { "Agence Nord  (éditeur)", "Atelier Sud  (éditeur)" }, espaces);
        Assert.Equal("Échec : le site est obligatoire", vide);
        Assert.Equal(AutoCompleteSource.CustomSource, suggestions);
        Assert.StartsWith("Publié dans l'espace « Atelier Sud » : Site P · A · R+1 · Architecture, version V1.", publie);
        // The publishing settings are stored per drawing file and keep the chosen space and
        // classification path.
        var m = MemoirePublication.Lire(e.Doc.Database.Filename);
        Assert.Equal(("atelier-sud", "Site P · A · R+1 · Architecture"), (m.Espace, m.Chemin));
        // The published file must have exactly the content of the page generated next to the plan.
        Assert.Equal(File.ReadAllText(e.Fichier("_bellavel.html")), File.ReadAllText(Path.Combine(Fichiers, Trouver("Site P", "A", "R+1").Chemins.Single())));
        Assert.Contains("=== BellaVel PUBLICATION", File.ReadAllText(e.Fichier("_bellavel_rapport.txt")));
    }

    [Fact]
    public async Task PublierEnUnClicDepuisUnScriptPuisAvecLaConfirmation()
    {
        PosteNeuf();
        using var e = Clinique(script: true);
        // In script mode with no saved settings nothing is published, and the output points to the
        // settings command.
        CmdPublier.Publier(e.Doc, reglages: false);
        Assert.EndsWith("lancer une fois « Réglages de publication » (NC_PUBLIER_REGLAGES) hors script.", e.Sortie);
        await Connecter("editeur@atelier.example", "editeur-mdp");
        // Logging in and saving settings directly gives the script run all it needs.
        new MemoirePublication { Espace = "atelier-sud", Site = "Site Q", Niveau = "R+2", Metier = "Architecture" }.Enregistrer(e.Doc.Database.Filename);
        CmdPublier.Publier(e.Doc, reglages: false);
        Assert.Contains("BellaVel : Publié dans l'espace « Atelier Sud » : Site Q · R+2 · Architecture, version V1.", e.Sortie);
        // The output ends with the plan's link, built from the portal address and the plan Id.
        Assert.Contains("\n" + EspaceClient.Portail + "/#/plan/" + Trouver("Site Q", "", "R+2").Id, e.Sortie);

        // Back in window mode with saved settings, one click publishes V2 and shows the result
        // window.
        Hote.Script = false;
        FenetrePublie f = null; FenetrePublier w = null;
        string[] textes = null; string prefere = null;
        using (Piloter(
            () => (f = Ouverte<FenetrePublie>()) != null,
            () => { textes = Tous(f).Select(c => c.Text).ToArray(); Tous(f).OfType<Button>().Single(b => b.Text == "Réglages…").PerformClick(); return true; },
            () => (w = Ouverte<FenetrePublier>()) != null && !w.UseWaitCursor && w.cEspace.SelectedItem != null,
            () => (prefere = ((Espace)w.cEspace.SelectedItem).Id) != null))
            CmdPublier.Publier(e.Doc, reglages: false);
        Assert.Contains(textes, t => t.StartsWith("Publié dans l'espace « Atelier Sud » : Site Q · R+2 · Architecture, version V2."));
        Assert.Contains("Voir en ligne", textes);
        Assert.Equal("atelier-sud", prefere);
        Assert.DoesNotContain("rien n'est publié", e.Sortie);
        // One publication section per run: V1 from the script and V2 from the window.
        Assert.Equal(2, File.ReadAllLines(e.Fichier("_bellavel_rapport.txt")).Count(l => l.StartsWith("=== BellaVel PUBLICATION")));
    }

    [Fact]
    public void EspaceOuvreLePortail()
    {
        // Sous Mono, l'adresse est d'abord essayée comme un programme du PATH : un faux programme à ce nom la reçoit.
        var bin = Path.Combine(Path.GetTempPath(), "bellavel-navigateur-" + Guid.NewGuid().ToString("N"));
        var faux = Path.Combine(bin, EspaceClient.Portail.Replace("//", "/"));
        Directory.CreateDirectory(Path.GetDirectoryName(faux));
        // The script writes to o and then renames it to ouvert, so the polling below never reads a
        // half-written file.
        File.WriteAllText(faux, $"#!/bin/sh\necho \"$0\" > \"{bin}/o\" && mv \"{bin}/o\" \"{bin}/ouvert\"\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{faux}\"").WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // bin goes first in PATH so the fake program is found before anything else; PATH is
        // restored in the finally block.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            EspaceClient.OuvrirPortail();
            // Waits at most 100 × 50 ms = 5 s for the file to appear.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(bin, "ouvert")); i++) Thread.Sleep(50);
            // Trim removes the newline that echo adds.
            Assert.Equal(Path.Combine(bin, EspaceClient.Portail), File.ReadAllText(Path.Combine(bin, "ouvert")).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(bin, true); }
    }

    /// <summary>Un plan publié dans « Atelier Sud » au nom de ce compte, et ses réglages sur ce poste pour le dessin de l'essai.</summary>
    private static async Task PublieEtRegle(Essai e, string email, string mdp, string site)
    {
        PosteNeuf();
        await Connecter(email, mdp);
        var client = new EspaceClient();
        await client.Reprendre(CancellationToken.None);
        var espace = (await client.MesEspaces(CancellationToken.None)).Single(x => x.Id == "atelier-sud");
        // Publishes a one-byte file with an empty building straight through the client, bypassing
        // the command.
        await client.Publier(espace, site, "R+1", "", new byte[] { 1 }, "0.2.0", CancellationToken.None);
        // The settings are saved under the test drawing's file name so the remove command finds
        // what to take down.
        new MemoirePublication { Espace = "atelier-sud", Site = site, Niveau = "R+1", Metier = "Architecture" }.Enregistrer(e.Doc.Database.Filename);
    }

    [Fact]
    public async Task RetirerUnPlanPublie()
    {
        using var e = new Essai(null, true, "Non");
        await PublieEtRegle(e, "admin@atelier.example", "admin-mdp", "Site R");
        // The published file's path, checked again after removal.
        var fichier = Path.Combine(Fichiers, Trouver("Site R", "", "R+1").Chemins.Single());
        // The "Non" passed to Essai is the answer this first call gets, so nothing is removed.
        new CmdSupprimer().Retirer();
        Assert.EndsWith("BellaVel : rien n'est supprimé.", e.Sortie);
        Assert.True(File.Exists(fichier));
        Hote.Saisir("Oui");
        new CmdSupprimer().Retirer();
        Assert.Contains("BellaVel : plan « Site R · R+1 · Architecture » retiré de l'espace « Atelier Sud ».", e.Sortie);
        Assert.False(File.Exists(fichier));
        Assert.Null(Trouver("Site R", "", "R+1"));
        Assert.Contains("=== BellaVel RETRAIT", File.ReadAllText(e.Fichier("_bellavel_rapport.txt")));
        // A third call finds the plan already gone.
        new CmdSupprimer().Retirer();
        Assert.Contains("BellaVel : aucun plan « Site R · R+1 · Architecture » dans l'espace « Atelier Sud » : déjà supprimé", e.Sortie);
    }

    [Fact]
    public async Task RetirerRefuseSansReglagesOuSansLeRoleAdmin()
    {
        using var e = new Essai();
        new CmdSupprimer().Retirer();
        // Without saved settings on this workstation there is nothing to remove.
        Assert.Contains("BellaVel : ce plan n'a pas de réglages de publication sur ce poste : rien à retirer d'ici.", e.Sortie);
        await PublieEtRegle(e, "editeur@atelier.example", "editeur-mdp", "Site E");
        new CmdSupprimer().Retirer();
        // An editor is refused, and the plan is still online afterwards.
        Assert.EndsWith("BellaVel : seul un admin de l'espace « Atelier Sud » peut supprimer un plan (rôle de editeur@atelier.example : editeur).", e.Sortie);
        Assert.NotNull(Trouver("Site E", "", "R+1"));
    }

    [Fact]
    public void SupprimerLesPagesDUnDossier()
    {
        using var e = new Essai();
        var d = Path.Combine(e.Dossier, "pages");
        // Only a_ and b_ match in the top folder: the .bak file does not end with the pattern,
        // x.html lacks it, and d_ is in a subfolder.
        foreach (var f in new[] { "a_bellavel.html", "b_BELLAVEL.HTML", "c_bellavel.html.bak", "x.html", "sub/d_bellavel.html" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(d, f)));
            File.WriteAllText(Path.Combine(d, f), "");
        }
        // Paths relative to the folder, sorted, with "/" separators as in the expected arrays.
        string[] Restent() => Directory.GetFiles(d, "*", SearchOption.AllDirectories).Select(f => f.Substring(d.Length + 1)).OrderBy(f => f).ToArray();
        // Answers in order: the folder, then "" or "Oui" for searching subfolders (only "Oui"
        // reaches sub/d_bellavel.html), then the confirmation.
        void Supprimer(params string[] reponses) { Hote.Saisir(reponses); new CmdSupprimer().SupprimerPages(); }

        Supprimer(d, "", "Non");
        Assert.EndsWith("BellaVel : rien n'est supprimé.", e.Sortie);
        Assert.Equal(5, Restent().Length);
        Supprimer(d, "", "Oui");
        // The match ignores case, so b_BELLAVEL.HTML is found.
        Assert.Contains("BellaVel : 2 page(s) trouvée(s) :\n  a_bellavel.html\n  b_BELLAVEL.HTML", e.Sortie);
        Assert.Equal(new[] { "c_bellavel.html.bak", "sub/d_bellavel.html", "x.html" }, Restent());
        Supprimer(d, "Oui", "Oui");
        Assert.Equal(new[] { "c_bellavel.html.bak", "x.html" }, Restent());
        // The third run's report line counts the single file it removed.
        Assert.Contains("corbeille=1 echecs=0", File.ReadAllText(e.Fichier("_bellavel_rapport.txt")));
        Supprimer("");
        Assert.EndsWith("BellaVel : aucun dossier indiqué, rien n'est supprimé.", e.Sortie);
        Supprimer(Path.Combine(e.Dossier, "absent"));
        Assert.EndsWith("BellaVel : dossier introuvable : " + Path.Combine(e.Dossier, "absent"), e.Sortie);
        // Only non-matching files remain, so the search finds no page.
        Supprimer(d, "");
        Assert.EndsWith($"BellaVel : aucune page BellaVel (*_bellavel.html) dans {d}.", e.Sortie);
    }
}
