/*
 * Stand-in for AutoCAD (the host program): entities with real plane geometry. Curves follow
 * AutoCAD's parameters (Line 0..length, Arc start..end angle, Circle 0..2π, Polyline 0..number of
 * segments, a bulge making a segment an arc), extents are computed from the geometry, and a block
 * reference explodes into transformed copies of its block's entities.
 */
using System.Collections;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Each entity gives plane points (Points) that serve for extents, picking and window selection,
/// and a transformed copy (Transformer) that serves for Explode. A block reference builds both from
/// its definition's entities through BlockTransform, and adds its own attributes' points when it is
/// in a database.
/// </summary>
public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight, BaseLeft, BaseCenter, BaseRight }

public readonly struct Extents3d
{
    public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
    public Point3d MinPoint { get; }
    public Point3d MaxPoint { get; }
}

public abstract class Entity : DBObject
{
    internal string calque = "0";
    /// <summary>
    /// Any name is accepted here, even one missing from the layer table, whereas AutoCAD rejects an
    /// unknown layer name for an entity in a database.
    /// </summary>
    public string Layer { get => calque; set { Modifier(); calque = value; } }
    public ObjectId LayerId
    {
        get => Db == null ? ObjectId.Null : ((LayerTable)Db.Objet(Db.Calques_)).Chercher(calque)?.ObjectId ?? ObjectId.Null;
        set { Modifier(); calque = ((LayerTableRecord)value.Db.Objet(value.H)).Name; }
    }
    public void SetDatabaseDefaults(Database db) => calque = ((SymbolTableRecord)db.Objet(db.CalqueCourant)).Name;

    /// <summary>Points qui bornent l'entité (sommets, échantillons d'arcs).</summary>
    internal abstract IEnumerable<Point2d> Points();
    /// <summary>Copie hors base de l'entité transformée (pour Explode).</summary>
    internal abstract Entity Transformer(Matrix3d m);

    public virtual Extents3d GeometricExtents
    {
        get
        {
            var pts = Points().ToList();
            if (pts.Count == 0) throw new Runtime.Exception("eInvalidExtents");
            return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), 0), new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), 0));
        }
    }

    /// <summary>
    /// Throws for every class but BlockReference in this stub, whereas AutoCAD also explodes
    /// polylines, hatches, multiline text and other entities into simpler ones.
    /// </summary>
    public virtual void Explode(DBObjectCollection sortie) => throw new Runtime.Exception("eNotApplicable");

    protected T Copier<T>(T e) where T : Entity { e.calque = calque; return e; }
}

public abstract class Curve : Entity
{
    public virtual double StartParam => throw new Runtime.Exception("eNotApplicable");
    public virtual double EndParam => throw new Runtime.Exception("eNotApplicable");
    public virtual Point3d GetPointAtParameter(double t) => throw new Runtime.Exception("eNotApplicable");
    internal override IEnumerable<Point2d> Points()
    {
        double a = StartParam, b = EndParam;
        // Extents of curves come from these 33 samples, so an arc's box can fall slightly short of
        // the exact one AutoCAD gives.
        for (int i = 0; i <= 32; i++) { var p = GetPointAtParameter(a + (b - a) * i / 32); yield return new Point2d(p.X, p.Y); }
    }
    internal static Point2d P(Point3d p) => new(p.X, p.Y);
    internal static Point3d P3(Point2d p) => new(p.X, p.Y, 0);
}

public sealed class Line : Curve
{
    public Line() { }
    public Line(Point3d debut, Point3d fin) { StartPoint = debut; EndPoint = fin; }
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }
    public override double StartParam => 0;
    public override double EndParam => StartPoint.DistanceTo(EndPoint);
    public override Point3d GetPointAtParameter(double t)
    {
        double f = EndParam == 0 ? 0 : t / EndParam;
        return new(StartPoint.X + (EndPoint.X - StartPoint.X) * f, StartPoint.Y + (EndPoint.Y - StartPoint.Y) * f, 0);
    }
    internal override IEnumerable<Point2d> Points() => new[] { P(StartPoint), P(EndPoint) };
    internal override Entity Transformer(Matrix3d m) => Copier(new Line(m.Appliquer(StartPoint), m.Appliquer(EndPoint)));
}

