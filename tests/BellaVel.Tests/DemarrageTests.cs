/*
 * BellaVel's start as a user meets it: the installer in its window and silent modes, the plug-in
 * loaded from the installed bundle by the AutoCAD stand-in with its ribbon tab, and NC_APROPOS.
 * The installer only ever works in a throwaway profile: child processes get it as their home
 * folder; in this process, where Mono read the home folder once at start, the application folders
 * follow XDG_CONFIG_HOME / XDG_DATA_HOME and the user's registry store is Mono's KeyHandler.user_store.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using BellaVel.Setup;
using BellaVel.Ui;
using Microsoft.Win32;
using Xunit;

namespace BellaVel.Tests;

/// <summary>
/// Each test gets a new instance of this class, so the constructor and Dispose wrap every test.
/// Maison is static, so all tests share one path: each test recreates it and then deletes it, and
/// so starts from an empty profile.
/// </summary>
public sealed class DemarrageTests : IDisposable
{
    /// <summary>
    /// The uninstall entry under HKEY_CURRENT_USER. An install must write DisplayVersion there, and
    /// an uninstall must remove the whole key.
    /// </summary>
    private const string Cle = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BellaVel";
    private static readonly string Maison = Path.Combine(Path.GetTempPath(), "bellavel-maison-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The test output folder. BellaVel-Setup.exe is started from here.
    /// </summary>
    private static string Bin => AppDomain.CurrentDomain.BaseDirectory;
    // L'hôte dans son propre dossier de sortie, où les dépendances du plug-in ne sont pas : il les prend dans le bundle.
    private static string HoteAutoCad => Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs/AutoCad/bin", new DirectoryInfo(Bin).Parent.Name, "net48/acad.exe"));

    /// <summary>
    /// The order matters: xdg and the loop in Dispose pair the saved values with these names by
    /// index.
    /// </summary>
    private static readonly string[] Xdg = { "XDG_CONFIG_HOME", "XDG_DATA_HOME" };
    /// <summary>
    /// Field initializers run before the constructor body, so these are the values the process had
    /// before this test changed them.
    /// </summary>
    private readonly string[] xdg = Xdg.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly FieldInfo magasin = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler").GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// The store path Mono had before this test, put back in Dispose.
    /// </summary>
    private readonly object registre;

    public DemarrageTests()
    {
        Directory.CreateDirectory(Maison);
        // These set where in-process code puts its config and data folders, since this process
        // cannot change its home folder.
        Environment.SetEnvironmentVariable(Xdg[0], Path.Combine(Maison, ".config"));
        Environment.SetEnvironmentVariable(Xdg[1], Path.Combine(Maison, ".local", "share"));
        // Read before it is overwritten, or Dispose could not put it back.
        registre = magasin.GetValue(null);
        // From here on, Registry.CurrentUser in this process reads and writes inside the throwaway
        // profile.
        magasin.SetValue(null, Path.Combine(Maison, ".mono", "registry"));
    }

    /// <summary>
    /// The registry store and the variables are put back before the folder goes, so nothing is left
    /// pointing at a deleted path.
    /// </summary>
    public void Dispose()
    {
        magasin.SetValue(null, registre);
        for (var i = 0; i < Xdg.Length; i++) Environment.SetEnvironmentVariable(Xdg[i], xdg[i]);
        Directory.Delete(Maison, true);
    }

    /// <summary>
    /// Runs a program under mono with each argument in double quotes, so a path with spaces stays
    /// one argument. For example, (acad.exe, plan.dwg) becomes "acad.exe" "plan.dwg". Relative
    /// names resolve in Maison, which the child also takes as its home folder.
    /// </summary>
    private static Process Lancer(string exe, params string[] args)
    {
        var i = new ProcessStartInfo("mono", string.Join(" ", args.Prepend(exe).Select(a => $"\"{a}\""))) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Maison };
        i.EnvironmentVariables["HOME"] = Maison;
        return Process.Start(i);
    }

    /// <summary>
    /// Returns the installer's exit code. The tests expect 0 for installed, 1 when a file blocks
    /// the bundle folder and 2 while acad runs.
    /// </summary>
    private static int Silencieux()
    {
        using var p = Lancer(Path.Combine(Bin, "BellaVel-Setup.exe"), "/silencieux");
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>
    /// Depth-first search: the control itself first, then its children in order. Returns the first
    /// control whose Text matches exactly, or null.
    /// </summary>
    private static Control Trouver(Control c, string texte) =>
        c.Text == texte ? c : c.Controls.Cast<Control>().Select(x => Trouver(x, texte)).FirstOrDefault(x => x != null);

    [Fact]
    public void ModeSilencieuxInstalleEtLePluginDemarreDansAutoCad()
    {
        Assert.Equal(0, Silencieux());
        File.WriteAllText(Path.Combine(Maison, "plan.dwg"), "{\"entities\": []}");
        File.WriteAllText(Path.Combine(Maison, "script.scr"), "RUBAN\nRUBAN NC_APROPOS\n");
        using var acad = Lancer(HoteAutoCad, "plan.dwg", "script.scr");
        // ReadToEnd returns only once the host closes its output, so both assertions see
        // everything the script printed.
        var sortie = acad.StandardOutput.ReadToEnd();
        Assert.Contains("Onglet BELLAVEL (BELLAVEL_TAB) : 6 panneaux, 19 boutons", sortie);
        Assert.Contains("Commande : NC_APROPOS\n" + Contact.Texte, sortie);
    }

    [Fact]
    public void ModeSilencieuxEchoueSurUnFichierEtAttendQuAutoCadSoitFerme()
    {
        // A plain file takes the name the bundle folder needs, so the first silent install must
        // fail with code 1.
        var plugins = Path.Combine(Maison, ".config", "Autodesk", "ApplicationPlugins");
        Directory.CreateDirectory(plugins);
        File.WriteAllText(Path.Combine(plugins, "BellaVel.bundle"), "");
        Assert.Equal(1, Silencieux());
        using var acad = Lancer(HoteAutoCad, "plan.dwg");
        // Polls for up to 200 × 100 ms = 20 s until a process named acad shows up. Only then does
        // the second install see it running.
        for (var n = 0; n < 200 && Process.GetProcessesByName("acad").Length == 0; n++) Thread.Sleep(100);
        var code = Silencieux();
        // Closing stdin lets the host end. The exit code is asserted only afterwards, so a failed
        // assertion never leaves the host running.
        acad.StandardInput.Close();
        acad.WaitForExit();
        Assert.Equal(2, code);
    }

    [Fact]
    public void FenetreInstalleProposeLaMiseAJourEtDesinstalle()
    {
        // Makes sure the window would install into the throwaway profile before anything is
        // clicked.
        Assert.StartsWith(Maison, Programme.Bundle);
        using (var f = new Fenetre(false))
        {
            f.Show();
            ((Button)Trouver(f, "Installer")).PerformClick();
            Assert.NotNull(Trouver(f, "✓  BellaVel est installé"));
        }
        Assert.True(File.Exists(Path.Combine(Programme.Bundle, "Contents", "BellaVel.dll")));
        Assert.True(File.Exists(Path.Combine(Programme.Bundle, "Contents", "NetTopologySuite.dll")));
        Assert.Equal(Contact.Version, Registry.CurrentUser.OpenSubKey(Cle)?.GetValue("DisplayVersion"));

        // Empty session and licence files that the uninstall must remove too.
        var donnees = Directory.CreateDirectory(Path.Combine(Maison, ".config", "BellaVel")).FullName;
        File.WriteAllText(Path.Combine(donnees, "session.bin"), "");
        File.WriteAllText(Path.Combine(donnees, "licence.bin"), "");
        using (var f = new Fenetre(false))
        {
            f.Show();
            Assert.NotNull(Trouver(f, $"Mettre à jour BellaVel ({Contact.Version} → {Contact.Version})"));
            var lien = (LinkLabel)Trouver(f, "Désinstaller BellaVel");
            // LinkLabel has no public way to click a link, so its protected OnLinkClicked is
            // called by reflection.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lien, new object[] { new LinkLabelLinkClickedEventArgs(lien.Links[0]) });
            ((Button)Trouver(f, "Désinstaller")).PerformClick();
            Assert.NotNull(Trouver(f, "BellaVel est désinstallé."));
        }
        Assert.False(Directory.Exists(Programme.Bundle));
        Assert.Empty(Directory.GetFiles(donnees));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Cle));
    }

    [Fact]
    public void AProposAfficheLesCoordonneesOuLesCopieDansSaFenetre()
    {
        using (var e = new Essai())
        {
            new CmdAPropos().APropos();
            Assert.Contains(Contact.Texte, e.Sortie);
        }
        using (new Essai(script: false))
        {
            string copie = null, bouton = null;
            // The tick must fire while APropos is still running, inside the message loop of the
            // window it opens. Otherwise bouton stays null.
            var minuterie = new System.Windows.Forms.Timer { Interval = 200 };
            minuterie.Tick += (_, _) =>
            {
                minuterie.Stop();
                var f = Application.OpenForms.OfType<FenetreAPropos>().Single();
                var copier = (Button)Trouver(f, "Copier les coordonnées");
                copier.PerformClick();
                (bouton, copie) = (copier.Text, Clipboard.GetText());
                ((Button)Trouver(f, "Fermer")).PerformClick();
            };
            minuterie.Start();
            new CmdAPropos().APropos();
            Assert.Equal("Copiées", bouton);
            // The clipboard holds the text with the platform's line endings.
            Assert.Equal(Contact.Texte.Replace("\n", Environment.NewLine), copie);
            Assert.Empty(Application.OpenForms.OfType<FenetreAPropos>());
        }
    }
}
