/*
 * Reads the model space of an open drawing into per-layer figures. First it records the units and
 * file name and registers every layer with its plottable and hidden flags, so that layers without
 * objects are listed too. Then it passes each model-space entity to Descendre. Descendre files the
 * entity under a layer, counts it by type and, for a block reference, records the insert and
 * explodes it recursively down to ProfondeurBlocs levels. Other geometry is stored per layer as
 * segments, closed outlines, arcs or hatches, and every stored point widens the bounding box.
 * Skipped objects are tallied in Ignores by reason. Every helper reads through the transaction
 * that Lire stores, so Lire must run first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using BellaVel.Geo;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace BellaVel.Assistant
{
    /// <summary>Ce que le lecteur a trouvé dans le dessin.</summary>
    public class Lecture
    {
        /// <summary>
        /// Layer names are compared case-insensitively, so names that differ only in letter case
        /// share one entry.
        /// </summary>
        public Dictionary<string, StatsCalque> Calques = new Dictionary<string, StatsCalque>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts block references at every nesting depth, keyed by the effective name that
        /// NomEffectif returns.
        /// </summary>
        public Dictionary<string, int> Instances = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds only the top-level inserts (prof == 0); nested references are counted in Instances
        /// but not listed here.
        /// </summary>
        public List<BlocLu> Blocs = new List<BlocLu>();
        /// <summary>
        /// Only texts placed directly in model space are recorded; texts inside blocks are skipped.
        /// </summary>
        public List<Point2d> Textes = new List<Point2d>();            // géométrie en espace objet
        /// <summary>
        /// Filled from arcs at any depth whose sweep, once normalised, lies between 80° and 100°
        /// inclusive.
        /// </summary>
        public List<double> Rayons90 = new List<double>();            // rayons des arcs d'environ 90°
        /// <summary>
        /// Maps a reason message to the number of objects skipped for that reason.
        /// </summary>
        public Dictionary<string, int> Ignores = new Dictionary<string, int>();
        public UnitsValue Insunits;
        public string NomPlan;
        public int NbEntites, NbXrefs;
        /// <summary>
        /// The box starts inverted, so the first accepted point sets it; it stays inverted when no
        /// point was accepted.
        /// </summary>
        public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue;

        private readonly Vocabulaire vocab;
        /// <summary>
        /// Assigned by Lire and used by LireBloc, NomEffectif and EstXref, so those only work while
        /// that transaction is open.
        /// </summary>
        private Transaction tr;

        /// <summary>
        /// A top-level reference has prof 0, so the contents of depths 1 to 3 are read; a reference
        /// met at depth 3 is counted but not exploded.
        /// </summary>
        public const int ProfondeurBlocs = 3;

        public Lecture(Vocabulaire vocab) { this.vocab = vocab; }

        /// <summary>
        /// Takes the larger side of the box. For example, X from 0 to 20 and Y from 0 to 8 give 20.
        /// It is 0 when nothing was recorded or when all X values are equal.
        /// </summary>
        public double Etendue => MaxX > MinX ? Math.Max(MaxX - MinX, MaxY - MinY) : 0;

        public void Lire(Database db, Transaction transaction)
        {
            tr = transaction; Insunits = db.Insunits;
            // A drawing with no file name gives an empty plan name.
            NomPlan = Path.GetFileNameWithoutExtension(db.Filename ?? "");

            // les calques d'abord : un calque sans objet doit exister dans la liste
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                LayerTableRecord calque = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                Stats(calque.Name).Imprimable = calque.IsPlottable;
                Stats(calque.Name).Cache = calque.IsFrozen || calque.IsOff;
            }

            BlockTable table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord espace = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // on copie les identifiants d'abord, hors itération
            List<ObjectId> ids = new List<ObjectId>();
            foreach (ObjectId id in espace) ids.Add(id);

            ProgressMeter pm = new ProgressMeter();
            pm.Start("BellaVel : lecture du dessin (Échap pour interrompre)");
            // The Math.Max keeps the meter limit at least 1 when model space is empty.
            pm.SetLimit(Math.Max(1, ids.Count));
            Echap.Reinitialiser();
            try
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    // Checked every 10 top-level entities; Descendre adds a check for each nested
                    // entity.
                    if (i % 10 == 0) Echap.Verifier();
                    pm.MeterProgress();
                    // Objects that are not entities are neither counted nor read.
                    if (tr.GetObject(ids[i], OpenMode.ForRead) is Entity e)
                    { NbEntites++; Descendre(e, null, 0, null); }
                }
            }
            finally { pm.Stop(); }
        }

        private StatsCalque Stats(string calque)
        {
            // Get-or-create: the first call for a name adds an empty entry, so callers never
            // receive null.
            if (!Calques.TryGetValue(calque, out StatsCalque s)) Calques[calque] = s = new StatsCalque { Nom = calque };
            return s;
        }

        private void Ignorer(string motif)
        {
            // TryGetValue leaves n at 0 for a new reason, so the first occurrence stores 1.
            Ignores.TryGetValue(motif, out int n); Ignores[motif] = n + 1;
        }

        /// <summary>Lit une entité ; si c'est un bloc imbriqué, descend dans sa définition.</summary>
        private void Descendre(Entity e, string calqueParent, int prof, string bloc)
        {
            if (prof > 0) Echap.Verifier();
            // un objet sur le calque 0 vit d'abord dans le bloc : on lui rend le calque du bloc
            string calque = e.Layer;
            // calqueParent is the already-resolved layer of the enclosing reference, so a chain of
            // layer-0 blocks takes the layer of the outermost reference placed on a real layer.
            if (calque == "0" && calqueParent != null) calque = calqueParent;

            StatsCalque st = Stats(calque);
            // Falls back to the .NET type name when the class has no DXF name.
            string type = e.GetRXClass().DxfName ?? e.GetType().Name;
            // Every entity, block references included, counts toward its layer's total and type
            // tally.
            st.N++;
            st.Types.TryGetValue(type, out int t); st.Types[type] = t + 1;

            if (e is BlockReference br)
            {
                string nom = NomEffectif(br);
                Instances.TryGetValue(nom, out int n); Instances[nom] = n + 1;
                if (vocab.BlocMenuiserie(nom)) st.BlocsMenuiserie++;
                bool xref = EstXref(br);

                // The reference is recorded before the xref and depth checks, so xrefs and
                // over-deep inserts still appear in the counts.
                if (prof == 0) Blocs.Add(LireBloc(br, nom, calque, xref));

                if (xref) { NbXrefs++; Ignorer("xref attachée, contenu non lu"); return; }
                if (prof >= ProfondeurBlocs) { Ignorer($"bloc au-delà de {ProfondeurBlocs} niveaux, non développé"); return; }

                DBObjectCollection enfants = new DBObjectCollection();
                // Explode yields new in-memory objects; each is disposed right after its own
                // descent, and those left when a descent throws (Esc) are disposed on the way out.
                // If explosion fails, only the reason is tallied.
                try { br.Explode(enfants); }
                catch (AcException) { Ignorer("bloc illisible"); return; }
                int faits = 0;
                try
                {
                    foreach (DBObject o in enfants)
                    {
                        if (o is Entity sous) Descendre(sous, calque, prof + 1, nom);
                        o.Dispose(); faits++;
                    }
                }
                finally { foreach (DBObject o in enfants.Cast<DBObject>().Skip(faits)) o.Dispose(); }
                // Block references stop here: they never reach EnBloc or the geometry switch
                // below.
                return;
            }

            // Counts entities per name of their immediate enclosing block only.
            if (bloc != null) { st.EnBloc.TryGetValue(bloc, out int n); st.EnBloc[bloc] = n + 1; }

            switch (e)
            {
                case DBText tx:
                    if (prof == 0) Textes.Add(new Point2d(tx.Position.X, tx.Position.Y));
                    break;
                case MText mt:
                    if (prof == 0) Textes.Add(new Point2d(mt.Location.X, mt.Location.Y));
                    break;

                case Arc a:
                    // l'amplitude est ramenée entre 0 et 360° de start vers end
                    double deg = (a.EndAngle - a.StartAngle) * 180 / Math.PI;
                    // Normalises the sweep into [0, 360). For example, a start of 350° and an end
                    // of 80° give -270, then (-270 + 360) % 360 = 90, so the arc counts as a
                    // quarter turn.
                    deg = (deg % 360 + 360) % 360;
                    if (deg >= 80 && deg <= 100) Rayons90.Add(a.Radius);
                    st.Arcs.Add(new ArcLu { Rayon = a.Radius, Centre = new Point2d(a.Center.X, a.Center.Y),
                        Balayage = deg, Points = Geometrie.Points(a) });
                    // Arc points widen the box but are not turned into segments.
                    Cadre(Geometrie.Points(a));
                    break;

                case Polyline _:
                case Polyline2d _:
                    List<Point2d> pts = Geometrie.Points((Curve)e);
                    if (pts.Count < 2) { Ignorer("polyligne illisible"); break; }
                    // Only Polyline and Polyline2d reach this case, so anything that is not a
                    // Polyline is a Polyline2d.
                    bool ferme = (e as Polyline)?.Closed ?? ((Polyline2d)e).Closed;
                    // une boucle fermée dupliquant son premier point : 4 segments au lieu de 5
                    if (pts.Count >= 3)
                    {
                        List<Point2d> boucle = new List<Point2d>(pts);
                        // A declared-closed outline that repeats its first point loses the copy.
                        // For example, five points with the fifth equal to the first give four.
                        if (ferme && boucle.Count > 3 && boucle[0].GetDistanceTo(boucle[boucle.Count - 1]) < 1e-9)
                            boucle.RemoveAt(boucle.Count - 1);
                        // polyligne non déclarée fermée : écart entre son premier et son dernier point
                        double ecart = ferme ? 0 : pts[0].GetDistanceTo(pts[pts.Count - 1]);
                        // Every polyline with 3 or more points is kept as a possible outline, even
                        // an open one; Ecart is 0 for declared-closed ones and the end gap
                        // otherwise.
                        st.Fermees.Add(new FermeeLue { Profondeur = prof, Points = boucle, Ecart = ecart });
                    }
                    // Lightweight polylines also keep their raw vertices and bulges, and their
                    // segments are excluded from SegsHorsPolylignes; Polyline2d segments go into
                    // both lists.
                    if (e is Polyline legere)
                    {
                        PolyLue pl = new PolyLue { Fermee = legere.Closed };
                        for (int i = 0; i < legere.NumberOfVertices; i++)
                        {
                            pl.Sommets.Add(legere.GetPoint2dAt(i));
                            pl.Bulges.Add(legere.GetBulgeAt(i));
                        }
                        st.Polylignes.Add(pl);
                        Ajouter(st, pts, true);
                    }
                    else Ajouter(st, pts);
                    break;

                case Hatch h:
                    st.Hachures.Add(LireHachure(h));
                    break;

                // Placed after the Arc and polyline cases, so this catches the remaining curve
                // types; leaders are curves too, but go to the default branch that skips them.
                case Curve courbe when courbe is not Leader:
                    List<Point2d> autres = Geometrie.Points(courbe);
                    if (autres.Count >= 2) Ajouter(st, autres);
                    else Ignorer($"géométrie non convertie ({type})");
                    break;

                case Solid sol:
                    List<Point2d> coins = new List<Point2d>();
                    // The four corners plus a repeat of the first close the outline, which gives 4
                    // segments.
                    for (short i = 0; i < 4; i++) { Point3d s = sol.GetPointAt(i); coins.Add(new Point2d(s.X, s.Y)); }
                    coins.Add(coins[0]);
                    Ajouter(st, coins);
                    break;

                case Face fa:
                    List<Point2d> sommets = new List<Point2d>();
                    for (short i = 0; i < 4; i++) { Point3d s = fa.GetVertexAt(i); sommets.Add(new Point2d(s.X, s.Y)); }
                    sommets.Add(sommets[0]);
                    Ajouter(st, sommets);
                    break;

                default:
                    // The listed types are skipped without being counted in Ignores; any other
                    // type is tallied by its type name.
                    if (!(e is Dimension || e is AttributeDefinition || e is Leader || e is MLeader
                        || e is DBPoint || e is Table))
                        Ignorer($"géométrie non convertie ({type})");
                    break;
            }
        }

        /// <summary>Stocke une primitive linéaire et met à jour l'étendue.</summary>
        private void Ajouter(StatsCalque st, List<Point2d> pts, bool polyligne = false)
        {
            // N points give N-1 consecutive segments, and each segment's length adds to the
            // layer's total length.
            for (int i = 1; i < pts.Count; i++)
            {
                Seg s = new Seg(pts[i - 1].X, pts[i - 1].Y, pts[i].X, pts[i].Y);
                st.Segs.Add(s); st.Long += s.Longueur;
                if (!polyligne) st.SegsHorsPolylignes.Add(s);
            }
            Cadre(pts);
        }

        private void Cadre(List<Point2d> pts)
        {
            foreach (Point2d p in pts)
            {
                // Points with a NaN X or any coordinate beyond 1e12 in magnitude leave the box
                // unchanged.
                if (double.IsNaN(p.X) || Math.Abs(p.X) > 1e12 || Math.Abs(p.Y) > 1e12) continue;
                MinX = Math.Min(MinX, p.X); MinY = Math.Min(MinY, p.Y);
                MaxX = Math.Max(MaxX, p.X); MaxY = Math.Max(MaxY, p.Y);
            }
        }

        private HachureLue LireHachure(Hatch h)
        {
            HachureLue hl = new HachureLue();
            try
            {
                // Polyline loops keep their vertices without bulges, and curve loops take 8 sample
                // points per boundary curve.
                for (int b = 0; b < h.NumberOfLoops; b++)
                {
                    HatchLoop boucle = h.GetLoopAt(b);
                    List<Point2d> s = new List<Point2d>();
                    if (boucle.IsPolyline)
                        foreach (BulgeVertex v in boucle.Polyline) s.Add(v.Vertex);
                    else
                        foreach (Curve2d frontiere in boucle.Curves)
                            s.AddRange(frontiere.GetSamplePoints(8));
                    // Loops with fewer than 3 points are dropped. The perimeter wraps from the
                    // last point back to the first, so a unit square of 4 points gives 4.
                    if (s.Count >= 3)
                    {
                        hl.Boucles.Add(s);
                        for (int i = 0; i < s.Count; i++)
                            hl.Perimetre += s[i].GetDistanceTo(s[(i + 1) % s.Count]);
                    }
                }
                // If the hatch's own area cannot be read, it falls back to the sum of the kept
                // loops' areas.
                try { hl.Aire = h.Area; }
                catch (AcException) { hl.Aire = hl.Boucles.Sum(b => Geometrie.Aire(b)); }
            }
            catch (AcException) { Ignorer("hachure illisible"); }
            foreach (List<Point2d> b in hl.Boucles) Cadre(b);
            return hl;
        }

        private BlocLu LireBloc(BlockReference br, string nom, string calque, bool xref)
        {
            BlocLu b = new BlocLu { Nom = nom, Calque = calque, Position = new Point2d(br.Position.X, br.Position.Y), Xref = xref };
            // A handle that cannot be read leaves an empty string.
            try { b.Handle = br.Handle.ToString(); }
            catch { b.Handle = ""; }
            try
            {
                Extents3d e = br.GeometricExtents;
                // Size is the diagonal of the geometric extents, or 0 when the extents cannot be
                // computed.
                b.Taille = e.MinPoint.DistanceTo(e.MaxPoint);
            }
            catch (AcException) { b.Taille = 0; }

            if (br.AttributeCollection != null)
                foreach (ObjectId ai in br.AttributeCollection)
                    if (tr.GetObject(ai, OpenMode.ForRead) is AttributeReference attr
                        && !(attr.Invisible && string.IsNullOrEmpty(attr.TextString)))
                    {
                        if (!attr.IsMTextAttribute) b.Attributs[attr.Tag] = attr.TextString;
                        // MTextAttribute gives a new text object each time, which is disposed here.
                        else using (MText mt = attr.MTextAttribute) b.Attributs[attr.Tag] = mt.Text;
                    }
            return b;
        }

        private string NomEffectif(BlockReference br)
        {
            try
            {
                // Dynamic blocks use their base definition's name, so all their instances are
                // counted under one name.
                ObjectId id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                return ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
            }
            catch (AcException) { return br.Name; }
        }

        private bool EstXref(BlockReference br)
        {
            // A failed lookup returns false, so the reference is then treated as a normal block
            // and exploded.
            try { return ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).IsFromExternalReference; }
            catch (AcException) { return false; }
        }
    }
}