public sealed class Arc : Curve
{
    public Arc() { }
    public Arc(Point3d centre, double rayon, double debut, double fin) { Center = centre; Radius = rayon; StartAngle = debut; EndAngle = fin; }
    private double debut, fin;
    public Point3d Center { get; set; }
    public double Radius { get; set; }
    /// <summary>Angles en radians, ramenés dans [0, 2π) comme dans AutoCAD.</summary>
    public double StartAngle { get => debut; set => debut = Angle(value); }
    public double EndAngle { get => fin; set => fin = Angle(value); }
    internal static double Angle(double a) => (a % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
    public override double StartParam => debut;
    public override double EndParam => fin <= debut ? fin + 2 * Math.PI : fin;
    public override Point3d GetPointAtParameter(double t) => new(Center.X + Radius * Math.Cos(t), Center.Y + Radius * Math.Sin(t), 0);
    internal override Entity Transformer(Matrix3d m)
    {
        double a = m.Angle;
        // Un miroir inverse le sens de parcours : les extrémités échangent leur rôle.
        return m.Miroir
            ? Copier(new Arc(m.Appliquer(Center), Radius * m.Echelle, Math.PI - fin + a, Math.PI - debut + a))
            : Copier(new Arc(m.Appliquer(Center), Radius * m.Echelle, debut + a, fin + a));
    }
}

public sealed class Circle : Curve
{
    public Circle() { }
    public Circle(Point3d centre, double rayon) { Center = centre; Radius = rayon; }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
    public override double StartParam => 0;
    public override double EndParam => 2 * Math.PI;
    public override Point3d GetPointAtParameter(double t) => new(Center.X + Radius * Math.Cos(t), Center.Y + Radius * Math.Sin(t), 0);
    internal override Entity Transformer(Matrix3d m) => Copier(new Circle(m.Appliquer(Center), Radius * m.Echelle));
}

/// <summary>Polyligne légère (LWPOLYLINE) : sommets 2D et bulges (tan du quart de l'angle de l'arc).</summary>
public sealed class Polyline : Curve
{
    internal List<Point2d> sommets = new();
    internal List<double> bulges = new();
    public bool Closed { get; set; }
    public int NumberOfVertices => sommets.Count;
    /// <summary>
    /// Both widths are ignored and not stored, unlike AutoCAD, which keeps a start and end width
    /// for each vertex.
    /// </summary>
    public void AddVertexAt(int i, Point2d p, double bulge, double largeurDebut, double largeurFin)
    {
        sommets.Insert(i, p); bulges.Insert(i, bulge);
    }
    public Point2d GetPoint2dAt(int i) => sommets[i];
    public double GetBulgeAt(int i) => bulges[i];
    public override double StartParam => 0;
    public override double EndParam => Closed ? sommets.Count : Math.Max(0, sommets.Count - 1);
    public override Point3d GetPointAtParameter(double t)
    {
        int n = sommets.Count;
        if (n == 0 || t < 0 || t > EndParam + 1e-9) throw new Runtime.Exception("eInvalidInput");
        int i = Math.Min((int)Math.Floor(t), Math.Max(0, (int)EndParam - 1));
        return P3(Segment(sommets[i], sommets[(i + 1) % n], n == 1 ? 0 : bulges[i], t - i));
    }
    /// <summary>Point à la fraction f d'un segment droit ou en arc (bulge).</summary>
    internal static Point2d Segment(Point2d a, Point2d b, double bulge, double f)
    {
        if (Math.Abs(bulge) < 1e-12) return new(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
        double d = a.GetDistanceTo(b), theta = 4 * Math.Atan(bulge);
        double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2, k = (1 - bulge * bulge) / (4 * bulge);
        // Le centre est sur la médiatrice, à gauche de la corde pour un bulge positif.
        double cx = mx - (b.Y - a.Y) * k, cy = my + (b.X - a.X) * k;
        double r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy)), ang = Math.Atan2(a.Y - cy, a.X - cx) + theta * f;
        return d == 0 ? a : new(cx + r * Math.Cos(ang), cy + r * Math.Sin(ang));
    }
    internal override IEnumerable<Point2d> Points()
    {
        for (int i = 0; i < sommets.Count; i++)
        {
            yield return sommets[i];
            if (Math.Abs(bulges[i]) > 1e-12 && (Closed || i < sommets.Count - 1))
                for (int k = 1; k < 8; k++) yield return Segment(sommets[i], sommets[(i + 1) % sommets.Count], bulges[i], k / 8.0);
        }
    }
    internal override Entity Transformer(Matrix3d m)
    {
        var p = Copier(new Polyline { Closed = Closed });
        p.sommets = sommets.Select(m.Appliquer).ToList();
        p.bulges = bulges.Select(b => m.Miroir ? -b : b).ToList();
        return p;
    }
}

