/*
 * Names the files BellaVel keeps beside a drawing, all built from the drawing's own path:
 * <plan>_profil.json, <plan>_bellavel.html, <plan>_registre.json and the report
 * <plan>_bellavel_rapport.txt, to which EcrireRapport appends each command's text.
 * Also holds the register commands (ribbon panel "Registre"): NCREG_ANALYSE tracks the named blocks,
 * NCREG_CONTROLE reports without writing, NCREG_COPIES settles pending copies, NCREG_EXPORT writes
 * the whole register as JSON beside the plan. Each checks the licence, then runs its internal
 * method; the analysis runs in one transaction under the document lock, committed only by the
 * commands that write, and its report goes to the command line and to the plan's report.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using BellaVel.Profil;
using BellaVel.Registre;
using ApplicationCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BellaVel.Commandes;

public class CmdRegistre
{
    /// <summary>Fichier à côté du plan : dossier du DWG, nom du plan sans extension, puis le suffixe (ex. « _profil.json »).</summary>
    public static string Chemin(Database db, string suffixe) =>
        Path.Combine(Path.GetDirectoryName(db.Filename) ?? "", Path.GetFileNameWithoutExtension(db.Filename) + suffixe);

    /// <summary>Ajoute le texte au compte rendu du plan, comme le fait l'assistant de profil ; n'échoue jamais.</summary>
    public static void EcrireRapport(Document doc, string texte) => CmdProfil.Rapport(doc, texte);

    [CommandMethod("NCREG_ANALYSE")]
    public void CmdAnalyse() { if (!Publication.Licence.Verifier()) return; Analyser(); }

    [CommandMethod("NCREG_CONTROLE")]
    public void CmdControle() { if (!Publication.Licence.Verifier()) return; Controler(); }

    [CommandMethod("NCREG_COPIES")]
    public void CmdCopies() { if (!Publication.Licence.Verifier()) return; TrancherCopies(); }

    [CommandMethod("NCREG_EXPORT")]
    public void CmdExport() { if (!Publication.Licence.Verifier()) return; Exporter(); }

    /// <summary>NCREG_ANALYSE : suit les blocs nommés ; crée leurs fiches, met à jour le registre, laisse les copies en attente.</summary>
    internal static void Analyser()
    {
        Document doc = ApplicationCore.DocumentManager.MdiActiveDocument;
        PromptResult pr = doc.Editor.GetString(new PromptStringOptions("\nBlocs à suivre (noms séparés par des virgules) : ") { AllowSpaces = true });
        if (pr.Status != PromptStatus.OK) return;
        var blocs = pr.StringResult.Split(',').Select(b => b.Trim()).Where(b => b != "").ToList();
        if (blocs.Count == 0) { doc.Editor.WriteMessage("\nBellaVel : aucun bloc indiqué, rien n'est fait."); return; }
        var a = new Analyse(blocs, true, true, ResolutionCopies.Laisser);
        if (Lancer(doc, a, true, "analyse interrompue"))
            Rapport(doc, a, "REGISTRE ANALYSE", "blocs " + string.Join(", ", blocs), "");
    }

    /// <summary>NCREG_CONTROLE : la même analyse sans écriture ; la transaction est annulée.</summary>
    internal static void Controler()
    {
        Document doc = ApplicationCore.DocumentManager.MdiActiveDocument;
        if (!Preparer(doc, out ProfilSite profil, out string source)) return;
        var a = Nouvelle(profil, false, ResolutionCopies.Signaler);
        if (Lancer(doc, a, false, "contrôle interrompu"))
            Rapport(doc, a, "REGISTRE CONTROLE", source, "Contrôle seul : le dessin n'est pas modifié.");
    }

    /// <summary>NCREG_COPIES : montre les copies en attente, demande leur sort, l'écrit au registre.</summary>
    internal static void TrancherCopies()
    {
        Document doc = ApplicationCore.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        if (!Preparer(doc, out ProfilSite profil, out string source)) return;
        var attente = Nouvelle(profil, false, ResolutionCopies.Signaler);
        if (!Lancer(doc, attente, false, "recherche des copies interrompue")) return;
        if (attente.Copies.Count + attente.Etrangeres.Count == 0) { ed.WriteMessage("\nBellaVel : aucune copie en attente, rien n'est modifié."); return; }
        ed.WriteMessage("\nCopies en attente :" + string.Concat(attente.Copies.Concat(attente.Etrangeres.Select(x => x + " (lien d'un autre registre)")).Select(x => "\n  " + x)));
        PromptResult pr = ed.GetKeywords(new PromptKeywordOptions(
            "\nChaque copie devient un nouvel équipement, ou une représentation de plus du même ? [Nouvel/Representation] : ", "Nouvel Representation"));
        if (pr.Status != PromptStatus.OK) { ed.WriteMessage("\nBellaVel : aucun choix, rien n'est modifié."); return; }
        var a = Nouvelle(profil, true, pr.StringResult == "Nouvel" ? ResolutionCopies.NouvelEquipement : ResolutionCopies.RepresentationSupplementaire);
        if (Lancer(doc, a, true, "décision des copies interrompue"))
            Rapport(doc, a, "REGISTRE COPIES", source, "");
    }

    /// <summary>NCREG_EXPORT : écrit toutes les fiches du registre en JSON à côté du plan ; ne modifie pas le dessin.</summary>
    internal static void Exporter()
    {
        Document doc = ApplicationCore.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        var registre = new Dictionary<string, object>();
        Enregistrement meta;
        string comptes = "EXPORT";
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            DBDictionary racine = Stockage.Dictionnaire(tr, db.NamedObjectsDictionaryId, Schema.Racine, false);
            if (racine == null) { doc.Editor.WriteMessage("\nBellaVel : ce dessin n'a pas de registre, rien n'est exporté."); return; }
            meta = Stockage.LireXrecord(tr, racine, Schema.Meta);
            registre[Schema.Meta] = meta?.Champs;
            foreach (string section in new[] { Schema.Equipements, Schema.Locaux, Schema.Representations })
            {
                var fiches = Stockage.Tout(tr, Stockage.Dictionnaire(tr, racine.ObjectId, section, false));
                registre[section] = fiches.ToDictionary(kv => kv.Key, kv => kv.Value.Champs);
                comptes += $" {section.ToLowerInvariant()}={fiches.Count}";
            }
        }
        string chemin = Chemin(db, "_registre.json");
        try
        {
            File.WriteAllText(chemin, JsonSerializer.Serialize(registre, new JsonSerializerOptions
                { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
        }
        catch (System.Exception ex) { doc.Editor.WriteMessage($"\nBellaVel : registre non exporté dans {chemin} ({ex.Message}). Le dessin n'a pas été modifié."); return; }
        string texte = $"=== BellaVel REGISTRE EXPORT · {DateTime.Now:s} · document {meta?[Schema.DocumentId]}\n{comptes}\nFichier : {chemin}\n";
        doc.Editor.WriteMessage("\n" + texte);
        EcrireRapport(doc, texte);
    }

    /// <summary>Profil du plan s'il existe (forme pilotée par le profil), sinon null : tous les blocs. Faux si le profil est illisible.</summary>
    private static bool Preparer(Document doc, out ProfilSite profil, out string source)
    {
        string chemin = Chemin(doc.Database, "_profil.json");
        profil = null;
        source = File.Exists(chemin) ? "profil " + Path.GetFileName(chemin) : "tous les blocs";
        if (!File.Exists(chemin)) return true;
        try { profil = ProfilSite.Charger(chemin); return true; }
        catch (System.Exception ex) { doc.Editor.WriteMessage($"\nBellaVel : profil illisible, rien n'est fait ({chemin}). {ex.Message}"); return false; }
    }

    /// <summary>Analyse sans création de fiche : celle du profil, ou celle de tous les blocs.</summary>
    private static Analyse Nouvelle(ProfilSite profil, bool ecrire, ResolutionCopies resolution) => profil != null
        ? new Analyse(profil, ecrire, false, resolution)
        : new Analyse((IEnumerable<string>)null, ecrire, false, resolution);

    /// <summary>
    /// Runs the analysis in one transaction under the document lock and commits it only when
    /// valider is true. Executer may throw (a newer register format, a damaged record): the
    /// transaction is then rolled back, the reason printed, and false returned.
    /// </summary>
    private static bool Lancer(Document doc, Analyse a, bool valider, string quoi)
    {
        try
        {
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                a.Executer(doc.Database, tr);
                if (valider) tr.Commit(); else tr.Abort();
            }
            return true;
        }
        catch (System.Exception ex)
        {
            doc.Editor.WriteMessage($"\nBellaVel : {quoi}, le dessin n'est pas modifié. {ex.Message}");
            return false;
        }
    }

    /// <summary>Compte rendu d'une analyse : en-tête, BILAN des comptes, puis une ligne par objet de chaque liste.</summary>
    private static void Rapport(Document doc, Analyse a, string tag, string source, string fin)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== BellaVel {tag} · {DateTime.Now:s} · {(a.DocumentId == "" ? "aucun registre" : "document " + a.DocumentId)} · {source}");
        var listes = new (string cle, string mot, List<string> liste)[]
        {
            ("nouveaux", "NOUVEAU", a.Nouveaux), ("retrouves", "RETROUVE", a.Retrouves), ("deplaces", "DEPLACE", a.Deplaces),
            ("rattaches", "RATTACHE", a.Rattaches), ("copies", "COPIE", a.Copies), ("etrangeres", "ETRANGERE", a.Etrangeres),
            ("manquantes", "MANQUANTE", a.Manquantes), ("reapparues", "REAPPARUE", a.Reapparues),
            ("divergences", "DIVERGENCE", a.Divergences), ("resolues", "RESOLUE", a.Resolues),
        };
        sb.AppendLine("BILAN " + string.Join(" ", listes.Select(l => $"{l.cle}={l.liste.Count}")) +
                      $" registre_equipements={a.EquipementsAuRegistre} registre_locaux={a.LocauxAuRegistre} registre_representations={a.RepresentationsAuRegistre}");
        foreach (var (_, mot, liste) in listes)
            foreach (string x in liste) sb.AppendLine(mot + " " + x);
        if (fin != "") sb.AppendLine(fin);
        doc.Editor.WriteMessage("\n" + sb);
        EcrireRapport(doc, sb.ToString());
    }
}
