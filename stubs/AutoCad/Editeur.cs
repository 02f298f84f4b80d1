/*
 * Stand-in for AutoCAD (the host program): the command line. WriteMessage prints to standard
 * output; each prompt prints its message and reads the next input line from the host (Acad.Hote):
 * GetString takes the line, GetKeywords a keyword or its start, GetPoint "x,y", GetEntity "x,y"
 * (the nearest entity of an allowed class), GetSelection "ALL" or a window "x1,y1 x2,y2" then the
 * filter. A line "^C", or the end of input, cancels.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
/// Prompts read typed lines from the host instead of screen picks, so each Get method loops on
/// unusable input and stops with Cancel when no line comes. Entity picking and window selection
/// rely on the entities' sampled points. The selection filter checks only entity type and layer
/// codes and lets every other code pass.
/// </summary>
public enum PromptStatus { Cancel = -5002, None = 5000, Error = -5001, Keyword = -5005, OK = 5100 }

public class PromptResult
{
    internal PromptResult(PromptStatus s, string texte = null) { Status = s; StringResult = texte; }
    public PromptStatus Status { get; }
    public string StringResult { get; }
}

public sealed class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus s, Point3d p = default) : base(s) { Value = p; }
    public Point3d Value { get; }
}

public sealed class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus s, ObjectId id = default) : base(s) { ObjectId = id; }
    public ObjectId ObjectId { get; }
}

public sealed class SelectionSet
{
    private readonly ObjectId[] ids;
    internal SelectionSet(ObjectId[] l) { ids = l; }
    public int Count => ids.Length;
    public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
}

public sealed class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus s, SelectionSet v = null) { Status = s; Value = v; }
    public PromptStatus Status { get; }
    public SelectionSet Value { get; }
}

public sealed class KeywordCollection : IEnumerable
{
    internal readonly List<string> Mots = new();
    public void Add(string mot) => Mots.Add(mot);
    public string Default { get; set; } = "";
    public int Count => Mots.Count;
    public IEnumerator GetEnumerator() => Mots.GetEnumerator();
}

public abstract class PromptOptions
{
    protected PromptOptions(string message) { Message = message; }
    public string Message { get; set; }
    public KeywordCollection Keywords { get; } = new();
    public bool AppendKeywordsToMessage { get; set; } = true;
    /// <summary>Message tel qu'affiché : avec les mots-clés entre crochets si demandé.</summary>
    internal string Affiche => AppendKeywordsToMessage && Keywords.Count > 0
        ? $"{Message.TrimEnd(' ', ':')} [{string.Join("/", Keywords.Mots)}]{(Keywords.Default != "" ? $" <{Keywords.Default}>" : "")} : "
        : Message;
}

public abstract class PromptEditorOptions : PromptOptions
{
    protected PromptEditorOptions(string message) : base(message) { }
}

public sealed class PromptStringOptions : PromptEditorOptions
{
    public PromptStringOptions(string message) : base(message) { }
    public bool AllowSpaces { get; set; }
    public string DefaultValue { get; set; } = "";
    public bool UseDefaultValue { get; set; }
}

public sealed class PromptKeywordOptions : PromptOptions
{
    public PromptKeywordOptions(string message) : base(message) { }
    /// <summary>Message qui porte déjà ses mots-clés, et la liste des mots-clés séparés par des espaces.</summary>
    public PromptKeywordOptions(string message, string motsCles) : base(message)
    {
        foreach (var m in motsCles.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(m);
        AppendKeywordsToMessage = false;
    }
    public bool AllowNone { get; set; }
}

public class PromptCornerOptions : PromptEditorOptions
{
    public PromptCornerOptions(string message) : base(message) { }
    public Point3d BasePoint { get; set; }
}

public sealed class PromptPointOptions : PromptCornerOptions
{
    public PromptPointOptions(string message) : base(message) { }
    public bool AllowNone { get; set; }
    public bool UseBasePoint { get; set; }
}

public sealed class PromptEntityOptions : PromptEditorOptions
{
    internal readonly List<(Type type, bool exact)> Classes = new();
    internal string Refus = "";
    public PromptEntityOptions(string message) : base(message) { }
    /// <summary>
    /// Classes can be added here before SetRejectMessage without any error, whereas AutoCAD throws
    /// unless the reject message has been set first.
    /// </summary>
    public void AddAllowedClass(Type type, bool exact) => Classes.Add((type, exact));
    public void SetRejectMessage(string message) => Refus = message;
}

public sealed class PromptSelectionOptions
{
    public string MessageForAdding { get; set; } = "\nChoix des objets : ";
}

public sealed class SelectionFilter
{
    internal readonly TypedValue[] Valeurs;
    public SelectionFilter(TypedValue[] valeurs) { Valeurs = valeurs; }
}

public sealed class Editor
{
    private readonly ApplicationServices.Document doc;
    private ViewTableRecord vue = new() { Width = 100, Height = 100 };
    internal ObjectId[] Implicite = Array.Empty<ObjectId>();
    internal Editor(ApplicationServices.Document d) { doc = d; }

    public void WriteMessage(string message, params object[] parametres)
    {
        Console.Out.Write(parametres.Length == 0 ? message : string.Format(message, parametres));
        Console.Out.Flush();
    }

    public PromptResult GetString(PromptStringOptions o)
    {
        var l = Acad.Hote.Demander(o.Message);
        if (l == null) return new PromptResult(PromptStatus.Cancel);
        // Sans espaces permis, l'espace termine la saisie comme Entrée.
        if (!o.AllowSpaces) { l = l.Trim(); if (l.IndexOf(' ') is int i and >= 0) l = l.Substring(0, i); }
        return new PromptResult(PromptStatus.OK, l == "" && o.UseDefaultValue ? o.DefaultValue : l);
    }

    public PromptResult GetKeywords(PromptKeywordOptions o)
    {
        while (true)
        {
            var l = Acad.Hote.Demander(o.Affiche);
            if (l == null) return new PromptResult(PromptStatus.Cancel);
            l = l.Trim();
            if (l == "")
                return o.Keywords.Default != "" ? new PromptResult(PromptStatus.OK, o.Keywords.Default)
                    : new PromptResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error);
            var mots = o.Keywords.Mots.Where(m => m.StartsWith(l, StringComparison.OrdinalIgnoreCase)).ToList();
            var exact = mots.FirstOrDefault(m => m.Equals(l, StringComparison.OrdinalIgnoreCase));
            if (exact != null || mots.Count == 1) return new PromptResult(PromptStatus.OK, exact ?? mots[0]);
            WriteMessage("\nMot-clé non valide.");
        }
    }

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    /// <summary>
    /// Keywords, BasePoint and UseBasePoint are ignored in this stub, so a typed keyword is
    /// rejected as an invalid point; AutoCAD returns the Keyword status for it instead.
    /// </summary>
    public PromptPointResult GetPoint(PromptPointOptions o)
    {
        while (true)
        {
            var l = Acad.Hote.Demander(o.Message);
            if (l == null) return new PromptPointResult(PromptStatus.Cancel);
            if (l.Trim() == "") return new PromptPointResult(PromptStatus.None);
            if (Point(l) is Point3d p) return new PromptPointResult(PromptStatus.OK, p);
            WriteMessage("\nPoint non valide : x,y attendu.");
        }
    }

    public PromptEntityResult GetEntity(PromptEntityOptions o)
    {
        while (true)
        {
            var l = Acad.Hote.Demander(o.Message);
            if (l == null) return new PromptEntityResult(PromptStatus.Cancel);
            if (l.Trim() == "") return new PromptEntityResult(PromptStatus.None);
            if (Point(l) is not Point3d p) { WriteMessage("\nPoint non valide : x,y attendu."); continue; }
            var proche = doc.Database.EspaceObjet.Contenu()
                .Select(e => (e, d: Distance(e, new Point2d(p.X, p.Y))))
                .Where(x => x.d < double.MaxValue).OrderBy(x => x.d).Select(x => x.e).FirstOrDefault();
            if (proche == null) { WriteMessage("\nAucun objet trouvé."); continue; }
            if (o.Classes.Count > 0 && !o.Classes.Any(c => c.exact ? proche.GetType() == c.type : c.type.IsInstanceOfType(proche)))
            { WriteMessage(o.Refus); continue; }
            return new PromptEntityResult(PromptStatus.OK, proche.ObjectId);
        }
    }

    public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter filtre)
    {
        var l = Acad.Hote.Demander(o.MessageForAdding);
        if (l == null) return new PromptSelectionResult(PromptStatus.Cancel);
        IEnumerable<Entity> choix;
        var coins = l.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Point).ToList();
        if (l.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase) || l.Trim().Equals("TOUT", StringComparison.OrdinalIgnoreCase))
            choix = doc.Database.EspaceObjet.Contenu();
        else if (coins.Count == 2 && coins.All(c => c != null))
        {
            double x0 = Math.Min(coins[0].Value.X, coins[1].Value.X), x1 = Math.Max(coins[0].Value.X, coins[1].Value.X);
            double y0 = Math.Min(coins[0].Value.Y, coins[1].Value.Y), y1 = Math.Max(coins[0].Value.Y, coins[1].Value.Y);
            choix = doc.Database.EspaceObjet.Contenu().Where(e => e.Points().ToList() is { Count: > 0 } pts
                && pts.All(q => q.X >= x0 && q.X <= x1 && q.Y >= y0 && q.Y <= y1));
        }
        else return new PromptSelectionResult(PromptStatus.Error);
        var ids = choix.Where(e => Filtrer(e, filtre)).Select(e => e.ObjectId).ToArray();
        WriteMessage($"\n{ids.Length} trouvé(s)");
        return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
    }

    public ViewTableRecord GetCurrentView() => new() { CenterPoint = vue.CenterPoint, Width = vue.Width, Height = vue.Height };
    public void SetCurrentView(ViewTableRecord v) => vue = new() { CenterPoint = v.CenterPoint, Width = v.Width, Height = v.Height };
    public void SetImpliedSelection(ObjectId[] ids) => Implicite = ids;
    /// <summary>
    /// Does nothing in this stub, whereas AutoCAD regenerates the drawing display from its
    /// database.
    /// </summary>
    public void Regen() { }

    private static Point3d? Point(string l)
    {
        var v = l.Trim().Split(',');
        return v.Length >= 2 && double.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && double.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? new Point3d(x, y, 0) : null;
    }

    /// <summary>Distance d'un point au tracé de l'entité (segments entre ses points).</summary>
    private static double Distance(Entity e, Point2d p)
    {
        var pts = e.Points().ToList();
        if (pts.Count == 0) return double.MaxValue;
        if (e is Polyline { Closed: true } || e is Hatch) pts.Add(pts[0]);
        double d = pts.Min(q => q.GetDistanceTo(p));
        for (int i = 1; i < pts.Count; i++)
        {
            Point2d a = pts[i - 1], b = pts[i];
            double l2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            if (l2 == 0) continue;
            double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / l2));
            d = Math.Min(d, p.GetDistanceTo(new Point2d(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y))));
        }
        return d;
    }

    /// <summary>Filtre de sélection : type DXF (code 0) et calques (code 8), listes séparées par des virgules, jokers d'AutoCAD.</summary>
    private static bool Filtrer(Entity e, SelectionFilter f) => f == null || f.Valeurs.All(v => v.TypeCode switch
    {
        (short)DxfCode.Start => Motif((string)v.Value, Dxf.Nom(e.GetType()) ?? ""),
        (short)DxfCode.LayerName => Motif((string)v.Value, e.Layer),
        _ => true,
    });

    /// <summary>
    /// Jokers d'AutoCAD : * (toute suite), ? (un caractère), # (un chiffre), @ (une lettre), . (ni
    /// lettre ni chiffre), ~ en tête (négation), [..] (classe), ` (le caractère suivant tel quel).
    /// </summary>
    internal static bool Motif(string motifs, string nom)
    {
        foreach (var m in Decouper(motifs))
        {
            bool non = m.StartsWith("~");
            var re = new System.Text.StringBuilder("^");
            for (int i = non ? 1 : 0; i < m.Length; i++)
                re.Append(m[i] switch
                {
                    '`' when i + 1 < m.Length => Regex.Escape(m[++i].ToString()),
                    '*' => ".*", '?' => ".", '#' => "[0-9]", '@' => "[A-Za-z]", '.' => "[^A-Za-z0-9]",
                    '[' => "[", ']' => "]", '~' when i > 0 && m[i - 1] == '[' => "^",
                    _ => Regex.Escape(m[i].ToString()),
                });
            if (Regex.IsMatch(nom, re + "$", RegexOptions.IgnoreCase) != non) return true;
        }
        return false;
    }

    private static IEnumerable<string> Decouper(string motifs)
    {
        var s = new System.Text.StringBuilder();
        for (int i = 0; i < motifs.Length; i++)
        {
            if (motifs[i] == '`' && i + 1 < motifs.Length) { s.Append(motifs[i]).Append(motifs[++i]); continue; }
            if (motifs[i] == ',') { yield return s.ToString(); s.Clear(); continue; }
            s.Append(motifs[i]);
        }
        yield return s.ToString();
    }
}
