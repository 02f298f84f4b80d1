/*
 * Loads two embedded JSON word lists at construction and uses them to score layer and block names
 * as built or non-built, to spot joinery blocks and to recognise equipment types. Every query
 * first cuts the name into upper-case ASCII tokens with Normaliser. It then tests each token
 * against exact words and prefix roots with Dans, and counts multi-token expressions with
 * Expressions. The sets are filled only by the constructor and only read afterwards.
 */
namespace BellaVel.Assistant;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Vocabulaire de calques : mots entiers, racines, expressions, pour trier les
/// noms de calques et de blocs, et reconnaître les types d'équipement.
///
/// Chargé depuis les ressources embarquées.
/// </summary>
public class Vocabulaire
{
    /// <summary>
    /// Each category keeps exact words and roots apart: a word must equal a token, while a root
    /// only has to start it.
    /// </summary>
    private readonly HashSet<string> batiMots = new(), batiRacines = new();
    private readonly HashSet<string> horsMots = new(), horsRacines = new();
    /// <summary>
    /// blocsSauf lists tokens that BlocMenuiserie skips outright, even when a word, root or pattern
    /// would accept them.
    /// </summary>
    private readonly HashSet<string> blocsMots = new(), blocsRacines = new(), blocsSauf = new();
    /// <summary>
    /// Token sequences for the built category; the equipment types keep their own in GroupeType.
    /// </summary>
    private readonly List<string[]> expressions = new();
    private readonly List<Regex> blocsMotifs = new();
    /// <summary>
    /// Order follows the JSON file and is the priority Reconnaitre uses: the first group that
    /// matches wins.
    /// </summary>
    private readonly List<GroupeType> types = new();

    private class GroupeType
    {
        public string Famille, Role, Type;
        public HashSet<string> Mots = new(), Racines = new();
        public List<string[]> Expressions = new();
    }

    /// <summary>Le type reconnu, et le terme qui l'a démontré (indiciaire).</summary>
    public class Reconnaissance
    {
        /// <summary>
        /// Mot is the normalised token or the space-joined expression that matched, not the
        /// original spelling.
        /// </summary>
        public string Famille, Role, Type, Mot;
    }

    public Vocabulaire()
    {
        // A missing "bati", "hors" or "blocs_menuiserie" section makes GetProperty throw, so
        // construction fails on an incomplete resource; "expressions" and "motifs" are optional.
        using var doc = JsonDocument.Parse(Ressource("vocabulaire_calques.json"));
        foreach (var g in doc.RootElement.GetProperty("bati").EnumerateArray())
        {
            Ajouter(batiMots, g, "mots"); Ajouter(batiRacines, g, "racines");
            if (g.TryGetProperty("expressions", out var e))
                foreach (var x in e.EnumerateArray())
                    expressions.Add(x.EnumerateArray().Select(y => y.GetString()).ToArray());
        }
        foreach (var g in doc.RootElement.GetProperty("hors").EnumerateArray())
        { Ajouter(horsMots, g, "mots"); Ajouter(horsRacines, g, "racines"); }
        var m = doc.RootElement.GetProperty("blocs_menuiserie");
        Ajouter(blocsMots, m, "mots"); Ajouter(blocsRacines, m, "racines"); Ajouter(blocsSauf, m, "sauf");
        if (m.TryGetProperty("motifs", out var mm))
            foreach (var x in mm.EnumerateArray()) blocsMotifs.Add(new Regex(x.GetString()));

        // Second vocabulaire : les TYPES dans une famille. Fichier propre,
        // chargé séparément — même moule pour les deux.
        using var docFamilles = JsonDocument.Parse(Ressource("familles_equipements.json"));
        // Each type takes its family and role from the enclosing entry, and one GroupeType is made
        // per type.
        foreach (var f in docFamilles.RootElement.GetProperty("familles").EnumerateArray())
            foreach (var t in f.GetProperty("types").EnumerateArray())
            {
                var gt = new GroupeType
                {
                    Famille = f.GetProperty("famille").GetString(),
                    Role = f.GetProperty("role").GetString(),
                    Type = t.GetProperty("type").GetString()
                };
                Ajouter(gt.Mots, t, "mots"); Ajouter(gt.Racines, t, "racines");
                if (t.TryGetProperty("expressions", out var e))
                    foreach (var x in e.EnumerateArray())
                        gt.Expressions.Add(x.EnumerateArray().Select(y => y.GetString()).ToArray());
                types.Add(gt);
            }
    }

    /// <summary>Découpe un nom en jetons : sans accent (é→E), majuscules, les
    /// caractères non ASCII restants supprimés, puis coupé sur tout ce qui n'est
    /// ni lettre ni chiffre.</summary>
    public static List<string> Normaliser(string nom)
    {
        var sb = new StringBuilder();
        // Decomposition separates the accents, then any character still at code 128 or above is
        // dropped: "Béton" gives BETON, while a letter with no ASCII base disappears entirely.
        foreach (char c in (nom ?? "").Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && c < 128)
                sb.Append(char.ToUpperInvariant(c));
        // Splitting on runs of other characters turns "Mur_Beton-200" into MUR, BETON, 200; the
        // empty pieces left by leading or trailing separators are removed.
        return Regex.Split(sb.ToString(), @"[^A-Z0-9]+").Where(t => t.Length > 0).ToList();
    }

