/*
 * What every test needs: a copy of a drawing from tests/data opened in a fresh temporary folder
 * through the AutoCAD stand-in's host, as the host opens it; the lines the prompts will read; and
 * what the commands print.
 */
using Acad;
using Autodesk.AutoCAD.ApplicationServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BellaVel.Tests;

public sealed class Essai : IDisposable
{
    private readonly StringWriter sortie = new();
    private readonly TextWriter avant = Console.Out;

    /// <param name="plan">Dessin de tests/data (null : un dessin neuf, vide).</param>
    /// <param name="script">Vrai : comme lancé par un script (CMDACTIVE & 4), sans fenêtre.</param>
    public Essai(string plan = null, bool script = true, params string[] saisie)
    {
        Dossier = Path.Combine(Path.GetTempPath(), "bellavel-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dossier);
        var chemin = Path.Combine(Dossier, plan ?? "plan.dwg");
        if (plan != null) File.Copy(Path.Combine(Donnees, plan), chemin);
        Doc = Hote.Ouvrir(chemin);
        Hote.Script = script;
        Hote.Saisir(saisie);
        Console.SetOut(sortie);
    }

    public static string Donnees => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    public string Dossier { get; }
    public Document Doc { get; }
    public string Sortie => sortie.ToString();
    /// <summary>Fichier à côté du plan, ex. « _profil.json ».</summary>
    public string Fichier(string suffixe) => Path.Combine(Dossier, Path.GetFileNameWithoutExtension(Doc.Name) + suffixe);

    public void Dispose()
    {
        Console.SetOut(avant);
        try { Directory.Delete(Dossier, true); } catch (IOException) { }
    }
}
