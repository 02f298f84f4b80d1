/*
 * The rules the first commit's building blocks rest on: unit detection from INSUNITS and door
 * arcs, polygon area and point-in-polygon on a drawing read through the stand-in, and the two
 * normalisations of names.
 */
using Autodesk.AutoCAD.DatabaseServices;
using BellaVel.Assistant;
using BellaVel.Geo;
using Xunit;

namespace BellaVel.Tests;

/// <summary>
/// Each test opens its own drawing through Essai, so nothing read or written in one test reaches
/// another.
/// </summary>
public class SocleTests
{
    [Fact]
    public void UniteDuDessinConfirmeeParLesPortesEtEtendueVerifiee()
    {
        using var e = new Essai("portes.dwg");
        var v = new Vocabulaire();
        var lu = new Lecture(v);
        // Lire runs inside a transaction that is disposed without a commit, so the drawing stays
        // unchanged. Propositions is built afterwards only from what the Lecture object collected.
        using (var tr = e.Doc.Database.TransactionManager.StartTransaction()) lu.Lire(e.Doc.Database, tr);
        var p = new Propositions(lu, v);
        Assert.Equal(1.0, p.UniteDetectee);
        Assert.Equal("sûre", p.UniteConfiance);
        // VerifierUnite returns null for a factor it accepts. For a factor it rejects, such as
        // 0.001 on this drawing, it returns a message containing "invraisemblable".
        Assert.Null(p.VerifierUnite(1.0));
        Assert.Contains("invraisemblable", p.VerifierUnite(0.001));
        Assert.Equal(0.01, Propositions.FacteurUnite("cm"));
        Assert.Equal("", Propositions.CodeUnite(0.1));
    }

    [Fact]
    public void AireEtContenanceDUnLocalLuDansLeDessin()
    {
        using var e = new Essai("portes.dwg");
        var db = e.Doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var espace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // Single makes the test fail unless model space holds exactly one polyline, the room whose
        // geometry is checked below.
        var local = espace.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline>().Single();
        var pts = Geometrie.Points(local);
        Assert.Equal(5, pts.Count);
        // The area is compared to nine decimal places.
        Assert.Equal(12, Geometrie.Aire(pts), 9);
        Assert.True(Geometrie.Contient(pts, new Autodesk.AutoCAD.Geometry.Point2d(2, 1.5)));
        Assert.False(Geometrie.Contient(pts, new Autodesk.AutoCAD.Geometry.Point2d(5, 1.5)));
        Assert.Equal(1.0, Geometrie.MetresParUnite(db, ""));
        // The unit text is trimmed and case-folded before lookup, so " MM " gives a millimetre
        // factor.
        Assert.Equal(0.001, Geometrie.MetresParUnite(db, " MM "));
    }

    [Fact]
    public void NomsNormalises()
    {
        // Vocabulaire.Normaliser splits on underscore and hyphen, upper-cases and drops accents.
        // EspaceClient.Normaliser below lower-cases, keeps accents and collapses runs of spaces
        // and tabs into one space.
        Assert.Equal(new[] { "MUR", "BETON", "200" }, Vocabulaire.Normaliser("Mur_Béton-200"));
        Assert.Equal("rez de chaussée", Publication.EspaceClient.Normaliser(" Rez  de\tChaussée "));
    }
}
