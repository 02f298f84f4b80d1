/*
 * Checks, before any writing, which attribute of each label block will receive which zone value,
 * and shows the values that would change. The mapping grid lists each block and zone type pair
 * with a combo of that block's attributes. The changes grid lists each computed change with a tick
 * box bound to its Retenu flag. Recalculating reads the combos back into a mapping and rebuilds
 * Plan without writing to the drawing, and then both grids are refilled from Plan. The dialog
 * closes with OK only when at least one change is ticked.
 */
using Autodesk.AutoCAD.DatabaseServices;
using BellaVel.Profil;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BellaVel.Zones;

/// <summary>Contrôle avant l'écriture des zones dans les étiquettes : attribut qui reçoit
/// chaque zone et valeurs qui vont changer.</summary>
public class FenetreEcritureZones : Form
{
    /// <summary>
    /// First item in every attribute combo. Recalculer turns it into an empty string and Remplir
    /// turns an empty string back into it, so "" in the mapping means no attribute for that block
    /// and type.
    /// </summary>
    private const string NePas = "(ne pas écrire)";

    /// <summary>Correspondance bloc→attribut (d'après le client s'il y en a un) et tableau
    /// de ce qui va changer. On coche ce qu'on veut écrire, on affine le lien puis on
    /// recalcule.</summary>
    public EcritureEtiquettes Plan { get; private set; }

    /// <summary>
    /// Kept only so that Recalculer can call Preparer again with the same drawing and site profile.
    /// </summary>
    private readonly Database db;
    private readonly ProfilSite profil;

    /// <param name="db">Base des dessins dont les étiquettes seront calculées.</param>
    /// <param name="profil">Profil du site.</param>
    /// <param name="plan">Plan préparé (non écrit).</param>
    public FenetreEcritureZones(Database db, ProfilSite profil, EcritureEtiquettes plan)
    {
        this.db = db;
        this.profil = profil;
        Plan = plan;
        Text = "BellaVel : écrire les zones dans les étiquettes";
        Font = new Font("Segoe UI", 9F);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 640);
        MinimumSize = new Size(760, 480);

