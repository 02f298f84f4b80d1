/*
 * Two admin commands remove published output without touching the DWG. NC_RETIRER looks up the
 * drawing's stored publication settings, resumes the saved online session and checks that the
 * account still reaches the plan's workspace with the admin role. It then finds the matching
 * online plan and, after an explicit yes, deletes it with its versions. NC_SUPPRIMER_PAGES lists
 * the generated *_bellavel.html pages in a folder, optionally recursively, previews them and sends
 * them to the Windows recycle bin after confirmation. Both share a yes/no prompt that defaults to
 * no and write a best-effort line to the drawing's report file.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Microsoft.VisualBasic.FileIO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using BellaVel.Publication;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace BellaVel.Commandes
{
    /// <summary>
    /// Retrait d'un plan publié : le plan, ses versions qui l'accompagnent et ses
    /// annotations disparaissent de l'espace — pour tous ses membres, en direct.
    /// Réservé à un admin de l'espace. Le DWG n'est pas touché : « Publier en ligne »
    /// recrée le plan avec les mêmes réglages.
    /// </summary>
    public class CmdSupprimer
    {
        /// <summary>
        /// The exact case-insensitive suffix each found file must end with.
        /// </summary>
        private const string SuffixePage = "_bellavel.html";

        /// <summary>
        /// Only an explicit "Oui" returns true; Enter (allowed by AllowNone), Esc or "Non" all
        /// return false, so every destructive step defaults to doing nothing.
        /// </summary>
        private static bool Oui(Editor ed, string question)
        {
            var opts = new PromptKeywordOptions(question + " [Oui/Non] <Non> : ");
            opts.Keywords.Add("Oui"); opts.Keywords.Add("Non");
            opts.Keywords.Default = "Non";
            opts.AllowNone = true;
            opts.AppendKeywordsToMessage = false;
            var r = ed.GetKeywords(opts);
            return r.Status == PromptStatus.OK && r.StringResult == "Oui";
        }

        /// <summary>
        /// Appends one UTF-8 line without a byte order mark, and any I/O error is swallowed.
        /// </summary>
        private static void Rapport(Database db, string texte)
        {
            // best-effort : un rapport manquant ne doit jamais faire échouer une commande
            try { File.AppendAllText(CmdRegistre.Chemin(db, "_bellavel_rapport.txt"), texte + Environment.NewLine, new UTF8Encoding(false)); }
            catch (System.Exception) { }
        }

        [CommandMethod("NC_RETIRER", CommandFlags.Modal)]
        public void Retirer()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // Settings are looked up by the drawing's file name; without a stored workspace id
            // there is no plan to identify from this machine.
            var m = MemoirePublication.Lire(db.Filename);
            if (m == null || string.IsNullOrWhiteSpace(m.Espace))
            {
                ed.WriteMessage("\nBellaVel : ce plan n'a pas de réglages de publication sur ce poste : rien à retirer d'ici. Pour supprimer un plan publié ailleurs, passer par le portail (« Espace client »).");
                return;
            }

            try
            {
                var client = new EspaceClient();
                Espace espace = null;
                EspaceClient.PlanEnLigne plan = null;
                string refus = "";
                // Runs the async calls on a pool thread and blocks the command until they finish,
                // with one two-minute budget for all of them. Results come back through the
                // captured espace, plan and refus.
                Task.Run(async () =>
                {
                    using var delai = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                    // Checks run in order: saved session, workspace still listed for this account,
                    // role exactly "admin", then plan lookup; the first failure fills refus and
                    // stops.
                    if (!await client.Reprendre(delai.Token)) { refus = "pas de session sur ce poste : se connecter une fois avec « Réglages de publication »."; return; }
                    var espaces = await client.MesEspaces(delai.Token);
                    espace = espaces.FirstOrDefault(e => e.Id == m.Espace);
                    if (espace == null) { refus = "ce compte n'a plus accès à l'espace de ce plan."; return; }
                    if (espace.Role != "admin") { refus = $"seul un admin de l'espace « {espace.Nom} » peut supprimer un plan (rôle de {client.Email} : {espace.Role})."; return; }
                    plan = await client.TrouverPlan(m.Espace, m.Site, m.Batiment, m.Niveau, m.Metier, delai.Token);
                }).GetAwaiter().GetResult();
                // An empty refus means every check passed, but plan can still be null when no
                // online plan matches the stored site, building, level and trade.
                if (refus != "") { ed.WriteMessage("\nBellaVel : " + refus); return; }
                if (plan == null) { ed.WriteMessage($"\nBellaVel : aucun plan « {m.Chemin} » dans l'espace « {espace.Nom} » : déjà supprimé, ou reclassé dans le portail."); return; }

                // The version count shown is plan.Chemins.Count, the same figure later written to
                // the report.
                string question = $"\nSupprimer de l'espace « {espace.Nom} » le plan « {plan.Nom} », ses {plan.Chemins.Count} version(s) et ses annotations ? C'est définitif pour tous les membres. Le DWG n'est pas touché.";
                if (!Oui(ed, question)) { ed.WriteMessage("\nBellaVel : rien n'est supprimé."); return; }

                // Deletion only starts after the yes and gets its own five-minute budget, separate
                // from the lookup.
                Task.Run(async () =>
                {
                    using var delai = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                    await client.SupprimerPlan(plan, delai.Token);
                }).GetAwaiter().GetResult();

                ed.WriteMessage($"\nBellaVel : plan « {plan.Nom} » retiré de l'espace « {espace.Nom} ». « Publier en ligne » le recréerait avec les mêmes réglages.");
                // The report line is written only after SupprimerPlan returned without throwing.
                Rapport(db, $"=== BellaVel RETRAIT · {DateTime.Now:s} · espace {espace.Nom} · {plan.Nom} · {plan.Chemins.Count} version(s)");
            }
            catch (System.Exception ex)
            {
                // An AggregateException is reduced to its inner exception so the user sees the
                // underlying message; other exceptions are shown as they are.
                ed.WriteMessage("\nBellaVel : retrait impossible, rien n'est supprimé du côté du plan : " + ((ex as AggregateException)?.InnerException ?? ex).Message);
            }
        }

        [CommandMethod("NC_SUPPRIMER_PAGES", CommandFlags.Modal)]
        public void SupprimerPages()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // The drawing's folder is offered as a default only when the drawing exists on disk;
            // an unsaved drawing gives no default.
            string defaut = string.IsNullOrEmpty(db.Filename) || !File.Exists(db.Filename)
                ? "" : Path.GetDirectoryName(db.Filename);
            var rw = ed.GetString(new PromptStringOptions(
                defaut != "" ? $"\nDossier des pages à supprimer <{defaut}> : " : "\nDossier des pages à supprimer : ")
                {
                    AllowSpaces = true
                });
            if (rw.Status != PromptStatus.OK) return;
            // Surrounding spaces and double quotes are stripped, so a quoted pasted path works; an
            // empty answer falls back to the default.
            string dossier = (rw.StringResult ?? "").Trim().Trim('"');
            if (dossier == "") dossier = defaut;
            if (dossier == "")
            {
                ed.WriteMessage("\nBellaVel : aucun dossier indiqué, rien n'est supprimé.");
                return;
            }
            if (!Directory.Exists(dossier))
            {
                ed.WriteMessage("\nBellaVel : dossier introuvable : " + dossier);
                return;
            }

            // Recursion is opt-in: the default answer searches the top folder only.
            bool sous = Oui(ed, "\nChercher aussi dans les sous-dossiers ?");

            List<string> pages;
            try
            {
                // The EndsWith filter keeps only names that really end with the suffix, in any case
                // (a search pattern would be case-sensitive under Mono), and sorting fixes one order
                // for both the preview and the deletion.
                pages = Directory.EnumerateFiles(dossier, "*",
                        sous ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly)
                    .Where(f => f.EndsWith(SuffixePage, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f).ToList();
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nBellaVel : lecture du dossier impossible : " + ex.Message);
                return;
            }

            if (pages.Count == 0)
            {
                ed.WriteMessage($"\nBellaVel : aucune page BellaVel (*{SuffixePage}) dans {dossier}{(sous ? " ni ses sous-dossiers" : "")}.");
                return;
            }

            // aperçu d'abord, confirmation ensuite — rien n'est supprimé avant le oui
            ed.WriteMessage($"\nBellaVel : {pages.Count} page(s) trouvée(s) :");
            // Enumerated paths begin with the folder as typed, so cutting its length and the
            // leading separator gives a relative path: "C:\Plans" and "C:\Plans\a\x_bellavel.html"
            // give "a\x_bellavel.html".
            foreach (var p in pages.Take(15))
                ed.WriteMessage("\n  " + p.Substring(dossier.Length).TrimStart('\\', '/'));
            // For example, 20 pages list 15 lines followed by "… et 5 autre(s)".
            if (pages.Count > 15) ed.WriteMessage($"\n  … et {pages.Count - 15} autre(s)");

            if (!Oui(ed, $"\nEnvoyer ces {pages.Count} page(s) à la corbeille Windows ? (les plans publiés en ligne ne sont pas touchés)"))
            {
                ed.WriteMessage("\nBellaVel : rien n'est supprimé.");
                return;
            }

            // Each file is handled on its own: a failure is recorded with its message and the loop
            // goes on with the next page.
            int ok = 0;
            var echecs = new List<string>();
            foreach (var p in pages)
            {
                try { FileSystem.DeleteFile(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); ok++; }
                catch (System.Exception ex) { echecs.Add(Path.GetFileName(p) + " (" + ex.Message + ")"); }
            }

            // At most five failures are named in the message; the report line below only keeps the
            // counts.
            ed.WriteMessage($"\nBellaVel : {ok} page(s) envoyée(s) à la corbeille"
                + (echecs.Count > 0 ? $", {echecs.Count} impossible(s) : " + string.Join(", ", echecs.Take(5)) : "")
                + ". Pour les retrouver : corbeille Windows, « Restaurer ».");
            Rapport(db, $"=== BellaVel SUPPRESSION PAGES · {DateTime.Now:s} · {dossier}{(sous ? " (sous-dossiers compris)" : "")} · corbeille={ok} echecs={echecs.Count}");
        }
    }
}