/// <summary>Polyligne 2D « lourde » (POLYLINE) : sommets droits, paramètre entier à chaque sommet.</summary>
public sealed class Polyline2d : Curve
{
    internal List<Point2d> sommets = new();
    public bool Closed { get; set; }
    public override double StartParam => 0;
    public override double EndParam => Closed ? sommets.Count : Math.Max(0, sommets.Count - 1);
    public override Point3d GetPointAtParameter(double t)
    {
        if (sommets.Count == 0 || t < 0 || t > EndParam + 1e-9) throw new Runtime.Exception("eInvalidInput");
        int i = Math.Min((int)Math.Floor(t), Math.Max(0, (int)EndParam - 1));
        return P3(Polyline.Segment(sommets[i], sommets[(i + 1) % sommets.Count], 0, t - i));
    }
    internal override IEnumerable<Point2d> Points() => sommets;
    internal override Entity Transformer(Matrix3d m) => Copier(new Polyline2d { Closed = Closed, sommets = sommets.Select(m.Appliquer).ToList() });
}

public class DBText : Entity
{
    public Point3d Position { get; set; }
    public Point3d AlignmentPoint { get; set; }
    public double Height { get; set; } = 0.2;
    public double Rotation { get; set; }
    public string TextString { get; set; } = "";
    public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
    public bool IsDefaultAlignment => Justify == AttachmentPoint.BaseLeft;
    /// <summary>Un texte justifié autrement qu'à gauche est placé par son point d'alignement.</summary>
    public void AdjustAlignment(Database db) { if (!IsDefaultAlignment) Position = AlignmentPoint; }
    /// <summary>
    /// Rotation and the text style's font are ignored in this box, whereas AutoCAD's extents follow
    /// the rotated glyphs.
    /// </summary>
    internal override IEnumerable<Point2d> Points() => Cadre(Position, AlignmentPoint, Justify, TextString, Height);
    /// <summary>Boîte approchée d'un texte : 0,8 × hauteur par caractère, sur une ligne.</summary>
    internal static IEnumerable<Point2d> Cadre(Point3d position, Point3d alignement, AttachmentPoint j, string texte, double h)
    {
        double l = 0.8 * h * Math.Max(1, (texte ?? "").Length);
        double x = position.X, y = position.Y;
        if (j != AttachmentPoint.BaseLeft && j != AttachmentPoint.TopLeft && j != AttachmentPoint.MiddleLeft && j != AttachmentPoint.BottomLeft)
        {
            x = alignement.X - l / 2; y = alignement.Y - h / 2;
        }
        return new[] { new Point2d(x, y), new Point2d(x + l, y + h) };
    }
    protected T CopierTexte<T>(T t, Matrix3d m) where T : DBText
    {
        t.Position = m.Appliquer(Position); t.AlignmentPoint = m.Appliquer(AlignmentPoint); t.Height = Height * m.Echelle;
        t.Rotation = Rotation + m.Angle; t.TextString = TextString; t.Justify = Justify;
        return Copier(t);
    }
    internal override Entity Transformer(Matrix3d m) => CopierTexte(new DBText(), m);
}

public sealed class AttributeDefinition : DBText
{
    public AttributeDefinition() { }
    public AttributeDefinition(Point3d position, string texte, string tag, string invite, ObjectId style)
    { Position = position; TextString = texte; Tag = tag; Prompt = invite; }
    public string Tag { get; set; } = "";
    public string Prompt { get; set; } = "";
    public bool Constant { get; set; }
    public bool Invisible { get; set; }
    public bool LockPositionInBlock { get; set; }
    internal override Entity Transformer(Matrix3d m)
    {
        var a = CopierTexte(new AttributeDefinition(), m);
        a.Tag = Tag; a.Prompt = Prompt; a.Constant = Constant; a.Invisible = Invisible; a.LockPositionInBlock = LockPositionInBlock;
        return a;
    }
}

