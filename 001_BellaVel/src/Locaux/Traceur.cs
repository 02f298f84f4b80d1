/*
 * Builds the outline of a room from one picked point on a plan. The constructor gathers wall
 * segments from the profile's building layers into segs and turns each door swing into two closing
 * rays. Those rays are appended after index finMurs, where the real walls end. Tracer rasterises
 * segs on a square grid centred on the click, flood-fills the free cells, rebuilds a polygon from
 * them, grows and simplifies it, then Caler snaps its edges to nearby parallel walls. Caler writes
 * calage and the same Tracer call reads it straight after, so the two must stay in that order.
 */
using Autodesk.AutoCAD.Geometry;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Operation.Union;
using NetTopologySuite.Simplify;
using BellaVel.Assistant;
using BellaVel.Profil;

namespace BellaVel.Locaux;

/// <summary>Trace un local par remplissage depuis un point cliqué.</summary>
/// <remarks>
/// <para>Les traits des calques du bâti sont rastérisés sur une grille centrée sur le clic, puis la
/// zone libre autour du clic est remplie. Si le remplissage atteint le bord de la grille, le local
/// n'est pas fermé.</para>
/// <para>Les battements de porte (arcs, bulges ou facettes de rayon 0,30–1,40 m couvrant 30–100°)
/// sont refermés par leurs deux rayons, de sorte que l'ouverture ne fuit pas.</para>
/// <para>Le contour obtenu est ensuite calé sur les segments de mur proches et parallèles ; le calage
/// est abandonné s'il change trop la surface.</para>
/// </remarks>
public class Traceur
{
    /// <summary>
    /// Wall half-thickness in metres when rasterising.
    /// </summary>
    private const double DemiEpaisseurMur = 0.05;
    /// <summary>
    /// Cell size in metres for the first pass; with Zone 40 the grid has ceil(80 / 0.025) = 3200
    /// cells a side.
    /// </summary>
    private const double Pas = 0.025;
    /// <summary>
    /// Half-width in metres of the first search grid around the click.
    /// </summary>
    private const double Zone = 40;
    /// <summary>
    /// Half-width and cell size in metres of the retry grid.
    /// </summary>
    private const double ZoneReprise = 100, PasReprise = 0.05;
    private const double AireMin = 1;                // m2
    private const double AireMax = 5000;             // au-delà, une fuite
    private const double PorteRayonMin = 0.30;       // m
    private const double PorteRayonMax = 1.40;       // m
    private const double PorteBalayageMin = 30;      // °
    private const double PorteBalayageMax = 100;     // °
    private const double HachureMurLargeurMax = 1;   // m ; au-delà, c'est un sol, pas un mur

    /// <summary>
    /// All segments in drawing units: wall segments first, then, from index finMurs on, the two
    /// closing rays of each door.
    /// </summary>
    private readonly List<Seg> segs = new();
    private readonly GeometryFactory gf = new();
    /// <summary>
    /// Metres per drawing unit: metric limits are divided by it, and areas are multiplied by its
    /// square.
    /// </summary>
    private readonly double u;
    /// <summary>
    /// Stays int.MaxValue when no door is found, so Take(finMurs) in Caler then keeps every
    /// segment.
    /// </summary>
    private int finMurs = int.MaxValue;
    private readonly List<(Point2d Centre, Point2d A, Point2d B, double Rayon)> portes = new();
    /// <summary>
    /// Outcome of the last Caler call, copied into the successful TraceLocal.
    /// </summary>
    private string calage = "";

    public int NbPortes { get; private set; }
    public int NbTraits => segs.Count;

