/*
 * Toggles a building-only view of the drawing through one command. On the first run it saves the
 * On and Frozen state of every layer under a fixed layer-state name. It then, in one transaction,
 * turns off hatch layers and every layer outside the building list, and turns on and thaws the
 * building layers. The next run finds the saved state, restores it, deletes it and stops, so the
 * existence of that state is the toggle. The building list comes from the loaded profile plus two
 * of the add-in's own layers, and hatch layers come from a scan of model space and block
 * definitions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using BellaVel.Profil;
using Exception = System.Exception;

namespace BellaVel.Commandes
{
    /// <summary>Le dessin vu du bâti : le profil dit quels calques sont le bâtiment
    /// (onglet Bâti de l'assistant), et la commande éteint tout le reste, hachures comprises.
    /// L'état des calques est sauvegardé avant; relancer la commande le rétablit.
    /// </summary>
    public class CmdBatiment
    {
        /// <summary>
        /// Matches anywhere in the name, ignoring case, so "A-HATCH-01" or "remplissage" counts as
        /// a hatch layer.
        /// </summary>
        private static readonly Regex NomHachure =
            new Regex("HACH|HATCH|REMPLISS|POCHE|POCHÉ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Name of the saved layer state, also used as the flag that the building-only view is
        /// active.
        /// </summary>
        private const string Etat = "BellaVel - avant Bâtiment seul";

        /// <summary>Calques de hachures : ceux dont le nom évoque une hachure, et ceux qui ne portent que des hachures
        /// dans l'espace objet et les définitions de blocs. Les calques du bâti qui portent à la fois des hachures
        /// et d'autres objets sont rendus dans mixtes.</summary>
        private static HashSet<string> CalquesHachures(Database bd, Transaction tr, HashSet<string> bati,
                                                       out List<string> mixtes)
        {
            Dictionary<string, int> avecHachure = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> avecAutre = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            BlockTable bt = (BlockTable)tr.GetObject(bd.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                // Paper-space layouts are skipped while model space and ordinary block definitions
                // are scanned.
                if (btr.IsLayout && btrId != bt[BlockTableRecord.ModelSpace])
                    continue;
                // Blocks from external references and dependent blocks are not scanned.
                if (btr.IsFromExternalReference || btr.IsDependent)
                    continue;
                foreach (ObjectId id in btr)
                {
                    // Non-entity objects in a block record are ignored.
                    Entity en = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (en == null) continue;
                    if (en is Hatch) { int n; avecHachure[en.Layer] = avecHachure.TryGetValue(en.Layer, out n) ? n + 1 : 1; }
                    else avecAutre.Add(en.Layer);
                }
            }
            HashSet<string> retenus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            mixtes = new List<string>();
            foreach (ObjectId id in ((LayerTable)tr.GetObject(bd.LayerTableId, OpenMode.ForRead)))
            {
                string nom = ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
                // && binds tighter than ||, so a layer is kept if its name matches or it carries
                // hatches and nothing else; a building layer with both hatches and walls, like a
                // "MURS" layer, goes to mixtes instead.
                if (NomHachure.IsMatch(nom) || avecHachure.ContainsKey(nom) && !avecAutre.Contains(nom))
                    retenus.Add(nom);
                else if (avecHachure.ContainsKey(nom) && bati.Contains(nom))
                    mixtes.Add(nom);
            }
            return retenus;
        }

        [CommandMethod("NC_BATIMENT", CommandFlags.Modal)]
        public void Batiment()
        {
            // Does nothing when the licence check fails.
            if (!BellaVel.Publication.Licence.Verifier()) return;
            Executer();
        }

        internal void Executer()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database bd = doc.Database;
            LayerStateManager lsm = bd.LayerStateManager;
            // A saved state means the view is active, so this run restores it instead of applying
            // it again.
            if (lsm.HasLayerState(Etat))
            {
                using (DocumentLock lk = doc.LockDocument())
                {
                    lsm.RestoreLayerState(Etat, ObjectId.Null, 0,
                        LayerStateMasks.On | LayerStateMasks.Frozen);
                    // Deleting the state makes the next run apply the building-only view again.
                    lsm.DeleteLayerState(Etat);
                }
                // The regeneration makes the display show the restored layers.
                ed.Regen();
                ed.WriteMessage("\nBellaVel : tous les calques sont revenus à leur état d'avant « Bâtiment seul ».");
                return;
            }
            string chemin = CmdRegistre.Chemin(bd, "_profil.json");
            if (!File.Exists(chemin))
            {
                ed.WriteMessage("\nBellaVel : ce plan n'a pas encore de profil. Lancer d'abord « Assistant de profil » : "
                    + "il faut savoir quels calques sont le bâtiment.");
                return;
            }
            BellaVel.Profil.ProfilSite profil;
            try { profil = BellaVel.Profil.ProfilSite.Charger(chemin); }
            catch (Exception ex) { ed.WriteMessage("\nBellaVel : profil illisible (" + chemin + "). " + ex.Message); return; }
            // Case-insensitive so profile names match layer names regardless of case; the add-in's
            // own room and label layers are always treated as building.
            HashSet<string> bati = new HashSet<string>(profil.Bati.Calques, StringComparer.OrdinalIgnoreCase);
            bati.Add(CmdLocal.Calque);
            bati.Add(CmdLocal.CalqueEtiquettes);
            // Checks the profile's own list, not bati, because bati always holds the two added
            // layers.
            if (profil.Bati.Calques.Count == 0)
            {
                ed.WriteMessage("\nBellaVel : le profil ne désigne aucun calque du bâti (onglet Bâti de l'assistant) : rien n'est changé.");
                return;
            }
            int eteints = 0, affiches = 0, hachees = 0;
            List<string> mixtes;
            using (DocumentLock lk = doc.LockDocument())
            {
                // Saved before any change, with the same On and Frozen masks used at restore.
                lsm.SaveLayerState(Etat, LayerStateMasks.On | LayerStateMasks.Frozen, ObjectId.Null);
                using (Transaction tr = bd.TransactionManager.StartTransaction())
                {
                    HashSet<string> calquesHachures = CalquesHachures(bd, tr, bati, out mixtes);
                    LayerTable table = (LayerTable)tr.GetObject(bd.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in table)
                    {
                        LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // Hatch layers are turned off even when listed as building, except
                        // BELLAVEL_LOCAUX.
                        if (calquesHachures.Contains(ltr.Name)
                            && !ltr.Name.Equals(CmdLocal.Calque, StringComparison.OrdinalIgnoreCase))
                        {
                            // Only layers that were on are counted, so eteints counts actual
                            // changes.
                            if (!ltr.IsOff) { ltr.UpgradeOpen(); ltr.IsOff = true; eteints++; hachees++; }
                        }
                        else if (bati.Contains(ltr.Name))
                        {
                            // The current layer is never thawed or frozen here; it is only turned
                            // on.
                            if (ltr.IsOff || ltr.IsFrozen && id != bd.Clayer)
                            {
                                ltr.UpgradeOpen();
                                ltr.IsOff = false;
                                if (id != bd.Clayer) ltr.IsFrozen = false;
                            }
                            // Counts every building layer, changed or already visible.
                            affiches++;
                        }
                        else if (!ltr.IsOff)
                        {
                            ltr.UpgradeOpen(); ltr.IsOff = true; eteints++;
                        }
                    }
                    tr.Commit();
                }
            }
            ed.Regen();
            ed.WriteMessage($"\nBellaVel : bâtiment seul : {affiches} calques affichés (bâti du profil et BELLAVEL_LOCAUX), " +
                $"{eteints} éteints dont {hachees} calques de hachures. Recliquer « Bâtiment seul » pour tout réafficher comme avant.");
            // Lists building layers whose hatches stay visible because they also carry other
            // objects.
            if (mixtes.Count > 0)
                ed.WriteMessage($"\nBellaVel : des hachures restent visibles sur {mixtes.Count} calque(s) du bâti " +
                    $"qui portent aussi des murs : {string.Join(", ", mixtes)}.");
        }
    }
}
