/*
 * Stand-in for AutoCAD (the host program): the drawing file. A "<plan>.dwg" here holds JSON, the
 * stand-in's own plain format (written down in the README), so that a person can write a plan by
 * hand: INSUNITS, the current layer, layers, blocks with their entities, model-space entities, the
 * named objects dictionary, and layer states. Handles are kept, so that what the plug-in adds
 * (dictionaries, xrecords, extension dictionaries, layers, blocks, entities) reads back the same.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed partial class Database
{
    private static readonly double Deg = Math.PI / 180;

    /// <summary>Ouvre un dessin écrit dans le format JSON du stand-in.</summary>
    public static Database Ouvrir(string chemin)
    {
        JsonObject j;
        try { j = JsonNode.Parse(File.ReadAllText(chemin, Encoding.UTF8))!.AsObject(); }
        catch (JsonException ex) { throw new Runtime.Exception($"dessin illisible ({chemin}) : {ex.Message}"); }
        var db = new Database { Filename = Path.GetFullPath(chemin), Chargement = true };
        db.Insunits = (UnitsValue)((int?)j["INSUNITS"] ?? 0);
        var calques = (LayerTable)db.Objet(db.Calques_);
        foreach (var c in Liste(j["layers"]))
        {
            var nom = (string)c["name"];
            var ltr = (LayerTableRecord)calques.Chercher(nom);
            if (ltr == null) { ltr = new LayerTableRecord { nom = nom }; db.Ajouter(ltr, calques.H, Handle(c)); calques.Enregistrements.Add(ltr.H); }
            ltr.eteint = !((bool?)c["on"] ?? true); ltr.gele = (bool?)c["frozen"] ?? false;
            ltr.imprimable = (bool?)c["plottable"] ?? true; ltr.couleur = (short?)c["color"] ?? 7;
            ltr.epaisseur = (LineWeight)((int?)c["lineweight"] ?? -3);
            LireExtension(db, ltr, c);
        }
        var blocs = (BlockTable)db.Objet(db.Blocs_);
        var definitions = new List<(BlockTableRecord, JsonArray)>();
        foreach (var b in Liste(j["blocks"]))
        {
            var btr = new BlockTableRecord
            {
                nom = (string)b["name"], Origin = Point(b["origin"]), Units = (UnitsValue)((int?)b["units"] ?? 0),
                Comments = (string)b["comments"] ?? "", IsFromExternalReference = (bool?)b["xref"] ?? false,
            };
            db.Ajouter(btr, blocs.H, Handle(b)); blocs.Enregistrements.Add(btr.H);
            definitions.Add((btr, b["entities"]?.AsArray() ?? new JsonArray()));
        }
        // Les blocs sont tous déclarés avant leur contenu : un bloc peut en insérer un autre.
        foreach (var (btr, entites) in definitions) LireEntites(db, btr, entites);
        LireEntites(db, db.EspaceObjet, j["entities"]?.AsArray() ?? new JsonArray());
        LireDictionnaire(db, (DBDictionary)db.Objet(db.Nod_), j["dictionaries"]?.AsObject());
        if (j["CLAYER"] is JsonNode cl && calques.Chercher((string)cl) is { } courant) db.CalqueCourant = courant.H;
        foreach (var e in j["layerStates"]?.AsObject() ?? new JsonObject())
            db.LayerStateManager.Etats[e.Key] = e.Value!.AsObject().ToDictionary(x => x.Key,
                x => (!((bool?)x.Value!["on"] ?? true), (bool?)x.Value["frozen"] ?? false), StringComparer.OrdinalIgnoreCase);
        db.Chargement = false;
        return db;
    }

    /// <summary>Écrit le dessin dans le format JSON du stand-in (QSAVE).</summary>
    public void Enregistrer(string chemin)
    {
        var j = new JsonObject
        {
            ["INSUNITS"] = (int)Insunits,
            ["CLAYER"] = ((SymbolTableRecord)Objet(CalqueCourant)).Name,
            ["layers"] = new JsonArray(Calques().Select(c => (JsonNode)Extension(c, new JsonObject
            {
                ["name"] = c.Name, ["on"] = !c.IsOff, ["frozen"] = c.IsFrozen, ["plottable"] = c.IsPlottable,
                ["color"] = c.couleur, ["lineweight"] = (int)c.LineWeight, ["handle"] = c.Handle.ToString(),
            })).ToArray()),
            ["blocks"] = new JsonArray(((BlockTable)Objet(Blocs_)).Enregistrements.Select(h => (BlockTableRecord)Objet(h))
                .Where(b => !b.Efface && !b.IsLayout).Select(b => (JsonNode)new JsonObject
                {
                    ["name"] = b.Name, ["origin"] = Tableau(b.Origin), ["units"] = (int)b.Units, ["comments"] = b.Comments,
                    ["xref"] = b.IsFromExternalReference, ["handle"] = b.Handle.ToString(),
                    ["entities"] = new JsonArray(b.Contenu().Select(Ecrire).ToArray()),
                }).ToArray()),
            ["entities"] = new JsonArray(EspaceObjet.Contenu().Select(Ecrire).ToArray()),
            ["dictionaries"] = EcrireDictionnaire((DBDictionary)Objet(Nod_)),
            ["layerStates"] = new JsonObject(LayerStateManager.Etats.Select(e => new KeyValuePair<string, JsonNode>(e.Key,
                new JsonObject(e.Value.Select(x => new KeyValuePair<string, JsonNode>(x.Key,
                    new JsonObject { ["on"] = !x.Value.eteint, ["frozen"] = x.Value.gele })))))),
        };
        File.WriteAllText(chemin, j.ToJsonString(new JsonSerializerOptions
        { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
        Filename = Path.GetFullPath(chemin);
    }

    private static IEnumerable<JsonObject> Liste(JsonNode n) => n?.AsArray().Select(x => x!.AsObject()) ?? Enumerable.Empty<JsonObject>();
    private static long Handle(JsonNode n) => n["handle"] is JsonNode h ? long.Parse((string)h, NumberStyles.HexNumber) : 0;
    private static Point3d Point(JsonNode n) => n is JsonArray a ? new Point3d((double)a[0], (double)a[1], a.Count > 2 ? (double)a[2] : 0) : Point3d.Origin;
    private static Point2d Point2(JsonNode n) { var p = Point(n); return new Point2d(p.X, p.Y); }
    /// <summary>
    /// Only X and Y are written, so a Z read from a third number in the plan does not survive a
    /// save. A drawing saved by AutoCAD keeps the Z of its 3D points.
    /// </summary>
    private static JsonArray Tableau(Point3d p) => new(p.X, p.Y);
    private static JsonArray Tableau(Point2d p) => new(p.X, p.Y);

    private static void LireEntites(Database db, BlockTableRecord btr, JsonArray entites)
    {
        foreach (var n in entites)
        {
            var j = n!.AsObject();
            if (!Dxf.Types.TryGetValue((string)j["type"] ?? "", out var t) || !typeof(Entity).IsAssignableFrom(t))
                throw new Runtime.Exception($"type d'entité inconnu : {j["type"]}");
            var e = (Entity)Activator.CreateInstance(t);
            e.calque = (string)j["layer"] ?? "0";
            LireGeometrie(db, e, j);
            db.Ajouter(e, btr.H, Handle(j)); btr.Entites.Add(e.H);
            LireExtension(db, e, j);
            if (e is BlockReference br) LireAttributs(db, br, j["attributes"]);
        }
    }

    private static void LireGeometrie(Database db, Entity e, JsonObject j)
    {
        switch (e)
        {
            case Line l: l.StartPoint = Point(j["start"]); l.EndPoint = Point(j["end"]); break;
            case Arc a: a.Center = Point(j["center"]); a.Radius = (double)j["radius"]; a.StartAngle = (double)j["start"] * Deg; a.EndAngle = (double)j["end"] * Deg; break;
            case Circle c: c.Center = Point(j["center"]); c.Radius = (double)j["radius"]; break;
            case Polyline p:
                p.Closed = (bool?)j["closed"] ?? false;
                var b = j["bulges"]?.AsArray();
                p.sommets = j["points"]!.AsArray().Select(Point2).ToList();
                p.bulges = p.sommets.Select((_, i) => b != null && i < b.Count ? (double)b[i] : 0).ToList();
                break;
            case Polyline2d p2: p2.Closed = (bool?)j["closed"] ?? false; p2.sommets = j["points"]!.AsArray().Select(Point2).ToList(); break;
            case DBText t:
                t.Position = Point(j["position"]); t.AlignmentPoint = j["align"] is JsonNode al ? Point(al) : t.Position;
                t.Height = (double?)j["height"] ?? 0.2; t.TextString = (string)j["text"] ?? ""; t.Rotation = ((double?)j["rotation"] ?? 0) * Deg;
                if (j["justify"] is JsonNode ju) t.Justify = (AttachmentPoint)Enum.Parse(typeof(AttachmentPoint), (string)ju, true);
                if (t is AttributeDefinition ad)
                {
                    ad.Tag = (string)j["tag"] ?? ""; ad.Prompt = (string)j["prompt"] ?? ""; ad.Constant = (bool?)j["constant"] ?? false;
                    ad.Invisible = (bool?)j["invisible"] ?? false; ad.LockPositionInBlock = (bool?)j["lock"] ?? false;
                }
                if (t is AttributeReference ar) { ar.Tag = (string)j["tag"] ?? ""; ar.Invisible = (bool?)j["invisible"] ?? false; }
                break;
            case MText m:
                m.Location = Point(j["position"]); m.Contents = (string)j["text"] ?? ""; m.TextHeight = (double?)j["height"] ?? 0.2;
                if (j["attachment"] is JsonNode at) m.Attachment = (AttachmentPoint)Enum.Parse(typeof(AttachmentPoint), (string)at, true);
                break;
            case BlockReference r:
                r.Position = Point(j["position"]);
                r.ScaleFactors = j["scale"] is JsonArray s ? new Scale3d((double)s[0], (double)s[1], 1) : new Scale3d((double?)j["scale"] ?? 1);
                r.Rotation = ((double?)j["rotation"] ?? 0) * Deg;
                var bloc = ((BlockTable)db.Objet(db.Blocs_)).Chercher((string)j["block"]) ?? throw new Runtime.Exception($"bloc inconnu : {j["block"]}");
                r.BlockTableRecord = bloc.ObjectId;
                break;
            case Hatch h:
                h.boucles = Liste(j["loops"]).Select(b2 => b2["edges"] is JsonArray bords
                    ? new HatchLoop(null, bords.Select(x => x!["line"] is JsonArray ln
                        ? (Curve2d)new LineSegment2d(Point2(ln[0]), Point2(ln[1]))
                        : new CircularArc2d(Point2(x["arc"]!["center"]), (double)x["arc"]!["radius"], (double)x["arc"]!["start"] * Deg, (double)x["arc"]!["end"] * Deg)).ToList())
                    : new HatchLoop(b2["points"]!.AsArray().Select((p, i) => new BulgeVertex(Point2(p),
                        b2["bulges"] is JsonArray bu && i < bu.Count ? (double)bu[i] : 0)).ToList(), null)).ToList();
                break;
            case Solid so: so.coins = j["points"]!.AsArray().Select(Point).ToList(); break;
            case Face f: f.coins = j["points"]!.AsArray().Select(Point).ToList(); break;
            case DBPoint pt: pt.Position = Point(j["position"]); break;
        }
    }

    /// <summary>
    /// Attributs d'une insertion : la forme écrite par le stand-in (liste d'ATTRIB complets), ou la
    /// forme courte d'un plan écrit à la main, {"ETIQUETTE": "valeur"}, qui pose chaque attribut
    /// défini dans le bloc à sa place, avec sa valeur par défaut quand le plan n'en donne pas.
    /// </summary>
    private static void LireAttributs(Database db, BlockReference br, JsonNode attributs)
    {
        if (attributs is JsonArray liste)
        {
            foreach (var a in Liste(liste))
            {
                var ar = new AttributeReference { calque = (string)a["layer"] ?? br.calque };
                LireGeometrie(db, ar, a);
                db.Ajouter(ar, br.H, Handle(a)); br.attributs.Add(ar.H);
                LireExtension(db, ar, a);
            }
            return;
        }
        var valeurs = attributs?.AsObject();
        foreach (var ad in br.Definition.Contenu().OfType<AttributeDefinition>().Where(d => !d.Constant))
        {
            var ar = new AttributeReference { calque = br.calque };
            ar.SetAttributeFromBlock(ad, br.BlockTransform);
            if (valeurs?.FirstOrDefault(v => string.Equals(v.Key, ad.Tag, StringComparison.OrdinalIgnoreCase)).Value is JsonNode v) ar.TextString = (string)v;
            db.Ajouter(ar, br.H); br.attributs.Add(ar.H);
        }
    }

    private static void LireExtension(Database db, DBObject o, JsonObject j)
    {
        if (j["xdict"] is not JsonObject x) return;
        var d = new DBDictionary();
        db.Ajouter(d, o.H, Handle(x));
        o.Extension = d.H;
        LireDictionnaire(db, d, x["entries"]?.AsObject());
    }

    private static void LireDictionnaire(Database db, DBDictionary d, JsonObject entrees)
    {
        foreach (var e in entrees ?? new JsonObject())
        {
            var v = e.Value!.AsObject();
            // Every value that is not a string is read back as a double. In AutoCAD, the
            // TypedValue of an Xrecord keeps the type its group code calls for, such as a short
            // for codes 70 to 79 or an int for 90 to 99.
            DBObject o = v["xrecord"] is JsonArray data
                ? new Xrecord { Valeurs = data.Select(x => new TypedValue((int)x![0]!, x[1] is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : (object)(double)x[1]!)).ToList() }
                : new DBDictionary();
            db.Ajouter(o, d.H, Handle(v));
            d.Cles.Add(e.Key); d.Valeurs.Add(o.H);
            if (o is DBDictionary sous) LireDictionnaire(db, sous, v["entries"]?.AsObject());
            LireExtension(db, o, v);
        }
    }

    private JsonObject Extension(DBObject o, JsonObject j)
    {
        if (o.Extension != 0 && Objet(o.Extension, false) is DBDictionary x && !x.Efface)
            j["xdict"] = new JsonObject { ["handle"] = x.Handle.ToString(), ["entries"] = EcrireDictionnaire(x) };
        return j;
    }

    private JsonObject EcrireDictionnaire(DBDictionary d)
    {
        var j = new JsonObject();
        foreach (DBDictionaryEntry e in d)
        {
            var o = Objet(e.Value.H);
            j[e.Key] = Extension(o, o is Xrecord xr
                ? new JsonObject { ["handle"] = o.Handle.ToString(), ["xrecord"] = new JsonArray(xr.Valeurs.Select(v => (JsonNode)new JsonArray(
                    (int)v.TypeCode, v.Value is string s ? JsonValue.Create(s) : JsonValue.Create(Convert.ToDouble(v.Value, CultureInfo.InvariantCulture)))).ToArray()) }
                : new JsonObject { ["handle"] = o.Handle.ToString(), ["entries"] = EcrireDictionnaire((DBDictionary)o) });
        }
        return j;
    }

    private JsonNode Ecrire(Entity e)
    {
        var j = new JsonObject { ["type"] = Dxf.Nom(e.GetType()), ["handle"] = e.Handle.ToString(), ["layer"] = e.Layer };
        switch (e)
        {
            case Line l: j["start"] = Tableau(l.StartPoint); j["end"] = Tableau(l.EndPoint); break;
            case Arc a: j["center"] = Tableau(a.Center); j["radius"] = a.Radius; j["start"] = a.StartAngle / Deg; j["end"] = a.EndAngle / Deg; break;
            case Circle c: j["center"] = Tableau(c.Center); j["radius"] = c.Radius; break;
            case Polyline p:
                j["closed"] = p.Closed; j["points"] = new JsonArray(p.sommets.Select(x => (JsonNode)Tableau(x)).ToArray());
                j["bulges"] = new JsonArray(p.bulges.Select(x => (JsonNode)x).ToArray());
                break;
            case Polyline2d p2: j["closed"] = p2.Closed; j["points"] = new JsonArray(p2.sommets.Select(x => (JsonNode)Tableau(x)).ToArray()); break;
            case DBText t:
                j["position"] = Tableau(t.Position); j["align"] = Tableau(t.AlignmentPoint); j["height"] = t.Height;
                j["text"] = t.TextString; j["rotation"] = t.Rotation / Deg; j["justify"] = t.Justify.ToString();
                if (t is AttributeDefinition ad) { j["tag"] = ad.Tag; j["prompt"] = ad.Prompt; j["constant"] = ad.Constant; j["invisible"] = ad.Invisible; j["lock"] = ad.LockPositionInBlock; }
                if (t is AttributeReference ar) { j["tag"] = ar.Tag; j["invisible"] = ar.Invisible; }
                break;
            case MText m: j["position"] = Tableau(m.Location); j["text"] = m.Contents; j["height"] = m.TextHeight; j["attachment"] = m.Attachment.ToString(); break;
            case BlockReference r:
                // The scale is written as X and Y only, and reading an array scale sets Z to 1, so
                // a Z scale factor is not kept. AutoCAD stores all three factors of an insertion.
                j["block"] = r.Name; j["position"] = Tableau(r.Position); j["scale"] = new JsonArray(r.ScaleFactors.X, r.ScaleFactors.Y);
                j["rotation"] = r.Rotation / Deg;
                j["attributes"] = new JsonArray(r.attributs.Select(h => (Entity)Objet(h)).Where(a => !a.Efface).Select(Ecrire).ToArray());
                break;
            case Hatch h:
                j["loops"] = new JsonArray(h.boucles.Select(b => (JsonNode)(b.IsPolyline
                    ? new JsonObject
                    {
                        ["points"] = new JsonArray(b.Polyline.Select(v => (JsonNode)Tableau(v.Vertex)).ToArray()),
                        ["bulges"] = new JsonArray(b.Polyline.Select(v => (JsonNode)v.Bulge).ToArray()),
                    }
                    : new JsonObject
                    {
                        ["edges"] = new JsonArray(b.Curves.Select(c => (JsonNode)(c is LineSegment2d s
                            ? new JsonObject { ["line"] = new JsonArray(Tableau(s.StartPoint), Tableau(s.EndPoint)) }
                            : new JsonObject { ["arc"] = new JsonObject { ["center"] = Tableau(((CircularArc2d)c).Center), ["radius"] = ((CircularArc2d)c).Radius,
                                ["start"] = c.GetInterval().LowerBound / Deg, ["end"] = c.GetInterval().UpperBound / Deg } })).ToArray()),
                    })).ToArray());
                break;
            case Solid so: j["points"] = new JsonArray(so.coins.Select(x => (JsonNode)Tableau(x)).ToArray()); break;
            case Face f: j["points"] = new JsonArray(f.coins.Select(x => (JsonNode)Tableau(x)).ToArray()); break;
            case DBPoint pt: j["position"] = Tableau(pt.Position); break;
        }
        return Extension(e, j);
    }
}