    /// <summary>
    /// Profile layers absent from the reading are skipped. Arcs whose radius (in metres) and sweep
    /// fall within door bounds become doors, with their first and last tessellated points as ends;
    /// other arcs add their tessellation as chords.
    /// </summary>
    public Traceur(Lecture lu, ProfilSite profil, double metresParUnite)
    {
        u = metresParUnite;
        foreach (var calque in profil.Bati.Calques)
        {
            if (!lu.Calques.TryGetValue(calque, out var stats)) continue;
            segs.AddRange(stats.SegsHorsPolylignes);
            foreach (var pl in stats.Polylignes) AjouterPolyligne(pl);
            foreach (var arc in stats.Arcs)
            {
                if (arc.Rayon * u >= PorteRayonMin && arc.Rayon * u <= PorteRayonMax
                    && arc.Balayage >= PorteBalayageMin && arc.Balayage <= PorteBalayageMax && arc.Points.Count >= 2)
                {
                    var a = arc.Points[0]; var b = arc.Points[^1];
                    AjouterPorte(arc.Centre, a, b);
                }
                else
                {
                    for (int i = 1; i < arc.Points.Count; i++)
                        segs.Add(new Seg(arc.Points[i - 1].X, arc.Points[i - 1].Y, arc.Points[i].X, arc.Points[i].Y));
                }
            }
            foreach (var h in stats.Hachures)
            {
                // Largeur moyenne d'une hachure : 2 × aire / périmètre.
                if (h.Perimetre > 0 && 2 * h.Aire / h.Perimetre * u > HachureMurLargeurMax) continue;
                foreach (var boucle in h.Boucles)
                    for (int i = 0; i < boucle.Count; i++)
                        segs.Add(new Seg(boucle[i].X, boucle[i].Y, boucle[(i + 1) % boucle.Count].X, boucle[(i + 1) % boucle.Count].Y));
            }
        }
        // Runs only once every layer is read, so a leaf drawn on a different layer from its swing
        // is still removed.
        PoserPortes();
    }

    /// <summary>
    /// Retire les segments portés par le vantail d'une porte (entre le centre et l'une des extrémités
    /// du battement), puis ferme chaque porte par ses deux rayons centre–extrémité.
    /// </summary>
    private void PoserPortes()
    {
        if (portes.Count == 0) return;
        var retenus = new List<Seg>(segs.Count);
        foreach (var s in segs)
        {
            bool enlevee = false;
            var p1 = new Point2d(s.X1, s.Y1); var p2 = new Point2d(s.X2, s.Y2);
            // 0.06 m in drawing units: how close both ends of a segment must be to a door ray for
            // it to count as the leaf.
            double tol = 0.06 / u;
            foreach (var (Centre, A, B, Rayon) in portes)
            {
                double r = 1.02 * Rayon;
                // A cheap box test on the first end, with 2 % slack, runs before the exact
                // distance tests.
                if (Math.Abs(s.X1 - Centre.X) > r || Math.Abs(s.Y1 - Centre.Y) > r) continue;
                if (s.Longueur > 1.05 * Rayon) continue;
                if (Centre.GetDistanceTo(p1) > r || Centre.GetDistanceTo(p2) > r) continue;
                // Both ends must lie near the same ray, centre–A or centre–B. A segment crossing
                // the swing, or leaving the hinge in another direction, is kept.
                if ((Distance(p1, Centre, A) <= tol && Distance(p2, Centre, A) <= tol) || (Distance(p1, Centre, B) <= tol && Distance(p2, Centre, B) <= tol))
                {
                    enlevee = true; break;
                }
            }
            if (!enlevee) retenus.Add(s);
        }
        segs.Clear(); segs.AddRange(retenus);
        // Every index from here on is a door ray, and Caler leaves it out.
        finMurs = segs.Count;
        // Whichever ray lies across the opening blocks the fill.
        foreach (var (Centre, A, B, _) in portes)
        {
            segs.Add(new Seg(Centre.X, Centre.Y, A.X, A.Y));
            segs.Add(new Seg(Centre.X, Centre.Y, B.X, B.Y));
        }
    }

    /// <summary>
    /// t is the projection of p onto ab, clamped to [0, 1]; a zero-length segment gives the
    /// distance to a. Example: a(0,0), b(2,0), p(3,1) gives t = 1.5, clamped to 1, so the distance
    /// is √2.
    /// </summary>
    private static double Distance(Point2d p, Point2d a, Point2d b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double l2 = dx * dx + dy * dy;
        double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
        return p.GetDistanceTo(new Point2d(a.X + t * dx, a.Y + t * dy));
    }

    private void AjouterPorte(Point2d centre, Point2d a, Point2d b)
    {
        // The radius is measured from the centre to a only.
        portes.Add((centre, a, b, centre.GetDistanceTo(a)));
        NbPortes++;
    }

