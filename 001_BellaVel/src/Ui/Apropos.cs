/*
 * Shows the plugin's version and contact details, and installs its ribbon tab. Contact holds the
 * details as constants, reads the version from the assembly and builds one multi-line text. The
 * NC_APROPOS command prints that text on the command line when a window cannot be used, and
 * otherwise opens FenetreAPropos, whose links and buttons go through Contact.Ouvrir. Demarrage
 * runs when the plugin loads and, outside the console host, has Ruban build the tab, waiting for
 * the ribbon if needed. Each ribbon button holds a Lanceur that types its command on the command
 * line instead of calling code directly.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using RibbonButton = Autodesk.Windows.RibbonButton;

namespace BellaVel.Ui;

/// <summary>Coordonnées de contact.</summary>
public static class Contact
{
    public const string Nom = "Camille Durand";
    public const string Societe = "Calmelor";
    public const string Forme = "EURL";
    public const string Telephone = "01 23 45 67 89";
    public const string Email = "hello@calmelor.example";
    public const string Site = "https://calmelor.example";
    public const string Espace = "https://espace.calmelor.example";
    public const string Siren = "000 000 000";
    public const string Adresse = "1 rue de l'Exemple, Villexemple";
    public const string Phase = "en développement";

    /// <summary>Version lue dans l'assembly, sur trois chiffres (ex. 0.2.0).</summary>
    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "" : v.ToString(3);
        }
    }

    /// <summary>Texte complet, réutilisé par la commande sans fenêtre et le copier-coller.</summary>
    public static string Texte =>
        $"BellaVel {Version} ({Phase})\n" +
        $"{Nom} · {Societe} ({Forme})\n" +
        $"Tél. {Telephone} · {Email}\n" +
        $"{Site.Replace("https://", "")} · espace client {Espace.Replace("https://", "")}\n" +
        $"SIREN {Siren} · {Adresse}";

    public static void Ouvrir(string lien)
    {
        // UseShellExecute makes Windows open the target with its registered handler, so https,
        // mailto and tel links all use this one call. Without it, Process.Start would try to run
        // the string as an executable.
        try { Process.Start(new ProcessStartInfo(lien) { UseShellExecute = true }); }
        catch (System.Exception) { /* le lien reste visible et recopiable dans la fenêtre */ }
    }
}

/// <summary>NC_APROPOS : version, coordonnées, liens, dans une fenêtre WinForms.</summary>
public class CmdAPropos
{
    [CommandMethod("NC_APROPOS", CommandFlags.Modal)]
    public void APropos()
    {
        var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
        // If the tested CMDACTIVE bit is set, or AutoCAD runs as the windowless console host, the
        // text goes to the command line instead of a dialog. With no active document there is no
        // editor, and nothing is written.
        bool modal = (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")) & 4) != 0;   // ModalCmdActive
        bool console = Process.GetCurrentProcess().ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase);
        if (modal || console)
        {
            ed?.WriteMessage("\n" + Contact.Texte);
            return;
        }
        Montrer();
    }

    /// <summary>
    /// Kept out of line so that the form type and the dialog call are compiled only when this path
    /// is reached, never during the text-only branch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Montrer()
    {
        // The form is disposed once ShowModalDialog returns, that is, after the user closes it.
        using var f = new FenetreAPropos();
        Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f);
    }
}