public sealed class AttributeReference : DBText
{
    public string Tag { get; set; } = "";
    public bool Invisible { get; set; }
    /// <summary>
    /// Always false here, unlike AutoCAD, where a multiline attribute answers true.
    /// </summary>
    public bool IsMTextAttribute => false;
    public MText MTextAttribute => new() { Contents = TextString, Location = Position, TextHeight = Height };
    /// <summary>Reprend l'étiquette, la valeur par défaut et la mise en page de la définition, placées par la transformation de l'insertion.</summary>
    public void SetAttributeFromBlock(AttributeDefinition ad, Matrix3d m)
    {
        var c = (AttributeDefinition)ad.Transformer(m);
        Tag = c.Tag; TextString = c.TextString; Invisible = c.Invisible; Position = c.Position;
        AlignmentPoint = c.AlignmentPoint; Height = c.Height; Rotation = c.Rotation; Justify = c.Justify;
        if (ad.Layer != "0") calque = ad.Layer;
    }
    internal override IEnumerable<Point2d> Points() => Invisible ? Enumerable.Empty<Point2d>() : base.Points();
    internal override Entity Transformer(Matrix3d m)
    {
        var a = CopierTexte(new AttributeReference(), m);
        a.Tag = Tag; a.Invisible = Invisible;
        return a;
    }
}

public sealed class MText : Entity
{
    public Point3d Location { get; set; }
    public string Contents { get; set; } = "";
    public double TextHeight { get; set; } = 0.2;
    public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
    /// <summary>Texte sans codes de mise en forme : \P devient un retour à la ligne.</summary>
    public string Text => System.Text.RegularExpressions.Regex.Replace(
        System.Text.RegularExpressions.Regex.Replace(Contents ?? "", @"\\P", "\n"), @"\\[A-Za-z][^;\\{}]*;|[{}]", "");
    internal override IEnumerable<Point2d> Points() => DBText.Cadre(Location, Location,
        Attachment == AttachmentPoint.TopLeft ? AttachmentPoint.TopLeft : AttachmentPoint.MiddleCenter, Text, TextHeight);
    internal override Entity Transformer(Matrix3d m) =>
        Copier(new MText { Location = m.Appliquer(Location), Contents = Contents, TextHeight = TextHeight * m.Echelle, Attachment = Attachment });
}

public sealed class AttributeCollection : IEnumerable
{
    private readonly BlockReference br;
    internal AttributeCollection(BlockReference r) { br = r; }
    public int Count => br.attributs.Count;
    public ObjectId AppendAttribute(AttributeReference a)
    {
        br.Modifier();
        br.Db.Ajouter(a, br.H);
        br.attributs.Add(a.H);
        return a.ObjectId;
    }
    public IEnumerator GetEnumerator() => br.attributs.Select(h => new ObjectId(br.Db, h)).GetEnumerator();
}

public class BlockReference : Entity
{
    public BlockReference() { }
    public BlockReference(Point3d position, ObjectId bloc) { Position = position; BlockTableRecord = bloc; }
    internal List<long> attributs = new();
    public Point3d Position { get; set; }
    public Scale3d ScaleFactors { get; set; } = new(1);
    public double Rotation { get; set; }
    public ObjectId BlockTableRecord { get; set; }
    public ObjectId DynamicBlockTableRecord => BlockTableRecord;
    /// <summary>
    /// Never true in this stub, and DynamicBlockTableRecord is simply the block itself, whereas
    /// AutoCAD distinguishes dynamic blocks and their anonymous variants.
    /// </summary>
    public bool IsDynamicBlock => false;
    public string Name => Definition.Name;
    internal BlockTableRecord Definition => (BlockTableRecord)BlockTableRecord.Db.Objet(BlockTableRecord.H);
    /// <summary>Null hors de la base, comme dans AutoCAD.</summary>
    public AttributeCollection AttributeCollection => Db == null ? null : new(this);
    public Matrix3d BlockTransform => Matrix3d.Insertion(Position, ScaleFactors, Rotation, Definition.Origin);

    public override void Explode(DBObjectCollection sortie)
    {
        var m = BlockTransform;
        foreach (var e in Definition.Contenu()) sortie.Add(e.Transformer(m));
    }
    internal override IEnumerable<Point2d> Points()
    {
        var m = BlockTransform;
        var pts = Definition.Contenu().Where(e => e is not AttributeDefinition).SelectMany(e => e.Transformer(m).Points());
        return Db == null ? pts : pts.Concat(attributs.Select(h => Db.Objet(h)).OfType<Entity>().Where(a => !a.Efface).SelectMany(a => a.Points()));
    }
    internal override Entity Transformer(Matrix3d m)
    {
        var p = m.Appliquer(Position);
        double s = m.Echelle;
        return Copier(new BlockReference(p, BlockTableRecord)
        {
            ScaleFactors = new Scale3d(ScaleFactors.X * s * (m.Miroir ? -1 : 1), ScaleFactors.Y * s, ScaleFactors.Z * s),
            Rotation = Rotation + m.Angle,
        });
    }
}