    private void AjouterPolyligne(PolyLue pl)
    {
        int n = pl.Sommets.Count;
        // Battement dessiné en facettes droites.
        if (!pl.Fermee && n >= 4 && pl.Bulges.All(b => Math.Abs(b) < 1e-9) && BattementAFacettes(pl.Sommets, out var centre))
        {
            AjouterPorte(centre, pl.Sommets[0], pl.Sommets[n - 1]);
            return;
        }
        // A closed polyline has one extra edge, from the last vertex back to the first through the
        // modulo.
        int segsPl = pl.Fermee ? n : n - 1;
        for (int i = 0; i < segsPl; i++)
        {
            var a = pl.Sommets[i]; var b = pl.Sommets[(i + 1) % n];
            double bulge = pl.Bulges[i];
            if (Math.Abs(bulge) < 1e-9)
            {
                segs.Add(new Seg(a.X, a.Y, b.X, b.Y));
                continue;
            }
            double corde = a.GetDistanceTo(b);
            if (corde < 1e-12) continue;
            // A bulge is the tangent of a quarter of the included angle, so theta is the sweep.
            // Bulge 1 gives theta = 180°, r = half the chord and h = 0, which puts the centre at
            // the chord's midpoint.
            double theta = 4 * Math.Atan(Math.Abs(bulge));
            double r = corde / (2 * Math.Sin(theta / 2));
            // h is the distance from the chord midpoint to the centre. A 90° swing (bulge ≈ 0.414)
            // on a 1.273 chord gives r = 0.9 and h = 0.636. Beyond 180° the tangent turns negative
            // and moves the centre to the other side.
            double h = (corde / 2) / Math.Tan(theta / 2);
            // centre = milieu + normale unitaire gauche × h × signe(bulge)
            double ux = (b.X - a.X) / corde, uy = (b.Y - a.Y) / corde;
            // A positive bulge runs counter-clockwise, which places the centre on the left of a→b.
            double sign = bulge > 0 ? 1 : -1;
            var c = new Point2d((a.X + b.X) / 2 - uy * h * sign, (a.Y + b.Y) / 2 + ux * h * sign);
            // Arc de porte : pas de segments à découper, on note seulement le battement.
            double balayage = theta * 180 / Math.PI;
            // A door arc adds no segment here; its rays come from PoserPortes.
            if (r * u >= PorteRayonMin && r * u <= PorteRayonMax
                && balayage >= PorteBalayageMin && balayage <= PorteBalayageMax)
            {
                AjouterPorte(c, a, b);
                continue;
            }
            double start = Math.Atan2(a.Y - c.Y, a.X - c.X);
            // One chord per started 10°, with at least two: a 180° arc gives 18 chords and a 15°
            // arc gives 2.
            int pas = Math.Max(2, (int)Math.Ceiling(balayage / 10));
            var prec = a;
            for (int k = 1; k <= pas; k++)
            {
                double ang = start + sign * theta * k / pas;
                // The last point is b itself, so rounding leaves no gap with the next edge.
                var suiv = k == pas ? b : new Point2d(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang));
                segs.Add(new Seg(prec.X, prec.Y, suiv.X, suiv.Y));
                prec = suiv;
            }
        }
    }

    /// <summary>
    /// Battement en facettes : centre du cercle passant par le premier, le sommet du milieu et le
    /// dernier sommet ; tous les sommets doivent être à 3 % du rayon, et le rayon comme le balayage
    /// dans les bornes d'une porte.
    /// </summary>
    private bool BattementAFacettes(List<Point2d> s, out Point2d centre)
    {
        centre = default;
        // The circle passes through the first, middle and last vertices; d is zero when these
        // three points are collinear.
        var a = s[0]; var m = s[s.Count / 2]; var b = s[^1];
        double d = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
        if (Math.Abs(d) < 1e-12) return false;
        double a2 = a.X * a.X + a.Y * a.Y, m2 = m.X * m.X + m.Y * m.Y, b2 = b.X * b.X + b.Y * b.Y;
        centre = new Point2d((a2 * (m.Y - b.Y) + m2 * (b.Y - a.Y) + b2 * (a.Y - m.Y)) / d,
                             (a2 * (b.X - m.X) + m2 * (a.X - b.X) + b2 * (m.X - a.X)) / d);
        double r = centre.GetDistanceTo(a);
        if (r * u < PorteRayonMin || r * u > PorteRayonMax) return false;
        var cc = centre;
        // For r = 0.9 m, every vertex must lie between 0.873 and 0.927 m from the centre.
        if (s.Any(p => Math.Abs(cc.GetDistanceTo(p) - r) > 0.03 * r)) return false;
        // atan2 of the cross and dot products gives the angle between the radii in 0–180°,
        // whatever the winding.
        double balayage = Math.Abs(Math.Atan2((a.X - cc.X) * (b.Y - cc.Y) - (a.Y - cc.Y) * (b.X - cc.X),
                                              (a.X - cc.X) * (b.X - cc.X) + (a.Y - cc.Y) * (b.Y - cc.Y))) * 180 / Math.PI;
        return balayage >= PorteBalayageMin && balayage <= PorteBalayageMax;
    }

    /// <summary>
    /// Cale les droites du local sur les murs existants : chaque droite s'aligne sur le segment de
    /// bâti parallèle le plus proche, puis les sommets sont recalculés aux intersections.
    /// </summary>
    private Polygon Caler(Polygon p)
    {
        // Default outcome, kept when the ring has fewer than three vertices or no wall lies
        // nearby.
        calage = "non";
        var coords = p.ExteriorRing.Coordinates;
        // The ring repeats its first coordinate at the end, so n counts both vertices and edges.
        int n = coords.Length - 1;
        if (n < 3) return p;

        var env = p.EnvelopeInternal;
        double marge = 0.15 / u;
        // Only segments before finMurs are considered, so door rays never pull an edge. A segment
        // must also have a box that meets the room's envelope widened by 0.15 m.
        var bati = segs.Take(finMurs)
            .Where(s => s.Longueur > 1e-9
                && Math.Max(s.X1, s.X2) >= env.MinX - marge && Math.Min(s.X1, s.X2) <= env.MaxX + marge
                && Math.Max(s.Y1, s.Y2) >= env.MinY - marge && Math.Min(s.Y1, s.Y2) <= env.MaxY + marge)
            .ToList();
        if (bati.Count == 0) return p;

        // An edge may move at most 0.1 m, parallel means within 3°, and an edge up to 0.15 m long
        // counts as short.
        double ecartMax = 0.1 / u;
        double cos3 = Math.Cos(3 * Math.PI / 180);
        double courtMax = 0.15 / u;
        var droites = new List<Droite>();
        for (int i = 0; i < n; i++)
        {
            double ax = coords[i].X, ay = coords[i].Y;
            double bx = coords[i + 1].X, by = coords[i + 1].Y;
            double longueur = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            if (longueur < 1e-12) continue;
            double ux = (bx - ax) / longueur, uy = (by - ay) / longueur;
            double px = (ax + bx) / 2, py = (ay + by) / 2;
            // Each line starts as the edge itself, through its midpoint; A and B keep the original
            // ends for the corner guard.
            var d = new Droite { Px = px, Py = py, Dx = ux, Dy = uy, Lg = longueur, Ax = ax, Ay = ay, Bx = bx, By = by };
            double meilleur = double.MaxValue;
            foreach (var s in bati)
            {
                double lgs = s.Longueur;
                double vx = (s.X2 - s.X1) / lgs, vy = (s.Y2 - s.Y1) / lgs;
                if (Math.Abs(ux * vx + uy * vy) < cos3) continue;   // pas parallèle
                // Perpendicular distance from the edge midpoint to the wall's infinite line.
                double ecart = Math.Abs((px - s.X1) * vy - (py - s.Y1) * vx);
                if (ecart > ecartMax || ecart >= meilleur) continue;
                // Recouvrement minimal entre la droite et le segment de mur.
                double tDebut = (s.X1 - ax) * ux + (s.Y1 - ay) * uy;
                double tFin = (s.X2 - ax) * ux + (s.Y2 - ay) * uy;
                // Projected onto the edge from A, the wall must overlap [0, longueur] by 0.30
                // times the shorter length. Example: a 4 m edge on a 10 m wall needs 1.2 m of
                // overlap.
                if (Math.Min(longueur, Math.Max(tDebut, tFin)) - Math.Max(0, Math.Min(tDebut, tFin)) < 0.30 * Math.Min(longueur, lgs)) continue;
                meilleur = ecart;
                d.Px = s.X1; d.Py = s.Y1;
                // The wall direction is flipped when it runs against the edge, so the ring keeps
                // its winding.
                double signe = ux * vx + uy * vy >= 0 ? 1 : -1;
                d.Dx = signe * vx; d.Dy = signe * vy;
                d.Calee = true;
            }
            droites.Add(d);
        }

        // Droites non calées : reprise d'une voisine calée presque parallèle, suppression d'un
        // tronçon court entre deux murs, ou perpendiculaire entre deux murs calés parallèles.
        double sin6 = Math.Sin(6 * Math.PI / 180);
        for (int i = 0; i < droites.Count && droites.Count > 3; i++)
        {
            var d = droites[i];
            // Droite is a struct, so every change must be written back through droites[i].
            var prec = DroitePrecedente(i, droites);
            var suiv = DroiteSuivante(i, droites);
            if (d.Calee) continue;
            if (d.Lg > courtMax)
            {
                double ecartVoisine = ecartMax;
                Droite? voisine = null;
                foreach (int decalage in new[] { -1, 1, -2, 2 })
                {
                    // With fewer than five lines, the offsets ±2 would wrap round onto the
                    // opposite line.
                    if (droites.Count < 5 && Math.Abs(decalage) == 2) continue;
                    var v = droites[((i + decalage) % droites.Count + droites.Count) % droites.Count];
                    // Only a snapped neighbour that is within 6° and less than 0.1 m away can lend
                    // its line.
                    if (!v.Calee || Math.Abs(d.Dx * v.Dy - d.Dy * v.Dx) >= sin6) continue;
                    double ecart = Math.Abs((d.Px - v.Px) * v.Dy - (d.Py - v.Py) * v.Dx);
                    if (ecart < ecartVoisine) { ecartVoisine = ecart; voisine = v; }
                }
                if (voisine is Droite vc)
                {
                    d.Px = vc.Px; d.Py = vc.Py; d.Dx = vc.Dx; d.Dy = vc.Dy;
                    droites[i] = d;
                    continue;
                }
            }
            if (!prec.Calee || !suiv.Calee) continue;
            double sinus = Math.Abs(prec.Dx * suiv.Dy - prec.Dy * suiv.Dx);
            // A sine above 0.2 (about 11.5°) means the two walls meet at a corner. A piece shorter
            // than 0.15 m between them is dropped, and the corner comes from their intersection
            // instead.
            if (sinus > 0.2 && d.Lg < courtMax) { droites.RemoveAt(i); i--; continue; }
            // From here on the neighbours are parallel, so the edge is a step between two parallel
            // walls.
            if (sinus >= 0.05) continue;
            // A piece at least 0.45 m long that lies more than 10° off perpendicular to prec keeps
            // its own direction.
            if (d.Lg >= 3 * courtMax && Math.Abs(d.Dx * prec.Dx + d.Dy * prec.Dy) > Math.Sin(10 * Math.PI / 180))
                continue;     // assez longue et non perpendiculaire : direction propre gardée
            // The edge turns perpendicular to prec; hauteur is the gap between the two walls
            // measured along that normal.
            double pnx = -prec.Dy, pny = prec.Dx;
            double finPrec = prec.Px * pnx + prec.Py * pny;
            double finSuiv = suiv.Px * pnx + suiv.Py * pny;
            double hauteur = Math.Abs(finSuiv - finPrec);
            double ligneDe = d.Px * prec.Dx + d.Py * prec.Dy;
            double meilleur = double.MaxValue;
            d.Dx = pnx; d.Dy = pny;
            if (hauteur <= 1e-9) { droites[i] = d; continue; }
            foreach (var s in bati)
            {
                double lgs = s.Longueur;
                double vx = (s.X2 - s.X1) / lgs, vy = (s.Y2 - s.Y1) / lgs;
                if (Math.Abs(vx * pnx + vy * pny) < cos3) continue;
                double dehors = Math.Abs(s.X1 * prec.Dx + s.Y1 * prec.Dy - ligneDe);
                // The search looks for a perpendicular jamb wall whose start lies within half the
                // edge plus 0.1 m of the edge's point, measured along prec; the nearest one wins.
                if (dehors > d.Lg / 2 + ecartMax || dehors >= meilleur) continue;
                double au1 = s.X1 * pnx + s.Y1 * pny, au2 = s.X2 * pnx + s.Y2 * pny;
                // The wall must cover half the gap: for walls 2 m apart, at least 1 m of it must
                // lie between them.
                if (Math.Min(Math.Max(au1, au2), Math.Max(finPrec, finSuiv))
                    - Math.Max(Math.Min(au1, au2), Math.Min(finPrec, finSuiv)) < 0.5 * hauteur) continue;
                meilleur = dehors;
                d.Px = s.X1; d.Py = s.Y1;
                d.Calee = true;
            }
            // If no wall fits, the edge keeps its point, turned perpendicular, and stays
            // unsnapped.
            droites[i] = d;
        }

        // Recollement des droites consécutives colinéaires.
        for (int i = 0; i < droites.Count && droites.Count > 3; i++)
        {
            var d = droites[i];
            var suiv = droites[(i + 1) % droites.Count];
            // Two lines merge when they share a direction and the next line's point lies on this
            // line, to within 1e-6 m.
            if (Math.Abs(d.Dx * suiv.Dy - d.Dy * suiv.Dx) >= 1e-6
                || Math.Abs((suiv.Px - d.Px) * d.Dy - (suiv.Py - d.Py) * d.Dx) >= 1e-6 / u) continue;
            int j = (i + 1) % droites.Count;
            // The merged line keeps this line's geometry and takes the next line's original end.
            d.Bx = suiv.Bx; d.By = suiv.By;
            droites[i] = d;
            droites.RemoveAt(j);
            // Removing index 0 shifts the list under i, which calls for an extra step back.
            if (j < i) i--;
            i--;   // la droite issue du recollement repasse dans le même filtre
        }
        if (droites.Count < 3) return p;

        // Sommets = intersections des droites consécutives, avec garde-fou
        var lissees = new List<Coordinate>();
        // Resolves to 0.25 m: the farthest a corner may move from where the original edges met.
        double tolSommet = Math.Max(2 * ecartMax, 0.25 / u);
        for (int i = 0; i < droites.Count; i++)
        {
            var pred = DroitePrecedente(i, droites);
            var cur = droites[i];
            // The midpoint between the previous line's original end and this line's original
            // start; the two coincide unless a line was removed or merged in between.
            double mx = (pred.Bx + cur.Ax) / 2, my = (pred.By + cur.Ay) / 2;   // milieu de la paire
            double det = pred.Dx * cur.Dy - pred.Dy * cur.Dx;
            if (Math.Abs(det) > 1e-9)
            {
                // t places pred.P + t·pred.D on cur's line; det is the sine of the angle between
                // the two directions.
                double t = ((cur.Px - pred.Px) * cur.Dy - (cur.Py - pred.Py) * cur.Dx) / det;
                double sx = pred.Px + t * pred.Dx, sy = pred.Py + t * pred.Dy;
                if (Math.Sqrt((sx - mx) * (sx - mx) + (sy - my) * (sy - my)) <= tolSommet)
                {
                    lissees.Add(new Coordinate(sx, sy));
                    continue;
                }
            }
            // Angle presque plat ou intersection trop éloignée : deux sommets
            double t1 = (mx - pred.Px) * pred.Dx + (my - pred.Py) * pred.Dy;
            double t2 = (mx - cur.Px) * cur.Dx + (my - cur.Py) * cur.Dy;
            lissees.Add(new Coordinate(pred.Px + t1 * pred.Dx, pred.Py + t1 * pred.Dy));
            lissees.Add(new Coordinate(cur.Px + t2 * cur.Dx, cur.Py + t2 * cur.Dy));
        }
        // NetTopologySuite needs a closed ring.
        lissees.Add(lissees[0].Copy());

        // Snapped lines over total lines, e.g. "5/6", carried into every outcome.
        string note = $"{droites.Count(d => d.Calee)}/{droites.Count}";
        try
        {
            Geometry g = gf.CreatePolygon(lissees.ToArray());
            if (!g.IsValid)
            {
                g = NetTopologySuite.Geometries.Utilities.GeometryFixer.Fix(g);
                // Repair may split the ring; only the largest piece is kept.
                if (g is MultiPolygon mp) g = mp.Geometries.OrderByDescending(x => x.Area).First();
                if (g is not Polygon || !g.IsValid) { calage = "abandon_invalide_" + note; return p; }
                note = "repare_" + note;
            }
            // Garde-fou : le calage ne doit pas changer la surface de plus de 15 %
            // (5 % après réparation)
            if (Math.Abs(g.Area - p.Area) > (note.StartsWith("repare") ? 0.05 : 0.15) * p.Area)
            { calage = "abandon_surface_" + note; return p; }
            calage = note;
            // Holes are dropped; only the exterior ring is kept.
            return gf.CreatePolygon((LinearRing)((Polygon)g).ExteriorRing);
        }
        catch (Exception)
        {
            calage = "abandon_erreur_" + note;
            return p;
        }
    }

    private static Droite DroitePrecedente(int i, List<Droite> droites) => droites[(i - 1 + droites.Count) % droites.Count];

    private static Droite DroiteSuivante(int i, List<Droite> droites) => droites[(i + 1) % droites.Count];

    /// <summary>
    /// The first pass covers 80 m with 2.5 cm cells. A retry over 200 m with 5 cm cells runs only
    /// on a leak, which is recognised by the start of its message, so changing that text stops the
    /// retry.
    /// </summary>
    public TraceLocal Tracer(Point2d clic)
    {
        var res = Tracer(clic, Zone, Pas);
        // Local non fermé : nouvel essai sur une zone plus large, au pas plus grossier.
        return res.Contour == null && res.Echec.StartsWith("le local n'est pas fermé")
            ? Tracer(clic, ZoneReprise, PasReprise) : res;
    }

    private TraceLocal Tracer(Point2d clic, double zone, double pasM)
    {
        double pas = pasM / u;
        // 3200 cells a side on the first pass, about ten million in all; 4000 cells a side on the
        // retry.
        int n = (int)Math.Ceiling(2 * zone / pasM);
        // The click sits near the middle cell, so ic and jc always fall inside the grid.
        double x0 = clic.X - n * pas / 2, y0 = clic.Y - n * pas / 2;
        var mur = new bool[n * n];

        // Rastérisation des murs, épaissis de demiMur cellules
        int demiMur = Math.Max(1, (int)Math.Round(DemiEpaisseurMur / pasM));
        double xMax = x0 + n * pas, yMax = y0 + n * pas;
        foreach (var s in segs)
        {
            if (Math.Max(s.X1, s.X2) < x0 || Math.Min(s.X1, s.X2) > xMax || Math.Max(s.Y1, s.Y2) < y0 || Math.Min(s.Y1, s.Y2) > yMax)
                continue;
            // Sampling every half cell lets consecutive stamps overlap, so a diagonal wall leaves
            // no gap.
            int etapes = Math.Max(1, (int)Math.Ceiling(s.Longueur / (pas / 2)));
            for (int k = 0; k <= etapes; k++)
            {
                double f = (double)k / etapes;
                int ci = (int)Math.Floor((s.X1 + f * (s.X2 - s.X1) - x0) / pas);
                int cj = (int)Math.Floor((s.Y1 + f * (s.Y2 - s.Y1) - y0) / pas);
                for (int di = -demiMur; di <= demiMur; di++)
                    for (int dj = -demiMur; dj <= demiMur; dj++)
                    {
                        int i = ci + di, j = cj + dj;
                        // For demiMur 2 the stamp is offsets with di² + dj² ≤ 5: a 5 × 5 square
                        // minus its four corners.
                        if (i >= 0 && i < n && j >= 0 && j < n && di * di + dj * dj <= demiMur * demiMur + 1)
                            mur[j * n + i] = true;
                    }
            }
        }

        int ic = (int)Math.Floor((clic.X - x0) / pas), jc = (int)Math.Floor((clic.Y - y0) / pas);
        if (mur[jc * n + ic])
            return new TraceLocal { Echec = "le point est sur un mur : cliquer à l'intérieur du local" };

        // Remplissage depuis le clic ; atteindre le bord de la grille signale une fuite
        var libre = new bool[n * n];
        var file = new Queue<int>();
        file.Enqueue(jc * n + ic); libre[jc * n + ic] = true;
        bool fuite = false;
        while (file.Count > 0)
        {
            int c = file.Dequeue();
            int i = c % n, j = c / n;
            // A border cell is never expanded, which keeps c ± 1 and c ± n inside the array.
            if (i == 0 || j == 0 || i == n - 1 || j == n - 1) { fuite = true; break; }
            // With four neighbours, wall stamps touching only diagonally still block the fill.
            int[] voisins = { c - 1, c + 1, c - n, c + n };
            foreach (var v in voisins)
                if (!mur[v] && !libre[v]) { libre[v] = true; file.Enqueue(v); }
        }
        if (fuite)
            return new TraceLocal { Echec = $"le local n'est pas fermé à moins de {zone:0} m : une porte ou une ouverture n'est pas fermée (porte sans battement, baie libre). Fermer l'ouverture par un trait sur un calque du bâti, puis recliquer." };

        // Fusion horizontale des cellules libres en rectangles, puis union
        var rects = new List<Geometry>();
        for (int j = 0; j < n; j++)
        {
            int debut = -1;
            // i runs up to n so that a run reaching the right edge is also closed.
            for (int i = 0; i <= n; i++)
            {
                bool lib = i < n && libre[j * n + i];
                if (lib && debut < 0) debut = i;
                else if (!lib && debut >= 0)
                {
                    // Envelope takes x1, x2, y1, y2, here in drawing units.
                    rects.Add(gf.ToGeometry(new Envelope(x0 + debut * pas, x0 + i * pas, y0 + j * pas, y0 + (j + 1) * pas)));
                    debut = -1;
                }
            }
        }
        Geometry geo = CascadedPolygonUnion.Union(rects);
        if (geo is MultiPolygon mp) geo = mp.Geometries.OrderByDescending(g => g.Area).First();
        if (geo is not Polygon poly) return new TraceLocal { Echec = "forme de local non reconnue" };

        // Gonflement d'une demi-épaisseur de mur —
        // join MITRE pour ne pas arrondir les angles
        var opts = new BufferParameters { QuadrantSegments = 2, JoinStyle = JoinStyle.Mitre, MitreLimit = 4 };
        // The fill stops at the outer edge of the stamps; growing by demiMur + 0.5 cells (0.0625 m
        // on the first pass) brings the outline back towards the drawn wall line. Mitre joins keep
        // the corners square.
        Geometry enveloppe = BufferOp.Buffer(gf.CreatePolygon((LinearRing)poly.ExteriorRing), (demiMur + 0.5) * pas, opts);
        if (enveloppe is MultiPolygon mpGonfle) enveloppe = mpGonfle.Geometries.OrderByDescending(g => g.Area).First();
        if (enveloppe is not Polygon gonfle) return new TraceLocal { Echec = "forme de local non reconnue" };

        // A tolerance of one cell removes the staircase left by the grid.
        var simplifie = (Polygon)DouglasPeuckerSimplifier.Simplify(gf.CreatePolygon((LinearRing)gonfle.ExteriorRing), pas);
        // Calage du contour sur le bâti
        simplifie = Caler(simplifie);
        // Converts squared drawing units to m².
        double aire = simplifie.Area * u * u;
        if (aire < AireMin)
            return new TraceLocal { Echec = $"surface trop petite ({aire:0.##} m²) : gaine, marche d'escalier ou vide de mur ? Cliquer ailleurs dans le local." };
        if (aire > AireMax)
            return new TraceLocal { Echec = $"surface trop grande ({aire:0} m²) : le local fuit probablement par une ouverture" };

        var coords = simplifie.ExteriorRing.Coordinates.Select(p => new Point2d(p.X, p.Y)).ToList();
        // Drops the closing duplicate vertex.
        if (coords.Count > 1 && coords[0].GetDistanceTo(coords[^1]) < 1e-9) coords.RemoveAt(coords.Count - 1);
        return new TraceLocal { Contour = coords, AireM2 = aire, Calage = calage };
    }

    /// <summary>
    /// A line through (Px, Py) with unit direction (Dx, Dy); Lg, A and B keep the original edge,
    /// and Calee marks a line sitting on a wall.
    /// </summary>
    private struct Droite
    {
        public double Px;
        public double Py;
        public double Dx;
        public double Dy;
        public double Lg;
        public double Ax;
        public double Ay;
        public double Bx;
        public double By;
        public bool Calee;
    }
}
