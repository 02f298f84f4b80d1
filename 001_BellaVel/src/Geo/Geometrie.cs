/*
 * Static plane-geometry helpers with no shared state: one turns a profile unit string or the
 * drawing's Insunits into a factor to metres, one flattens a curve into a list of XY points, and
 * three treat such a list as a closed polygon. Points repeats the first vertex at the end of
 * closed polylines. The polygon routines also wrap from the last vertex back to the first, so that
 * repeated point only adds a zero-length edge. An empty list, which Points returns for unsupported
 * curves or API errors, gives area 0, a centre at the origin and never contains a point.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BellaVel.Geo
{
    /// <summary>Routines géométriques des outils BellaVel.</summary>
    public static class Geometrie
    {
        /// <summary>Facteur pour ramener une longueur de dessin en mètres : unité du profil si elle est connue,
        /// sinon Insunits du plan. Retourne 1.0 lorsque l'unité est inconnue.</summary>
        public static double MetresParUnite(Database db, string uniteProfil)
        {
            // A null unit is treated as empty and the text is trimmed and lowercased, so " MM "
            // matches "mm"; for example "cm" gives 0.01, turning 250 drawing units into 2.5 m.
            switch ((uniteProfil ?? "").Trim().ToLowerInvariant())
            {
                case "m": return 1.0;
                case "cm": return 0.01;
                case "mm": return 0.001;
                case "in": return 0.0254;
                case "ft": return 0.3048;
            }
            // Only reached when the profile unit is empty or unrecognised; metres, unitless and
            // every other Insunits value fall to the default of 1.0.
            switch (db.Insunits)
            {
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                default: return 1.0;
            }
        }

        /// <summary>Points d'une courbe dans son plan XY. Les polylignes donnent chaque sommet, avec sept points
        /// intermédiaires sur les segments en arc; les polylignes 2D/3D sont prises à chaque paramètre entier;
        /// arcs, cercles, ellipses et splines reçoivent 24 segments de StartParam à EndParam.
        /// </summary>
        public static List<Point2d> Points(Curve c)
        {
            List<Point2d> poly = new List<Point2d>();
            try
            {
                if (c is Line l) { poly.Add(P(l.StartPoint)); poly.Add(P(l.EndPoint)); }
                else if (c is Polyline pl)
                {
                    int n = pl.NumberOfVertices;
                    // A closed polyline has n segments including the one back to vertex 0, an open
                    // one has n - 1.
                    int last = pl.Closed ? n : n - 1;
                    for (int i = 0; i < last; i++)
                    {
                        poly.Add(pl.GetPoint2dAt(i));
                        // A non-zero bulge marks an arc segment; parameters i + 1/8 to i + 7/8 lie
                        // on that arc.
                        if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9)
                            for (int k = 1; k < 8; k++) poly.Add(P(pl.GetPointAtParameter(i + k / 8.0)));
                    }
                    // Closes the list on the first vertex for closed polylines, so a closed square
                    // with four straight segments yields five points.
                    poly.Add(pl.Closed ? pl.GetPoint2dAt(0) : pl.GetPoint2dAt(n - 1));
                }
                else if (c is Polyline2d || c is Polyline3d)
                    for (int i = 0; i <= (int)Math.Round(c.EndParam); i++) poly.Add(P(c.GetPointAtParameter(i)));
                else if (c is Arc || c is Circle || c is Ellipse || c is Spline)
                    for (int i = 0; i <= 24; i++) poly.Add(P(c.GetPointAtParameter(
                        c.StartParam + (c.EndParam - c.StartParam) * i / 24.0)));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { poly.Clear(); }
            return poly;
        }

        /// <summary>Aire positive d'un polygone par la formule des lacets.</summary>
        public static double Aire(IList<Point2d> poly)
        {
            double a = 0;
            // j trails i by one and starts at the last index, so the closing edge is included.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                a += poly[j].X * poly[i].Y - poly[i].X * poly[j].Y;
            }
            // The sum is twice the signed area, and Abs makes the winding direction irrelevant;
            // the unit square (0,0),(1,0),(1,1),(0,1) sums to 2 and gives 1.
            return Math.Abs(a) / 2.0;
        }

        /// <summary>Centroïde du polygone, qui retombe sur la moyenne des sommets pour un polygone de surface nulle.</summary>
        public static Point2d Centre(IList<Point2d> poly)
        {
            double a = 0, cx = 0, cy = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                // The same cross terms as Aire, so a ends as twice the signed area.
                double cross = poly[j].X * poly[i].Y - poly[i].X * poly[j].Y;
                a += cross;
                cx += (poly[j].X + poly[i].X) * cross;
                cy += (poly[j].Y + poly[i].Y) * cross;
            }
            // A degenerate polygon would divide by zero below, so the vertex mean is used; Max(1,
            // Count) makes an empty list return the origin.
            if (Math.Abs(a) < 1e-12)
            {
                double sx = 0, sy = 0;
                foreach (Point2d p in poly) { sx += p.X; sy += p.Y; }
                return new Point2d(sx / Math.Max(1, poly.Count), sy / Math.Max(1, poly.Count));
            }
            // Dividing by 3a equals dividing by 6 times the signed area, and the sign cancels; for
            // the unit square cx = 3 and a = 2, giving (0.5, 0.5).
            return new Point2d(cx / (3 * a), cy / (3 * a));
        }

        /// <summary>Vrai lorsque le point est dedans selon la parité des croisements d'une demi-droite horizontale vers la droite.</summary>
        public static bool Contient(IList<Point2d> poly, Point2d p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                // The edge is kept only if its ends lie on opposite sides of the horizontal line
                // through p; this skips horizontal edges, so the division below never has a zero
                // denominator.
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y))
                {
                    // X where the edge crosses that horizontal line; each crossing to the right of
                    // p flips the parity.
                    double x = (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X;
                    if (p.X < x) inside = !inside;
                }
            }
            return inside;
        }

        private static Point2d P(Point3d p) { return new Point2d(p.X, p.Y); }
    }
}
