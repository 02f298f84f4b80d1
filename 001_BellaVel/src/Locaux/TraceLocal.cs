/*
 * Holds one room's outline points, its area in m², and failure or adjustment notes that default to
 * empty.
 */
using Autodesk.AutoCAD.Geometry;

namespace BellaVel.Locaux;

/// <summary>
/// Le contour d'un local, son aire en m², et les notes
/// sur un échec ou un calage.
/// </summary>
public class TraceLocal
{
    public List<Point2d> Contour;
    public double AireM2;
    public string Echec = "";
    public string Calage = "";
}
