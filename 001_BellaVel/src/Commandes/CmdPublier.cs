/*
 * The publishing commands of the ribbon's "Page web" panel; all three check the licence first.
 * NC_PUBLIER and NC_PUBLIER_REGLAGES need the plan's profile; the sensitive-items review runs first
 * when something is new (a refusal stops), then the page is regenerated as NC_PARCOURS does and
 * published. NC_PUBLIER, with this plan's settings saved on this workstation and a session that
 * resumes, publishes at once to the same space, if the account may still publish there, and shows
 * the short confirmation, whose "Réglages…" leads to the settings window. Otherwise, and always for
 * NC_PUBLIER_REGLAGES, the publishing window asks for the account, space and classification; its
 * choice is saved once it has published. A script can open no window: it publishes with the saved
 * settings or says what to do. Each publication adds a line to the plan's report. NC_ESPACE opens
 * the online client space.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using BellaVel.Publication;
using BellaVel.Ui;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace BellaVel.Commandes;

public class CmdPublier
{
    [CommandMethod("NC_PUBLIER", CommandFlags.Modal)]
    public void Publier() { if (Licence.Verifier()) Publier(AcApp.DocumentManager.MdiActiveDocument, reglages: false); }

    [CommandMethod("NC_PUBLIER_REGLAGES", CommandFlags.Modal)]
    public void Reglages() { if (Licence.Verifier()) Publier(AcApp.DocumentManager.MdiActiveDocument, reglages: true); }

    [CommandMethod("NC_ESPACE")]
    public void Espace() { if (Licence.Verifier()) EspaceClient.OuvrirPortail(); }

    /// <summary>Cœur de NC_PUBLIER (reglages faux) et de NC_PUBLIER_REGLAGES (vrai), après la licence.</summary>
    internal static void Publier(Document doc, bool reglages)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        string profil = CmdRegistre.Chemin(db, "_profil.json");
        if (!File.Exists(profil))
        {
            ed.WriteMessage("\nBellaVel : ce plan n'a pas encore de profil. Lancer d'abord « Assistant de profil ».");
            return;
        }
        if (!CmdSensible.Revoir(doc, profil, forcer: false)) return;
        string page = CmdParcours.GenererPage(doc, profil, out string erreur);
        if (page == null) { ed.WriteMessage("\nBellaVel : " + erreur); return; }
        bool script = CmdZones.SansEcran();

        var m = MemoirePublication.Lire(db.Filename);
        bool publie = false;
        if (!reglages && m != null)
        {
            ResultatPublication? res;
            try { res = EnUnClic(m, page); }
            catch (System.Exception ex) { ed.WriteMessage("\nBellaVel : publication impossible : " + ex.Message); return; }
            // null : pas de session, ou l'espace n'est plus ouvert à ce compte pour publier.
            if (res != null)
            {
                if (!res.Ok) { ed.WriteMessage("\nBellaVel : " + res.Message); return; }
                Rapport(doc, m, res.Lien);
                if (script) { ed.WriteMessage($"\nBellaVel : {res.Message}\n{res.Lien}"); return; }
                using var f = new FenetrePublie(res.Message, res.Lien);
                AcApp.ShowModalDialog(f);
                if (!f.ReglagesDemandes) return;
                reglages = publie = true;
            }
        }
        if (script)
        {
            ed.WriteMessage("\nBellaVel : pas de réglages de publication ou pas de session sur ce poste : lancer une fois « Réglages de publication » (NC_PUBLIER_REGLAGES) hors script.");
            return;
        }
        using var w = new FenetrePublier(page, Contact.Version, reglages, m?.Espace);
        AcApp.ShowModalDialog(w);
        if (w.Choix == null) { if (!publie) ed.WriteMessage("\nBellaVel : rien n'est publié."); return; }
        w.Choix.Enregistrer(db.Filename);
        Rapport(doc, w.Choix, w.Publie);
        ed.WriteMessage($"\nBellaVel : plan « {w.Choix.Chemin} » publié : {w.Publie}");
    }

    /// <summary>Publie avec les réglages du poste et la session gardée ; null sans session, ou si l'espace
    /// n'est plus ouvert à ce compte pour publier.</summary>
    private static ResultatPublication? EnUnClic(MemoirePublication m, string page) => Task.Run(async () =>
    {
        using var delai = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var client = new EspaceClient();
        if (!await client.Reprendre(delai.Token)) return null;
        var espace = (await client.MesEspaces(delai.Token)).FirstOrDefault(e => e.Id == m.Espace && e.PeutPublier);
        if (espace == null) return null;
        return await client.Publier(espace, m.Site, m.Niveau, m.Titre, File.ReadAllBytes(page), Contact.Version, delai.Token,
            CmdParcours.DerniereVignette, m.Batiment, m.Metier);
    }).GetAwaiter().GetResult();

    private static void Rapport(Document doc, MemoirePublication m, string? lien) =>
        CmdRegistre.EcrireRapport(doc, $"=== BellaVel PUBLICATION · {DateTime.Now:s} · espace {m.Espace} · {m.Chemin} · {lien}");
}
