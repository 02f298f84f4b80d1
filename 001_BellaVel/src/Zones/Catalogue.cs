/*
 * The built-in catalogue of zone types, grouped by trade: the hospital organisation (pôle, service,
 * unité fonctionnelle…), fire safety (désenfumage, détection, mise en sécurité), security and
 * operations. Each type has its French name, its trade, the code of the type it sits in and
 * whether it is kept off the web page by default. Proposer guesses a layer's type from the words of
 * the layer name and of its zone names.
 */
using BellaVel.Assistant;

namespace BellaVel.Zones;

/// <summary>Catalogue des types de zones, par métier.</summary>
public static class Catalogue
{
    /// <summary>Type de zone du catalogue ; Parent : code du type englobant, "" si aucun.</summary>
    public class Type
    {
        public string Code = "", Nom = "", Metier = "", Parent = "";
        public bool Sensible;
        /// <summary>Mots normalisés qui évoquent le type, le code compris.</summary>
        internal string[] Mots = [];
    }

    private const string Soins = "Organisation hospitalière", Incendie = "Sécurité incendie";

    private static Type T(string code, string nom, string metier, string parent, bool sensible = false, string mots = "")
        => new() { Code = code, Nom = nom, Metier = metier, Parent = parent, Sensible = sensible, Mots = (code + " " + mots).Trim().Split(' ') };

    private static readonly Type[] Liste =
    [
        T("POLE", "Pôle", Soins, "", mots: "POLES"),
        T("SERVICE", "Service", Soins, "POLE", mots: "SERVICES SCE"),
        T("UF", "Unité fonctionnelle", Soins, "SERVICE", mots: "FONCTIONNELLE FONCTIONNELLES"),
        T("UA", "Unité d'activité", Soins, "UF"),
        T("ZF", "Zone de désenfumage", Incendie, "", mots: "DESENFUMAGE"),
        T("ZD", "Zone de détection", Incendie, "ZMS", mots: "DETECTION"),
        T("ZMS", "Zone de mise en sécurité", Incendie, ""),
        T("ZAC", "Zone à accès contrôlé", "Sûreté", "", true, "SURETE"),
        T("SECTEUR", "Secteur", "Exploitation", "", mots: "SECTEURS"),
    ];

    public static IEnumerable<Type> Types => Liste;

    /// <summary>Métiers dans l'ordre d'affichage.</summary>
    public static IEnumerable<string> Metiers => Liste.Select(t => t.Metier).Distinct();

    public static Type? ParCode(string code) => Liste.FirstOrDefault(t => t.Code.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>Majuscules sans accents, mots séparés par une espace (comme pour les éléments sensibles).</summary>
    public static string Normaliser(string s) => DetecteurSensible.Normaliser(s);

    /// <summary>
    /// Type évoqué par le nom du calque (poids 2) et les noms de ses zones (poids 1), parmi les
    /// métiers du profil s'il en retient ; null si aucun mot ne correspond. Ties keep table order.
    /// </summary>
    public static Type? Proposer(string calque, List<string> noms, List<string> metiers)
    {
        var motsCalque = Normaliser(calque).Split(' ');
        var motsNoms = noms.SelectMany(n => Normaliser(n).Split(' ')).ToList();
        return Liste.Where(t => metiers.Count == 0 || metiers.Contains(t.Metier, StringComparer.OrdinalIgnoreCase))
            .Select(t => (t, score: 2 * t.Mots.Count(motsCalque.Contains) + t.Mots.Count(motsNoms.Contains)))
            .Where(x => x.score > 0).OrderByDescending(x => x.score).Select(x => x.t).FirstOrDefault();
    }
}
