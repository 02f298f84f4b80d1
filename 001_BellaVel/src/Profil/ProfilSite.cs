/*
 * The site profile: what NC_PROFIL retains from a drawing (unit, building and background layers,
 * room outlines and labels, equipment blocks and their family colours, provenance), plus the
 * sections other commands add later (sensitive items, zone types). It is saved as indented UTF-8
 * JSON beside the drawing (<plan>_profil.json), with snake_case keys and accents kept as typed.
 * A section or value that the file omits keeps the default below, so callers read Site, Bati,
 * Locaux, Equipements and Familles without checking for null; Fond, Origine, Sensible and Zones
 * stay null when absent, and null sections are left out of the file.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaVel.Profil;

/// <summary>Profil de site : les règles de lecture d'un plan, enregistrées à côté de lui.</summary>
public class ProfilSite
{
    public InfosSite Site = new();
    /// <summary>Code d'unité du dessin (m, cm, mm, in, ft), "" si non prise en charge.</summary>
    public string Unite = "";
    public ReglesBati Bati = new();
    public ReglesFond Fond;
    public ReglesLocaux Locaux = new();
    public List<RegleEquipement> Equipements = new();
    /// <summary>Famille → couleur "#rrggbb" ; clés sensibles à la casse.</summary>
    public Dictionary<string, string> Familles = new();
    public OrigineProfil Origine;
    /// <summary>Null : éléments sensibles pas encore revus.</summary>
    public ReglesSensible Sensible;
    /// <summary>Null dans les profils antérieurs aux zones.</summary>
    public ReglesZones Zones;

    private static readonly JsonSerializerOptions Options = new()
    {
        IncludeFields = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Lit un profil ; un fichier qui n'en est pas un lève une exception au message lisible.</summary>
    public static ProfilSite Charger(string chemin)
    {
        try
        {
            return JsonSerializer.Deserialize<ProfilSite>(File.ReadAllText(chemin, Encoding.UTF8), Options)
                ?? throw new JsonException();
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("ce n'est pas un profil BellaVel : JSON invalide" +
                (e.LineNumber is { } l ? $" à la ligne {l + 1}" : "") +
                (e.Path is { Length: > 1 } p ? $" ({p})" : "") + ".", e);
        }
    }

    /// <summary>
    /// Écrit le profil. The text goes to a temporary file beside the target, which then replaces
    /// it, so a failed write leaves the previous profile whole.
    /// </summary>
    public void Enregistrer(string chemin)
    {
        var tmp = chemin + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options), new UTF8Encoding(false));
        if (File.Exists(chemin)) File.Replace(tmp, chemin, null);
        else File.Move(tmp, chemin);
    }
}

/// <summary>Identité du site ; Id sert de clé au registre.</summary>
public class InfosSite
{
    public string Id = "", Nom = "", Batiment = "", Niveau = "";
}

/// <summary>Calques du bâti : murs, cloisons, portes, fenêtres.</summary>
public class ReglesBati
{
    public List<string> Calques = new();
}

/// <summary>Fond de plan affiché sur la page, axes et bulles de repères.</summary>
public class ReglesFond
{
    public List<string> Calques = new(), CalquesAxes = new();
    public string BlocReperes = "", AttributRepere = "";
}

/// <summary>Contours des locaux et bloc d'étiquette ; "" = aucun.</summary>
public class ReglesLocaux
{
    public string CalqueContours = "", BlocEtiquette = "", AttributCode = "", AttributNom = "", AttributSurface = "";
}

/// <summary>Un bloc retenu comme équipement ; AttributRepere "" = liste d'attributs par défaut.</summary>
public class RegleEquipement
{
    public string Bloc = "", Type = "", Famille = "", AttributRepere = "";
}

/// <summary>Provenance du profil.</summary>
public class OrigineProfil
{
    public string Outil, Date, Plan, Mode, UniteDetectee, UniteConfiance;
    public bool UniteConfirmee;
    public List<string> NonRetenusAValider = new(), Diagnostics = new();
}

/// <summary>Éléments sensibles, exclus de la page web ; Ecartes : "genre:valeur" refusés.</summary>
public class ReglesSensible
{
    public List<string> Calques = new(), Blocs = new(), Familles = new(), NomsLocaux = new(), Ecartes = new();
    public bool Revu;
    public string RevuLe, RevuPar;
}

/// <summary>Classement des calques de zones : un calque = un seul type.</summary>
public class ReglesZones
{
    public List<TypeZone> Types = new();
    public List<string> Ignores = new(), Metiers = new();
}

/// <summary>Type de zone : code (majuscules), nom d'usage, calques rattachés.</summary>
public class TypeZone
{
    public string Code = "", Nom = "", Metier = "", Parent = "";
    public bool Sensible;
    public List<string> Calques = new();
}
