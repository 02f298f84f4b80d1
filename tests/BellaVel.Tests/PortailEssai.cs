/*
 * What the licence and publishing tests share: the client space stand-in (stubs/Portail) started once
 * with its seed on a free port, files in a temporary folder, stopped at the end; and a way to drive
 * the windows a command opens. The module initializer runs before any test: it points BELLAVEL_URL at
 * that port and gives session.bin, licence.bin and the publication settings a throwaway
 * ApplicationData, by running EspaceClient's, Licence's and MemoirePublication's static initializers
 * (which read both into static readonly fields) while XDG_CONFIG_HOME names it; the variable is then
 * put back, so other tests see the process as it was.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using BellaVel.Commandes;
using BellaVel.Publication;
using Xunit;

namespace BellaVel.Tests;

[CollectionDefinition("Portail")]
public sealed class PortailEssai : IDisposable, ICollectionFixture<PortailEssai>
{
    private static readonly string Dossier = Path.Combine(Path.GetTempPath(), "bellavel-portail-" + Guid.NewGuid().ToString("N"));
    private static int port;
    /// <summary>Où le stand-in range les fichiers déposés.</summary>
    public static string Fichiers => Path.Combine(Dossier, "fichiers");
    /// <summary>Les fichiers de BellaVel sur ce poste (ApplicationData/BellaVel) pendant les tests.</summary>
    public static string Donnees => Path.Combine(Dossier, "config", "BellaVel");
    private readonly Process serveur;

    [ModuleInitializer]
    internal static void Preparer()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Environment.SetEnvironmentVariable("BELLAVEL_URL", $"http://127.0.0.1:{port}");
        var avant = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dossier, "config"));
        foreach (var t in new[] { typeof(EspaceClient), typeof(Licence), typeof(MemoirePublication) })
            RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", avant);
    }

    public PortailEssai()
    {
        var bin = AppDomain.CurrentDomain.BaseDirectory;
        var stub = Path.GetFullPath(Path.Combine(bin, "../../../../../stubs/Portail"));
        var exe = Path.Combine(stub, "bin", new DirectoryInfo(bin).Parent.Name, "net48", "Portail.exe");
        serveur = new Process { StartInfo = new ProcessStartInfo("mono", $"\"{exe}\" {port} \"{stub}/seed.json\" \"{Fichiers}\"")
            { UseShellExecute = false, RedirectStandardOutput = true } };
        using var pret = new ManualResetEventSlim();
        serveur.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("Portail") == true) pret.Set(); };
        serveur.Start();
        serveur.BeginOutputReadLine();
        if (!pret.Wait(30000)) throw new InvalidOperationException("Portail non démarré : " + exe);
    }

    public void Dispose()
    {
        serveur.Kill();
        serveur.WaitForExit();
        try { Directory.Delete(Dossier, true); } catch (IOException) { }
    }

    /// <summary>Ce poste sans session ni licence enregistrées.</summary>
    public static void PosteNeuf() { Licence.Oublier(); new EspaceClient().Oublier(); }

    public static Task Connecter(string email, string mdp) => new EspaceClient().Connecter(email, mdp, CancellationToken.None);

    /// <summary>
    /// Drives the windows the code under test opens: each step runs on a timer tick of this thread
    /// until it returns true, then the next one. Dispose stops it; past a minute every window closes.
    /// Mono's WindowsFormsSynchronizationContext posts every await's continuation to one control,
    /// made once by the first thread that made a control; xunit runs tests on varied threads, so the
    /// context is given a control made on this one.
    /// </summary>
    public static IDisposable Piloter(params Func<bool>[] etapes)
    {
        var ici = new Control();
        ici.CreateControl();
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ici);
        int i = 0;
        var debut = DateTime.Now;
        var minuterie = new System.Windows.Forms.Timer { Interval = 50 };
        minuterie.Tick += (_, _) =>
        {
            if (i < etapes.Length && etapes[i]()) i++;
            if (i == etapes.Length || DateTime.Now - debut > TimeSpan.FromMinutes(1))
            {
                minuterie.Stop();
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            }
        };
        minuterie.Start();
        return minuterie;
    }

    public static T Ouverte<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault();

    public static IEnumerable<Control> Tous(Control c) => c.Controls.Cast<Control>().SelectMany(x => Tous(x).Prepend(x));
}
