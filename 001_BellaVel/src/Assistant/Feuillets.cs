/*
 * Shows a dialog listing candidate sensitive items as a checked list, and lets the user add layers
 * by name. Each candidate's Coche flag sets its first check state. After that, only the list's own
 * check state counts, and Coches and Decoches read it on demand. The rest of the file holds plain
 * records for drawing geometry, per-layer statistics and block references. These records carry no
 * logic beyond Seg's length and StatsCalque's Type lookup.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BellaVel.Assistant
{
    public class FenetreSensible : Form
    {
        /// <summary>
        /// Built from CheckedItems at each read, so it includes layers added by hand and any change
        /// made with "Tout décocher".
        /// </summary>
        public List<CandidatSensible> Coches
        {
            get { return liste.CheckedItems.Cast<CandidatSensible>().ToList(); }
        }
        /// <summary>
        /// Keeps every list item not currently checked, so Coches and Decoches together cover the
        /// whole list with no overlap.
        /// </summary>
        public List<CandidatSensible> Decoches
        {
            get
            {
                return liste.Items.Cast<CandidatSensible>()
                    .Where(c => !liste.CheckedItems.Contains(c)).ToList();
            }
        }

        readonly List<CandidatSensible> candidats;
        /// <summary>
        /// CheckOnClick makes a single click toggle an item. IntegralHeight false lets the docked
        /// list fill its panel exactly instead of snapping to whole rows.
        /// </summary>
        readonly CheckedListBox liste = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };
        /// <summary>
        /// An editable drop-down, so a name that is not in the list can still be typed, while
        /// autocomplete suggests matching layer names.
        /// </summary>
        readonly ComboBox cCalques = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };

        public FenetreSensible(List<CandidatSensible> candidats, IEnumerable<string> tousLesCalques, string plan)
        {
            this.candidats = candidats;
            Text = "BellaVel : éléments sensibles, exclus de la page web";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(640, 560);
            MinimumSize = new System.Drawing.Size(520, 420);
            Font = new System.Drawing.Font("Segoe UI", 9F);

            var info = new Label { Dock = DockStyle.Top, Height = 78,
                Padding = new Padding(12, 10, 12, 0),
                Text = "Plan : " + plan + "\nCe qui est coché ne sera jamais écrit dans la page web, ni sur ce poste ni en ligne : ni traits, ni équipements, ni noms. " +
                       "BellaVel propose cochée la sûreté (vidéo, accès, intrusion…). SSI, réseaux et noms de locaux sont proposés décochés : à vous de choisir."
            };

            var ajout = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(12, 6, 12, 6) };
            var lbl = new Label { Text = "Ajouter un calque :", AutoSize = true, Location = new System.Drawing.Point(12, 12) };
            cCalques.Location = new System.Drawing.Point(130, 8);
            cCalques.Width = 330;
            // Layer names are shown sorted with the default string comparer.
            foreach (string c in tousLesCalques.OrderBy(x => x)) cCalques.Items.Add(c);
            var btAjouter = new Button { Text = "Ajouter comme sensible", Location = new System.Drawing.Point(470, 7), Width = 158 };
            ajout.Controls.AddRange(new Control[] { lbl, cCalques, btAjouter });

            // RightToLeft places the first control added, Valider, at the right edge. The 40-pixel
            // right margin on btTout sets it apart from Annuler.
            var pied = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 8, 8, 6), WrapContents = false };
            var btValider = new Button { Text = "Valider", DialogResult = DialogResult.OK, Width = 120, Height = 30, Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold) };
            var btAnnuler = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, Width = 110, Height = 30 };
            var btTout = new Button { Text = "Tout décocher", Width = 120, Height = 30, Margin = new Padding(3, 3, 40, 3) };
            pied.Controls.AddRange(new Control[] { btValider, btAnnuler, btTout });
            // Enter triggers Valider and Escape triggers Annuler. Each button's DialogResult
            // closes the dialog with that result.
            AcceptButton = btValider; CancelButton = btAnnuler;

            liste.Dock = DockStyle.Fill;
            var zone = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 4) };
            zone.Controls.Add(liste);
            // Docking is laid out from the last control added back to the first. So info takes the
            // top, pied the bottom, ajout sits just above pied, and zone fills what is left.
            Controls.Add(zone); Controls.Add(ajout); Controls.Add(pied); Controls.Add(info);

            // The check state comes from Coche, but it lives in the list from here on.
            foreach (CandidatSensible c in candidats) liste.Items.Add(c, c.Coche);
            // With no candidates the dialog still opens, so layers can be added by hand before
            // validating.
            if (candidats.Count == 0) info.Text += "\nAucun élément ne ressemble à de la sûreté, du SSI, des réseaux ou un local sensible. Ajoutez un calque à la main si besoin, puis Valider.";

            // Unchecks every item, including layers added by hand, but removes none.
            btTout.Click += (s, e) => { for (int i = 0; i < liste.Items.Count; i++) liste.SetItemChecked(i, false); };
            btAjouter.Click += (s, e) =>
            {
                string nom = (cCalques.Text ?? "").Trim();
                // Blank or whitespace-only input is ignored.
                if (nom == "") return;
                // Looks only among "calque" candidates and ignores case. Typing "video" when a
                // "VIDEO" layer is listed rechecks that entry instead of adding a duplicate. In
                // that case the typed text is left in the box.
                CandidatSensible deja = liste.Items.Cast<CandidatSensible>().FirstOrDefault(
                    c => c.Genre == "calque" && c.Valeur.Equals(nom, StringComparison.OrdinalIgnoreCase));
                if (deja != null) { liste.SetItemChecked(liste.Items.IndexOf(deja), true); return; }
                var ajoute = new CandidatSensible { Genre = "calque", Valeur = nom, Famille = "Choisi", Coche = true };
                // Inserting at index 0 puts the new layer at the top. Insert does not check the
                // item, so SetItemChecked must follow.
                liste.Items.Insert(0, ajoute);
                liste.SetItemChecked(0, true);
                cCalques.Text = "";
            };
        }
    }

    public struct Seg
    {
        public double X1, Y1, X2, Y2;
        public Seg(double x1, double y1, double x2, double y2) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; }
        /// <summary>
        /// Euclidean distance between the two ends, for example (0,0) to (3,4) gives 5.
        /// </summary>
        public double Longueur { get { return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1)); } }
    }

    public class ArcLu
    {
        public double Rayon, Balayage;
        public Point2d Centre;
        public List<Point2d> Points;
    }

    public class HachureLue
    {
        /// <summary>
        /// Each inner list holds the points of one loop.
        /// </summary>
        public List<List<Point2d>> Boucles = new List<List<Point2d>>();
        public double Aire, Perimetre;
    }

    public class FermeeLue
    {
        public List<Point2d> Points;
        public int Profondeur;
        public double Ecart;
    }

    /// <summary>Polyligne tenue à part, avec ses bulges.</summary>
    public class PolyLue
    {
        public List<Point2d> Sommets = new List<Point2d>();
        public List<double> Bulges = new List<double>();
        public bool Fermee;
    }

    /// <summary>Tout ce qui est recueilli d'un calque en un seul passage de dessus.</summary>
    public class StatsCalque
    {
        public string Nom;
        public int N, BlocsMenuiserie, Portes;
        public double Long;
        public bool Cache;
        /// <summary>Types decouverts dans le calque sans connaitre la liste a l'avance.</summary>
        public Dictionary<string, int> Types = new Dictionary<string, int>();
        public Dictionary<string, int> EnBloc = new Dictionary<string, int>();

        /// <summary>
        /// Returns 0 for a type never recorded, rather than throwing.
        /// </summary>
        public int Type(string t) { int n; return Types.TryGetValue(t, out n) ? n : 0; }

        public List<Seg> Segs = new List<Seg>();
        public List<Seg> SegsHorsPolylignes = new List<Seg>();
        public List<PolyLue> Polylignes = new List<PolyLue>();
        public List<FermeeLue> Fermees = new List<FermeeLue>();
        public List<ArcLu> Arcs = new List<ArcLu>();
        public List<HachureLue> Hachures = new List<HachureLue>();
        /// <summary>
        /// Defaults to true, while Cache defaults to false.
        /// </summary>
        public bool Imprimable = true;
    }

    public class BlocLu
    {
        public string Nom, Calque, Handle;
        public Point2d Position;
        public double Taille;
        public bool Xref;
        /// <summary>
        /// Attribute tags are matched without regard to case, so "NUM" and "num" share one entry.
        /// </summary>
        public Dictionary<string, string> Attributs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
