/*
 * Collects closed outlines (polylines, closed 2D polylines and the largest loop of each hatch) and
 * texts or block attributes from model space through Lire, all scaled to metres by the factor f.
 * Zones then groups outlines by layer and keeps only layers that resolve to a type code. It builds
 * one Zone per outline and names them in Nommer: a stored mark first, then a contained text, then
 * the layer name or a number. Candidats reuses the same grouping and naming to list untyped layers
 * worth linking. Lire must run before Zones or Candidats, and its lists are never cleared, so
 * repeated calls accumulate.
 */
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;
using BellaVel.Geo;
using BellaVel.Profil;
using BellaVel.Registre;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace BellaVel.Zones;

/// <summary>
/// Repère les pièces du plan et retrouve le nom de chacune.
///
/// Principe : une pièce est un contour fermé (polyligne ou hachure). Le nom est cherché
/// par ordre de fiabilité :
///   1. une inscription BellaVel posée dessus (rien à deviner) ;
///   2. un texte à l'intérieur du contour ;
///   3. à défaut, le nom du calque, ou un numéro d'ordre.
/// </summary>
public class LecteurZones
{
    /// <summary>
    /// A layer whose name starts with this prefix carries its type code after it, matched
    /// case-insensitively, so "bellavel_zones_ab" gives "AB".
    /// </summary>
    public const string PrefixeCalque = "BELLAVEL_ZONES_";
    public const string CleXrecord = "BELLAVEL_ZONE";
    /// <summary>
    /// Tolerance in metres, because every distance it is compared with is already multiplied by f,
    /// so this is 3 cm.
    /// </summary>
    private const double FermeAlOeil = 0.03;

    /// <summary>
    /// Text candidate in metres; Pt is the extents centre, or the insertion point for block
    /// attributes.
    /// </summary>
    private class Texte
    {
        public Point2d Pt;
        public string Valeur = "";
        public string Calque = "";
        public double Hauteur;
        public bool Bloc;            // vient d'un attribut de bloc
    }

    /// <summary>
    /// Outline in metres, plus the name and type read from its stored mark, both empty when none is
    /// found.
    /// </summary>
    private class ContourLu
    {
        public ObjectId Id;
        public string Handle = "";
        public List<Point2d> Pts = new();
        public string NomBellavel = "";
        public string TypeBellavel = "";
    }

    private readonly List<Texte> textes = new();
    private readonly List<(ContourLu Poly, string Calque)> polylignes = new();
    /// <summary>
    /// Metres per drawing unit, set by Lire and used by Ajouter and Centre, so they must not be
    /// called before it.
    /// </summary>
    private double f = 1;

    /// <summary>
    /// Only top-level model space entities are read; blocks are not exploded, only their attributes
    /// are read. ecarter lets the caller skip entities before any test.
    /// </summary>
    public void Lire(Database db, Transaction tr, double metresParUnite,
        Func<Entity, bool>? ecarter = null)
    {
        f = metresParUnite;

        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),
            OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
            if (ecarter != null && ecarter(e)) continue;
            switch (e)
            {
                case Polyline pl:
                    // Polyligne fermée, ou ouverte mais revenue au départ.
                    if (pl.NumberOfVertices < 3) continue;
                    // With f = 0.001 (millimetre drawing), a gap of 25 units is 0.025 m, so the
                    // open polyline still counts as closed.
                    if (!pl.Closed && pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(pl.NumberOfVertices - 1)) * f > FermeAlOeil)
                        continue;
                    Ajouter(tr, e, id, Geometrie.Points(pl));
                    break;

                // Closed 2D polylines need the Closed flag; no gap tolerance applies here.
                case Polyline2d pl2 when pl2.Closed:
                    Ajouter(tr, e, id, Geometrie.Points(pl2));
                    break;

