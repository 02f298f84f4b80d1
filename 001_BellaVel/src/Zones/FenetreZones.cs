/*
 * The modeless window of NC_ZONES, doing by hand what its screenless branch does automatically:
 * the candidate zone layers (zones, median area, rooms inside, names found, proposed type), a type
 * to give each (or none, or ignore the layer) and whether that type is sensitive; "Enregistrer"
 * applies the choices to the profile and saves it; "Contrôler" lists per type the rooms outside
 * every zone or astride two, and selecting one zooms on that room in the drawing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using BellaVel.Commandes;
using BellaVel.Profil;
using System.Drawing;
using System.Windows.Forms;

namespace BellaVel.Zones;

/// <summary>Classement des calques de zones et contrôle des locaux, fenêtre non bloquante.</summary>
public class FenetreZones : Form
{
    private const string SansType = "(sans type)", Ignorer = "(ignorer ce calque)";
    private readonly Document doc;
    private readonly ProfilSite profil;
    private readonly string chemin;
    private readonly DataGridView calques = FenetreEcritureZones.Grille(), constats = FenetreEcritureZones.Grille();
    private readonly TextBox bilan = new() { Dock = DockStyle.Top, Height = 70, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Label etat = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

    public FenetreZones(Document doc, ProfilSite profil, string cheminProfil)
    {
        this.doc = doc; this.profil = profil; chemin = cheminProfil;
        Text = "BellaVel : classer les zones";
        Font = new Font("Segoe UI", 9F);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(980, 640);
        MinimumSize = new Size(760, 480);
        ShowInTaskbar = false;

        foreach (var (col, titre, fw) in new[] { ("calque", "Calque", 16), ("zones", "Zones", 6), ("aire", "Aire médiane (m²)", 9),
                     ("locaux", "Locaux dedans", 8), ("noms", "Noms lus", 24), ("propose", "Proposé", 8) })
            calques.Columns.Add(new DataGridViewTextBoxColumn { Name = col, HeaderText = titre, ReadOnly = true, FillWeight = fw });
        var type = new DataGridViewComboBoxColumn { Name = "type", HeaderText = "Type de zone", FillWeight = 22, FlatStyle = FlatStyle.Flat };
        type.Items.AddRange(SansType, Ignorer);
        // The profile's types, then the catalogue's.
        type.Items.AddRange((profil.Zones?.Types.Select(t => t.Code) ?? []).Concat(Catalogue.Types.Select(t => t.Code))
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(Libelle).ToArray());
        calques.Columns.Add(type);
        calques.Columns.Add(new DataGridViewCheckBoxColumn { Name = "sensible", HeaderText = "Sensible", FillWeight = 7 });
        calques.DataError += (s, e) => e.ThrowException = false;
        calques.CurrentCellDirtyStateChanged += (s, e) => { if (calques.IsCurrentCellDirty) calques.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // A new type brings its own sensitivity.
        calques.CellValueChanged += (s, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == type.Index) calques.Rows[e.RowIndex].Cells["sensible"].Value = Sensible(Code(calques.Rows[e.RowIndex]) ?? "");
        };
        foreach (CalqueCandidat c in CmdZones.Candidats(doc.Database, profil))
        {
            // As without a screen: the layer's type, else the proposal, unless the layer is ignored.
            bool ignore = c.DejaType == "" && profil.Zones?.Ignores.Contains(c.Calque, StringComparer.OrdinalIgnoreCase) == true;
            string code = ignore ? "" : c.DejaType != "" ? c.DejaType : c.Propose;
            calques.Rows.Add(c.Calque, c.NbZones, c.AireMediane.ToString("0.#"), c.NbLocauxContenus, string.Join(", ", c.Noms), c.Propose,
                ignore ? Ignorer : code != "" ? Libelle(code) : SansType, Sensible(code));
        }

        foreach (var (col, titre, fw) in new[] { ("type", "Type", 20), ("local", "Local", 35), ("constat", "Constat", 45) })
            constats.Columns.Add(new DataGridViewTextBoxColumn { Name = col, HeaderText = titre, ReadOnly = true, FillWeight = fw });
        constats.SelectionChanged += (s, e) => { if (constats.CurrentRow?.Tag is string h) CmdZones.ZoomerSur(doc, h); };

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        var haut = new GroupBox { Dock = DockStyle.Fill, Text = "Calques de polylignes fermées : un type par calque", Padding = new Padding(6) };
        haut.Controls.Add(calques);
        var bas = new GroupBox { Dock = DockStyle.Fill, Text = "Contrôle des locaux (cliquer un constat pour zoomer sur le local)", Padding = new Padding(6) };
        bas.Controls.Add(constats);
        bas.Controls.Add(bilan);
        split.Panel1.Controls.Add(haut);
        split.Panel2.Controls.Add(bas);
        var bEnregistrer = new Button { Text = "Enregistrer dans le profil", AutoSize = true };
        var bControler = new Button { Text = "Contrôler les locaux", AutoSize = true };
        var bFermer = new Button { Text = "Fermer", AutoSize = true };
        var droite = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, WrapContents = false };
        droite.Controls.AddRange(new Control[] { bFermer, bControler, bEnregistrer });
        var pied = new Panel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(10, 8, 10, 8) };
        pied.Controls.Add(etat);
        pied.Controls.Add(droite);
        Controls.Add(split);
        Controls.Add(pied);
        Load += (s, e) => split.SplitterDistance = split.Height / 2;
        bEnregistrer.Click += (s, e) => Enregistrer();
        bControler.Click += (s, e) => Controler();
        bFermer.Click += (s, e) => Close();
    }

    private string Libelle(string code) => code.ToUpperInvariant() + " · " + LecteurZones.NomDuType(code, profil);

    /// <summary>Code choisi sur la ligne : null = calque ignoré, "" = sans type.</summary>
    private static string? Code(DataGridViewRow l) => l.Cells["type"].Value as string is { } v && v != SansType
        ? v == Ignorer ? null : v.Split(' ')[0] : "";

    private bool Sensible(string code) => LecteurZones.TypeSensible(code, profil);

    /// <summary>Applique le choix de chaque calque au profil, puis l'enregistre.</summary>
    private void Enregistrer()
    {
        foreach (DataGridViewRow l in calques.Rows)
        {
            string? code = Code(l);
            CmdZones.Classer(profil, (string)l.Cells["calque"].Value, code, code is null or "" ? null : (bool?)l.Cells["sensible"].Value == true);
        }
        profil.Enregistrer(chemin);
        etat.Text = "Profil enregistré : " + chemin;
    }

    /// <summary>Contrôle des locaux selon le profil : bilan par type et constats.</summary>
    private void Controler()
    {
        var (resume, liste) = CmdZones.Controler(doc.Database, profil);
        bilan.Text = string.Join(Environment.NewLine, resume);
        constats.Rows.Clear();
        foreach (var c in liste) constats.Rows[constats.Rows.Add(c.Type, c.Local, c.Constat)].Tag = c.Handle;
        etat.Text = $"{liste.Count} constat(s).";
    }
}
