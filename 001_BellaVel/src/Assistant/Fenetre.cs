/*
 * A modeless Windows Forms window that shows a site-profile proposal held in a Propositions
 * object, lets the user correct it, and hands it on to be saved. The constructor builds the
 * header, five tabs and the bottom buttons, attaches the event handlers, then calls Remplir, which
 * copies the proposal into the controls. Changing the unit or the contour layer goes through
 * Recalculer: LireGrilles writes the grids back into the proposal, p.Calculer reruns, earlier
 * equipment choices and the layers the user unticked are reapplied, and Remplir refills everything.
 * Enregistrer reads the grids the same way, collects blocking reasons, and calls the Enregistrement
 * callback before closing.
 */
using BellaVel.Profil;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BellaVel.Assistant
{
	/// <summary>
	/// La fenêtre de l'assistant. Elle ne dessine jamais rien : elle montre une proposition, le pourquoi de
	/// chaque proposition, ses contradictions et ses ambiguïtés. Modeless : le plan se change et se relit pendant
	/// qu'elle est ouverte, sans aller-retour ni fichier temporaire.
	/// </summary>
	public class Fenetre : Form
	{
		/// <summary>
		/// Shared with the caller and changed in place: LireGrilles and the unit handlers write the
		/// user's choices into it, so the caller sees them after the window closes.
		/// </summary>
		private readonly Propositions p;
		private readonly string plan;

		/// <summary>Appelé avant l'écriture du fichier : le plugin recopie la modélisation (face cachée) dans le
		/// contrôleur, qui le porte au profil. Renvoie faux quand l'écriture a échoué.</summary>
		public Func<string, InfosSite, bool> Enregistrement;
		/// <summary>
		/// Invoked after the window has closed when the user asks to reread the plan; a null value
		/// is skipped.
		/// </summary>
		public Action Relire;

		/// <summary>
		/// Items are added in the order of Propositions.Unites, so SelectedIndex is used directly
		/// as an index into that array.
		/// </summary>
		private readonly ComboBox cbUnite = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
		private readonly Label lblUnite = new Label { AutoSize = true, MaximumSize = new Size(760, 0) };
		private readonly CheckBox chkUnite = new CheckBox { Text = "Unité vérifiée", AutoSize = true };
		private readonly TextBox txtNom = new TextBox { Width = 220 };
		private readonly TextBox txtBat = new TextBox { Width = 60 };
		private readonly TextBox txtNiv = new TextBox { Width = 60 };
		private readonly TextBox txtId = new TextBox { Width = 120 };

		private readonly DataGridView gBati = Grille();
		private readonly DataGridView gEq = Grille();
		private readonly DataGridView gFond = Grille();
		/// <summary>Les calques décochés par l'utilisateur, par grille (Bâti ou Fond), que Recalculer laisse décochés.</summary>
		private readonly HashSet<(DataGridView, string)> decoches = new HashSet<(DataGridView, string)>();
		private readonly CheckBox chkReperes = new CheckBox { AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(6) };
		private readonly Label lblCoherence = new Label { AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
		/// <summary>
		/// Item 0 is the "no rooms" entry, so the contour at index i in p.Contours sits at item i +
		/// 1.
		/// </summary>
		private readonly ComboBox cbContours = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
		private readonly ComboBox cbEtiquette = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
		private readonly ComboBox cbCode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
		private readonly ComboBox cbNom = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
		private readonly ComboBox cbSurface = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
		private readonly TextBox txtLocaux = ZoneTexte();
		private readonly TextBox txtDiag = ZoneTexte();
		private readonly TextBox txtChemin = new TextBox { Width = 560 };
		private readonly TabPage tabDiag = new TabPage();

		/// <summary>
		/// True while code is filling the controls. Handlers return early when it is set, so a
		/// programmatic SelectedIndex change neither starts a recalculation nor overwrites
		/// UniteConfirmee.
		/// </summary>
		private bool remplissage;

		public InfosSite SiteChoisi { get; private set; }
		public bool Enregistre { get; private set; }
		public string Chemin => txtChemin.Text.Trim();

		public Fenetre(Propositions p, string plan, string cheminDefaut, InfosSite site)
		{
			this.p = p;
			this.plan = plan;
			SiteChoisi = site;
			Text = "BellaVel · profil de site · " + plan + " · le plan reste utilisable pendant que cette fenêtre est ouverte";
			Width = 1100; Height = 760;
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = false;
			txtChemin.Text = cheminDefaut;
			txtNom.Text = site.Nom; txtBat.Text = site.Batiment; txtNiv.Text = site.Niveau; txtId.Text = site.Id;
			foreach (var u in Propositions.Unites)
				cbUnite.Items.Add(u.code + " (" + u.libelle + ")");

			// ---- en-tête : l'unité du dessin saute aux yeux ----
			var entete = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
			entete.Controls.AddRange(new Control[] { Etiq("Unité du dessin :"), cbUnite, chkUnite, lblUnite });
			entete.SetFlowBreak(lblUnite, true);
			entete.Controls.AddRange(new Control[] { Etiq("Site :"), txtNom, Etiq("Id :"), txtId, Etiq("Bâtiment :"), txtBat, Etiq("Niveau :"), txtNiv });

			// ---- onglets ----
			var onglets = new TabControl { Dock = DockStyle.Fill };

			var t1 = new TabPage("1 · Bâti");
			var aide1 = new Label { Dock = DockStyle.Top, Height = 34, Text = "Calques du bâti : murs, cloisons, portes, fenêtres (ce qui ferme les pièces). Cochés : retenus (score ≥ 2,5). Bandes : sûr, à confirmer, exclu. Les raisons viennent des mesures faites sur le plan." };
			t1.Controls.Add(gBati); t1.Controls.Add(lblCoherence); t1.Controls.Add(aide1);
			lblCoherence.Dock = DockStyle.Top; lblCoherence.Padding = new Padding(4);
			gBati.Columns.Add(new DataGridViewCheckBoxColumn { Name = "ret", HeaderText = "Retenu", Width = 55 });
			AjouterTexte(gBati, "calque", "Calque", 220);
			AjouterTexte(gBati, "bande", "Bande", 90);
			AjouterTexte(gBati, "score", "Score", 55);
			AjouterTexte(gBati, "raisons", "Raisons", 600);

			var t2 = new TabPage("2 · Fond de plan");
			var aideFond = new Label { Dock = DockStyle.Top, Height = 34, Text = "Ce qui est dessiné sans être du bâti et rend la page lisible : terrain, gradins, abords (trait clair), axes et leurs bulles. Cochés : affichés dans la page." };
			t2.Controls.Add(gFond); t2.Controls.Add(chkReperes); t2.Controls.Add(aideFond);
			gFond.Columns.Add(new DataGridViewCheckBoxColumn { Name = "ret", HeaderText = "Affiché", Width = 55 });
			AjouterTexte(gFond, "calque", "Calque", 260);
			AjouterTexte(gFond, "genre", "Genre", 70);
			AjouterTexte(gFond, "raisons", "Raisons", 640);
			// Commits a checkbox click at once instead of waiting for the cell to lose focus, so
			// the cell's Value is current when it is read.
			gFond.CurrentCellDirtyStateChanged += (s, e) => { if (gFond.IsCurrentCellDirty) gFond.CommitEdit(DataGridViewDataErrorContexts.Commit); };

			var t3 = new TabPage("3 · Locaux");
			var reglage = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
			reglage.Controls.Add(Etiq("Calque des contours :")); reglage.Controls.Add(cbContours);
			reglage.Controls.Add(Etiq("Bloc étiquette :")); reglage.Controls.Add(cbEtiquette);
			reglage.Controls.Add(Etiq("Attribut code :")); reglage.Controls.Add(cbCode);
			reglage.Controls.Add(Etiq("Attribut nom :")); reglage.Controls.Add(cbNom);
			reglage.Controls.Add(Etiq("Attribut surface :")); reglage.Controls.Add(cbSurface);
			t3.Controls.Add(txtLocaux); t3.Controls.Add(reglage);

			var t4 = new TabPage("4 · Équipements");
			var aide4 = new Label { Dock = DockStyle.Top, Height = 34, Text = "Blocs candidats. « nom reconnu » : famille proposée d'après le nom du bloc, à confirmer (décocher si elle est fausse). « à valider » : famille déduite du calque ou d'un attribut ; « inconnue » : bloc répété sans famille. Cocher une ligne, c'est la valider, avec un type et une famille renseignés." };
			t4.Controls.Add(gEq); t4.Controls.Add(aide4);
			gEq.Columns.Add(new DataGridViewCheckBoxColumn { Name = "ret", HeaderText = "Retenu", Width = 55 });
			AjouterTexte(gEq, "bloc", "Bloc", 170);
			AjouterTexte(gEq, "nb", "Nb", 45);
			AjouterTexte(gEq, "certitude", "Certitude", 80);
			AjouterTexte(gEq, "type", "Type", 150, false);
			AjouterTexte(gEq, "famille", "Famille", 170, false);
			gEq.Columns.Add(new DataGridViewComboBoxColumn { Name = "repere", HeaderText = "Attribut repère", Width = 110, FlatStyle = FlatStyle.Flat });
			AjouterTexte(gEq, "raisons", "Raisons et points à vérifier", 500);

			tabDiag.Controls.Add(txtDiag);
			onglets.TabPages.AddRange(new[] { t1, t2, t3, t4, tabDiag });

			// ---- boutons du bas ----
			var bas = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
			var btChemin = new Button { Text = "…", Width = 30 };
			var btEnreg = new Button { Text = "Enregistrer le profil", AutoSize = true };
			var btAnnuler = new Button { Text = "Annuler", AutoSize = true };
			var btRelire = new Button { Text = "Relire le plan", AutoSize = true };
			bas.Controls.AddRange(new Control[] { Etiq("Profil :"), txtChemin, btChemin, btEnreg, btAnnuler, btRelire });
			btAnnuler.Click += (s, e) => Close();
			// The window closes first and only then is the reread requested, so Enregistre stays
			// false on this path.
			btRelire.Click += (s, e) => { Close(); Relire?.Invoke(); };

			Controls.Add(onglets); Controls.Add(entete); Controls.Add(bas);
			CancelButton = btAnnuler;
			btChemin.Click += (s, e) =>
			{
				using (var d = new SaveFileDialog { Filter = "Profil BellaVel (*.json)|*.json", FileName = Path.GetFileName(Chemin), InitialDirectory = Chemin == "" ? "" : Path.GetDirectoryName(Chemin) })
					if (d.ShowDialog(this) == DialogResult.OK) txtChemin.Text = d.FileName;
			};
			btEnreg.Click += (s, e) => Enregistrer();

			// ---- recalcul au changement d'unité ou de calque de contours ----
			cbUnite.SelectedIndexChanged += (s, e) =>
			{
				// A SelectedIndex of -1 occurs when Remplir leaves an unknown, unconfirmed unit
				// unselected.
				if (remplissage || cbUnite.SelectedIndex < 0) return;
				double u = Propositions.Unites[cbUnite.SelectedIndex].facteur;
				// VerifierUnite returns null for an acceptable unit and a message otherwise.
				string alerte = p.VerifierUnite(u);
				if (alerte != null)
				{
					// Refus net d'une unité aberrante : un sondage des panneaux (de l'ordre de 1 m) donnerait des
					// centaines de murs apparents, et la proposition deviendrait illisible.
					MessageBox.Show(this, "Unité refusée : " + alerte, "BellaVel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					// The selection is put back on the unit currently in p.U, with the flag raised
					// so this handler does not run again. If p.U matches no entry, FindIndex gives
					// -1 and the combo is left empty.
					remplissage = true;
					cbUnite.SelectedIndex = Array.FindIndex(Propositions.Unites, x => Math.Abs(x.facteur - p.U) < 1e-12);
					remplissage = false;
					return;
				}
				// Choosing a unit in the list counts as confirming it.
				p.UniteConfirmee = true;
				Recalculer(u, p.CalqueContours);
			};
			// The checkbox only records confirmation; it does not recalculate.
			chkUnite.CheckedChanged += (s, e) => { if (!remplissage) p.UniteConfirmee = chkUnite.Checked; };
			cbContours.SelectedIndexChanged += (s, e) =>
			{
				if (remplissage) return;
				// Item 0 maps to the empty layer name (no rooms). Any other item is shifted back
				// by one into p.Contours.
				Recalculer(p.U, cbContours.SelectedIndex <= 0 ? "" : p.Contours[cbContours.SelectedIndex - 1].Calque);
			};
			cbEtiquette.SelectedIndexChanged += (s, e) => { if (!remplissage) RemplirAttributs(); };
			// Committing on each click makes CellValueChanged fire immediately, so the coherence
			// label follows every tick.
			gBati.CurrentCellDirtyStateChanged += (s, e) => { if (gBati.IsCurrentCellDirty) gBati.CommitEdit(DataGridViewDataErrorContexts.Commit); };
			gBati.CellValueChanged += (s, e) => { if (!remplissage) MajCoherence(); };
			gEq.CurrentCellDirtyStateChanged += (s, e) =>
			{
				// Only checkbox cells are committed early. The type, family and marker cells
				// commit through the normal end of editing, or through EndEdit in Enregistrer.
				if (gEq.IsCurrentCellDirty && gEq.CurrentCell is DataGridViewCheckBoxCell) gEq.CommitEdit(DataGridViewDataErrorContexts.Commit);
			};
			// Data errors raised by the grid, such as a marker value missing from its combo's
			// items, are swallowed instead of thrown.
			gEq.DataError += (s, e) => { e.ThrowException = false; };

			// Runs after every handler is attached. Remplir raises remplissage, so the handlers
			// stay inert while it fills the controls.
			Remplir();
		}

		// ------------------------------------------------------------------ remplissage

		private void Remplir()
		{
			remplissage = true;
			// Units are matched on their metre value with a 1e-12 tolerance; FindIndex gives -1
			// when no unit matches.
			int iU = Array.FindIndex(Propositions.Unites, x => Math.Abs(x.facteur - p.U) < 1e-12);
			// An unknown, unconfirmed unit leaves the combo empty so the user has to pick one.
			// Enregistrer refuses to save while SelectedIndex is -1.
			cbUnite.SelectedIndex = (p.UniteConfiance == "inconnue" && !p.UniteConfirmee) ? -1 : iU;
			lblUnite.Text = $"{p.UniteConfiance} : {p.UniteSource}. {p.UniteDetail}" +
				(p.UniteConfiance == "inconnue" && !p.UniteConfirmee ? " Propositions calculées en " + Propositions.CodeUnite(p.U) + " en attendant." : "");
			lblUnite.ForeColor = p.UniteConfiance == "sûre" ? Color.DarkGreen : Color.DarkRed;
			chkUnite.Visible = p.UniteConfiance != "sûre";
			chkUnite.Checked = p.UniteConfirmee;

			gBati.Rows.Clear();
			foreach (var l in p.Bati)
			{
				// The score is shown with one decimal in the current culture, so 2.54 appears as
				// 2.5 with that culture's separator.
				int i = gBati.Rows.Add(l.Retenu, l.Calque, l.Bande, l.Score.ToString("0.0"), string.Join(" ; ", l.Raisons));
				gBati.Rows[i].DefaultCellStyle.BackColor = l.Bande == "sûr" ? Color.FromArgb(232, 245, 233) :
					l.Bande == "à confirmer" ? Color.FromArgb(255, 248, 225) : Color.White;
				// The row keeps its LigneBati in Tag so LireGrilles can write the checkbox back to
				// it.
				gBati.Rows[i].Tag = l;
			}

			cbContours.Items.Clear();
			cbContours.Items.Add("(aucun : pas de locaux)");
			foreach (var c in p.Contours)
				cbContours.Items.Add($"{c.Calque} · {c.NbPieces} pièces · {c.Certitude}");
			// If p.CalqueContours is not among p.Contours, FindIndex returns -1 and -1 + 1 = 0
			// selects the "none" entry, while p.CalqueContours itself is left unchanged.
			cbContours.SelectedIndex = p.CalqueContours == "" ? 0 : 1 + p.Contours.FindIndex(c => c.Calque == p.CalqueContours);

			cbEtiquette.Items.Clear();
			cbEtiquette.Items.Add("(aucun)");
			foreach (var b in p.BlocsAAttributs()) cbEtiquette.Items.Add(b);
			cbEtiquette.SelectedItem = p.Etiquette.Bloc == "" ? "(aucun)" : p.Etiquette.Bloc;
			// Called directly because the cbEtiquette handler is muted while remplissage is set.
			RemplirAttributs();

			var c0 = p.Contours.FirstOrDefault(c => c.Calque == p.CalqueContours);
			// c0 is null when no contour layer is chosen, and a fixed message replaces its
			// reasons.
			txtLocaux.Text = string.Join(Environment.NewLine, (c0?.Raisons ?? new List<string> { "Aucun calque de contours retenu." })
				.Concat(new[] { "" })
				.Concat(p.Etiquette.Raisons)
				.Concat(p.Etiquette.Ambiguites.Select(a => "À vérifier : " + a))
				.Concat(new[] { "", "Changer le calque des contours relance le calcul du bâti (proximité des contours)." }));

			gFond.Rows.Clear();
			foreach (var l in p.Fond)
			{
				int i = gFond.Rows.Add(l.Retenu, l.Calque, l.Genre, string.Join(" ; ", l.Raisons));
				gFond.Rows[i].Tag = l;
				gFond.Rows[i].DefaultCellStyle.BackColor = l.Retenu ? Color.FromArgb(232, 245, 233) : Color.White;
			}
			// The marker checkbox appears only when a marker block was found, and it starts
			// checked.
			chkReperes.Visible = p.BlocReperes != "";
			chkReperes.Checked = p.BlocReperes != "";
			chkReperes.Text = p.BlocReperes == "" ? "" : "Bulles de repères d'axes : " + string.Join(" ; ", p.RaisonsReperes);

			gEq.Rows.Clear();
			foreach (var c in p.Equipements)
			{
				int i = gEq.Rows.Add();
				var r = gEq.Rows[i];
				r.Tag = c;
				var combo = (DataGridViewComboBoxCell)r.Cells["repere"];
				combo.Items.Add(""); // aucun repère
				foreach (string t in c.Tags) combo.Items.Add(t);
				// The values follow column order: ret, bloc, nb, certitude, type, famille, repere,
				// raisons.
				r.SetValues(c.Retenu, c.Bloc, c.Nb, c.Certitude, c.Type, c.Famille, c.AttributRepere ?? "",
					string.Join(" ; ", c.Raisons.Concat(c.Ambiguites.Select(a => "à vérifier : " + a))));
				// Any certainty other than the three named values, such as "écarté", gets the grey
				// background.
				r.DefaultCellStyle.BackColor = c.Certitude == "nom reconnu" ? Color.FromArgb(232, 245, 233) :
					c.Certitude == "à valider" ? Color.FromArgb(255, 248, 225) : c.Certitude == "inconnue" ? Color.White : Color.FromArgb(240, 240, 240);
				if (c.Certitude == "écarté") r.DefaultCellStyle.ForeColor = Color.Gray;
			}

			// Only "ambigu" and "bloquant" diagnostics are counted in the tab title; every
			// diagnostic is still listed in the text.
			int nbAmbigus = p.Diagnostics.Count(d => d.Gravite == "ambigu" || d.Gravite == "bloquant");
			tabDiag.Text = $"5 · Diagnostic ({nbAmbigus})";
			txtDiag.Text = string.Join(Environment.NewLine + Environment.NewLine,
				p.Diagnostics.Select(d => $"[{d.Gravite}] {d.Code} : {d.Message}"));

			remplissage = false;
			// Runs after the flag is cleared, on the bati rows that were just filled.
			MajCoherence();
		}

		private void RemplirAttributs()
		{
			// Item 0 "(aucun)" maps to an empty block name, which has an empty tag list plus the
			// blank entry.
			string bloc = cbEtiquette.SelectedIndex <= 0 ? "" : (string)cbEtiquette.SelectedItem;
			var tags = new List<string> { "" };
			tags.AddRange(p.TagsDuBloc(bloc));
			(ComboBox cb, string attr)[] champs =
			{
				(cbCode, p.Etiquette.AttrCode), (cbNom, p.Etiquette.AttrNom), (cbSurface, p.Etiquette.AttrSurface)
			};
			foreach (var (cb, attr) in champs)
			{
				cb.Items.Clear();
				foreach (var t in tags) cb.Items.Add(t);
				// A saved attribute is selected again only when the combo shows the proposal's own
				// block and that block still has the tag; otherwise the blank entry is chosen.
				// p.Etiquette.Bloc changes only in LireGrilles, so moving to another block and
				// back restores the three choices.
				cb.SelectedItem = bloc == p.Etiquette.Bloc && tags.Contains(attr) ? attr : "";
			}
		}

		private void MajCoherence()
		{
			// Only rows whose checkbox value is exactly true are counted; null or unchecked values
			// are left out.
			var calques = gBati.Rows.Cast<DataGridViewRow>().Where(r => r.Cells["ret"].Value is bool b && b).Select(r => (string)r.Cells["calque"].Value);
			double? c = p.Coherence(calques);
			// Coherence returns null when there are no room outlines. A value of 0.75 shows as
			// 75.0 % in the current culture, followed by the missing-wall warning, because it is
			// below 0.8.
			lblCoherence.Text = c.HasValue
				? $"Contours des locaux bordés par le bâti retenu : {c:P1}" + (c < 0.8 ? " : un calque de murs manque peut-être." : "")
				: "Cohérence : pas de contours de locaux pour la mesurer.";
			lblCoherence.ForeColor = c.HasValue && !(c >= 0.8) ? Color.DarkRed : Color.DarkGreen;
		}

		/// <summary>Recalcule les propositions sous les réglages choisis, puis remplit la fenêtre.</summary>
		private void Recalculer(double u, string calqueContours)
		{
			// ce que l'utilisateur a déjà décoché est conservé : une ligne proposée puis décochée est notée, une ligne recochée ne l'est plus
			foreach (var g in new[] { gBati, gFond })
				foreach (DataGridViewRow r in g.Rows)
				{
					var (propose, calque) = r.Tag is LigneBati lb ? (lb.Retenu, lb.Calque) : (((LigneFond)r.Tag).Retenu, ((LigneFond)r.Tag).Calque);
					if (r.Cells["ret"].Value is bool b && b) decoches.Remove((g, calque)); else if (propose) decoches.Add((g, calque));
				}
			LireGrilles();
			// The choices are kept by block name, ignoring case. ToDictionary throws if two blocks
			// share a name that differs only in case.
			var choixAvant = p.Equipements.ToDictionary(c => c.Bloc, c => new { c.Retenu, c.Type, c.Famille, c.AttributRepere }, StringComparer.OrdinalIgnoreCase);
			Cursor = Cursors.WaitCursor;
			try
			{
				// Only ArgumentException and InvalidOperationException are caught; other
				// exceptions propagate. On failure the window is not refilled, but LireGrilles has
				// already written the grid state into p.
				p.Calculer(u, calqueContours);
			}
			catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
			{
				Cursor = Cursors.Default;
				MessageBox.Show(this, "Calcul impossible : " + ex.Message, "BellaVel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// Blocks that still exist after the recalculation get back their earlier checkbox,
			// type, family and marker. New blocks keep their computed defaults.
			foreach (var c in p.Equipements)
				if (choixAvant.TryGetValue(c.Bloc, out var choix)) { c.Retenu = choix.Retenu; c.Type = choix.Type; c.Famille = choix.Famille; c.AttributRepere = choix.AttributRepere; }
			foreach (var l in p.Bati) if (decoches.Contains((gBati, l.Calque))) l.Retenu = false;
			foreach (var l in p.Fond) if (decoches.Contains((gFond, l.Calque))) l.Retenu = false;
			Cursor = Cursors.Default;
			Remplir();
		}

		private void LireGrilles()
		{
			// Relies on Remplir having put the matching proposal object in each row's Tag; the
			// cast fails otherwise.
			foreach (DataGridViewRow r in gBati.Rows) { var l = (LigneBati)r.Tag; l.Retenu = r.Cells["ret"].Value is bool b && b; }
			foreach (DataGridViewRow r in gFond.Rows) { var l = (LigneFond)r.Tag; l.Retenu = r.Cells["ret"].Value is bool b && b; }
			// Décochées : les bulles et les attributs ne sont pas transportés.
			if (!chkReperes.Checked) { p.BlocReperes = ""; p.AttrReperes = ""; }
			foreach (DataGridViewRow r in gEq.Rows)
			{
				var c = (CandidatEquipement)r.Tag;
				c.Retenu = r.Cells["ret"].Value is bool b && b;
				// Empty cells come back as null and are stored as empty strings; type and family
				// are also trimmed.
				c.Type = (r.Cells["type"].Value as string ?? "").Trim();
				c.Famille = (r.Cells["famille"].Value as string ?? "").Trim();
				c.AttributRepere = r.Cells["repere"].Value as string ?? "";
			}
			// Index 0 means no label block, as in RemplirAttributs.
			p.Etiquette.Bloc = cbEtiquette.SelectedIndex <= 0 ? "" : (string)cbEtiquette.SelectedItem;
			p.Etiquette.AttrCode = cbCode.SelectedItem as string ?? "";
			p.Etiquette.AttrNom = cbNom.SelectedItem as string ?? "";
			p.Etiquette.AttrSurface = cbSurface.SelectedItem as string ?? "";
		}

		private void Enregistrer()
		{
			// Commits any cell still being edited, such as a type or family being typed in. gFond
			// needs no EndEdit because its only editable column is the checkbox, which commits on
			// click.
			gEq.EndEdit();
			gBati.EndEdit();
			LireGrilles();
			var refus = Constructeur.Blocages(p); // même règle que le constructeur : build et profil ne peuvent pas diverger
			// A missing unit is placed first in the list of refusals.
			if (cbUnite.SelectedIndex < 0) refus.Insert(0, "choisir l'unité du dessin.");
			if (string.IsNullOrWhiteSpace(Chemin)) refus.Add("indiquer le fichier du profil.");
			if (refus.Count > 0)
			{
				MessageBox.Show(this, "Le profil ne peut pas encore être enregistré :\n\n- " + string.Join("\n- ", refus), "BellaVel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// Declining to overwrite an existing file returns without saving and without any
			// further message.
			if (File.Exists(Chemin) && MessageBox.Show(this, "Remplacer le profil existant ?\n" + Chemin,
					"BellaVel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			// La modélisation (face cachée) change selon l'unité : le plugin la recopie avant l'écriture.
			SiteChoisi = new InfosSite { Id = txtId.Text.Trim(), Nom = txtNom.Text.Trim(), Batiment = txtBat.Text.Trim(), Niveau = txtNiv.Text.Trim() };
			// With no callback attached, nothing is written here and the save is still treated as
			// done.
			if (Enregistrement != null && !Enregistrement(Chemin, SiteChoisi))
			{
				MessageBox.Show(this, "Le profil n'a pas pu être écrit : voir le message dans la ligne de commande d'AutoCAD.",
					"BellaVel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// This is the only place Enregistre becomes true; Cancel, Reread and closing the
			// window leave it false.
			Enregistre = true;
			MessageBox.Show(this, "Profil enregistré :\n" + Chemin + "\n\nÉtape suivante : bouton « Générer la page web ».",
				"BellaVel", MessageBoxButtons.OK, MessageBoxIcon.Information);
			Close();
		}

		// ------------------------------------------------------------------ petits constructeurs

		private static DataGridView Grille()
		{
			// Rows cannot be added or deleted by the user, so each row stays paired with the
			// proposal object held in its Tag.
			return new DataGridView
			{
				Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
				SelectionMode = DataGridViewSelectionMode.CellSelect, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
				BackgroundColor = SystemColors.Window
			};
		}

		/// <summary>
		/// Columns are read-only by default; only the equipment type and family columns pass false.
		/// </summary>
		private static void AjouterTexte(DataGridView g, string nom, string titre, int largeur, bool lectureSeule = true)
		{
			g.Columns.Add(new DataGridViewTextBoxColumn { Name = nom, HeaderText = titre, Width = largeur, ReadOnly = lectureSeule });
		}

		private static Label Etiq(string t) => new Label { Text = t, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };

		/// <summary>Lecture seule, remplie par programme, et sélectionnable pour copier-coller.</summary>
		private static TextBox ZoneTexte() => new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };
	}
}
