/*
 * These are the two dialogs of the publishing flow. FenetrePublier opens on a sign-in panel and
 * tries to resume a saved session once shown. It then swaps to a publication panel listing only
 * the spaces the account may publish to. Choosing a space loads that space's existing
 * classifications, which feed autocomplete and the hint computed by Indiquer. Every network action
 * goes through Etape, which disables the buttons, shows progress and restores them; one
 * CancellationTokenSource stops pending calls when the form closes. On success Publie and Choix
 * are set for the caller. FenetrePublie is a short confirmation that closes itself after 12
 * seconds unless the pointer enters it, and reports whether settings were requested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BellaVel.Publication
{
    /// <summary>Message après publication, avec « Voir en ligne », qui disparaît au bout de 12 s
    /// (la minuterie s'arrête au premier passage de la souris).</summary>
    public class FenetrePublie : Form
    {
        /// <summary>
        /// 12000 ms, i.e. 12 s; started only once the form is shown.
        /// </summary>
        private readonly System.Windows.Forms.Timer minuterie = new() { Interval = 12000 };
        /// <summary>
        /// Set by the Réglages… button; the caller reads it after the dialog closes.
        /// </summary>
        public bool ReglagesDemandes { get; private set; }

        public FenetrePublie(string message, string lien)
        {
            Text = "BellaVel : plan publié";
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 150);

            var titre = new Label
            {
                Text = "✔ Publié",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 107, 58),
                AutoSize = true, Location = new Point(16, 12),
            };
            var corps = new Label { Text = message, Location = new Point(18, 44), Size = new Size(440, 52) };

            // Right-to-left flow puts the first added control at the right edge, so the order
            // voir, fermer, reglages places "Voir en ligne" rightmost.
            var barre = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 46,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6),
            };
            var voir = new Button { Text = "Voir en ligne", Width = 120, Height = 30,
                                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            var reglages = new Button { Text = "Réglages…", Width = 100, Height = 30 };
            var fermer = new Button { Text = "Fermer", Width = 90, Height = 30,
                                      DialogResult = DialogResult.Cancel };
            barre.Controls.AddRange(new Control[] { voir, fermer, reglages });
            Controls.AddRange(new Control[] { titre, corps, barre });
            // Enter opens the link, Escape closes.
            AcceptButton = voir; CancelButton = fermer;

            // Opening the link also closes the confirmation.
            voir.Click += (s, e) => { EspaceClient.Ouvrir(lien); Close(); };
            fermer.Click += (s, e) => { Close(); };
            reglages.Click += (s, e) => { ReglagesDemandes = true; Close(); };
            // Stopping first makes the timer fire only once; the IsDisposed check skips a form
            // already closed by a button.
            minuterie.Tick += (s, e) => { minuterie.Stop(); if (!IsDisposed) Close(); };
            Shown += (s, e) => minuterie.Start();
            MouseEnter += (s, e) => minuterie.Stop();           // l'usager lit : pas de fermeture brutale
            // The timer is a plain field outside any components container, so it is disposed here
            // with the form.
            FormClosed += (s, e) => minuterie.Dispose();
        }
    }

    /// <summary>Publication sur l'espace client : connexion aux comptes existants (email + mot de
    /// passe du site), espace publiable, destination (site, bâtiment, niveau, titre, métier). Le fichier et
    /// les métadonnées partent au serveur, qui range, versionne (V1, V2…) et indexe pour le portail.</summary>
    public class FenetrePublier : Form
    {
        /// <summary>
        /// One client per dialog, loaded in the constructor and shared by sign-in, space listing,
        /// classifications and publishing.
        /// </summary>
        private readonly EspaceClient client;
        /// <summary>
        /// page is the path of the file sent in full at publish time; espacePrefere is a space id,
        /// "" when none is given.
        /// </summary>
        private readonly string page, versionBellavel, espacePrefere;
        /// <summary>
        /// Cancelled in FormClosing, which ends every pending network call of this dialog.
        /// </summary>
        private readonly CancellationTokenSource annulation = new();
        /// <summary>
        /// Replaced on every space change; it stays empty until a load succeeds, so Indiquer then
        /// shows no hint.
        /// </summary>
        private List<EspaceClient.Classement> classements = new();

        // panneau connexion, panneau publication (un seul visible à la fois)
        private readonly Panel pConnexion = new(), pPublier = new();
        internal readonly TextBox tEmail = new(), tMdp = new();
        internal readonly Button bConnexion = new() { Text = "Se connecter", BackColor = Color.FromArgb(138, 90, 45), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Height = 30 };
        private readonly LinkLabel lCreer = new() { Text = "Créer un compte sur le portail", AutoSize = true };
        private readonly LinkLabel lOubli = new() { Text = "Mot de passe oublié", AutoSize = true };
        /// <summary>
        /// Sign-in status, written by Etape and by the sign-out link.
        /// </summary>
        internal readonly Label lConnexion = new() { ForeColor = Color.Firebrick, AutoSize = false };
        private readonly Label lCompte = new() { Text = "", AutoSize = false };
        private readonly LinkLabel lDeconnexion = new() { Text = "Changer de compte", AutoSize = true };
        internal readonly ComboBox cEspace = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        internal readonly TextBox tSite = new(), tBatiment = new(), tNiveau = new(), tTitre = new();
        private readonly ComboBox cMetier = new();
        internal readonly Button bPublier = new() { Text = "Publier sur l'espace", BackColor = Color.FromArgb(138, 90, 45), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Height = 34 };
        private readonly Button bFermer = new() { Text = "Fermer", Height = 34 };
        private readonly Button bPortail = new() { Text = "Portail en ligne", FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(138, 90, 45), Height = 24, Width = 160 };
        /// <summary>
        /// Publication status: either Etape's result or the hint from Indiquer.
        /// </summary>
        internal readonly Label lPublier = new() { ForeColor = Color.DimGray, AutoSize = false };

        /// <summary>
        /// Set only when the server reports success: the published plan's link.
        /// </summary>
        public string? Publie { get; private set; }                       // URL du plan publié
        public Commandes.MemoirePublication? Choix { get; private set; }  // pour mémoire du poste

        /// <summary>Métiers proposés : une même vue d'étage publiée par métier se retrouve dans
        /// l'onglet « étage » d'un bâtiment sur le portail (pas de publication métier = pas d'onglet).</summary>
        public static readonly string[] Metiers = { "Architecture", "CVC", "Plomberie", "Électricité CFO",
            "Électricité CFA", "SSI / incendie", "Sûreté", "Signalétique", "Réseaux", "Structure", "VRD", "Aménagement" };

        /// <summary>Après connexion : espaces où ce compte peut publier, puis panneau de publication.</summary>
        private async Task VersReglages()
        {
            // Keeps only spaces open to publishing; errors propagate to Etape or to the Shown
            // handler, which fall back to the sign-in panel.
            var espaces = (await client.MesEspaces(annulation.Token)).Where(e => e.PeutPublier).ToList();
            lCompte.Text = "Connecté : " + client.Email;
            cEspace.Items.Clear();
            foreach (var e in espaces) cEspace.Items.Add(e);
            if (espaces.Count > 0)
                cEspace.SelectedIndex = Math.Max(0, espaces.FindIndex(e => e.Id == espacePrefere));
            // With no publishable space the button stays disabled and the label explains why.
            bPublier.Enabled = espaces.Count > 0;
            lPublier.Text = espaces.Count > 0 ? "" : "Ce compte ne peut publier dans aucun espace : l'administrateur de l'espace client doit vous inviter comme éditeur (ou admin) avec cette adresse.";
            pConnexion.Visible = false; pPublier.Visible = true;
            // Enter now publishes instead of signing in.
            AcceptButton = bPublier;
        }

        /// <summary>Documents déjà publiés dans l'espace choisi : suggestions de saisie (site,
        /// bâtiment, niveau, métier) et repères pour indiquer ce qui sera remplacé ou ajouté.</summary>
        private async Task ChargerClassements()
        {
            // Reset first so a failed or absent load never leaves entries from the previous space.
            classements = new List<EspaceClient.Classement>();
            if (cEspace.SelectedItem is Espace esp)
                try { var lus = await client.Classements(esp, annulation.Token); if (cEspace.SelectedItem == esp) classements = lus; }
                catch (Exception) { /* liste facultative : la saisie reste libre */ }
            // The form may have closed during the await.
            if (IsDisposed) return;
            Suggerer(tSite, classements.Select(c => c.Site));
            Suggerer(tBatiment, classements.Select(c => c.Batiment));
            Suggerer(tNiveau, classements.Select(c => c.Niveau));
            // Adds trades already used in this space, skipping case-insensitive duplicates;
            // entries are not removed when the space changes.
            foreach (var m in classements.Select(c => c.Metier).Distinct())
                if (!cMetier.Items.Cast<string>().Any(x => string.Equals(x, m, StringComparison.CurrentCultureIgnoreCase)))
                    cMetier.Items.Add(m);
            Indiquer();
        }

        /// <summary>
        /// Exact-match form: trims, collapses whitespace runs to one space, lowercases; null gives
        /// "". Example: "  Bat   A " becomes "bat a".
        /// </summary>
        static string Norm(string? s) => System.Text.RegularExpressions.Regex.Replace((s ?? "").Trim(), @"\s+", " ").ToLowerInvariant();

        /// <summary>Identifiant lu pour la correspondance : accents, mots de liaison (« bâtiment x »),
        /// casse et écritures équivalentes sans signification (« B.A.1 »/« BA1 », niveau
        /// « M1 »/« M01 », « rez-de-chaussée »/« R+0 ») ramenés à une même forme.</summary>
        static string Cle(string? s)
        {
            // FormD splits accented letters into base letter plus mark, and the next step drops
            // the marks: "Bâtiment" becomes "batiment".
            s = Norm(s).Normalize(System.Text.NormalizationForm.FormD);
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\p{Mn}", "");
            // Strips linking words and an optional dot: "Niv. 2" becomes " 2", which ends as "2".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\b(niveau|niv|etage|batiment|bat|bâtiment)\b\.?", "");
            // « rez-de-chaussée » et R+0/R0 désignent le même étage
            s = System.Text.RegularExpressions.Regex.Replace(s, @"rez[\s-]*de[\s-]*chaussee|\br\s*\+?\s*0+\b", "rdc");
            // « M01 », « n05 » : le zéro de tête d'un libellé numéroté ne désigne pas un autre étage
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<!\d)0+(\d)", "$1");
            // sous-sol « R-1 » : à distinguer de « R1 » une fois les tirets retirés
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\br\s*-\s*(\d)", "r(moins)$1");
            // Last, spaces, dots, underscores, hyphens and middle dots go. Traces: "B.A.1" and
            // "BA1" both give "ba1"; "R+0" and "Rez-de-chaussée" give "rdc"; "R-01" gives "r-1"
            // after the zero step, then "r(moins)1", unlike "R1" which gives "r1".
            return System.Text.RegularExpressions.Regex.Replace(s, @"[\s._\-·]", "");
        }

        private void Indiquer()
        {
            // Skipped while a network step runs, i.e. the button is disabled and the wait cursor
            // is on.
            if (!bPublier.Enabled && UseWaitCursor) return;     // opération en cours
            var site = Norm(tSite.Text); var bat = Norm(tBatiment.Text); var niv = Norm(tNiveau.Text);
            // Same default trade as the publish handler, so the hint matches what will be sent.
            var metier = string.IsNullOrWhiteSpace(cMetier.Text) ? "Architecture" : cMetier.Text.Trim();
            var met = Norm(metier);
            lPublier.ForeColor = Color.DimGray;
            // No hint without a site or before classifications are loaded.
            if (site == "" || classements.Count == 0) { lPublier.Text = ""; return; }
            // Exact matches on Norm: first the same site, then within it the same building and
            // level.
            var dsite = classements.Where(c => Norm(c.Site) == site).ToList();
            var dniv = dsite.Where(c => Norm(c.Batiment) == bat && Norm(c.Niveau) == niv).ToList();
            // même plan à nouveau : la version suit côté serveur (V1→V2)
            var reprise = dniv.FirstOrDefault(c => Norm(c.Metier) == met);
            // Same site, building, level and trade: the server versions it, e.g. existing Numero 2
            // gives "V3".
            if (reprise != null) { lPublier.Text = $"Ce plan existe déjà : la publication créera la version V{reprise.Numero + 1}."; return; }
            // Same level with other trades: lists them, e.g. "CVC, Plomberie", and the new trade
            // becomes another tab.
            if (dniv.Count > 0) { lPublier.Text = $"Ce niveau a déjà {string.Join(", ", dniv.Select(c => c.Metier))} : ce plan s'y ajoutera en onglet « {metier} »."; return; }
            // No exact site match at all.
            if (dsite.Count == 0) { lPublier.Text = "Nouveau site dans cet espace."; return; }
            // écritures proches d'un classement existant : c'est ainsi que naissaient à l'affichage
            // des onglets de bâtiment ou d'étage en double
            var batV = dsite.Select(c => c.Batiment).Distinct().FirstOrDefault(x => Norm(x) != bat && Cle(x) == Cle(tBatiment.Text));
            // Levels are taken from the typed building, matched exactly or through Cle, and
            // checked the same way, e.g. "R0" against "RDC".
            var nivV = dsite.Where(c => Norm(c.Batiment) == bat || Cle(c.Batiment) == Cle(tBatiment.Text))
                .Select(c => c.Niveau).Distinct().FirstOrDefault(x => Norm(x) != niv && Cle(x) == Cle(tNiveau.Text));
            if (batV != null || nivV != null)
            { lPublier.ForeColor = Color.DarkOrange; lPublier.Text = "Écriture proche d'un classement déjà publié : "
                + string.Join(" et ", new[] { batV != null ? $"bâtiment « {batV} »" : null,
                                              nivV != null ? $"niveau « {nivV} »" : null }.Where(x => x != null))
                + ". Reprenez la même écriture pour que les métiers de ce niveau se regroupent en onglets."; return; }
            // Known site, but no close building or level.
            lPublier.Text = "Nouveau niveau dans ce site.";
        }

        /// <summary>Une étape réseau : sablier, état affiché dans le libellé donné, et
        /// remise en état des commandes même en cas d'échec ou d'annulation.</summary>
        private async Task Etape(Label sortie, Func<Task<string>> action)
        {
            // Both buttons are disabled during the step; Indiquer relies on this state to stay
            // silent.
            UseWaitCursor = true;
            bConnexion.Enabled = bPublier.Enabled = false;
            sortie.ForeColor = Color.DimGray; sortie.Text = "En cours…";
            // The action's string becomes the status in green, and an empty string clears it.
            // Cancellation writes nothing because the form is closing, and other errors show their
            // message in red after "Échec : ".
            try
            { sortie.Text = await action(); sortie.ForeColor = Color.DarkGreen; }
            catch (OperationCanceledException) { /* fenêtre fermée pendant l'étape */ }
            catch (Exception ex) { sortie.ForeColor = Color.Firebrick; sortie.Text = "Échec : " + ex.Message; }
            finally
            {
                // Controls are restored only while the form is alive; publishing is re-enabled
                // only when a space exists.
                if (!IsDisposed)
                { UseWaitCursor = false; bConnexion.Enabled = true; bPublier.Enabled = cEspace.Items.Count > 0; }
            }
        }

        private static Label Etiquette(string texte, int x, int y, int l, int h)
            => new() { Text = texte, Location = new Point(x, y), Size = new Size(l, h) };
        /// <summary>
        /// Sets position and width only; heights come from the field initializers or the default.
        /// </summary>
        private static void Placer(Control c, int x, int y, int l) { c.Location = new Point(x, y); c.Width = l; }

        public FenetrePublier(string page, string versionBellavel, bool reglagesSeuls = false, string? espacePrefere = null)
        {
            this.page = page; this.versionBellavel = versionBellavel;
            // Charger supplies the saved client state, whose email prefills suggestions below.
            this.espacePrefere = espacePrefere ?? ""; this.client = EspaceClient.Charger();
            Text = "BellaVel : publier";
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;                 // au premier plan, comme les boîtes AutoCAD
            // Both panels share the same 446×310 area at (12, 12); only one is visible at a time.
            ClientSize = new Size(470, 364);

            // ---- panneau connexion ----
            Placer(pConnexion, 12, 12, 446); pConnexion.Height = 310; Controls.Add(pConnexion);
            pConnexion.Controls.Add(Etiquette("Votre espace BellaVel se partage : comptes, projets et directives sont partagés avec vos collaborateurs.", 0, 0, 446, 40));
            Placer(bPortail, 0, 56, 160); pConnexion.Controls.Add(bPortail);
            pConnexion.Controls.Add(Etiquette("Email", 0, 92, 140, 20));
            Placer(tEmail, 0, 112, 440); pConnexion.Controls.Add(tEmail);
            pConnexion.Controls.Add(Etiquette("Mot de passe", 0, 150, 140, 20));
            tMdp.PasswordChar = '\u2022'; Placer(tMdp, 0, 170, 440); pConnexion.Controls.Add(tMdp);
            Placer(bConnexion, 0, 210, 200); pConnexion.Controls.Add(bConnexion);
            Placer(lOubli, 220, 217, 220); pConnexion.Controls.Add(lOubli);
            Placer(lConnexion, 0, 250, 440); pConnexion.Controls.Add(lConnexion);
            Placer(lCreer, 0, 285, 220); pConnexion.Controls.Add(lCreer);
            Placer(bFermer, 380, 277, 60); pConnexion.Controls.Add(bFermer);

            // ---- panneau publication ----
            Placer(pPublier, 12, 12, 446); pPublier.Height = 310; pPublier.Visible = false; Controls.Add(pPublier);
            pPublier.Controls.Add(Etiquette("Compte", 0, 0, 200, 20));
            Placer(lCompte, 0, 20, 330); lCompte.Font = new Font("Segoe UI", 9f, FontStyle.Italic);
            lCompte.ForeColor = Color.DimGray;
            pPublier.Controls.Add(lCompte);
            Placer(lDeconnexion, 336, 22, 110); pPublier.Controls.Add(lDeconnexion);
            pPublier.Controls.Add(Etiquette("Espace client", 0, 46, 200, 20));
            Placer(cEspace, 0, 64, 446); pPublier.Controls.Add(cEspace);
            pPublier.Controls.Add(Etiquette("Site", 0, 102, 200, 20));
            Placer(tSite, 0, 120, 446); pPublier.Controls.Add(tSite);
            pPublier.Controls.Add(Etiquette("Bâtiment", 0, 158, 200, 20));
            Placer(tBatiment, 0, 176, 216); pPublier.Controls.Add(tBatiment);
            pPublier.Controls.Add(Etiquette("Niveau", 230, 158, 200, 20));
            Placer(tNiveau, 230, 176, 216); pPublier.Controls.Add(tNiveau);
            pPublier.Controls.Add(Etiquette("Titre (optionnel)", 0, 214, 200, 20));
            Placer(tTitre, 0, 232, 446); pPublier.Controls.Add(tTitre);
            Placer(lPublier, 0, 256, 446); pPublier.Controls.Add(lPublier);
            pPublier.Controls.Add(Etiquette("Métier", 0, 276, 140, 20));
            // DropDown style lets the user type a trade that is not in the list.
            cMetier.DropDownStyle = ComboBoxStyle.DropDown;
            cMetier.Items.AddRange(Metiers);
            Placer(cMetier, 0, 294, 216); pPublier.Controls.Add(cMetier);
            Placer(bPublier, 230, 276, 216); pPublier.Controls.Add(bPublier);

            // Offers the last saved email; Suggerer drops an empty one.
            Suggerer(tEmail, new[] { client.Email });

            // The hint is recomputed when a field loses focus, not on each keystroke.
            tSite.Leave += (s, e) => Indiquer(); tBatiment.Leave += (s, e) => Indiquer();
            tNiveau.Leave += (s, e) => Indiquer(); cMetier.Leave += (s, e) => Indiquer();
            // Each space change reloads that space's classifications.
            cEspace.SelectedIndexChanged += async (s, e) => await ChargerClassements();
            lCreer.LinkClicked += (s, e) => EspaceClient.OuvrirPortail();
            lOubli.LinkClicked += (s, e) => EspaceClient.OuvrirPortail();

            bPortail.Click += (s, e) => EspaceClient.OuvrirPortail();
            // connexion avec l'email et le mot de passe du portail ; le mot de passe n'est pas conservé
            bConnexion.Click += async (s, e) => await Etape(lConnexion, async () =>
            {
                // Minimal check: an '@' and a non-empty password; the message reaches the user
                // through Etape.
                if (!tEmail.Text.Contains("@") || tMdp.Text.Length == 0) throw new InvalidOperationException("saisir l'adresse email et le mot de passe");
                await client.Connecter(tEmail.Text, tMdp.Text, annulation.Token);
                // The password is cleared only after a successful sign-in; on failure it stays for
                // a retry.
                tMdp.Clear();
                // Returns "" so the sign-in status ends empty once the publication panel is shown.
                await VersReglages();
                return "";
            });
            lDeconnexion.LinkClicked += (s, e) =>
            { client.Oublier(); pPublier.Visible = false; pConnexion.Visible = true;
              AcceptButton = bConnexion; lConnexion.Text = "Déconnecté de ce poste."; };
            bPublier.Click += async (s, e) => await Etape(lPublier, async () =>
            {
                // Checked again at click time even though the button needs a space to be enabled.
                if (cEspace.SelectedItem is not Espace esp) throw new InvalidOperationException("choisir un espace");
                if (string.IsNullOrWhiteSpace(tSite.Text)) throw new InvalidOperationException("le site est obligatoire");
                // An empty trade becomes "Architecture", as in Indiquer.
                var metier = string.IsNullOrWhiteSpace(cMetier.Text) ? "Architecture" : cMetier.Text.Trim();
                // The file at page is read in full at click time; building and trade are passed
                // last.
                var res = await client.Publier(esp, tSite.Text.Trim(), tNiveau.Text.Trim(),
                    tTitre.Text.Trim(), System.IO.File.ReadAllBytes(page), versionBellavel, annulation.Token,
                    Commandes.CmdParcours.DerniereVignette, tBatiment.Text.Trim(), metier);
                // Publie and Choix are set only on success, with the same trimmed values that were
                // sent.
                if (res.Ok) { Publie = res.Lien;
                    Choix = new Commandes.MemoirePublication { Espace = esp.Id,
                        Site = tSite.Text.Trim(), Batiment = tBatiment.Text.Trim(), Niveau = tNiveau.Text.Trim(), Metier = metier, Titre = tTitre.Text.Trim() }; }
                return res.Message;
            });
            // Closes without setting Publie, so the caller sees no publication.
            bFermer.Click += (s, e) => Close();

            Shown += async (s, e) =>
            {
                // Runs after the form is visible so the status can be seen while the session is
                // resumed.
                lConnexion.Text = "Recherche d'une session enregistrée sur ce poste…";
                try
                {
                    // A resumed session skips the sign-in panel entirely.
                    if (await client.Reprendre(annulation.Token)) { await VersReglages(); return; }
                }
                catch (Exception) { }
                // Reached when there is no session or the resume failed; errors are ignored and
                // the user signs in by hand.
                lConnexion.Text = ""; tEmail.Focus();
            };
            // Cancelling here stops pending steps, which Etape treats as silent.
            FormClosing += (s, e) => annulation.Cancel();
        }

        internal static void Suggerer(TextBox t, IEnumerable<string> v)
        {
            // Replaces the box's suggestion source with the distinct, non-empty values given, and
            // turns on the suggestions from that source.
            var src = new AutoCompleteStringCollection(); src.AddRange(v.Where(x => x != "").Distinct().ToArray());
            t.AutoCompleteCustomSource = src;
            t.AutoCompleteMode = AutoCompleteMode.SuggestAppend; t.AutoCompleteSource = AutoCompleteSource.CustomSource;
        }
    }
}
