/*
 * Names the files BellaVel keeps beside a drawing, all built from the drawing's own path:
 * <plan>_profil.json, <plan>_bellavel.html and the report <plan>_bellavel_rapport.txt, to which
 * EcrireRapport appends each command's text.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace BellaVel.Commandes;

public class CmdRegistre
{
    /// <summary>Fichier à côté du plan : dossier du DWG, nom du plan sans extension, puis le suffixe (ex. « _profil.json »).</summary>
    public static string Chemin(Database db, string suffixe) =>
        Path.Combine(Path.GetDirectoryName(db.Filename) ?? "", Path.GetFileNameWithoutExtension(db.Filename) + suffixe);

    /// <summary>Ajoute le texte au compte rendu du plan, comme le fait l'assistant de profil ; n'échoue jamais.</summary>
    public static void EcrireRapport(Document doc, string texte) => CmdProfil.Rapport(doc, texte);
}
