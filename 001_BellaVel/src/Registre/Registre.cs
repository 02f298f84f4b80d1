/*
 * Holds the fixed strings of the equipment and room register: container names, the xdata key
 * linking a drawing entity to its record, record field keys and reference values, plus the
 * outcomes for copies of one piece of equipment. Nothing here runs; the strings act as
 * identifiers, so changing one stops it matching data written under the old text.
 */
namespace BellaVel.Registre;

/// <summary>Suite à donner à des copies d'un même équipement.</summary>
public enum ResolutionCopies { Laisser, Signaler = Laisser, NouvelEquipement, RepresentationSupplementaire }

/// <summary>
/// Schéma des fiches d'équipement et de local du registre.
///
/// Le vocabulaire est en français à dessein : c'est la langue des livrables.
///
/// Espace de registre : équipements et locaux ne se mélangent jamais.
/// </summary>
public static class Schema
{
    /// <summary>Version du schéma.</summary>
    public const string Version = "1";

    /// <summary>
    /// Names of the register's root and of its sections; equipment and room records sit under the
    /// separate names Equipements and Locaux.
    /// </summary>
    public const string Racine = "BELLAVEL";
    public const string Meta = "META";
    public const string Equipements = "EQUIPEMENTS";
    public const string Locaux = "LOCAUX";
    public const string Representations = "REPRESENTATIONS";

    // Xdata reliant une entité du dessin à sa fiche du registre.
    public const string CleLien = "BELLAVEL_LIEN";

    // Champs des fiches.
    public const string SchemaVersion = "schema_version";
    /// <summary>
    /// Field keys are matched as exact, lower-case text.
    /// </summary>
    public const string SiteId = "site_id";
    public const string EntityKind = "entity_kind";
    public const string EntityId = "entity_id";
    public const string OwnerDocumentId = "owner_document_id";
    public const string RepresentationId = "representation_id";
    public const string DocumentId = "document_id";
    public const string Handle = "handle";
    public const string Bloc = "bloc";
    public const string X = "x";
    public const string Y = "y";
    public const string AttributsLus = "attributs_lus";
    public const string Etat = "etat";
    public const string Type = "type";
    public const string Repere = "repere";
    public const string Famille = "famille";
    public const string NomLocal = "nom";
    public const string SurfaceEtiquette = "surface_etiquette";
    public const string CycleDeVie = "cycle_de_vie";
    public const string Verification = "verification";
    public const string Provenance = "provenance";
    public const string CreeLe = "cree_le";

    // Valeurs de référence.
    /// <summary>
    /// KindEquipement has the same text as the "equipement" role that
    /// Vocabulaire.FamillesEquipement filters on.
    /// </summary>
    public const string KindEquipement = "equipement";
    public const string KindLocal = "local";
    /// <summary>
    /// Presence states for a record's representation: presente or manquante.
    /// </summary>
    public const string EtatPresente = "presente";
    public const string EtatManquante = "manquante";
    public const string CycleInconnu = "inconnu";
    public const string VerifAControler = "a_controler";
}
