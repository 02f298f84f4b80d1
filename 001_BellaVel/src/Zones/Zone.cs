/*
 * What LecteurZones reads: a zone (one closed outline on a layer linked to a zone type, in metres,
 * with its name and where the name came from), and a layer offered for classification with what
 * was found on it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NetTopologySuite.Geometries;

namespace BellaVel.Zones;

/// <summary>Une zone du plan : contour en mètres, type, nom et provenance du nom.</summary>
public class Zone
{
    public string Type = "", Handle = "", Calque = "";
    /// <summary>"" tant qu'aucun nom n'est trouvé.</summary>
    public string Nom = "";
    /// <summary>BellaVel, attribut, texte, texte (calque voisin), calque ou numérotée.</summary>
    public string SourceNom = "";
    public List<Point2d> Poly = new();
    public double Aire;
    public ObjectId Id;
    public Polygon Geo;
}

/// <summary>Calque proposé au classement : ses zones, les locaux qu'elles contiennent, le type proposé.</summary>
public class CalqueCandidat
{
    public string Calque = "";
    public int NbZones, NbLocauxContenus;
    public double AireMediane;
    public List<string> Noms = new();
    /// <summary>Code proposé par le catalogue, "" sinon ; DejaType : "" si le calque n'a pas de type.</summary>
    public string Propose = "", DejaType = "";
}
