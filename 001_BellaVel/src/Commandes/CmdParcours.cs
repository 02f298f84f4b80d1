/*
 * Runs the NC_PARCOURS command. It checks the licence, decides whether the session is interactive,
 * and picks a site profile. GenererPage then loads that profile and runs the analysis and then the
 * page generation inside one locked transaction. Finally it builds a text report from the counters
 * that the analysis and the generator expose. The generator is built on the analysis, so Executer
 * must run before Generer. Only a successful run overwrites the two static fields. In interactive
 * sessions, the written page is handed to the shell to open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using BellaVel.Page;
using BellaVel.Profil;
using BellaVel.Registre;
using ApplicationCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BellaVel.Commandes
{
    public class CmdParcours
    {
        /// <summary>
        /// Starts empty and is replaced only after a successful GenererPage with the generator's
        /// Json. DerniereVignette stays null until then. Both are static, so the last run in the
        /// process wins, whichever document it came from.
        /// </summary>
        internal static string DernieresDonnees = "";
        internal static string DerniereVignette;

        /// <summary>Le profil à utiliser :
        ///   en interactif, profil rangé à côté du plan -> utilisé tel quel ; sinon choisi dans une boîte de dialogue ;
        ///   hors interactif (script, accoreconsole) -> demandé en ligne de commande, Entrée = profil du plan.
        /// Sans profil existant, rien n'est fait.</summary>
        internal static string ChoisirProfil(Editor ed, Database db, bool interactif)
        {
            // The profile beside the drawing is found through the same CmdRegistre.Chemin rule as
            // the page. Whether it exists decides both the interactive shortcut and the default
            // offered at the prompt.
            string profilDuPlan = CmdRegistre.Chemin(db, "_profil.json");
            bool profilDuPlanExiste = File.Exists(profilDuPlan);
            // An existing drawing profile is taken without asking. The dialog below therefore only
            // shows when that file is missing.
            if (interactif && profilDuPlanExiste)
            {
                ed.WriteMessage($"\nBellaVel : profil du plan utilisé : {Path.GetFileName(profilDuPlan)}");
                return profilDuPlan;
            }
            string saisi;
            if (interactif)
            {
                using OpenFileDialog d = new()
                {
                    Title = "BellaVel : ce plan n'a pas encore de profil. Choisir le PROFIL de site (.json) qui servira à fabriquer la page web",
                    Filter = "Profil BellaVel (*.json)|*.json",
                    InitialDirectory = Path.GetDirectoryName(profilDuPlan),
                    FileName = profilDuPlanExiste ? Path.GetFileName(profilDuPlan) : ""
                };
                if (d.ShowDialog() != DialogResult.OK)
                {
                    ed.WriteMessage("\nBellaVel : aucun profil choisi, rien n'est fait. Sans profil, lancer d'abord « Assistant de profil ».");
                    return null;
                }
                saisi = d.FileName;
            }
            else
            {
                // In script mode, the existing drawing profile appears in angle brackets as the
                // default. AllowSpaces keeps paths with spaces from being cut at the first space.
                PromptResult pr = ed.GetString(new PromptStringOptions(profilDuPlanExiste
                    ? $"\nProfil de site (fichier JSON) <{profilDuPlan}> (Entrée = ce profil) : "
                    : "\nProfil de site (fichier JSON) : ")
                { AllowSpaces = true });
                // A cancelled or failed prompt returns null without printing any message.
                if (pr.Status != PromptStatus.OK)
                    return null;
                // Whitespace is trimmed first and then quotes, so a pasted quoted path such as
                // "D:\x y\p.json" becomes D:\x y\p.json.
                saisi = pr.StringResult.Trim().Trim('"');
                // Empty input falls back to the drawing profile. If there is none, the input stays
                // empty and fails the check below with the "no profile given" message.
                if (saisi == "")
                    saisi = profilDuPlanExiste ? profilDuPlan : "";
            }
            // Both branches end here. An empty string never exists as a file, so it selects the
            // first message, and any other missing path selects the second.
            if (!File.Exists(saisi))
            {
                ed.WriteMessage(saisi == ""
                    ? "\nBellaVel : aucun profil indiqué, rien n'est fait. Lancer d'abord « Assistant de profil » (NC_PROFIL), qui enregistre <plan>_profil.json à côté du plan."
                    : $"\nBellaVel : profil introuvable, rien n'est fait : {saisi}");
                return null;
            }
            return saisi;
        }

        [CommandMethod("NC_PARCOURS")]
        public void Parcours()
        {
            if (!Publication.Licence.Verifier())
                return;
            Document doc = ApplicationCore.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Bit 4 of CMDACTIVE is set while a script runs. The session counts as interactive
            // only when that bit is clear and the process is not accoreconsole.
            bool interactif = (Convert.ToInt32(ApplicationCore.GetSystemVariable("CMDACTIVE")) & 4) == 0 &&
                              !Process.GetCurrentProcess().ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase);
            string profil = ChoisirProfil(ed, db, interactif);
            if (profil is null)
                return;
            // A null result means failure. The reason comes back in e and is printed, and the page
            // is not opened.
            string page = GenererPage(doc, profil, out string e);
            if (page is null)
            {
                ed.WriteMessage("\nBellaVel : " + e);
                return;
            }
            if (interactif)
            {
                // UseShellExecute is needed for a .html path to open in the default browser. If
                // that fails, only the path is reported, and the page stays on disk.
                try { Process.Start(new ProcessStartInfo(page) { UseShellExecute = true }); }
                catch (System.Exception ex) { ed.WriteMessage($"\nBellaVel : page écrite, mais pas ouverte automatiquement ({ex.Message}). " +
                    $"L'ouvrir depuis l'explorateur : {page}"); }
            }
        }

        /// <summary>Cœur de NC_PARCOURS : charge le profil, parcourt le dessin en UNE transaction,
        /// écrit la page à côté du plan, puis affiche et enregistre le rapport du parcours.
        /// Renvoie le chemin de la page, ou null avec le motif dans <paramref name="erreur"/>.</summary>
        internal static string GenererPage(Document doc, string cheminProfil, out string erreur)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // The out parameter must be set before any return. It stays empty on success.
            erreur = "";
            ProfilSite profil;
            try
            {
                profil = ProfilSite.Charger(cheminProfil);
            }
            catch (System.Exception ex)
            {
                erreur = $"profil illisible, rien n'est fait ({cheminProfil}). {ex.Message}";
                return null;
            }
            Analyse analyse = new(profil, true, true, ResolutionCopies.Laisser);
            Generateur generateur = new(profil, analyse);
            string cheminPage = CmdRegistre.Chemin(db, "_bellavel.html");
            try
            {
                // The document lock allows changes to the database from the command. Commit only
                // runs after both Executer and Generer succeed. An exception disposes the
                // transaction without committing, so any changes they made to the drawing are
                // rolled back.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    analyse.Executer(db, tr);
                    generateur.Generer(db, tr, cheminPage);
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                erreur = "parcours interrompu, le dessin n'est pas modifié. " + ex.Message;
                return null;
            }

            StringBuilder sb = new();
            // Each report line starts with a tag (BILAN, SENSIBLE, PAGE, ZONES, PARTIEL) followed
            // by key=value pairs. The timestamp uses the sortable "s" format.
            sb.AppendLine($"=== BellaVel PARCOURS · {DateTime.Now:s} · document {analyse.DocumentId} · profil {Path.GetFileName(cheminProfil)}");
            sb.AppendLine($"BILAN nouveaux={analyse.Nouveaux.Count} retrouves={analyse.Retrouves.Count} deplaces={analyse.Deplaces.Count} copies={analyse.Copies.Count} " +
                          $"etrangeres={analyse.Etrangeres.Count} manquantes={analyse.Manquantes.Count} divergences={analyse.Divergences.Count} " +
                          $"registre_locaux={analyse.LocauxAuRegistre} registre_equipements={analyse.EquipementsAuRegistre} registre_representations={analyse.RepresentationsAuRegistre}");
            // When the profile has no Sensible section, the null fallbacks report revu=non and
            // zero counts instead of throwing.
            sb.AppendLine($"SENSIBLE revu={((profil.Sensible?.Revu ?? false) ? "oui" : "non")} calques={profil.Sensible?.Calques.Count ?? 0} blocs={profil.Sensible?.Blocs.Count ?? 0} familles={profil.Sensible?.Familles.Count ?? 0} " +
                          $"traits_exclus={generateur.NbExclusTraits} equipements_exclus={generateur.NbExclusEquipements} locaux_masques={generateur.NbLocauxMasques}");
            sb.AppendLine($"PAGE locaux={generateur.NbLocaux} locaux_sans_code={generateur.NbLocauxSansCode} equipements={generateur.NbEquipements} rattaches={generateur.NbRattaches} " +
                          $"a_confirmer={generateur.NbAConfirmer} hors_local={generateur.NbHorsLocal} ecarts_surface={generateur.NbEcarts} traits_bati={generateur.NbTraitsBati} traits_fond={generateur.NbTraitsFond} reperes={generateur.NbReperes} avertissements={generateur.Avertissements.Count}");
            sb.AppendLine($"ZONES types={generateur.NbTypesZones} zones={generateur.NbZones} zones_exclues={generateur.NbZonesExclues} locaux_non_affectes={generateur.NbLocauxNonAffectes} locaux_a_cheval={generateur.NbLocauxACheval}");
            // Each generator warning gets its own PARTIEL line, after the counters.
            foreach (string avertissement in generateur.Avertissements)
                sb.AppendLine("PARTIEL " + avertissement);
            sb.AppendLine($"Page : {cheminPage}");

            string rapport = sb.ToString();
            // The report is echoed to the command line and also saved through
            // CmdRegistre.EcrireRapport. The static fields are updated afterwards, so an earlier
            // failure leaves the previous run's values in place.
            ed.WriteMessage("\n" + rapport);
            CmdRegistre.EcrireRapport(doc, rapport);
            DernieresDonnees = generateur.Json;
            DerniereVignette = generateur.VignetteJson;
            return cheminPage;
        }
    }
}
