/*
 * Builds the installer's single dialog, which swaps pages inside one white body panel under a
 * fixed blue header. The constructor picks the first page from the uninstall flag. It opens either
 * the welcome page, which offers install or update depending on whether a version is already
 * present, or the uninstall page. Each page clears the body, adds labels and buttons through two
 * helper builders, and wires click handlers to the static routines in Programme. On success the
 * page is replaced; on failure the exception message goes into a red status label. A running
 * AutoCAD process blocks either action until the user retries.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace BellaVel.Setup;

/// <summary>
/// Interface de l'installeur, en bleu et orange. Une page « voulez-vous installer ? »,
/// la fin avec les instructions, ou la désinstallation si BellaVel est déjà là.
/// </summary>
internal class Fenetre : Form
{
    /// <summary>
    /// Shared palette: dark blue for the header and titles, orange for primary buttons and step
    /// badges, grey for secondary text.
    /// </summary>
    private static readonly Color Bleu = Color.FromArgb(26, 54, 93), Orange = Color.FromArgb(232, 80, 10), Gris = Color.FromArgb(90, 98, 110);
    /// <summary>
    /// Opened for uninstall or not; the uninstall page's Cancel closes the window in that case, but
    /// returns to the welcome page when uninstall was reached from its link.
    /// </summary>
    private readonly bool desinstallation;
    /// <summary>
    /// Single container for page content; every page clears and refills it, while the header panel
    /// stays as built in the constructor.
    /// </summary>
    private readonly Panel corps = new() { Dock = DockStyle.Fill, Padding = new Padding(28, 18, 28, 18), BackColor = Color.White };

    public Fenetre(bool desinstaller)
    {
        desinstallation = desinstaller;
        Text = desinstaller ? "Désinstaller BellaVel" : "Installer BellaVel " + Programme.Version;
        Font = new Font("Segoe UI", 10F);
        // DPI scaling keeps the fixed pixel positions used by every page proportional on high-DPI
        // screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 420);
        BackColor = Color.White;
        try
        {
            // Any failure opening or reading the embedded icon is ignored, and the form keeps its
            // default icon.
            using var ico = Assembly.GetExecutingAssembly().GetManifestResourceStream("bellavel.ico");
            Icon = new Icon(ico!);
        }
        catch (Exception)
        { }

        var bandeau = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Bleu };
        bandeau.Controls.Add(new Label { Text = "BellaVel", ForeColor = Color.White, Font = new Font("Segoe UI", 20F, FontStyle.Bold), AutoSize = true, Location = new Point(26, 12) });
        bandeau.Controls.Add(new Label { Text = "Du plan DWG à la page web partagée · par Calmelor", ForeColor = Color.FromArgb(200, 215, 235), AutoSize = true, Location = new Point(29, 50) });
        // The fill panel is added before the top-docked header so that the header is docked first
        // and the body takes the space left below it.
        Controls.Add(corps);
        Controls.Add(bandeau);

        if (desinstaller) PageDesinstallation(); else PageAccueil();
    }

    /// <summary>
    /// Adds a label at x=28 and the given y; MaximumSize width 500 with height 0 plus AutoSize
    /// makes long text wrap onto extra lines instead of running off the window.
    /// </summary>
    private Label Texte(string t, int y, Color? c = null, float taille = 10F, FontStyle style = FontStyle.Regular)
    {
        var etiquette = new Label { Text = t, ForeColor = c ?? Color.FromArgb(40, 44, 52), Font = new Font("Segoe UI", taille, style), Location = new Point(28, y), MaximumSize = new Size(500, 0), AutoSize = true };
        corps.Controls.Add(etiquette);
        return etiquette;
    }

    /// <summary>
    /// Primary buttons are orange with bold white text and no border; secondary ones are white with
    /// blue text and a light border. Height is always 38.
    /// </summary>
    private Button Bouton(string t, bool principal, int x, int y, int largeur = 150)
    {
        var bouton = new Button { Text = t, Location = new Point(x, y), Size = new Size(largeur, 38), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        if (principal)
        {
            bouton.BackColor = Orange;
            bouton.ForeColor = Color.White;
            bouton.FlatAppearance.BorderSize = 0;
            bouton.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        }
        else
        {
            bouton.BackColor = Color.White;
            bouton.ForeColor = Bleu;
            bouton.FlatAppearance.BorderColor = Color.FromArgb(200, 208, 220);
        }
        corps.Controls.Add(bouton);
        return bouton;
    }

    private void PageAccueil()
    {
        // Clearing matters because this page is also reached again from the uninstall page's
        // Cancel button.
        corps.Controls.Clear();
        // Both lookups run each time the page is shown; the AutoCAD folder is captured by the
        // click handler and handed to the end page.
        var acad = Programme.AutoCad();
        var dejaLa = Programme.VersionInstallee();
        // With 1.2.0 installed and this setup at 1.3.0, the title reads "Mettre à jour BellaVel
        // (1.2.0 → 1.3.0)"; an unreadable installed version shows as "?".
        Texte(dejaLa == null ? "Installer BellaVel dans AutoCAD" : $"Mettre à jour BellaVel ({dejaLa} → {Programme.Version})", 6, Bleu, 14, FontStyle.Bold);
        Texte(acad != null
                ? $"✓  AutoCAD {Programme.AnneeAutoCad(acad)} trouvé sur ce poste."
                : "⚠  AutoCAD 2025 ou 2026 introuvable sur ce poste. BellaVel s'installera quand même et se chargera au premier démarrage d'AutoCAD.",
            48, acad != null ? Color.SeaGreen : Color.DarkOrange);
        Texte("Installation pour votre compte Windows, sans droits administrateur, en quelques secondes. Vos plans ne sont pas touchés.", 96, Gris);
        Texte("BellaVel se charge ensuite tout seul à chaque ouverture d'AutoCAD (onglet BELLAVEL du ruban).", 140, Gris);
        // Empty red label reserved for the messages written by the click handler below.
        var etat = Texte("", 188, Color.Firebrick);
        var installer = Bouton(dejaLa == null ? "Installer" : "Mettre à jour", true, 28, 240, 170);
        var annuler = Bouton("Annuler", false, 210, 240, 110);
        annuler.Click += (_, _) => Close();
        // Enter triggers the install button and Escape triggers Cancel.
        AcceptButton = installer;
        CancelButton = annuler;

        // The uninstall link appears only when a bundle manifest was found.
        if (dejaLa != null)
        {
            var retirer = new LinkLabel { Text = "Désinstaller BellaVel", AutoSize = true, Location = new Point(28, 296), LinkColor = Gris };
            retirer.LinkClicked += (_, _) => PageDesinstallation();
            corps.Controls.Add(retirer);
        }

        installer.Click += (_, _) =>
        {
            // While AutoCAD runs, nothing is installed and the button stays active, so the user
            // can close AutoCAD and click again.
            if (Programme.AutoCadOuvert())
            {
                etat.Text = "AutoCAD est ouvert : enregistrez vos plans, fermez AutoCAD, puis cliquez de nouveau sur « " + installer.Text + " ».";
                return;
            }
            try
            {
                UseWaitCursor = true;
                // Runs synchronously on the UI thread; the end page replaces this one only if no
                // exception was thrown.
                Programme.Installer();
                PageFin(acad);
            }
            catch (Exception ex)
            {
                etat.Text = "Installation impossible : " + ex.Message;
            }
            finally
            {
                UseWaitCursor = false;
            }
        };
    }

    private void PageFin(string? acad)
    {
        corps.Controls.Clear();
        Texte("✓  BellaVel est installé", 6, Color.SeaGreen, 14, FontStyle.Bold);
        Texte("Pour démarrer, trois gestes :", 48, Gris);
        // Each (number, text) pair becomes an orange square badge at x=28 and a wrapping label
        // beside it.
        var etapes = new[]
        {
            ("1", "Ouvrez AutoCAD : l'onglet BELLAVEL apparaît dans le ruban."),
            ("2", "Cliquez « Activer BellaVel » (à droite de l'onglet) et connectez-vous avec le compte de votre accès BellaVel (email et mot de passe)."),
            ("3", "Ouvrez une copie d'un plan et cliquez « Assistant de profil » : BellaVel lit vos calques et vos blocs. Puis « Générer la page web » et « Publier en ligne »."),
        };
        var y = 80;
        foreach (var (numero, texte) in etapes)
        {
            var rond = new Label { Text = numero, TextAlign = ContentAlignment.MiddleCenter, BackColor = Orange, ForeColor = Color.White, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Size = new Size(26, 26), Location = new Point(28, y) };
            corps.Controls.Add(rond);
            var ligne = new Label { Text = texte, ForeColor = Color.FromArgb(40, 44, 52), Location = new Point(66, y + 2), MaximumSize = new Size(460, 0), AutoSize = true };
            corps.Controls.Add(ligne);
            // The row advances by the larger of 44 and the label's preferred height plus 16: a
            // preferred height of 40 moves y by 56, one of 20 by 44.
            y += Math.Max(44, ligne.PreferredHeight + 16);
        }

        // Placed just under the last step; opens the site's tester section in the default browser.
        var testeurs = new LinkLabel { Text = "Pas encore de compte ? BellaVel est en test : devenir site testeur", AutoSize = true, Location = new Point(28, y + 4), LinkColor = Bleu };
        testeurs.LinkClicked += (_, _) => Ouvrir(Programme.Site + ".html#testeurs");
        corps.Controls.Add(testeurs);

        // Buttons sit at least 44 px below the link row and never above y=262.
        y = Math.Max(y + 44, 262);
        // When an AutoCAD folder was found, "Ouvrir AutoCAD" becomes the primary Enter button and
        // "Terminer" turns secondary at x=210. Otherwise "Terminer" is primary at x=28.
        if (acad != null)
        {
            var ouvrir = Bouton("Ouvrir AutoCAD", true, 28, y, 170);
            // Starts acad.exe from the detected folder, then closes the installer.
            ouvrir.Click += (_, _) => { Ouvrir(Path.Combine(acad, "acad.exe")); Close(); };
            AcceptButton = ouvrir;
        }
        var terminer = Bouton("Terminer", acad == null, acad != null ? 210 : 28, y, 120);
        terminer.Click += (_, _) => Close();
        CancelButton = terminer;
    }

    private void PageDesinstallation()
    {
        corps.Controls.Clear();
        Texte("Désinstaller BellaVel", 6, Bleu, 14, FontStyle.Bold);
        Texte("BellaVel sera retiré d'AutoCAD pour votre compte Windows. Vos plans, vos pages web et votre espace client en ligne ne sont pas touchés. La connexion enregistrée sur ce poste est effacée.", 48, Gris);
        var etat = Texte("", 150, Color.Firebrick);
        var retirer = Bouton("Désinstaller", true, 28, 200, 160);
        var annuler = Bouton("Annuler", false, 200, 200, 110);
        // Closes when the window was opened for uninstall; otherwise returns to the welcome page.
        annuler.Click += (_, _) => { if (desinstallation) Close(); else PageAccueil(); };
        CancelButton = annuler;

        retirer.Click += (_, _) =>
        {
            // The same guard as for installing: with AutoCAD running, nothing is removed and the
            // user can retry.
            if (Programme.AutoCadOuvert())
            {
                etat.Text = "AutoCAD est ouvert : enregistrez vos plans, fermez AutoCAD, puis cliquez de nouveau sur « Désinstaller ».";
                return;
            }
            try
            {
                // On success the page becomes a confirmation with one Close button; on failure the
                // message appears in red and both buttons remain.
                Programme.Desinstaller();
                corps.Controls.Clear();
                Texte("BellaVel est désinstallé.", 6, Color.SeaGreen, 14, FontStyle.Bold);
                Texte("Une remarque, une idée ? hello@editeur.example", 48, Gris);
                var fermer = Bouton("Fermer", true, 28, 100, 120);
                fermer.Click += (_, _) => Close();
                AcceptButton = fermer;
            }
            catch (Exception ex)
            {
                etat.Text = "Désinstallation impossible : " + ex.Message;
            }
        };
    }

    /// <summary>
    /// Shell execution lets the same helper open a URL in the default browser or launch an
    /// executable; any start failure is silently ignored.
    /// </summary>
    private static void Ouvrir(string cible)
    {
        try { Process.Start(new ProcessStartInfo(cible) { UseShellExecute = true }); }
        catch (Exception)
        { }
    }
}