public sealed class Table : BlockReference { }

public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";
    internal List<long> Entites = new();
    public Point3d Origin { get; set; }
    public UnitsValue Units { get; set; }
    public string Comments { get; set; } = "";
    public bool IsFromExternalReference { get; set; }
    public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
    public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;

    public ObjectId AppendEntity(Entity e)
    {
        Modifier();
        Db.Ajouter(e, H);
        Entites.Add(e.H);
        return e.ObjectId;
    }

    public ObjectIdCollection GetBlockReferenceIds(bool directes, bool valides)
    {
        var c = new ObjectIdCollection();
        foreach (var br in Db.Tous.OfType<BlockReference>())
            if (!br.Efface && br.BlockTableRecord.H == H && Db.Objet(br.Proprietaire, false) is BlockTableRecord) c.Ids.Add(br.ObjectId);
        return c;
    }

    internal IEnumerable<Entity> Contenu() => Entites.Select(h => (Entity)Db.Objet(h)).Where(e => !e.Efface);
    public IEnumerator GetEnumerator() => Entites.Select(h => new ObjectId(Db, h)).GetEnumerator();
}

public readonly struct BulgeVertex
{
    public BulgeVertex(Point2d p, double bulge) { Vertex = p; Bulge = bulge; }
    public Point2d Vertex { get; }
    public double Bulge { get; }
}

/// <summary>Contour d'une hachure : une polyligne (sommets et bulges) ou une suite de courbes 2D.</summary>
public sealed class HatchLoop
{
    internal HatchLoop(List<BulgeVertex> polyligne, List<Curve2d> courbes) { sommets = polyligne; courbesListe = courbes; }
    private readonly List<BulgeVertex> sommets;
    private readonly List<Curve2d> courbesListe;
    public bool IsPolyline => sommets != null;
    public IEnumerable<BulgeVertex> Polyline => sommets ?? new();
    public IEnumerable<Curve2d> Curves => courbesListe ?? new();
    internal List<Point2d> Points()
    {
        if (IsPolyline)
        {
            var l = new List<Point2d>();
            for (int i = 0; i < sommets.Count; i++)
                for (int k = 0; k < (Math.Abs(sommets[i].Bulge) > 1e-12 ? 8 : 1); k++)
                    l.Add(DatabaseServices.Polyline.Segment(sommets[i].Vertex, sommets[(i + 1) % sommets.Count].Vertex, sommets[i].Bulge, k / 8.0));
            return l;
        }
        return courbesListe.SelectMany(c => c.GetSamplePoints(9).Take(8)).ToList();
    }
}

public sealed class Hatch : Entity
{
    internal List<HatchLoop> boucles = new();
    public int NumberOfLoops => boucles.Count;
    public HatchLoop GetLoopAt(int i) => boucles[i];
    /// <summary>Aire hachurée : chaque contour compte en plus ou en moins selon qu'il est dans un nombre pair ou impair d'autres contours.</summary>
    public double Area
    {
        get
        {
            var polys = boucles.Select(b => b.Points()).Where(p => p.Count >= 3).ToList();
            if (polys.Count == 0) throw new Runtime.Exception("eInvalidInput");
            return polys.Sum(p => (polys.Count(q => q != p && Dedans(q, p[0])) % 2 == 0 ? 1 : -1) * Aire(p));
        }
    }
    internal static double Aire(List<Point2d> p)
    {
        double a = 0;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) a += p[j].X * p[i].Y - p[i].X * p[j].Y;
        return Math.Abs(a) / 2;
    }
    internal static bool Dedans(List<Point2d> p, Point2d q)
    {
        bool d = false;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            if ((p[i].Y > q.Y) != (p[j].Y > q.Y) && q.X < (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) d = !d;
        return d;
    }
    internal override IEnumerable<Point2d> Points() => boucles.SelectMany(b => b.Points());
    internal override Entity Transformer(Matrix3d m) => Copier(new Hatch
    {
        boucles = boucles.Select(b => new HatchLoop(b.Points().Select(p => new BulgeVertex(m.Appliquer(p), 0)).ToList(), null)).ToList()
    });
}

/// <summary>Solide 2D (SOLID) : quatre coins.</summary>
public sealed class Solid : Entity
{
    internal List<Point3d> coins = new() { default, default, default, default };
    public Point3d GetPointAt(short i) => coins[i];
    internal override IEnumerable<Point2d> Points() => coins.Select(Curve.P);
    internal override Entity Transformer(Matrix3d m) => Copier(new Solid { coins = coins.Select(m.Appliquer).ToList() });
}

