/*
 * A plan's publication settings, kept on this workstation and never in the drawing: the space, the
 * classification (site, building, level, trade) and the title last used to publish it. All plans
 * share one JSON file beside BellaVel's other per-user files (ApplicationData/BellaVel), keyed by
 * the drawing's path. An unreadable file counts as no settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaVel.Commandes;

/// <summary>Réglages de publication d'un plan, pour mémoire du poste.</summary>
public class MemoirePublication
{
    private static readonly string Fichier = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "BellaVel", "publication.json");

    /// <summary>Identifiant de l'espace.</summary>
    public string Espace { get; set; } = "";
    public string Site { get; set; } = "";
    public string Batiment { get; set; } = "";
    public string Niveau { get; set; } = "";
    public string Metier { get; set; } = "";
    public string Titre { get; set; } = "";
    /// <summary>Le classement tel que le portail le nomme : « site · bâtiment · niveau · métier ».</summary>
    [JsonIgnore]
    public string Chemin => string.Join(" · ", new[] { Site, Batiment, Niveau, Metier }.Where(x => !string.IsNullOrWhiteSpace(x)));

    private static Dictionary<string, MemoirePublication> Tout()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, MemoirePublication>>(File.ReadAllText(Fichier)) ?? new(); }
        catch (Exception) { return new(); }
    }

    /// <summary>Les réglages de ce plan sur ce poste ; null s'il n'en a pas.</summary>
    public static MemoirePublication? Lire(string cheminDwg) => Tout().TryGetValue(cheminDwg, out var m) ? m : null;

    public void Enregistrer(string cheminDwg)
    {
        var tout = Tout();
        tout[cheminDwg] = this;
        Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
        File.WriteAllText(Fichier, JsonSerializer.Serialize(tout));
    }
}
