/*
 * Stand-in for AutoCAD (the host program): acad.exe's Main, started as AutoCAD is:
 *   mono acad.exe <plan>.dwg [<script>.scr]
 * It loads every bundle under %AppData%/Autodesk/ApplicationPlugins/*.bundle from its
 * PackageContents.xml (as AutoCAD's autoloader does), registers each [CommandMethod] and calls each
 * IExtensionApplication.Initialize(), opens the drawing, then runs commands from the script (with
 * CMDACTIVE bit 4 set) or from standard input, on the main STA thread while WinForms messages are
 * pumped, so that modeless windows stay alive. A command line is its name; the lines after it
 * answer its prompts. Also RUBAN (list the ribbon), RUBAN <command> (click its button), QSAVE, QUIT.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Acad;

public static class Hote
{
    private static readonly BlockingCollection<string> lignes = new();
    private static readonly Queue<string> envois = new();
    private static readonly Dictionary<string, (MethodInfo methode, Type type)> commandes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<Type, object> instances = new();
    private static bool interactif, fin, pompe = true;

    /// <summary>Entrée lue d'un script : CMDACTIVE porte le bit 4, le plug-in n'ouvre pas de fenêtre.</summary>
    public static bool Script { get; set; }
    internal static bool EnCommande { get; private set; }

    [STAThread]
    private static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        // Ce nom ferait passer le plug-in pour la console sans écran d'AutoCAD.
        if (Process.GetCurrentProcess().ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase))
        { Console.Error.WriteLine("acad : ce programme ne se lance pas sous le nom accoreconsole."); return 1; }
        if (args.Length == 0) { Console.Error.WriteLine("usage : mono acad.exe <plan>.dwg [<script>.scr]"); return 1; }
        // Sous Mono, les autres processus voient « mono-sgen » : l'hôte se relance par une copie de mono
        // nommée acad, pour être vu sous le nom d'AutoCAD (l'installeur le cherche sous ce nom).
        var mono = Process.GetCurrentProcess().MainModule.FileName;
        if (Path.GetFileNameWithoutExtension(mono) != "acad")
        {
            var acad = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acad");
            if (!File.Exists(acad)) File.Copy(mono, acad);
            using var p = Process.Start(new ProcessStartInfo(acad, string.Join(" ", args.Prepend(Assembly.GetEntryAssembly().Location).Select(a => $"\"{a}\""))) { UseShellExecute = false });
            p.WaitForExit();
            return p.ExitCode;
        }
        ChargerBundles();
        Ouvrir(args[0]);
        ComponentManager.Ribbon = new RibbonControl();
        if (args.Length > 1)
        {
            Script = true;
            foreach (var l in File.ReadAllLines(args[1])) lignes.Add(l);
            fin = true;
        }
        else
        {
            interactif = true;
            new System.Threading.Thread(() =>
            {
                for (string l; (l = Console.In.ReadLine()) != null;) lignes.Add(l);
                fin = true;
            }) { IsBackground = true }.Start();
        }
        for (string l; (l = Demander("\nCommande : ", true)) != null;)
            if (!Executer(l)) break;
        Core.DocumentManager.Fermer();
        Console.WriteLine();
        return 0;
    }

    /// <summary>Charge les modules .NET que nomme chaque PackageContents.xml des bundles de l'utilisateur.</summary>
    private static void ChargerBundles()
    {
        var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins");
        if (!Directory.Exists(dossier)) return;
        foreach (var bundle in Directory.GetDirectories(dossier, "*.bundle"))
        {
            var manifeste = Path.Combine(bundle, "PackageContents.xml");
            if (!File.Exists(manifeste)) continue;
            foreach (var c in XDocument.Load(manifeste).Descendants().Where(e => e.Name.LocalName == "ComponentEntry"))
            {
                var module = (string)c.Attribute("ModuleName");
                if (module == null || !module.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                try { Charger(Assembly.LoadFrom(Path.GetFullPath(Path.Combine(bundle, module)))); }
                catch (System.Exception ex) { Console.WriteLine($"\nImpossible de charger {module} : {ex.Message}"); }
            }
        }
    }

    /// <summary>Inscrit les commandes d'un module et lance son démarrage, comme AutoCAD au chargement.</summary>
    public static void Charger(Assembly module)
    {
        foreach (var t in module.GetExportedTypes())
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                foreach (var a in m.GetCustomAttributes<CommandMethodAttribute>()) commandes[a.GlobalName] = (m, t);
        foreach (var t in module.GetExportedTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
            ((IExtensionApplication)Activator.CreateInstance(t)).Initialize();
    }

    /// <summary>Ouvre un dessin (un nouveau dessin vide si le fichier n'existe pas) et en fait le document actif.</summary>
    public static Document Ouvrir(string chemin)
    {
        Core.DocumentManager.Fermer();
        instances.Clear();
        // Ce qui restait à lire visait l'ancien dessin.
        while (lignes.TryTake(out _)) { }
        envois.Clear();
        var db = File.Exists(chemin) ? Database.Ouvrir(chemin) : new Database { Filename = Path.GetFullPath(chemin) };
        return Core.DocumentManager.MdiActiveDocument = new Document(db);
    }

    /// <summary>Lignes tapées d'avance, lues par les invites dans l'ordre.</summary>
    public static void Saisir(params string[] l) { foreach (var x in l) lignes.Add(x); }

    internal static void Envoyer(IEnumerable<string> mots) { foreach (var m in mots) envois.Enqueue(m); }

    /// <summary>Affiche l'invite et rend la ligne suivante ; null quand l'entrée est finie ou annulée (^C).</summary>
    internal static string Demander(string invite, bool auRepos = false)
    {
        Console.Out.Write(invite);
        var l = Suivante(auRepos);
        if (l != null && (Script || Console.IsInputRedirected)) Console.Out.Write(l);
        Console.Out.Flush();
        return l == null || l.Trim() == "^C" ? null : l;
    }

    private static string Suivante(bool auRepos)
    {
        if (auRepos) try { Core.Repos(); } catch (System.Exception) { }
        while (true)
        {
            if (envois.Count > 0) return envois.Dequeue();
            bool finie = fin;
            if (lignes.TryTake(out var l)) return l;
            if (!interactif || finie) return null;
            if (pompe) try { System.Windows.Forms.Application.DoEvents(); } catch (System.Exception) { pompe = false; }
            if (lignes.TryTake(out l, 20)) return l;
        }
    }

    /// <summary>Exécute une ligne de commande ; faux pour QUIT.</summary>
    public static bool Executer(string ligne)
    {
        var mots = ligne.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (mots.Length == 0) return true;
        var nom = mots[0].TrimStart('_', '.').ToUpperInvariant();
        var doc = Core.DocumentManager.MdiActiveDocument;
        switch (nom)
        {
            case "QUIT": case "QUITTER": return false;
            case "QSAVE": case "SAUVEGARDER":
                doc.Database.Enregistrer(doc.Database.Filename);
                Console.Out.Write($"\nDessin enregistré : {doc.Database.Filename}");
                return true;
            case "RUBAN": Ruban(mots.Length > 1 ? mots[1].Trim() : null); return true;
        }
        if (!commandes.TryGetValue(nom, out var c)) { Console.Out.Write($"\nCommande inconnue \"{nom}\"."); return true; }
        EnCommande = true;
        try
        {
            object cible = null;
            if (!c.methode.IsStatic && !instances.TryGetValue(c.type, out cible)) instances[c.type] = cible = Activator.CreateInstance(c.type);
            c.methode.Invoke(cible, null);
        }
        catch (TargetInvocationException ex) { Console.Out.Write($"\nErreur non gérée dans {nom} : {ex.InnerException}"); }
        finally { EnCommande = false; }
        return true;
    }

    /// <summary>RUBAN liste les onglets, leurs panneaux et boutons ; RUBAN &lt;commande&gt; clique le bouton de cette commande.</summary>
    private static void Ruban(string commande)
    {
        var boutons = (ComponentManager.Ribbon?.Tabs ?? new()).SelectMany(t => t.Panels).SelectMany(p => Boutons(p.Source.Items)).ToList();
        if (commande != null)
        {
            var b = boutons.FirstOrDefault(x => string.Equals(x.CommandParameter as string, commande, StringComparison.OrdinalIgnoreCase));
            if (b == null) Console.Out.Write($"\nAucun bouton pour {commande} dans le ruban.");
            else b.CommandHandler?.Execute(b.CommandParameter);
            return;
        }
        foreach (var t in ComponentManager.Ribbon?.Tabs ?? new())
        {
            Console.Out.Write($"\nOnglet {t.Title} ({t.Id}) : {t.Panels.Count} panneaux, {t.Panels.Sum(p => Boutons(p.Source.Items).Count())} boutons");
            foreach (var p in t.Panels)
                Console.Out.Write($"\n  {p.Source.Title} : " + string.Join(", ", Boutons(p.Source.Items).Select(b => $"{b.CommandParameter} ({b.Text.Replace("\n", " ")})")));
        }
    }

    private static IEnumerable<RibbonCommandItem> Boutons(IEnumerable<RibbonItem> items) =>
        items.SelectMany(i => i is RibbonRowPanel r ? Boutons(r.Items) : i is RibbonCommandItem c ? new[] { c } : Enumerable.Empty<RibbonCommandItem>());
}