public class FenetreAPropos : Form
{
    public FenetreAPropos()
    {
        Text = "BellaVel : à propos · contact";
        Font = new System.Drawing.Font("Segoe UI", 9.5f);
        // Fixed-size dialog that cannot be resized; every control below sits at an absolute pixel
        // position inside this 470 × 350 client area.
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(470, 350);
        BackColor = Color.White;

        var logo = new Label
        {
            Text = "N", Font = new System.Drawing.Font("Segoe UI", 22f, FontStyle.Bold), ForeColor = Color.White,
            BackColor = Color.FromArgb(0x1D, 0x44, 0x70), TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(24, 22), Size = new Size(54, 54),
        };
        var titre = new Label
        {
            Text = "BellaVel", Font = new System.Drawing.Font("Segoe UI", 16f, FontStyle.Bold),
            ForeColor = Color.FromArgb(0x1D, 0x44, 0x70), AutoSize = true, Location = new Point(92, 20),
        };
        var version = new Label
        {
            Text = $"Version {Contact.Version} · {Contact.Phase}", ForeColor = Color.DimGray, AutoSize = true,
            Location = new Point(94, 54),
        };
        var desc = new Label
        {
            Text = "Du plan AutoCAD à la page web et à l'espace client : locaux, équipements, zones, publication.",
            AutoSize = false, Location = new Point(24, 90), Size = new Size(422, 40), ForeColor = Color.FromArgb(0x3C, 0x3C, 0x3C),
        };
        Controls.AddRange(new Control[] { logo, titre, version, desc });

        // y is the top of the next detail row. Ligne draws a grey caption at x 24 and the value at
        // x 122, then moves down 24 pixels. After the five rows, y is 140 + 5 × 24 = 260, so the
        // registration line sits at 266 and ends at 286, clear of the buttons at 306.
        int y = 140;
        void Ligne(string libelle, string texte, string? lien = null)
        {
            Controls.Add(new Label { Text = libelle, ForeColor = Color.DimGray, Location = new Point(24, y), Size = new Size(96, 22) });
            // Without a link the value is plain text. With one it becomes a LinkLabel, and the
            // lambda captures that row's target for its click.
            if (lien is null)
            {
                Controls.Add(new Label { Text = texte, Location = new Point(122, y), Size = new Size(330, 22) });
            }
            else
            {
                var lk = new LinkLabel { Text = texte, Location = new Point(122, y), Size = new Size(330, 22), LinkColor = Color.FromArgb(0x0B, 0x6B, 0xCB) };
                lk.LinkClicked += (_, _) => Contact.Ouvrir(lien);
                Controls.Add(lk);
            }
            y += 24;
        }

        Ligne("Contact", $"{Contact.Nom} · {Contact.Societe} ({Contact.Forme})");
        // The tel target drops the spaces from the displayed number.
        Ligne("Téléphone", Contact.Telephone, "tel:" + Contact.Telephone.Replace(" ", ""));
        // The subject is URL-escaped, so with version 0.2.0 it is sent as BellaVel%200.2.0.
        Ligne("Email", Contact.Email, "mailto:" + Contact.Email + "?subject=" + Uri.EscapeDataString("BellaVel " + Contact.Version));
        Ligne("Site", Contact.Site.Replace("https://", ""), Contact.Site);
        Ligne("Espace client", Contact.Espace.Replace("https://", ""), Contact.Espace);
        Controls.Add(new Label
        {
            Text = $"SIREN {Contact.Siren} · {Contact.Adresse}", ForeColor = Color.Gray,
            Font = new System.Drawing.Font("Segoe UI", 8.5f),
            Location = new Point(24, y + 6), Size = new Size(422, 20),
        });

        var bMail = new Button { Text = "Écrire un email", AutoSize = true, Location = new Point(24, 306) };
        bMail.Click += (_, _) => Contact.Ouvrir("mailto:" + Contact.Email + "?subject=" + Uri.EscapeDataString("BellaVel " + Contact.Version));
        var bCopier = new Button { Text = "Copier les coordonnées", AutoSize = true, Location = new Point(150, 306) };
        bCopier.Click += (_, _) =>
        {
            try
            {
                // Line breaks become Environment.NewLine so the pasted text keeps its lines in
                // Windows programs. The caption change confirms the copy and is skipped when
                // SetText throws, for instance while another program holds the clipboard.
                System.Windows.Forms.Clipboard.SetText(Contact.Texte.Replace("\n", Environment.NewLine));
                bCopier.Text = "Copiées";
            }
            catch { /* presse-papiers indisponible : l'utilisateur peut sélectionner les textes */ }
        };
        var bFerm = new Button { Text = "Fermer", DialogResult = DialogResult.Cancel, Location = new Point(370, 306), Size = new Size(76, 28) };
        Controls.AddRange(new Control[] { bMail, bCopier, bFerm });
        // Closing returns Cancel, and because this button is both CancelButton and AcceptButton,
        // Escape and Enter also close the dialog.
        CancelButton = bFerm;
        AcceptButton = bFerm;
    }
}

/// <summary>Démarrage du plugin : branche l'onglet BELLAVEL du ruban.</summary>
public class Demarrage : IExtensionApplication
{
    /// <summary>
    /// AutoCAD calls this when the assembly loads.
    /// </summary>
    public void Initialize()
    {
        // accoreconsole : sans fenêtre, pas de ruban.
        if (Process.GetCurrentProcess().ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase)) return;
        try { Brancher(); } catch (System.Exception) { }   // un onglet manquant ne doit jamais bloquer le démarrage
    }

    /// <summary>
    /// Out of line so that the Autodesk.Windows ribbon types are loaded only when this runs, after
    /// the console check in Initialize has passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Brancher() => Ruban.Brancher();

    public void Terminate() { }
}

internal static partial class Ruban
{
    /// <summary>
    /// Fixed tab Id that Construire uses to find and replace a tab left by an earlier load.
    /// </summary>
    private const string IdOnglet = "BELLAVEL_TAB";

    public static void Brancher()
    {
        if (ComponentManager.Ribbon is not null) { Construire(); return; }
        // Le ruban peut exister en retard : on attend le premier Idle.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += AuRepos;
    }

