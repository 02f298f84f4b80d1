/*
 * Stand-in for AutoCAD (the host program): the Autodesk.AutoCAD.Geometry types the plug-in uses.
 * Matrix3d holds a plane affine transform (scale, rotation, translation), which is all that block
 * references need here.
 */
namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
    public bool IsEqualTo(Point2d p) => GetDistanceTo(p) <= 1e-10;
    public override string ToString() => $"({X},{Y})";
}

public readonly struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static readonly Point3d Origin = new(0, 0, 0);
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public double DistanceTo(Point3d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y) + (p.Z - Z) * (p.Z - Z));
    public Point3d TransformBy(Matrix3d m) => m.Appliquer(this);
    public override string ToString() => $"({X},{Y},{Z})";
}

public readonly struct Scale3d
{
    public Scale3d(double facteur) : this(facteur, facteur, facteur) { }
    public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

/// <summary>Transformation affine du plan : x' = A x + B y + C, y' = D x + E y + F.</summary>
public readonly struct Matrix3d
{
    internal readonly double A, B, C, D, E, F;
    internal Matrix3d(double a, double b, double c, double d, double e, double f) { A = a; B = b; C = c; D = d; E = e; F = f; }
    public static Matrix3d Identity => new(1, 0, 0, 0, 1, 0);
    /// <summary>Échelle, puis rotation, puis translation : la transformation d'une insertion de bloc.</summary>
    internal static Matrix3d Insertion(Point3d position, Scale3d echelle, double rotation, Point3d origine)
    {
        double c = Math.Cos(rotation), s = Math.Sin(rotation);
        double a = c * echelle.X, b = -s * echelle.Y, d = s * echelle.X, e = c * echelle.Y;
        return new(a, b, position.X - a * origine.X - b * origine.Y, d, e, position.Y - d * origine.X - e * origine.Y);
    }
    internal Point3d Appliquer(Point3d p) => new(A * p.X + B * p.Y + C, D * p.X + E * p.Y + F, p.Z);
    internal Point2d Appliquer(Point2d p) => new(A * p.X + B * p.Y + C, D * p.X + E * p.Y + F);
    /// <summary>Facteur d'échelle moyen (pour les rayons et hauteurs de texte).</summary>
    internal double Echelle => Math.Sqrt(Math.Abs(A * E - B * D));
    /// <summary>Angle dont tourne l'axe des X.</summary>
    internal double Angle => Math.Atan2(D, A);
    /// <summary>Vrai quand la transformation retourne le plan (miroir).</summary>
    internal bool Miroir => A * E - B * D < 0;
}

public readonly struct Interval
{
    public Interval(double bas, double haut) { LowerBound = bas; UpperBound = haut; }
    public double LowerBound { get; }
    public double UpperBound { get; }
}

public abstract class Curve2d
{
    public abstract Interval GetInterval();
    public abstract Point2d EvaluatePoint(double parametre);
    /// <summary>n points régulièrement espacés en paramètre, extrémités comprises.</summary>
    public Point2d[] GetSamplePoints(int n)
    {
        var it = GetInterval();
        n = Math.Max(2, n);
        return Enumerable.Range(0, n).Select(i => EvaluatePoint(it.LowerBound + (it.UpperBound - it.LowerBound) * i / (n - 1))).ToArray();
    }
}

public sealed class LineSegment2d : Curve2d
{
    public LineSegment2d(Point2d debut, Point2d fin) { StartPoint = debut; EndPoint = fin; }
    public Point2d StartPoint { get; }
    public Point2d EndPoint { get; }
    public override Interval GetInterval() => new(0, StartPoint.GetDistanceTo(EndPoint));
    public override Point2d EvaluatePoint(double t)
    {
        double l = StartPoint.GetDistanceTo(EndPoint), f = l == 0 ? 0 : t / l;
        return new(StartPoint.X + (EndPoint.X - StartPoint.X) * f, StartPoint.Y + (EndPoint.Y - StartPoint.Y) * f);
    }
}

/// <summary>Arc de cercle d'un contour de hachure, paramétré par l'angle (radians, sens trigonométrique).</summary>
public sealed class CircularArc2d : Curve2d
{
    public CircularArc2d(Point2d centre, double rayon, double debut, double fin)
    {
        Center = centre; Radius = rayon; debutAngle = debut;
        finAngle = fin < debut ? fin + 2 * Math.PI : fin;
    }
    private readonly double debutAngle, finAngle;
    public Point2d Center { get; }
    public double Radius { get; }
    public override Interval GetInterval() => new(debutAngle, finAngle);
    public override Point2d EvaluatePoint(double a) => new(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
}
