/*
 * Writes each room's zones into its label. Preparer works out, without writing anything, which
 * value goes into which attribute: for each room on the room layers, each label whose insertion
 * point lies in it and each zone type, the zone holding that point (Affecter.Point). A client label
 * (the block the profile names) receives it only in one of its existing attributes, the one mapped
 * to the type; a BellaVel label (BELLAVEL_ETIQUETTE, see CmdLocal) receives it in an invisible
 * attribute ZONE_<code>, added when missing. A different value already in a client label is a
 * conflict, kept unless the operator retains it. Ecrire writes the retained changes in the
 * caller's transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BellaVel.Commandes;
using BellaVel.Geo;
using BellaVel.Profil;

namespace BellaVel.Zones;

/// <summary>Plan d'écriture des zones dans les étiquettes des locaux.</summary>
public class EcritureEtiquettes
{
    /// <summary>Une valeur à écrire dans un attribut d'étiquette.</summary>
    public class Changement
    {
        public string Local = "", NomType = "", Tag = "", Ancien = "", Nouveau = "", Etat = "";
        /// <summary>Valeur du client différente : écrite seulement si elle est retenue.</summary>
        public bool Conflit;
        public bool Retenu { get; set; }
        /// <summary>Étiquette, et attribut à changer (nul : attribut invisible à ajouter).</summary>
        internal ObjectId Etiquette, Attribut;
    }

    /// <summary>Types de zones présents dans le plan (0 : rien à écrire), locaux lus.</summary>
    public int Types, Locaux, Identiques, SansEtiquette;
    public List<Changement> Changements = new();
    /// <summary>(bloc du client, code de type) → attribut qui reçoit la zone ; "" = ne pas écrire.</summary>
    public Dictionary<(string bloc, string type), string> Correspondances = new();
    public Dictionary<string, List<string>> TagsParBloc = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> NomsTypes = new();

    /// <summary>Calcule les changements sans rien écrire ; choix : (bloc, type) → attribut, null = automatique.</summary>
    public static EcritureEtiquettes Preparer(Database db, Transaction tr, ProfilSite profil, Dictionary<(string, string), string>? choix)
    {
        var p = new EcritureEtiquettes();
        double f = Geometrie.MetresParUnite(db, profil.Unite);
        var lu = new LecteurZones();
        lu.Lire(db, tr, f, null);
        var parType = lu.Zones(profil).GroupBy(z => z.Type.ToUpperInvariant()).ToList();
        p.Types = parType.Count;
        foreach (var g in parType) p.NomsTypes[g.Key] = LecteurZones.NomDuType(g.Key, profil);
        string client = profil.Locaux.BlocEtiquette ?? "";
        var blocs = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (client != "" && blocs.Has(client))
        {
            var tags = ((BlockTableRecord)tr.GetObject(blocs[client], OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<AttributeDefinition>().Where(a => !a.Constant).Select(a => a.Tag).ToList();
            p.TagsParBloc[client] = tags;
            // By default, the attribute whose tag holds the type code or spells the type's name.
            foreach (var g in parType)
                p.Correspondances[(client, g.Key)] = choix != null && choix.TryGetValue((client, g.Key), out var t) ? t
                    : tags.FirstOrDefault(a => Catalogue.Normaliser(a).Split(' ').Contains(g.Key)
                        || Catalogue.Normaliser(a) == Catalogue.Normaliser(p.NomsTypes[g.Key])) ?? "";
        }
        var etiquettes = new List<(BlockReference Br, bool Bellavel, Point2d Pt)>();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
            bool bv = br.Name.Equals(CmdLocal.BlocBellavel, StringComparison.OrdinalIgnoreCase);
            if (bv || client != "" && br.Name.Equals(client, StringComparison.OrdinalIgnoreCase))
                etiquettes.Add((br, bv, new Point2d(br.Position.X * f, br.Position.Y * f)));
        }
        var locaux = CmdZones.Locaux(db, tr, profil, f);
        p.Locaux = locaux.Count;
        foreach (var (handle, contour) in locaux)
        {
            var dedans = etiquettes.Where(e => Geometrie.Contient(contour, e.Pt)).ToList();
            if (dedans.Count == 0) { p.SansEtiquette++; continue; }
            foreach (var (br, bv, pt) in dedans)
            {
                var atts = br.AttributeCollection.Cast<ObjectId>().Select(a => (AttributeReference)tr.GetObject(a, OpenMode.ForRead)).ToList();
                string tagCode = bv ? "CODE" : profil.Locaux.AttributCode ?? "";
                string local = atts.FirstOrDefault(a => a.Tag.Equals(tagCode, StringComparison.OrdinalIgnoreCase))?.TextString.Trim() is { Length: > 0 } c ? c : "local " + handle;
                foreach (var g in parType)
                {
                    string zone = Affecter.Point(pt, g);
                    string tag = bv ? "ZONE_" + g.Key : p.Correspondances[(client, g.Key)];
                    if (zone == "" || tag == "") continue;
                    var att = atts.FirstOrDefault(a => a.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));
                    // Jamais d'attribut ajouté aux blocs du client.
                    if (att == null && !bv) continue;
                    string ancien = att?.TextString.Trim() ?? "";
                    if (ancien == zone) { p.Identiques++; continue; }
                    bool conflit = !bv && ancien != "";
                    p.Changements.Add(new Changement
                    {
                        Local = local, NomType = p.NomsTypes[g.Key], Tag = tag, Ancien = ancien, Nouveau = zone, Conflit = conflit, Retenu = !conflit,
                        Etat = conflit ? "valeur du client différente" : att == null ? "attribut invisible ajouté" : ancien == "" ? "à remplir" : "mise à jour",
                        Etiquette = br.ObjectId, Attribut = att?.ObjectId ?? ObjectId.Null,
                    });
                }
            }
        }
        return p;
    }

    /// <summary>Écrit les changements retenus dans la transaction de l'appelant : (valeurs écrites, attributs ajoutés).</summary>
    public (int ecrits, int ajoutes) Ecrire(Database db, Transaction tr)
    {
        int ecrits = 0, ajoutes = 0;
        foreach (var c in Changements.Where(c => c.Retenu))
        {
            ecrits++;
            if (!c.Attribut.IsNull) { ((AttributeReference)tr.GetObject(c.Attribut, OpenMode.ForWrite)).TextString = c.Nouveau; continue; }
            var br = (BlockReference)tr.GetObject(c.Etiquette, OpenMode.ForWrite);
            var ar = new AttributeReference { Tag = c.Tag, TextString = c.Nouveau, Invisible = true, Position = br.Position, Height = 0.13 * br.ScaleFactors.X };
            ar.SetDatabaseDefaults(db);
            ar.Layer = br.Layer;
            br.AttributeCollection.AppendAttribute(ar);
            tr.AddNewlyCreatedDBObject(ar, true);
            ajoutes++;
        }
        return (ecrits, ajoutes);
    }
}
