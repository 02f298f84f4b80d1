/*
 * Plain data holders: a reachable publication space whose publish permission is derived from its
 * role, and the outcome of a single publication.
 */
namespace BellaVel.Publication;

/// <summary>Espace de publication auquel l’utilisateur a accès.</summary>
public class Espace
{
    public string Id;
    public string Nom;
    public string Role;   // admin | editeur | lecteur
    /// <summary>
    /// Any other role, including null, cannot publish.
    /// </summary>
    public bool PeutPublier => Role == "admin" || Role == "editeur";
    /// <summary>
    /// Any unrecognised role is displayed as lecteur.
    /// </summary>
    public override string ToString() => Nom + "  (" + (Role == "admin" ? "admin" : Role == "editeur" ? "éditeur" : "lecteur") + ")";
}

/// <summary>Résultat d’une publication.</summary>
public class ResultatPublication
{
    public bool Ok;
    public string Message = "";
    public string Lien = "";
}