        corresp.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "bloc", HeaderText = "Bloc d'étiquette du client", ReadOnly = true, FillWeight = 30
        });
        corresp.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "type", HeaderText = "Type de zone", ReadOnly = true, FillWeight = 30
        });
        corresp.Columns.Add(new DataGridViewComboBoxColumn
        {
            Name = "tag", HeaderText = "Attribut qui reçoit la zone", FillWeight = 40,
            FlatStyle = FlatStyle.Flat
        });
        // A combo cell whose value is not among its Items makes the grid raise DataError, and this
        // stops the exception from being thrown.
        corresp.DataError += (s, e) => { e.ThrowException = false; };
        // Commits the combo choice as soon as the cell becomes dirty, so the value is already
        // stored when Recalculer reads the rows.
        corresp.CurrentCellDirtyStateChanged += (s, e) =>
        {
            if (corresp.IsCurrentCellDirty) corresp.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        liste.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "ok", HeaderText = "Écrire", FillWeight = 7
        });
        foreach (var (col, titre, fw) in new[]
        {
            ("local", "Local", 18), ("type", "Type de zone", 16), ("tag", "Attribut", 12),
            ("ancien", "Valeur actuelle", 17), ("nouveau", "Zone calculée", 17), ("etat", "État", 20)
        })
            liste.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = col, HeaderText = titre, ReadOnly = true, FillWeight = fw
            });
        // Commits the tick right away, so CellValueChanged fires on the click and not only when
        // the cell loses focus.
        liste.CurrentCellDirtyStateChanged += (s, e) =>
        {
            if (liste.IsCurrentCellDirty) liste.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        liste.CellValueChanged += (s, e) =>
        {
            // Only the tick column (index 0) of a real row is handled, and header events come with
            // RowIndex -1.
            if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
            // Each row carries its change in Tag, set by Remplir once the row is added, so a sorted
            // grid still marks the ticked change; a row being added took its tick from its change.
            // An unset (null) cell counts as unticked.
            if (liste.Rows[e.RowIndex].Tag is EcritureEtiquettes.Changement c)
                c.Retenu = (bool?)liste.Rows[e.RowIndex].Cells[0].Value == true;
            Resumer();
        };

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 170
        };
        var haut = new GroupBox
        {
            Dock = DockStyle.Fill, Text = "Où écrire, pour les étiquettes du client (aucun attribut n'est "
                + "ajouté à leurs blocs) ; étiquettes BellaVel : attribut invisible ajouté",
            Padding = new Padding(6)
        };
        haut.Controls.Add(corresp);
        var bas = new GroupBox
        {
            Dock = DockStyle.Fill, Text = "Valeurs qui vont changer (orange : valeur du client "
                + "différente, cochez pour la remplacer)", Padding = new Padding(6)
        };
        bas.Controls.Add(liste);
        split.Panel1.Controls.Add(haut);
        split.Panel2.Controls.Add(bas);

        var bEcrire = new Button { Text = "Écrire dans le dessin", AutoSize = true };
        var bAnnuler = new Button { Text = "Annuler", AutoSize = true, DialogResult = DialogResult.Cancel };
        var bTout = new Button { Text = "Cocher les remplacements", AutoSize = true };
        var bRecalc = new Button { Text = "Recalculer avec ces attributs", AutoSize = true };
        var droite = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            WrapContents = false
        };
        droite.Controls.AddRange(new Control[] { bAnnuler, bEcrire, bTout, bRecalc });
        var pied = new Panel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(10, 8, 10, 8) };
        pied.Controls.Add(resume);
        pied.Controls.Add(droite);
        Controls.Add(split);
        Controls.Add(pied);
        // Set on Load, once the form has its real height: a third of the split, never less than
        // 110 pixels. For example, a height of 594 gives 198.
        Load += (s, e) => split.SplitterDistance = Math.Max(110, split.Height / 3);
        CancelButton = bAnnuler;
        bEcrire.Click += (s, e) =>
        {
            // Refuses to close with OK while no change is ticked, and says so in the footer.
            if (!Plan.Changements.Any(c => c.Retenu))
            {
                resume.ForeColor = Color.Firebrick;
                resume.Text = "Rien de coché à écrire.";
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
        // Ticks every change, not only the clashes, and then rebuilds both grids so that the boxes
        // show it.
        bTout.Click += (s, e) =>
        {
            foreach (var c in Plan.Changements) c.Retenu = true;
            Remplir();
        };
        bRecalc.Click += (s, e) => Recalculer();

        Remplir();
    }

    internal static DataGridView Grille()
    {
        return new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = SystemColors.Window, SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
    }

    private readonly DataGridView corresp = Grille();
    private readonly DataGridView liste = Grille();
    private readonly Label resume = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

    /// <summary>
    /// Rebuilds Plan from the attribute chosen for each block and type. If the calculation fails,
    /// the old Plan and grids stay and the footer shows the error in red.
    /// </summary>
    private void Recalculer()
    {
        var choix = new Dictionary<(string, string), string>();
        foreach (DataGridViewRow l in corresp.Rows)
        {
            // Set by Remplir, so this needs at least one Remplir first, which the constructor
            // does.
            var cle = ((string, string))l.Tag;
            var v = l.Cells["tag"].Value as string ?? NePas;
            choix[cle] = v == NePas ? "" : v;
        }
        try
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Plan = EcritureEtiquettes.Preparer(db, tr, profil, choix);
                // The transaction is only read and is aborted, so preparing never changes the
                // drawing.
                tr.Abort();
            }
            Remplir();
        }
        catch (Exception ex)
        {
            resume.ForeColor = Color.Firebrick;
            resume.Text = "Calcul impossible : " + ex.Message;
        }
    }

    /// <summary>
    /// Redraws both grids from Plan and drops any earlier rows and edits.
    /// </summary>
    private void Remplir()
    {
        corresp.Rows.Clear();
        foreach (var kv in Plan.Correspondances.OrderBy(k => k.Key.bloc).ThenBy(k => k.Key.type))
        {
            // Block names are matched ignoring case. A block that is not found gets only the NePas
            // choice.
            var tags = Plan.TagsParBloc.FirstOrDefault(t =>
                t.Key.Equals(kv.Key.bloc, StringComparison.OrdinalIgnoreCase)).Value ?? new List<string>();
            int i = corresp.Rows.Add(kv.Key.bloc,
                Plan.NomsTypes.TryGetValue(kv.Key.type, out var nom) ? nom + " (" + kv.Key.type + ")" : kv.Key.type,
                null);
            var cb = (DataGridViewComboBoxCell)corresp.Rows[i].Cells["tag"];
            cb.Items.Add(NePas);
            foreach (var t in tags) cb.Items.Add(t);
            cb.Value = kv.Value == "" ? NePas : kv.Value;
            corresp.Rows[i].Tag = kv.Key;
        }
        liste.Rows.Clear();
        foreach (var c in Plan.Changements)
        {
            int i = liste.Rows.Add(c.Retenu, c.Local, c.NomType, c.Tag, c.Ancien, c.Nouveau, c.Etat);
            liste.Rows[i].Tag = c;
            // Clashing rows get the orange tint that the lower group's caption refers to.
            if (c.Conflit) liste.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(0xff, 0xec, 0xd6);
        }
        Resumer();
    }

    private void Resumer()
    {
        int retenus = Plan.Changements.Count(c => c.Retenu);
        int conflits = Plan.Changements.Count(c => c.Conflit);
        int aRemplacer = Plan.Changements.Count(c => c.Conflit && c.Retenu);
        // Orange while some clashes are still unticked. For example, 5 clashes with 3 ticked gives
        // dark orange, and with all 5 ticked it gives gray.
        resume.ForeColor = conflits > aRemplacer ? Color.DarkOrange : Color.DimGray;
        resume.Text = $"{retenus} valeur(s) à écrire · {Plan.Identiques} déjà à jour · "
            + $"{conflits} différente(s) chez le client dont {aRemplacer} à remplacer · "
            + $"{Plan.SansEtiquette} local(aux) sans étiquette · annulable ensuite par U";
    }
}
