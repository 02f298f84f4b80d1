/*
 * Lets the user choose which confidential layers, blocks, block families and room names of the
 * current drawing are left off its shared web page, and stores those choices in the drawing's JSON
 * profile without changing the DWG. The command checks the licence and requires an existing
 * profile, then forces a review through Revoir, which is also callable with forcer false so it
 * only runs when DetecteurSensible reports something new. Revoir loads the profile, gathers the
 * proposed candidates and the drawing's own layer names in a read-only transaction, and collects
 * the choices from a modal window or, under a script or accoreconsole, from the pre-checked
 * proposals. It then applies and saves them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using BellaVel.Assistant;
using BellaVel.Profil;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace BellaVel.Commandes
{
    /// <summary>
    /// NC_SENSIBLE : décoche (ou cache) sur la page web les éléments confidentiels d'un
    /// plan interne — calques, blocs, familles de blocs, noms de locaux. Le DWG n'est
    /// jamais touché : les éléments restent à la commande sur le CAD, ils ne sortent que
    /// de la page partagée. Revue uniquement ce qui est nouveau (plan ou mémoire dans
    /// l'UI), forçable. En script / complément AutoLISP : la mémoire est alimentée sans
    /// ouvrir la fenêtre (CMDACTIVE ou accoreconsole).
    /// </summary>
    public class CmdSensible
    {
        [CommandMethod("NC_SENSIBLE", CommandFlags.Modal)]
        public void Sensible()
        {
            if (!Publication.Licence.Verifier()) return;
            Executer();
        }

        internal void Executer()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var cheminProfil = CmdRegistre.Chemin(doc.Database, "_profil.json");
            if (!File.Exists(cheminProfil))
            {
                doc.Editor.WriteMessage("\nBellaVel : ce plan n'a pas encore de profil. Lancer d'abord « Assistant de profil ».");
                return;
            }
            // forcer true runs the review even when DetecteurSensible would report nothing new.
            Revoir(doc, cheminProfil, forcer: true);
        }

        /// <summary>Revue et application des éléments sensibles du profil. false : rien n'est changé.</summary>
        internal static bool Revoir(Document doc, string cheminProfil, bool forcer)
        {
            var ed = doc.Editor;
            var db = doc.Database;

            ProfilSite profil;
            try
            {
                profil = ProfilSite.Charger(cheminProfil);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nBellaVel : profil illisible ({ex.Message}).");
                return false;
            }
            // Guarantees the rules object exists before Appliquer and the final summary
            // dereference it.
            profil.Sensible ??= new ReglesSensible();

            List<CandidatSensible> candidats;
            var calques = new List<string>();
            // Nothing is written to the database, so the transaction is aborted rather than
            // committed once candidates and layer names are collected.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                candidats = DetecteurSensible.Proposer(db, tr, profil);
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in lt)
                {
                    var ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Xref-dependent layers are skipped, so the window only lists layers that
                    // belong to this drawing.
                    if (!ltr.IsDependent) calques.Add(ltr.Name);
                }
                tr.Abort();
            }

            // With nothing to review, the call counts as a success and the profile file is neither
            // rewritten nor reported on.
            if (!forcer && !DetecteurSensible.RevueNecessaire(profil, candidats))
                return true;

            // The window is only shown when the process is not accoreconsole and CMDACTIVE's
            // script bit (4) is clear; otherwise no dialog could be answered.
            bool modeFenetre = !Process.GetCurrentProcess().ProcessName
                    .Equals("accoreconsole", StringComparison.OrdinalIgnoreCase)
                && (Convert.ToInt32(AcApp.GetSystemVariable("CMDACTIVE")) & 4) == 0;
            List<CandidatSensible> coches;
            List<CandidatSensible> decoches;
            string qui;
            if (!modeFenetre)
            {
                // script (CMDACTIVE) : la mémoire est alimentée sans ouvrir la fenêtre
                coches = candidats.Where(c => c.Coche).ToList();
                // Comme « Valider » sans rien changer : ce qui était écarté le reste.
                decoches = candidats.Where(c => !c.Coche).ToList();
                qui = "script : propositions acceptées";
            }
            else
            {
                if (!Fenetre(candidats, calques, Path.GetFileName(db.Filename), out coches, out decoches))
                {
                    ed.WriteMessage("\nBellaVel : revue des éléments sensibles annulée, rien n'est changé.");
                    return false;
                }
                // Records the Windows user as the reviewer; the script path records a fixed label
                // instead.
                qui = Environment.UserName;
            }

            DetecteurSensible.Appliquer(profil, coches, decoches, qui);
            // If saving fails the method returns false and the file on disk keeps its previous
            // rules.
            try
            {
                profil.Enregistrer(cheminProfil);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nBellaVel : profil non enregistré ({ex.Message}).");
                return false;
            }
            var s = profil.Sensible;
            ed.WriteMessage($"\nBellaVel : éléments sensibles exclus de la page web : {s.Calques.Count} calque(s), {s.Blocs.Count} bloc(s), {s.Familles.Count} famille(s), {s.NomsLocaux.Count} nom(s) de local masqué(s).");
            return true;
        }

        /// <summary>
        /// NoInlining keeps the dialog types out of Revoir's compiled body, so they are only loaded
        /// when the window path actually calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Fenetre(List<CandidatSensible> candidats, List<string> calques, string plan,
            out List<CandidatSensible> coches, out List<CandidatSensible> decoches)
        {
            using var f = new FenetreSensible(candidats, calques, plan);
            // The out lists are read even when the dialog is cancelled; Revoir discards them in
            // that case.
            var ok = AcApp.ShowModalDialog(f) == System.Windows.Forms.DialogResult.OK;
            coches = f.Coches;
            decoches = f.Decoches;
            return ok;
        }
    }
}
