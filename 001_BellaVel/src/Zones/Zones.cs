/*
 * Works out, for one zone type, which zone a room polygon belongs to by summing its overlap area
 * with each zone, which zone holds a point, and which larger zone each zone sits in. Every method
 * skips candidates whose bounding envelopes do not meet before it computes an exact
 * NetTopologySuite intersection. Geometry failures are absorbed, so one bad polygon never stops
 * the pass. The Affectation returned by Local becomes a check-list sentence through its Constat
 * property.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using NetTopologySuite.Geometries;
using BellaVel.Geo;

namespace BellaVel.Zones;

/// <summary>
/// Affectation d'un local aux zones d'un type, par intersection d'aire.
/// </summary>
public class Affectation
{
    public string Zone = "";                       // zone d'aire max
    public string Autre = "";                      // autre zone notable (> SeuilCheval), sinon vide
    public double Part;                            // part du local dans sa zone principale, 0..1
    public double PartAutre;                       // part du local dans l'autre zone, 0..1
    public bool HorsZone;                          // surtout hors zone de ce type (part < 50 % et aucune autre zone)

    /// <summary>Phrase de résultat pour la liste de contrôle : à cheval, surtout hors zone, ou vide si tout va.</summary>
    public string Constat
    {
        get
        {
            // The checks run in this order so that an unassigned room is reported first. HorsZone
            // is only set when Autre is empty, so the straddling message and the mostly-outside
            // message never compete. Parts print as whole percentages.
            if (Zone == "") return "hors de toute zone";
            if (Autre != "") return $"à cheval : {Zone} {Part:P0}, {Autre} {PartAutre:P0}";
            if (HorsZone) return $"surtout hors zone : {Part:P0} seulement dans {Zone}";
            return "";
        }
    }
}

public static class Affecter
{
    /// <summary>Un local est « à cheval » si une autre zone couvre plus de 10 % de son aire.</summary>
    public const double SeuilCheval = 0.10;

    /// <summary>Affectation d'un polygone de local aux zones d'un type : par intersection, zone d'aire max.</summary>
    public static Affectation Local(IList<Point2d> poly, IEnumerable<Zone> zonesDuType)
    {
        var a = new Affectation();
        Polygon geo;
        // If the polygon cannot be built, the result is an empty Affectation, which Constat
        // reports as outside every zone. The same happens below for zero area or no overlap.
        try { geo = LecteurZones.Polygone(poly); } catch (System.Exception) { return a; }
        double aire = geo.Area;
        if (aire <= 0) return a;
        // Overlaps are summed per zone name, so a zone drawn as several polygons with the same
        // name counts as one zone.
        var aires = new Dictionary<string, double>(System.StringComparer.Ordinal);
        foreach (var z in zonesDuType)
        {
            if (!z.Geo.EnvelopeInternal.Intersects(geo.EnvelopeInternal)) continue;
            double inter;
            // If the exact intersection throws, the room counts as wholly inside the zone when its
            // centre lies in it, and otherwise not at all.
            try { inter = geo.Intersection(z.Geo).Area; }
            catch (System.Exception) { inter = Geometrie.Contient(z.Poly, Geometrie.Centre(poly)) ? aire : 0; }
            // Overlaps of 1e-6 or less, such as slivers along a shared boundary, are ignored.
            if (inter > 1e-6) aires[z.Nom] = (aires.TryGetValue(z.Nom, out var p) ? p : 0) + inter;
        }
        var tri = aires.OrderByDescending(kv => kv.Value).ToList();
        if (tri.Count == 0) return a;
        a.Zone = tri[0].Key;
        // Worked example: a room of area 20 overlaps zone A by 12 and zone B by 5. That gives Zone
        // A and Part 0.6. Since 5/20 = 0.25 exceeds SeuilCheval, Autre is B with PartAutre 0.25.
        // Min caps each part at 1, because the centre fallback and summed pieces can exceed the
        // room area.
        a.Part = System.Math.Min(1.0, tri[0].Value / aire);
        if (tri.Count > 1 && tri[1].Value / aire > SeuilCheval)
        {
            a.Autre = tri[1].Key;
            a.PartAutre = System.Math.Min(1.0, tri[1].Value / aire);
        }
        // With only A at 8 of 20, Part is 0.4 and no second zone qualifies, so HorsZone is true.
        a.HorsZone = a.Autre == "" && a.Part < 0.5;
        return a;
    }

    /// <summary>Point (ex. point d'étiquette) : zone de plus petite aire contenant le point.</summary>
    public static string Point(Point2d p, IEnumerable<Zone> zonesDuType)
    {
        // The smallest area wins, so with nested zones the innermost one containing the point is
        // returned. The result is an empty string when no zone contains it.
        return zonesDuType.Where(z => Geometrie.Contient(z.Poly, p)).OrderBy(z => z.Aire).FirstOrDefault()?.Nom ?? "";
    }

    /// <summary>Zones parentes : chaque zone prend comme parent celle de plus grande intersection (plus de 50 % de son aire).</summary>
    public static Dictionary<string, string> Parents(IEnumerable<Zone> enfants, IEnumerable<Zone> parents)
    {
        var r = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // The parents are materialised once because they are scanned again for every child.
        var listeParents = parents.ToList();
        foreach (var z in enfants)
        {
            string meilleur = "";
            double meilleureInter = 0;
            foreach (var p in listeParents)
            {
                if (!p.Geo.EnvelopeInternal.Intersects(z.Geo.EnvelopeInternal)) continue;
                double inter;
                try { inter = z.Geo.Intersection(p.Geo).Area; } catch (System.Exception) { inter = 0; }
                // The strict comparison keeps the first parent found when two have equal overlap.
                // A failed intersection counts as zero.
                if (inter > meilleureInter) { meilleureInter = inter; meilleur = p.Nom; }
            }
            // A parent is accepted only if it covers more than half the child's own area. A child
            // of area 100 overlapping P by 60 gets P; one whose best overlap is 45 gets no entry.
            // A repeated child name keeps its first result.
            if (meilleur != "" && meilleureInter > 0.5 * z.Geo.Area && !r.ContainsKey(z.Nom)) r[z.Nom] = meilleur;
        }
        return r;
    }
}