/// <summary>Face 3D (3DFACE) : quatre sommets.</summary>
public sealed class Face : Entity
{
    internal List<Point3d> coins = new() { default, default, default, default };
    public Point3d GetVertexAt(short i) => coins[i];
    internal override IEnumerable<Point2d> Points() => coins.Select(Curve.P);
    internal override Entity Transformer(Matrix3d m) => Copier(new Face { coins = coins.Select(m.Appliquer).ToList() });
}

public sealed class DBPoint : Entity
{
    public Point3d Position { get; set; }
    internal override IEnumerable<Point2d> Points() => new[] { Curve.P(Position) };
    internal override Entity Transformer(Matrix3d m) => Copier(new DBPoint { Position = m.Appliquer(Position) });
}

/// <summary>Types que le plug-in ne fait que nommer : sans géométrie ici.</summary>
public sealed class Dimension : Entity
{
    /// <summary>
    /// Dimension, MLeader and Viewport have no points here, so their GeometricExtents throw and
    /// they can never be picked or window-selected, whereas AutoCAD gives their real extents.
    /// </summary>
    internal override IEnumerable<Point2d> Points() => Enumerable.Empty<Point2d>();
    internal override Entity Transformer(Matrix3d m) => Copier(new Dimension());
}
public sealed class MLeader : Entity
{
    internal override IEnumerable<Point2d> Points() => Enumerable.Empty<Point2d>();
    internal override Entity Transformer(Matrix3d m) => Copier(new MLeader());
}
public sealed class Viewport : Entity
{
    internal override IEnumerable<Point2d> Points() => Enumerable.Empty<Point2d>();
    internal override Entity Transformer(Matrix3d m) => Copier(new Viewport());
}
/// <summary>
/// Leader, Ellipse, Spline and Polyline3d keep Curve's throwing parameters, so their points,
/// extents and GetPointAtParameter throw in this stub, whereas AutoCAD gives real values.
/// </summary>
public sealed class Leader : Curve { internal override Entity Transformer(Matrix3d m) => Copier(new Leader()); }
public sealed class Ellipse : Curve { internal override Entity Transformer(Matrix3d m) => Copier(new Ellipse()); }
public sealed class Spline : Curve { internal override Entity Transformer(Matrix3d m) => Copier(new Spline()); }
public sealed class Polyline3d : Curve { internal override Entity Transformer(Matrix3d m) => Copier(new Polyline3d()); }

public abstract class AbstractViewTableRecord : SymbolTableRecord
{
    public Point2d CenterPoint { get; set; }
    public double Height { get; set; } = 1;
    public double Width { get; set; } = 1;
}
public sealed class ViewTableRecord : AbstractViewTableRecord { }

/// <summary>Noms DXF des classes, et classe de chaque nom lu dans un fichier de dessin.</summary>
internal static class Dxf
{
    internal static readonly Dictionary<string, Type> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LINE"] = typeof(Line), ["ARC"] = typeof(Arc), ["CIRCLE"] = typeof(Circle), ["LWPOLYLINE"] = typeof(Polyline),
        ["POLYLINE"] = typeof(Polyline2d), ["TEXT"] = typeof(DBText), ["ATTDEF"] = typeof(AttributeDefinition),
        ["ATTRIB"] = typeof(AttributeReference), ["MTEXT"] = typeof(MText), ["INSERT"] = typeof(BlockReference),
        ["HATCH"] = typeof(Hatch), ["SOLID"] = typeof(Solid), ["3DFACE"] = typeof(Face), ["POINT"] = typeof(DBPoint),
        ["DIMENSION"] = typeof(Dimension), ["MULTILEADER"] = typeof(MLeader), ["VIEWPORT"] = typeof(Viewport),
        ["LEADER"] = typeof(Leader), ["ELLIPSE"] = typeof(Ellipse), ["SPLINE"] = typeof(Spline), ["ACAD_TABLE"] = typeof(Table),
        ["POLYLINE3D"] = typeof(Polyline3d), ["DICTIONARY"] = typeof(DBDictionary), ["XRECORD"] = typeof(Xrecord),
        ["LAYER"] = typeof(LayerTableRecord), ["BLOCK_RECORD"] = typeof(BlockTableRecord),
    };
    internal static string Nom(Type t) => Types.FirstOrDefault(kv => kv.Value == t).Key;
}