    /// <summary>
    /// Ordinal prefix test: with root "AB", token ABC matches but BA does not.
    /// </summary>
    private static bool Dans(string j, HashSet<string> mots, HashSet<string> racines) =>
        mots.Contains(j) || racines.Any(r => j.StartsWith(r, StringComparison.Ordinal));

    /// <summary>Nombre d'expressions trouvées, en séquence stricte.</summary>
    private static int Expressions(List<string> jetons, List<string[]> exprs)
    {
        int hits = 0;
        foreach (var e in exprs)
            for (int i = 0; i + e.Length <= jetons.Count; i++)
                if (!e.Where((x, k) => jetons[i + k] != x).Any()) hits++;
        return hits;
    }

    /// <summary>Jetons de bâti et hors-bâti trouvés dans un nom.</summary>
    public (int Bati, int Hors) Jetons(string nom)
    {
        var j = Normaliser(nom);
        // The built count adds matching tokens and expression hits; the non-built count uses
        // tokens only.
        int bati = j.Count(x => Dans(x, batiMots, batiRacines)) + Expressions(j, expressions);
        int hors = j.Count(x => Dans(x, horsMots, horsRacines));
        return (bati, hors);
    }

    /// <summary><c>1</c> : bâti sans hors-bâti ; <c>-1</c> : hors-bâti ; <c>0</c> : sans avis.</summary>
    public int ScoreNom(string nom)
    {
        var (bati, hors) = Jetons(nom);
        // Any non-built token wins: (Bati 2, Hors 1) scores -1, and (0, 0) scores 0.
        return hors > 0 ? -1 : (bati > 0 ? 1 : 0);
    }

    /// <summary>Un nom qui dit les deux à la fois.</summary>
    public bool NomMixte(string nom)
    {
        var (bati, hors) = Jetons(nom);
        // Flags exactly the names that ScoreNom sends to -1 despite built evidence.
        return bati > 0 && hors > 0;
    }

    /// <summary>Un nom de bloc annonce de la menuiserie.</summary>
    public bool BlocMenuiserie(string nomBloc)
    {
        foreach (var j in Normaliser(nomBloc))
        {
            if (blocsSauf.Contains(j)) continue;
            // Returns on the first accepted token; IsMatch can hit anywhere inside the token
            // unless the pattern anchors itself.
            if (Dans(j, blocsMots, blocsRacines) || blocsMotifs.Any(m => m.IsMatch(j)))
                return true;
        }
        return false;
    }

    /// <summary>Le premier type du vocabulaire que le nom évoque, avec le
    /// terme qui l'a démontré.</summary>
    public Reconnaissance Reconnaitre(string nom)
    {
        var j = Normaliser(nom);
        foreach (var gt in types)
        {
            // Within a group a word or root token is preferred, taking the earliest such token in
            // the name.
            var mot = j.FirstOrDefault(x => Dans(x, gt.Mots, gt.Racines));
            // Expressions are checked only when no token matched, and the group's first expression
            // that occurs is then reported.
            if (mot == null && Expressions(j, gt.Expressions) > 0)
                mot = string.Join(" ", gt.Expressions.First(
                    e => Expressions(j, new List<string[]> { e }) > 0));
            if (mot != null)
                return new Reconnaissance
                {
                    Famille = gt.Famille, Role = gt.Role, Type = gt.Type, Mot = mot
                };
        }
        // No group matched, so callers receive null.
        return null;
    }

    /// <summary>Les familles qui figurent au vocabulaire (rôle équipement).</summary>
    public IEnumerable<string> FamillesEquipement() =>
        types.Where(t => t.Role == "equipement").Select(t => t.Famille).Distinct();

    private static void Ajouter(HashSet<string> cible, JsonElement e, string cle)
    {
        // A missing key is ignored; a value that is not an array of strings makes EnumerateArray
        // or GetString throw.
        if (e.TryGetProperty(cle, out var l))
            foreach (var x in l.EnumerateArray()) cible.Add(x.GetString());
    }

    internal static string Ressource(string nom)
    {
        var asm = Assembly.GetExecutingAssembly();
        // Manifest names carry a namespace prefix, hence the case-insensitive suffix match; First
        // throws if no resource ends with the name.
        var id = asm.GetManifestResourceNames().First(n => n.EndsWith(nom, StringComparison.OrdinalIgnoreCase));
        using var s = asm.GetManifestResourceStream(id)!;
        // The stream is read in full as UTF-8 before parsing.
        using var r = new StreamReader(s, System.Text.Encoding.UTF8);
        return r.ReadToEnd();
    }
}
