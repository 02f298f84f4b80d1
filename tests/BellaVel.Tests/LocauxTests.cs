/*
 * NC_LOCAL behind the licence gate, on a row of five 4 × 5 m rooms with double walls (locaux.dwg):
 * one closed by its four walls, three opened by a door with its swing, one by a bare doorway; a
 * label block (NUM, SURFACE "18,50 m²") in the third. The profile comes from NC_PROFIL.
 */
using Acad;
using Autodesk.AutoCAD.DatabaseServices;
using BellaVel.Commandes;
using Xunit;

namespace BellaVel.Tests;

public class LocauxTests
{
    /// <summary>
    /// Writes the profile in metres with the default answers, queues the clicks for the prompts and
    /// then runs the command.
    /// </summary>
    private static void Tracer(Essai e, params string[] clics)
    {
        ProfilTests.Profil(e, "m", "", "", "");
        Hote.Saisir(clics);
        new CmdLocal().Executer();
    }

    [Fact]
    public void LocauxTracesEtEtiquetes()
    {
        using var e = new Essai("locaux.dwg");
        // Clicks and answers alternate: the first room gets A101, and the empty answer takes the
        // offered default A102. Four rooms are traced and three labels placed.
        Tracer(e, "2.2,2.7", "A101", "6.4,2.7", "", "10.6,1.5", "19,2.7", ".", "");
        Assert.Contains("Code du local <A102>", e.Sortie);
        Assert.Contains("local B03 tracé", e.Sortie);
        // The room labelled 18,50 m² measures 20 m²: (20 − 18.5) / 18.5 ≈ 8.1 %. Replacing commas
        // lets the check pass with either decimal separator.
        Assert.Contains("écart 8.1 % : à vérifier", e.Sortie.Replace(',', '.'));
        Assert.Contains("LOCAUX traces=4 echecs=0 deja=0 ecarts_surface=1 etiquettes=3", e.Sortie);
        var db = e.Doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var objets = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList();
        // Every traced room is 4 × 5 = 20 m², rounded to 0.1.
        Assert.Equal(new[] { 20.0, 20, 20, 20 }, objets.OfType<Polyline>().Where(p => p.Layer == CmdLocal.Calque && p.Closed).Select(p => Math.Round(Geo.Geometrie.Aire(Geo.Geometrie.Points(p)), 1)));
        var etiquettes = objets.OfType<BlockReference>().Where(b => b.Name == CmdLocal.BlocBellavel).Select(b => b.AttributeCollection.Cast<ObjectId>()
            .Select(a => (AttributeReference)tr.GetObject(a, OpenMode.ForRead)).ToDictionary(a => a.Tag, a => a.TextString)).ToList();
        Assert.Equal(new[] { "A101", "A102", "" }, etiquettes.Select(a => a["CODE"]));
        // The surface is written with a decimal comma and two decimals.
        Assert.All(etiquettes, a => Assert.Equal("20,00 m²", a["SURFACE"]));
        Assert.EndsWith("LOCAUX traces=4 echecs=0 deja=0 ecarts_surface=1 etiquettes=3", File.ReadAllText(e.Fichier("_bellavel_rapport.txt")).TrimEnd());
    }

    [Fact]
    public void ClicsSansNouveauContour()
    {
        using var e = new Essai("locaux.dwg");
        // In order: a click on a wall, a click in a room that is not closed, one room traced with
        // the default code, then a second click in that same room.
        Tracer(e, "4.2,2.7", "14.8,2.7", "2.2,2.7", "", "2,2", "");
        Assert.Contains("le point est sur un mur", e.Sortie);
        Assert.Contains("le local n'est pas fermé", e.Sortie);
        Assert.Contains("ce local a déjà un contour", e.Sortie);
        Assert.Contains("LOCAUX traces=1 echecs=2 deja=1 ecarts_surface=0 etiquettes=1", e.Sortie);
    }

    [Fact]
    public void CodeLuSurUneEtiquetteOuLeNomPrecedeLeNumero()
    {
        using var e = new Essai("locaux.dwg");
        ProfilTests.Profil(e, "m", "", "", "");
        var db = e.Doc.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // The label lists NOM before NUMERO, and the code must still come from NUMERO (L105).
            var b = new BlockReference(new(18.5, 3.5, 0), ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))["ETIQ"]);
            ms.AppendEntity(b);
            foreach (var (tag, texte) in new[] { ("NOM", "LOCAL TECHNIQUE"), ("NUMERO", "L105"), ("SURFACE", "20,00 m²") })
                b.AttributeCollection.AppendAttribute(new AttributeReference { Tag = tag, TextString = texte });
            tr.Commit();
        }
        Hote.Saisir("19,2.7", "");
        new CmdLocal().Executer();
        Assert.Contains("local L105 tracé", e.Sortie);
        Assert.Contains("code=L105", File.ReadAllText(e.Fichier("_bellavel_rapport.txt")));
    }
}
