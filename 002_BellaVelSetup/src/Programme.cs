/*
 * Entry point and install logic for a per-user plugin bundle. With /silencieux or /quiet, Main
 * installs or uninstalls without UI and returns 0 on success, 1 on any exception and 2 when
 * AutoCAD is running. Otherwise it opens the window, which calls the same public methods.
 * Installing extracts every embedded resource under the "bundle/" prefix into the bundle folder,
 * keeps a copy of the setup in the local application data folder, and registers that copy under
 * the current user's Uninstall key. Uninstalling removes the bundle, two saved files, that key and
 * then the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BellaVel.Setup;

/// <summary>
/// Installation et désinstallation de BellaVel pour l'utilisateur courant : un bundle (dll + .addin + PackageContents.xml)
/// dans %AppData%\Autodesk\ApplicationPlugins\BellaVel.bundle. Aucun droit administrateur n'est requis.
/// </summary>
internal static class Programme
{
    public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
    public static readonly string Bundle = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins", "BellaVel.bundle");
    public const string Site = "https://editeur.example/bellavel";
    private static readonly string DossierLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaVel");
    private static readonly string CopieSetup = Path.Combine(DossierLocal, "BellaVel-Setup.exe");
    /// <summary>
    /// Opened under the current user's hive, where Windows lists programs installed for that user
    /// without administrator rights.
    /// </summary>
    private const string CleDesinstallation = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BellaVel";

    [STAThread]
    private static int Main(string[] args)
    {
        // Flags are matched case-insensitively in French or English; any other argument is
        // ignored.
        var silencieux = args.Any(a => a.Equals("/silencieux", StringComparison.OrdinalIgnoreCase) || a.Equals("/quiet", StringComparison.OrdinalIgnoreCase));
        var desinstaller = args.Any(a => a.Equals("/desinstaller", StringComparison.OrdinalIgnoreCase) || a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));

        if (silencieux)
        {
            try
            {
                if (AutoCadOuvert()) return 2;
                if (desinstaller) Desinstaller(); else Installer();
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The interactive path always returns 0, whatever happened in the window.
        Application.Run(new Fenetre(desinstaller));
        return 0;
    }

    /// <summary>
    /// True if any process named acad exists on this machine.
    /// </summary>
    public static bool AutoCadOuvert() => Process.GetProcessesByName("acad").Length > 0;

    /// <summary>AutoCAD installé sur ce poste : le premier parmi moteurs connus et installations recensées au registre.</summary>
    public static string? AutoCad()
    {
        // Only these two engine keys are checked, R25.1 before R25.0. Within each, subkeys come in
        // registry order, and the first whose AcadLocation folder contains acad.exe wins; null if
        // none does.
        foreach (var moteur in new[] { "R25.1", "R25.0" })
        using (var cle = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD\" + moteur))
        {
            if (cle == null) continue;
            foreach (var nom in cle.GetSubKeyNames())
            using (var sous = cle.OpenSubKey(nom))
            {
                // A missing or non-string value yields null and the subkey is skipped.
                var dossier = sous?.GetValue("AcadLocation") as string;
                if (dossier != null && File.Exists(Path.Combine(dossier, "acad.exe"))) return dossier;
            }
        }
        return null;
    }

    public static string AnneeAutoCad(string? dossier) =>
        dossier == null ? "" : new string(Path.GetFileName(dossier.TrimEnd('\\')).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Null means no manifest, so not installed; "?" means a manifest exists but the AppVersion
    /// attribute was missing or the file unreadable, which the window still treats as installed.
    /// </summary>
    public static string? VersionInstallee()
    {
        try
        {
            var package = Path.Combine(Bundle, "PackageContents.xml");
            if (!File.Exists(package)) return null;
            var m = Regex.Match(File.ReadAllText(package), @"AppVersion=""([^""]+)""");
            return m.Success ? m.Groups[1].Value : "?";
        }
        catch (Exception)
        {
            return "?";
        }
    }

    public static void Installer()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var contents = Path.Combine(Bundle, "Contents");
        // Created first so that the listing below works on a first install.
        Directory.CreateDirectory(contents);
        // DLLs no longer shipped by this version do not remain in Contents; other files are simply
        // overwritten by the extraction.
        foreach (var vieux in Directory.GetFiles(contents, "*.dll"))
            File.Delete(vieux);

        foreach (var ressource in assembly.GetManifestResourceNames().Where(n => n.StartsWith("bundle/")))
        {
            // Resource names use '/' as separator: "bundle/Contents/X.dll" becomes
            // Bundle\Contents\X.dll, with its folder created just before.
            var destination = Path.Combine(Bundle, ressource["bundle/".Length..].Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var source = assembly.GetManifestResourceStream(ressource)!;
            using var copie = File.Create(destination);
            source.CopyTo(copie);
        }

        // Copie stable du setup (hors bundle), pour que la désinstallation fonctionne même si l'installeur d'origine a disparu.
        Directory.CreateDirectory(DossierLocal);
        var moi = Assembly.GetExecutingAssembly().Location;
        // Compared by full path, case-insensitively; when the setup already runs from the copy,
        // copying onto itself is skipped.
        if (moi != null && !string.Equals(Path.GetFullPath(moi), Path.GetFullPath(CopieSetup), StringComparison.OrdinalIgnoreCase))
            File.Copy(moi, CopieSetup, overwrite: true);

        // Created or opened; every value is rewritten on each install or update.
        using var cleSetup = Registry.CurrentUser.CreateSubKey(CleDesinstallation)!;
        cleSetup.SetValue("DisplayName", "BellaVel pour AutoCAD");
        cleSetup.SetValue("DisplayVersion", Version);
        cleSetup.SetValue("Publisher", "EURL Calmelor");
        cleSetup.SetValue("DisplayIcon", CopieSetup);
        cleSetup.SetValue("UninstallString", $"\"{CopieSetup}\" /desinstaller");
        cleSetup.SetValue("QuietUninstallString", $"\"{CopieSetup}\" /desinstaller /silencieux");
        cleSetup.SetValue("URLInfoAbout", Site);
        cleSetup.SetValue("HelpLink", "mailto:hello@editeur.example");
        cleSetup.SetValue("InstallLocation", Bundle);
        cleSetup.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        cleSetup.SetValue("NoModify", 1, RegistryValueKind.DWord);
        cleSetup.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The sum of all bundle file sizes in bytes divided by 1024: 3,500,000 bytes gives 3417.
        // The local setup copy is not counted.
        cleSetup.SetValue("EstimatedSize", (int)(Directory.GetFiles(Bundle, "*", SearchOption.AllDirectories).Sum(x => new FileInfo(x).Length) / 1024), RegistryValueKind.DWord);
    }

    public static void Desinstaller()
    {
        // Removes the whole bundle recursively; a missing folder is skipped.
        if (Directory.Exists(Bundle)) Directory.Delete(Bundle, recursive: true);

        // Session and licence files in the roaming folder; each failed delete is ignored and the
        // folder itself is kept.
        var donnees = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BellaVel");
        foreach (var fichier in new[] { "session.bin", "licence.bin" })
        {
            try { File.Delete(Path.Combine(donnees, fichier)); }
            catch (Exception) { }
        }

        // A missing key raises no error, so uninstalling twice is harmless.
        Registry.CurrentUser.DeleteSubKeyTree(CleDesinstallation, throwOnMissingSubKey: false);

        var moi = Assembly.GetExecutingAssembly().Location;
        // A running executable cannot delete itself. The hidden shell is started as this process
        // exits, however long the last page stays open, and the ping makes it wait about two
        // seconds before deleting it. rmdir without /s removes the folder only if it is empty.
        // Only on Windows: elsewhere (Mono) the running file is simply deleted below.
        if (moi != null && Environment.OSVersion.Platform == PlatformID.Win32NT && string.Equals(Path.GetFullPath(moi), Path.GetFullPath(CopieSetup), StringComparison.OrdinalIgnoreCase))
        {
            // La copie locale se supprime elle-même une fois ce processus refermé.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 127.0.0.1 >nul & del /q \"{CopieSetup}\" & rmdir \"{DossierLocal}\"")
            { CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        }
        else
        {
            // When the setup runs from elsewhere, the copy is not in use and is deleted now, but
            // its folder is left in place.
            try { File.Delete(CopieSetup); }
            catch (Exception) { }
        }
    }
}