    private static void AuRepos(object? sender, EventArgs e)
    {
        // Runs on every Idle until the ribbon exists. It unsubscribes before building, so a build
        // that throws is not retried on each later Idle.
        if (ComponentManager.Ribbon is null) return;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= AuRepos;
        try { Construire(); } catch (System.Exception) { }
    }

    private static void Construire()
    {
        var ruban = ComponentManager.Ribbon;
        var ancien = ruban.Tabs.FirstOrDefault(t => t.Id == IdOnglet);
        if (ancien is not null) ruban.Tabs.Remove(ancien);   // recharge du plugin sans doublon

        // Panels appear left to right in the order they are added below.
        var onglet = new RibbonTab { Title = "BELLAVEL", Id = IdOnglet };

        var pProfil = new RibbonPanelSource { Title = "Profil de site" };
        pProfil.Items.Add(Grand("Assistant\nde profil", "NC_PROFIL", "settings.png",
            "Analyse le plan ouvert sans le modifier et propose le profil de site : unité, bâti, locaux, équipements. Échap pour interrompre."));
        pProfil.Items.Add(Grand("Éléments\nsensibles", "NC_SENSIBLE", "settings.png",
            "Choisit ce qui ne doit jamais apparaître dans la page web (sûreté, accès, SSI, réseaux, noms de locaux) : exclu partout, en local comme en ligne. Demandé automatiquement avant la première publication."));
        onglet.Panels.Add(new RibbonPanel { Source = pProfil });

        var pLocaux = new RibbonPanelSource { Title = "Locaux" };
        pLocaux.Items.Add(Grand("Tracer\ndes locaux", "NC_LOCAL", "createblock.png",
            "Cliquer dans chaque pièce : BellaVel trace le contour au nu des murs, portes fermées, sur le calque BELLAVEL_LOCAUX, et pose l'étiquette du local (code demandé, surface remplie) ou contrôle la surface avec l'étiquette existante. Entrée ou Échap pour finir."));
        pLocaux.Items.Add(Grand("Bâtiment\nseul", "NC_BATIMENT", "settings.png",
            "N'affiche que les calques du bâti du profil et BELLAVEL_LOCAUX, pour poser les contours. Recliquer pour tout réafficher comme avant."));
        onglet.Panels.Add(new RibbonPanel { Source = pLocaux });

        var pZones = new RibbonPanelSource { Title = "Zones" };
        pZones.Items.Add(Grand("Classer\nles zones", "NC_ZONES", "settings.png",
            "Zones, secteurs, pôles, unités… : BellaVel repère les calques de polylignes fermées, propose un type par métier (Pôle, UF, zone de désenfumage…), et contrôle l'affectation des locaux (hors zone, à cheval)."));
        pZones.Items.Add(Grand("Créer\nune zone", "NC_ZONE", "createblock.png",
            "Crée une zone depuis des locaux sélectionnés (réunis en un contour), une polyligne existante (copiée) ou un dessin, avec son type et son nom, sur le calque BELLAVEL_ZONES_<type>."));
        pZones.Items.Add(Grand("Écrire dans\nles étiquettes", "NC_ZONES_ETIQUETTES", "exportdata.png",
            "Écrit la zone de chaque local dans son étiquette : attribut existant des étiquettes du client (jamais d'attribut ajouté à leurs blocs), attribut invisible sur les étiquettes BellaVel. Une valeur du client différente n'est remplacée qu'après validation. Annulable par U."));
        onglet.Panels.Add(new RibbonPanel { Source = pZones });

        var pWeb = new RibbonPanelSource { Title = "Page web" };
        pWeb.Items.Add(Grand("Générer la\npage web", "NC_PARCOURS", "exportdata.png",
            "Lit un profil de site, suit les locaux et les équipements, et génère la page web du plan."));
        pWeb.Items.Add(Grand("Publier\nen ligne", "NC_PUBLIER", "sync.png",
            "Met le plan en ligne dans l'espace client : la page web est régénérée puis envoyée. La première fois, une fenêtre demande le compte, l'espace, le site et le niveau ; ensuite, un clic suffit. Seule commande qui envoie des données hors du poste."));
        pWeb.Items.Add(Colonne(
            Petit("Réglages de publication", "NC_PUBLIER_REGLAGES", "settings.png",
                "Change l'espace, le site, le niveau ou le compte utilisés pour publier ce plan, puis publie."),
            Petit("Espace client", "NC_ESPACE", "exportdata.png",
                "Ouvre l'espace client en ligne dans le navigateur : plans publiés, membres, invitations.")));
        pWeb.Items.Add(Colonne(
            Petit("Retirer de\nl'espace client", "NC_RETIRER", "sync.png",
                "Supprime de l'espace client le plan publié depuis ce DWG (toutes ses versions, annotations comprises), après confirmation. Réservé aux admins de l'espace. Le DWG n'est pas touché."),
            Petit("Supprimer les\npages HTML", "NC_SUPPRIMER_PAGES", "settings.png",
                "Envoie à la corbeille Windows les pages web générées (<plan>_bellavel.html) d'un dossier, sous-dossiers compris si on le demande. Aucun autre fichier n'est touché.")));
        onglet.Panels.Add(new RibbonPanel { Source = pWeb });

        var pReg = new RibbonPanelSource { Title = "Registre" };
        pReg.Items.Add(Colonne(
            Petit("Analyser des blocs", "NCREG_ANALYSE", "createblock.png", "Suit les blocs dont on donne les noms (modifie le registre du dessin)."),
            Petit("Contrôler", "NCREG_CONTROLE", "sync.png", "Contrôle les objets déjà suivis, sans rien modifier."),
            Petit("Trancher les copies", "NCREG_COPIES", "sync.png", "Décide des copies en attente : nouvel équipement ou représentation.")));
        pReg.Items.Add(Colonne(
            Petit("Exporter le registre", "NCREG_EXPORT", "exportdata.png", "Export JSON complet du registre, à côté du plan.")));
        onglet.Panels.Add(new RibbonPanel { Source = pReg });

        var pAide = new RibbonPanelSource { Title = "Aide" };
        pAide.Items.Add(Grand("Activer\nBellaVel", "NC_ACTIVER", "sync.png",
            "Connexion au compte de votre accès BellaVel (une fois par poste), état de l'accès et jours restants."));
        pAide.Items.Add(Grand("À propos\nContact", "NC_APROPOS", "settings.png",
            "Version de BellaVel et coordonnées de Calmelor : Camille Durand, téléphone, email, site, espace client."));
        onglet.Panels.Add(new RibbonPanel { Source = pAide });

        // The tab joins the ribbon only after all panels are filled, so a half-built tab is never
        // shown.
        ruban.Tabs.Add(onglet);
    }