                case Hatch h:
                    // Une pièce hachurée est bien une zone.
                    // La plus grande boucle fermée fait le contour extérieur.
                    var contour = BoucleExterieure(h);
                    if (contour != null) Ajouter(tr, e, id, contour);
                    break;

                case DBText t when !string.IsNullOrWhiteSpace(t.TextString):
                    textes.Add(new Texte
                    {
                        Valeur = t.TextString.Trim(), Calque = e.Layer,
                        Pt = Centre(t, t.Position), Hauteur = t.Height * f
                    });
                    break;

                case MText mt when !string.IsNullOrWhiteSpace(mt.Text):
                    textes.Add(new Texte
                    {
                        // Rien du format (polices, couleurs, sauts de ligne …), uniquement le texte.
                        Valeur = Regex.Replace(mt.Text, @"\s+", " ").Trim(),
                        Calque = e.Layer, Pt = Centre(mt, mt.Location),
                        Hauteur = mt.TextHeight * f
                    });
                    break;

                case BlockReference br when br.AttributeCollection != null && br.AttributeCollection.Count > 0:
                    // Bloc portant des attributs : le nom est celui de l'attribut de désignation,
                    // à défaut le premier attribut visible.
                    string nom = "";
                    var attrs = new List<(string Tag, string Valeur)>();
                    foreach (ObjectId aId in br.AttributeCollection)
                    {
                        if (tr.GetObject(aId, OpenMode.ForRead) is not AttributeReference a
                            || a.Invisible || string.IsNullOrWhiteSpace(a.TextString)) continue;
                        attrs.Add((a.Tag.ToUpperInvariant(), a.TextString.Trim()));
                    }
                    // TagsNom order sets priority: a NOM tag beats an earlier NAME tag in the
                    // block.
                    foreach (string tag in TagsNom)
                    {
                        var trouve = attrs.FirstOrDefault(x => x.Tag == tag);
                        // A missing tag yields the default tuple, whose Valeur is null, which is
                        // how absence is detected.
                        if (trouve.Valeur != null) { nom = trouve.Valeur; break; }
                    }
                    // Fallback is the first visible non-empty attribute in the block's own order;
                    // blocks with none add no text.
                    if (nom == "" && attrs.Count > 0) nom = attrs[0].Valeur;
                    if (nom == "") break;
                    textes.Add(new Texte
                    {
                        Valeur = nom, Calque = e.Layer,
                        Pt = new Point2d(br.Position.X * f, br.Position.Y * f),
                        Hauteur = 1e6,      // un attribut de bloc l'emporte sur tout texte
                        Bloc = true
                    });
                    break;
            }
        }
    }

    /// <summary>
    /// Scales the raw points to metres, trims a repeated closing vertex, then drops slivers below
    /// 0.5 m² before reading the stored mark.
    /// </summary>
    private void Ajouter(Transaction tr, Entity e, ObjectId id, List<Point2d> brut)
    {
        var pts = brut.Select(p => new Point2d(p.X * f, p.Y * f)).ToList();
        // Sommet de fermeture dupliqué : on n'en garde pas deux fois le sommet.
        if (pts.Count >= 4 && pts[0].GetDistanceTo(pts[^1]) <= FermeAlOeil) pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 3 || Geometrie.Aire(pts) < 0.5) return;   // seuil 0,5 m² : ignore les hachures de coupe fines
        var pl = new ContourLu
        {
            Id = id, Handle = e.Handle.ToString(), Pts = pts
        };
        LireMarque(tr, e, pl);
        polylignes.Add((pl, e.Layer));
    }

    /// <summary>
    /// Flattens each hatch loop to points and keeps the one with the largest area. Polyline loops
    /// keep their vertices only, without arcs. Curve loops take each line's start point and 8
    /// samples per other curve, k = 0 to 7, so a curve's end is left to the next curve's start. Any
    /// exception makes the whole hatch return null, and the hatch is then skipped.
    /// </summary>
    private static List<Point2d>? BoucleExterieure(Hatch h)
    {
        List<Point2d>? meilleur = null;
        double aire = 0;
        try
        {
            for (int i = 0; i < h.NumberOfLoops; i++)
            {
                var boucle = h.GetLoopAt(i);
                var pts = new List<Point2d>();
                if (boucle.IsPolyline)
                {
                    foreach (BulgeVertex bv in boucle.Polyline) pts.Add(bv.Vertex);
                }
                else
                {
                    foreach (Curve2d c in boucle.Curves)
                    {
                        if (c is LineSegment2d seg) pts.Add(seg.StartPoint);
                        else
                        {
                            var it = c.GetInterval();
                            for (int k = 0; k < 8; k++)
                                pts.Add(c.EvaluatePoint(it.LowerBound + (it.UpperBound - it.LowerBound) * k / 8));
                        }
                    }
                }
                if (pts.Count < 3) continue;
                double a = Geometrie.Aire(pts);
                // Only a loop whose area exceeds 0 and every earlier loop replaces the best one.
                if (a > aire) { aire = a; meilleur = pts; }
            }
        }
        catch (System.Exception) { return null; }
        return meilleur;
    }

    /// <summary>
    /// Midpoint of the entity's extents in metres; if AutoCAD cannot give extents, the supplied
    /// insertion point is scaled instead.
    /// </summary>
    private Point2d Centre(Entity e, Point3d defaut)
    {
        try
        {
            var ext = e.GeometricExtents;
            return new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2 * f, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2 * f);
        }
        catch (AcRx.Exception) { return new Point2d(defaut.X * f, defaut.Y * f); }
    }

    /// <summary>Lit l'inscription BellaVel posée sur la zone, le cas échéant.</summary>
    private static void LireMarque(Transaction tr, Entity e, ContourLu z)
    {
        // Outlines without an extension dictionary keep empty name and type.
        if (e.ExtensionDictionary.IsNull) return;
        var ex = (DBDictionary)tr.GetObject(e.ExtensionDictionary, OpenMode.ForRead);
        var r = Stockage.LireXrecord(tr, ex, CleXrecord);
        if (r == null) return;
        z.NomBellavel = r["nom"];
        z.TypeBellavel = r["type"];
    }

    /// <summary>
    /// Code de type rattaché à un calque, qu’il procède de la syntaxe BellaVel
    /// (« BELLAVEL_ZONES_<XX> », indépendante du profil) ou du profil.
    /// Chaîne vide s’il n’est rattaché à aucun.
    /// </summary>
    public static string TypeDuCalque(string calque, ProfilSite profil)
    {
        // The prefix syntax is checked first and wins over any profile mapping of the same layer.
        if (calque.StartsWith(PrefixeCalque, StringComparison.OrdinalIgnoreCase))
            return calque[PrefixeCalque.Length..].ToUpperInvariant();
        // The first profile type listing the layer is used; a null profile or missing Zones gives
        // "".
        var t = profil?.Zones?.Types.FirstOrDefault(x =>
            x.Calques.Any(c => c.Equals(calque, StringComparison.OrdinalIgnoreCase)));
        return t?.Code ?? "";
    }

    /// <summary>
    /// Les zones du plan, sur les calques rattachés à un type.
    /// <paramref name="profil"/> est le profil réellement utilisé.
    /// </summary>
    public List<Zone> Zones(ProfilSite profil)
    {
        var liste = new List<Zone>();
        // Layers are grouped case-insensitively, so "Bureaux" and "BUREAUX" form one group.
        foreach (var groupe in polylignes.GroupBy(p => p.Calque, StringComparer.OrdinalIgnoreCase))
        {
            string type = TypeDuCalque(groupe.Key, profil);
            // Calque étranger au référentiel : ce calque est écarté de l’analyse.
            if (type == "") continue;

            // Each zone's type comes from its own stored mark when present, otherwise from the
            // layer.
            var zones = groupe.Select(p => Construire(p.Poly, groupe.Key, type)).ToList();
            var defn = profil?.Zones?.Types.FirstOrDefault(t => t.Code.Equals(type, StringComparison.OrdinalIgnoreCase));
            // When the profile type spans at least two layers and this is not a prefix layer,
            // every zone of the layer gets one shared name.
            bool calqueParZone = defn != null && defn.Calques.Count >= 2
                && !groupe.Key.StartsWith(PrefixeCalque, StringComparison.OrdinalIgnoreCase);
            Nommer(zones, groupe.Key, NomDuType(type, profil), calqueParZone);
            liste.AddRange(zones);
        }
        return liste;
    }

    /// <summary>Nom d’usage d’un type : celui du profil, à défaut celui du catalogue.</summary>
    public static string NomDuType(string code, ProfilSite profil) =>
        profil?.Zones?.Types.FirstOrDefault(t => t.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Nom
        ?? Catalogue.ParCode(code)?.Nom ?? code;

    /// <summary>Type tenu hors de la page : selon le profil, à défaut selon le catalogue.</summary>
    public static bool TypeSensible(string code, ProfilSite profil) =>
        profil?.Zones?.Types.FirstOrDefault(t => t.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Sensible
        ?? Catalogue.ParCode(code)?.Sensible ?? false;

    /// <summary>
    /// The stored type is upper-cased; a stored name is set here, so Nommer skips those zones.
    /// </summary>
    private Zone Construire(ContourLu p, string calque, string type)
    {
        var z = new Zone
        {
            Type = p.TypeBellavel != "" ? p.TypeBellavel.ToUpperInvariant() : type,
            Handle = p.Handle, Calque = calque, Poly = p.Pts,
            Aire = Geometrie.Aire(p.Pts), Id = p.Id
        };
        z.Geo = Polygone(p.Pts);
        if (p.NomBellavel != "") { z.Nom = p.NomBellavel; z.SourceNom = "BellaVel"; }
        return z;
    }

    /// <summary>
    /// Builds a polygon, closing the ring by repeating the first coordinate, so at least one point
    /// is required; Ajouter guarantees three. An invalid ring is repaired. A repair giving several
    /// parts keeps the largest, and any other result falls back to the unrepaired polygon.
    /// </summary>
    public static Polygon Polygone(IList<Point2d> pts)
    {
        var c = pts.Select(p => new Coordinate(p.X, p.Y)).ToList();
        c.Add(c[0]);
        Geometry g = Fabrique.CreatePolygon(c.ToArray());
        if (!g.IsValid) g = GeometryFixer.Fix(g);
        return g is Polygon p ? p
            : g is MultiPolygon m ? (Polygon)m.Geometries.OrderByDescending(x => x.Area).First()
            : Fabrique.CreatePolygon(c.ToArray());
    }

    /// <summary>
    /// Attribute tags tried in this order; tags are compared upper-cased.
    /// </summary>
    private static readonly string[] TagsNom = { "NOM", "NAME", "LIBELLE", "LIB", "DESIGNATION", "ZONE", "CODE", "NUM", "NUMERO", "ID" };

    private static readonly GeometryFactory Fabrique = new();

    /// <summary>
    /// Nom d’un calque : son nom, les soulignés remplacés par des espaces.
    /// </summary>
    private static string NomDeCalque(string calque) =>
        Regex.Replace(calque, @"[_]+", " ").Trim();

    private void Nommer(List<Zone> zones, string calque, string nomType, bool calqueParZone = false)
    {
        // The keyword is the first word of at least two characters in the normalised layer name,
        // used to spot texts on a related layer.
        string motCle = Catalogue.Normaliser(calque).Split(' ')
            .FirstOrDefault(m => m.Length >= 2) ?? "";

        foreach (var z in zones.Where(z => z.Nom == ""))
        {
            // A text belongs to z only if no smaller zone of the same layer also contains it. With
            // a 20 m² room inside a 100 m² zone, a label in the small room names only the small
            // room.
            bool inclus(Texte t) => Geometrie.Contient(z.Poly, t.Pt)
                && !zones.Any(o => o != z && o.Aire < z.Aire && Geometrie.Contient(o.Poly, t.Pt));

            // 1. un texte posé sur ce calque-là : l'attribut de bloc d'abord, puis le plus
            //    grand, puis le plus proche du centre ; 2. à défaut, le plus grand texte
            //    d’un autre calque qui en évoque le nom.
            Texte? texte = textes.Where(t => t.Calque.Equals(calque, StringComparison.OrdinalIgnoreCase) && inclus(t))
                    .OrderByDescending(t => t.Bloc).ThenByDescending(t => t.Hauteur)
                    .ThenBy(t => t.Pt.GetDistanceTo(Geometrie.Centre(z.Poly)))
                    .FirstOrDefault();
            // The block flag sorts before height, so an attribute always beats a text on the same
            // layer.
            if (texte != null) { z.Nom = texte.Valeur; z.SourceNom = texte.Bloc ? "attribut" : "texte"; }
            else if (motCle != "")
            {
                // Texts from other layers are used only when no text on this layer matched, and
                // only if their normalised layer contains the keyword.
                Texte? voisin = textes.Where(t => !t.Calque.Equals(calque, StringComparison.OrdinalIgnoreCase)
                        && Catalogue.Normaliser(t.Calque).Contains(motCle) && inclus(t))
                    .OrderByDescending(t => t.Hauteur).FirstOrDefault();
                if (voisin != null) { z.Nom = voisin.Valeur; z.SourceNom = "texte (calque voisin)"; }
            }
        }

        // The most frequent name overrides every zone not named by a stored mark, including zones
        // that found a different text: "Bureau", "Bureau", "Salle" all become "Bureau". With no
        // text names at all, the layer name is used.
        if (calqueParZone)
        {
            // Seuls les noms trouves dans les textes font foi : ce ne sont pas
            // des noms fabriques depuis le calque. Le nom le plus repete l'emporte
            // (libelles identiques sur chaque zone) ; a egalite, le premier
            // rencontre, faute de mieux.
            string nomCalque = zones.Where(z => z.Nom != "" && z.SourceNom != "BellaVel")
                    .GroupBy(z => z.Nom).OrderByDescending(g => g.Count())
                    .Select(g => g.Key).FirstOrDefault() ?? NomDeCalque(calque);
            // L'inscription BellaVel prime ici aussi : les autres prennent le nom retenu.
            foreach (var z in zones.Where(z => z.SourceNom != "BellaVel"))
            { if (z.Nom == "") z.SourceNom = "calque"; z.Nom = nomCalque; }
            return;
        }

        // Repli numéroté. Une seule zone sur le calque : son nom EST celui du calque —
        // on ne lui met pas un chiffre alors qu’il n’y en a pas deux.
        // Ordre de lecture d'un plan : de haut en bas par tranches de 5 m de hauteur
        // (les zones d'une meme tranche ne sont presque jamais a la bonne hauteur au
        // cm pres a cause des bords irreguliers), puis de gauche a droite.
        var sans = zones.Where(z => z.Nom == "")
            .OrderByDescending(z => Math.Round(Geometrie.Centre(z.Poly).Y / 5)).ThenBy(z => Geometrie.Centre(z.Poly).X).ToList();
        // A lone unnamed zone among named ones on the same layer still gets a number, as "Bureau
        // 1" when nomType is "Bureau".
        if (sans.Count == 1 && zones.Count == 1)
        { sans[0].Nom = NomDeCalque(calque); sans[0].SourceNom = "calque"; return; }
        for (int i = 0; i < sans.Count; i++) { sans[i].Nom = $"{nomType} {i + 1}"; sans[i].SourceNom = "numérotée"; }
    }

    /// <summary>
    /// Calques candidats : ceux où sont tracés des contours fermés, hors calques exclus
    /// et hors syntaxe BellaVel. Les noms sont proposés par l’inventaire des textes ;
    /// le type par le catalogue. Un calque est retenu s'il est déjà rattaché à un type,
    /// si le catalogue lui propose un type, ou s'il contient au moins deux locaux.
    /// </summary>
    public List<CalqueCandidat> Candidats(ProfilSite profil, ICollection<string> exclus,
        List<Point2d> centresLocaux)
    {
        var liste = new List<CalqueCandidat>();
        var metiers = profil?.Zones?.Metiers ?? new List<string>();
        foreach (var groupe in polylignes.GroupBy(p => p.Calque, StringComparer.OrdinalIgnoreCase))
        {
            // Excluded layers and prefix layers never appear, since the prefix already fixes their
            // type.
            if (exclus.Contains(groupe.Key)
                || groupe.Key.StartsWith(PrefixeCalque, StringComparison.OrdinalIgnoreCase)) continue;

            // Zones du calque, nommées : c'est là que se lit ce que le plan laisse à
            // deviner — le nom des zones et leur poids.
            var zones = groupe.Select(p => Construire(p.Poly, groupe.Key, "")).ToList();
            Nommer(zones, groupe.Key, "Zone");
            var aires = zones.Select(z => z.Aire).OrderBy(a => a).ToList();
            // Counts the room centres that fall inside at least one outline of the layer.
            int contenus = centresLocaux.Count(c => zones.Any(z => Geometrie.Contient(z.Poly, c)));
            // Numbered names are left out because they come from the numbering, not from the plan;
            // layer-derived names stay.
            var noms = zones.Where(z => z.SourceNom != "numérotée")
                .Select(z => z.Nom).Distinct().ToList();
            var prop = Catalogue.Proposer(groupe.Key, noms, metiers);
            bool deja = TypeDuCalque(groupe.Key, profil) != "";

            // An untyped layer needs a catalogue proposal or at least two contained room centres
            // to go on.
            if (!deja && prop == null && contenus < 2) continue;
            // Layers "0" (exact match) and DEFPOINTS are dropped unless already typed.
            if (!deja && (groupe.Key == "0" || groupe.Key.Equals("DEFPOINTS", StringComparison.OrdinalIgnoreCase)))
                continue;

            // Calque qui redessine les locaux un par un (au plus un local par zone
            // en médiane) : ce n'est pas un calque de zones.
            if (!deja && prop == null && centresLocaux.Count >= 3
                && zones.Count >= 0.5 * centresLocaux.Count && contenus >= 0.7 * centresLocaux.Count)
            {
                var parZone = zones.Select(z => centresLocaux.Count(c => Geometrie.Contient(z.Poly, c)))
                    .OrderBy(k => k).ToList();
                // Count / 2 takes the upper median when the count is even.
                if (parZone[parZone.Count / 2] <= 1) continue;
            }

            // Petits contours (aire médiane sous 4 m²) sans type : écartés.
            if (!deja && prop == null && zones.Count > 0 && aires[aires.Count / 2] < 4) continue;

            liste.Add(new CalqueCandidat
            {
                Calque = groupe.Key,
                NbZones = zones.Count,
                AireMediane = aires.Count > 0 ? aires[aires.Count / 2] : 0,
                NbLocauxContenus = contenus,
                Noms = noms.Take(4).ToList(),
                Propose = prop?.Code ?? "",
                DejaType = TypeDuCalque(groupe.Key, profil)
            });
        }
        // The sort is stable, so layers tied on all three keys keep their grouping order.
        return liste.OrderByDescending(c => c.DejaType != "")       // un type déjà rattaché d’abord
                    .ThenByDescending(c => c.Propose != "")        // puis les propositions du catalogue
                    .ThenByDescending(c => c.NbLocauxContenus).ToList();
    }
}