    /// <summary>
    /// Large buttons stack the icon over the text, which is why their labels contain a line break;
    /// one image serves both sizes. The command name is both the handler's target and the
    /// parameter, and it prefixes the tooltip, for example "NC_PROFIL : Analyse…".
    /// </summary>
    private static RibbonButton Grand(string texte, string commande, string icone, string aide)
    {
        var img = Image(icone);
        return new RibbonButton
        {
            Text = texte, ShowText = true, ShowImage = true, Image = img, LargeImage = img,
            Size = RibbonItemSize.Large, Orientation = System.Windows.Controls.Orientation.Vertical,
            CommandHandler = new Lanceur(commande), CommandParameter = commande,
            IsToolTipEnabled = true, ToolTip = $"{commande} : {aide}",
        };
    }

    /// <summary>
    /// Same as Grand, but standard size with the icon beside the text, for stacking inside a
    /// Colonne.
    /// </summary>
    private static RibbonButton Petit(string texte, string commande, string icone, string aide)
    {
        var img = Image(icone);
        return new RibbonButton
        {
            Text = texte, ShowText = true, ShowImage = true, Image = img, LargeImage = img,
            Size = RibbonItemSize.Standard, Orientation = System.Windows.Controls.Orientation.Horizontal,
            CommandHandler = new Lanceur(commande), CommandParameter = commande,
            IsToolTipEnabled = true, ToolTip = $"{commande} : {aide}",
        };
    }

    private static RibbonRowPanel Colonne(params RibbonButton[] boutons)
    {
        // A row break goes between buttons but not after the last one. Three buttons therefore
        // give five items (button, break, button, break, button), stacked in one column.
        var colonne = new RibbonRowPanel();
        for (int i = 0; i < boutons.Length; i++)
        {
            colonne.Items.Add(boutons[i]);
            if (i < boutons.Length - 1) colonne.Items.Add(new RibbonRowBreak());
        }
        return colonne;
    }

    /// <summary>Clic ruban = commande de la ligne de commande (jamais de modification directe du document).</summary>
    private sealed class Lanceur(string commande) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// The command is always executable, so there is never a change to announce and the event
        /// keeps no subscribers.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        /// <summary>
        /// Acts on the active document; with none open, a click does nothing. The trailing space
        /// ends the typed command like Enter, and the command is echoed on the command line.
        /// </summary>
        public void Execute(object? parameter)
        {
            // Ctrl-C x2 : sort de toute commande déjà en cours.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                .SendStringToExecute("\u0003\u0003_." + commande + " ", true, false, true);
        }
    }
}
