/*
 * Walks model space once and turns block references into equipment occurrences. Closed polylines
 * on the contour layer become room occurrences, each named by the first label block inside it.
 * Linked occurrences are grouped by representation id and matched against the REPRESENTATIONS
 * records under the BELLAVEL named-object dictionary: unknown links are foreign, extra holders are
 * copies, and records no object claims are marked missing. Unlinked targets are reported as new
 * and, when writing is allowed, registered through Creer, which writes the entity, the
 * representation and the link on the object. All work runs inside the caller's transaction, and
 * the public lists and counters are meant to be read after Executer returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using BellaVel.Geo;
using BellaVel.Profil;

namespace BellaVel.Registre
{
    /// <summary>
    /// Parcourt l'espace objet : repère les blocs équipement et les contours de local, les compare au
    /// registre, rattrape les copies hors lien, et en crée les nouveaux.
    /// </summary>
    public class Analyse
    {
        /// <summary>
        /// Each axis is compared separately against this absolute tolerance in drawing units. A
        /// stored x of 10 against 10.0000005 counts as the same place, while 10.00001 counts as
        /// moved.
        /// </summary>
        private const double TolerancePosition = 1e-6;
        /// <summary>
        /// LireBloc compares against these names after upper-casing the tag, and only when no
        /// profile rule names the identifier attribute.
        /// </summary>
        private static readonly string[] AttributsRepere = { "TAG", "REPERE", "REPÈRE", "CODE", "ID", "NUM", "NUMERO" };

        /// <summary>
        /// Null means every block reference is a target (see Executer). Names are matched
        /// case-insensitively.
        /// </summary>
        private readonly HashSet<string> blocsCibles;
        /// <summary>
        /// There is one rule per block name; when the profile repeats a block name, only its first
        /// rule is kept.
        /// </summary>
        private readonly Dictionary<string, RegleEquipement> regles;
        /// <summary>
        /// Null in the legacy form, which turns off both label reading and room detection.
        /// </summary>
        private readonly ReglesLocaux reglesLocaux;
        private readonly string siteId;
        private readonly bool ecrire;
        private readonly bool creerNouveaux;
        private readonly ResolutionCopies resolution;

        // Issus du compte rendu :
        public int EquipementsAuRegistre;
        public int LocauxAuRegistre;
        public int RepresentationsAuRegistre;
        public readonly List<string> Nouveaux = new List<string>();
        public readonly List<string> Retrouves = new List<string>();
        public readonly List<string> Deplaces = new List<string>();
        public readonly List<string> Rattaches = new List<string>();
        public readonly List<string> Copies = new List<string>();
        public readonly List<string> Etrangeres = new List<string>();
        public readonly List<string> Manquantes = new List<string>();
        public readonly List<string> Reapparues = new List<string>();
        public readonly List<string> Divergences = new List<string>();
        public readonly List<string> Resolues = new List<string>();
        public string DocumentId = "";

        // Issus de l'analyse, relus par les commandes :
        public readonly List<Occurrence> Presents = new List<Occurrence>();
        public Dictionary<string, Enregistrement> Equipements = new Dictionary<string, Enregistrement>();
        public Dictionary<string, Enregistrement> Locaux = new Dictionary<string, Enregistrement>();

        /// <summary>Forme historique, sans profil : les blocs reconnus par leur nom.</summary>
        public Analyse(IEnumerable<string> blocs, bool ecrire, bool creerNouveaux, ResolutionCopies resolution)
            : this(blocs, null, null, "SITE", ecrire, creerNouveaux, resolution) { }

        /// <summary>
        /// Forme pilotée par le profil : seuls les blocs déclarés sont des équipements, les contours
        /// dont le calque est le calque de contour reconstituent des locaux.
        /// </summary>
        public Analyse(ProfilSite profil, bool ecrire, bool creerNouveaux, ResolutionCopies resolution)
            : this(profil.Equipements.Select(r => r.Bloc), profil.Equipements, profil.Locaux, profil.Site.Id,
                   ecrire, creerNouveaux, resolution) { }

        /// <summary>
        /// Both public forms funnel here. A blank site id falls back to "SITE", which the first
        /// write stores in META.
        /// </summary>
        private Analyse(IEnumerable<string> blocs, IEnumerable<RegleEquipement> regles, ReglesLocaux locaux,
                        string siteId, bool ecrire, bool creerNouveaux, ResolutionCopies resolution)
        {
            blocsCibles = blocs == null ? null : new HashSet<string>(blocs, StringComparer.OrdinalIgnoreCase);
            this.regles = (regles ?? Enumerable.Empty<RegleEquipement>())
                .GroupBy(r => r.Bloc, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            reglesLocaux = locaux;
            this.siteId = string.IsNullOrWhiteSpace(siteId) ? "SITE" : siteId;
            this.ecrire = ecrire;
            // New items can only be created when writing is on, so Executer may call Creer for
            // unknown objects only in that case.
            this.creerNouveaux = creerNouveaux && ecrire;
            // Sans --ecrire, aucune décision de résolution ne peut être écrite : on reste en simulation stricte.
            this.resolution = ecrire ? resolution : ResolutionCopies.Signaler;
        }

        /// <summary>Un bloc étiquette du dessin : son point d'insertion et ses attributs.</summary>
        private class Etiquette
        {
            public Point2d Point;
            public Dictionary<string, string> Attributs;   // tag -> texte
        }

        /// <summary>Relève les blocs étiquette de l'espace objet, avec leur point d'insertion et leurs attributs.</summary>
        private List<Etiquette> LireEtiquettes(Database db, Transaction tr)
        {
            var liste = new List<Etiquette>();
            // Without room rules or a label block name, every contour stays bare: it has no
            // identifier, name or attributes.
            if (reglesLocaux == null || reglesLocaux.BlocEtiquette == "") return liste;
            var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var blocClasse = RXObject.GetClass(typeof(BlockReference));
            foreach (ObjectId idObj in btr)
            {
                // The class is tested on the ObjectId before opening, so only block references are
                // opened.
                if (!idObj.ObjectClass.IsDerivedFrom(blocClasse)) continue;
                var br = (BlockReference)tr.GetObject(idObj, OpenMode.ForRead);
                // NomEffectif resolves dynamic blocks to their base definition, so modified
                // instances still match the label block name.
                if (!string.Equals(NomEffectif(tr, br), reglesLocaux.BlocEtiquette, StringComparison.OrdinalIgnoreCase))
                    continue;
                var atts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjectId idAtt in br.AttributeCollection)
                {
                    var ar = (AttributeReference)tr.GetObject(idAtt, OpenMode.ForRead);
                    // If a tag repeats, the later value overwrites the earlier one. Values are
                    // trimmed, unlike in LireBloc.
                    atts[ar.Tag] = (ar.TextString ?? "").Trim();
                }
                // Only X and Y are kept, because the containment test is planar.
                liste.Add(new Etiquette { Point = new Point2d(br.Position.X, br.Position.Y), Attributs = atts });
            }
            return liste;
        }

        /// <summary>
        /// Reconstitue un local à partir d'un contour polyligne et de la première étiquette qu'il contient.
        /// </summary>
        private Occurrence LireContour(Polyline pl, List<Etiquette> etiquettes)
        {
            var points = Geometrie.Points(pl);
            // For example, a closed square read as five points, with the last equal to the first,
            // keeps four.
            if (points.Count > 1 && points[0].IsEqualTo(points[points.Count - 1]))
                points.RemoveAt(points.Count - 1);   // une polyligne fermée peut répéter son premier point

            // With fewer than three points the centre falls back to (0,0) and no label is
            // attached. Executer then refuses such a contour as a target for creation.
            var o = new Occurrence
            {
                Objet = pl, Kind = Schema.KindLocal, Type = "local",
                Handle = pl.Handle.ToString(),
                X = points.Count >= 3 ? Geometrie.Centre(points).X : 0,
                Y = points.Count >= 3 ? Geometrie.Centre(points).Y : 0,
                Contour = points
            };

            if (points.Count < 3 || reglesLocaux == null) return o;
            // Every label whose insertion point lies inside is collected. Only the first one, in
            // model-space order, supplies the values.
            var dansContour = etiquettes.Where(e => Geometrie.Contient(points, e.Point)).ToList();
            if (dansContour.Count == 0) return o;     // contour nu
            var e0 = dansContour[0];
            o.PointEtiquette = e0.Point;
            // An empty key in the rules yields "" instead of a lookup, so an unset rule never
            // picks up an attribute.
            string Att(string cle) => cle != "" && e0.Attributs.TryGetValue(cle, out var v) ? v : "";
            o.Repere = Att(reglesLocaux.AttributCode);
            o.Nom = Att(reglesLocaux.AttributNom);
            o.SurfaceEtiquette = Att(reglesLocaux.AttributSurface);   // la surface est indicative, jamais clé
            // The attributes are sorted by tag, and '|' is replaced so the pipe stays a separator.
            // For example, NOM=Hall and CODE=A1 give "CODE=A1|NOM=Hall". Executer compares this
            // string with attributs_lus to report divergences.
            o.Attributs = string.Join("|", e0.Attributs.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value.Replace("|", "¦")));
            if (dansContour.Count > 1)
                o.Nom = (o.Nom + $" [{dansContour.Count} étiquettes dans ce contour]").Trim();
            return o;
        }

        public void Executer(Database db, Transaction tr)
        {
            // The root dictionary is created only when writing. Otherwise it may be null, and then
            // every sub-dictionary and META stay null too.
            DBDictionary racine = Stockage.Dictionnaire(tr, db.NamedObjectsDictionaryId, Schema.Racine, ecrire);
            DBDictionary dEq = null, dLoc = null, dRep = null;
            Enregistrement meta = null;
            if (racine != null)
            {
                meta = Stockage.LireXrecord(tr, racine, Schema.Meta);
                // An ordinal string comparison against "1" decides. The throw happens before this
                // method writes any record.
                if (meta != null && string.CompareOrdinal(meta[Schema.SchemaVersion], Schema.Version) > 0)
                    throw new InvalidOperationException(
                        $"Registre au format {meta[Schema.SchemaVersion]}, plus récent que ce plugin ({Schema.Version}) : rien n'est modifié.");
                // The first writing run creates META. Its document_id becomes the
                // owner_document_id of every entity created without an existing link.
                if (meta == null && ecrire)
                {
                    meta = new Enregistrement();
                    meta[Schema.SchemaVersion] = Schema.Version;
                    meta[Schema.SiteId] = siteId;
                    meta[Schema.DocumentId] = Guid.NewGuid().ToString("N");
                    meta[Schema.CreeLe] = DateTime.Now.ToString("s");
                    Stockage.EcrireXrecord(tr, racine, Schema.Meta, meta);
                }
                dEq = Stockage.Dictionnaire(tr, racine.ObjectId, Schema.Equipements, ecrire);
                dLoc = Stockage.Dictionnaire(tr, racine.ObjectId, Schema.Locaux, ecrire);
                dRep = Stockage.Dictionnaire(tr, racine.ObjectId, Schema.Representations, ecrire);
            }
            // Stays empty when there is no META.
            DocumentId = meta?[Schema.DocumentId] ?? "";

            // Keyed by representation id. The matching below mutates these records in place before
            // writing them back.
            var repr = Stockage.Tout(tr, dRep);
            var etiquettes = LireEtiquettes(db, tr);
            var inconnus = new List<Occurrence>();
            // Groups linked objects by the representation they claim, so several objects carrying
            // the same link can be detected as copies.
            var parRepresentation = new Dictionary<string, List<Occurrence>>();

            var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var blocClasse = RXObject.GetClass(typeof(BlockReference));
            var polyClasse = RXObject.GetClass(typeof(Polyline));
            foreach (ObjectId idObj in btr)
            {
                Occurrence o = null;
                bool cible = false;
                if (idObj.ObjectClass.IsDerivedFrom(blocClasse))
                {
                    var br = (BlockReference)tr.GetObject(idObj, OpenMode.ForRead);
                    o = LireBloc(tr, br);
                    cible = blocsCibles == null || blocsCibles.Contains(o.Bloc);
                }
                else if (idObj.ObjectClass.IsDerivedFrom(polyClasse))
                {
                    var pl = (Polyline)tr.GetObject(idObj, OpenMode.ForRead);
                    // Seul le calque de contour désigne un local — jamais la géométrie seule.
                    bool calqueContour = reglesLocaux != null && reglesLocaux.CalqueContours != "" &&
                                         string.Equals(pl.Layer, reglesLocaux.CalqueContours, StringComparison.OrdinalIgnoreCase);
                    // The link is read before the layer and closure filters, so a linked polyline
                    // is tracked even off the contour layer or when open.
                    var lien = Stockage.LireLien(tr, pl);
                    // Hors calque de contour, une polyligne n'est retenue que si elle porte un lien.
                    if (!calqueContour && lien == null) continue;
                    if (!pl.Closed && lien == null) continue;   // ouverte, non liée : autre polyligne du fond de plan
                    o = LireContour(pl, etiquettes);
                    o.Lien = lien;
                    // Only closed polylines on the contour layer with at least three distinct
                    // points may become new rooms. Linked ones are matched whatever their layer.
                    cible = calqueContour && pl.Closed && o.Contour.Count >= 3;
                }
                else continue;

                // Lien porté par l'objet lui-même.
                if (o.Lien == null) o.Lien = Stockage.LireLien(tr, o.Objet);

                // Unlinked objects that are not targets are ignored entirely.
                if (o.Lien == null)
                {
                    if (cible) inconnus.Add(o);
                    continue;
                }
                // The indexer returns "" for a missing key, so links without a representation id
                // group together under "".
                string idRep = o.Lien[Schema.RepresentationId];
                if (!parRepresentation.TryGetValue(idRep, out var liste))
                    parRepresentation[idRep] = liste = new List<Occurrence>();
                liste.Add(o);
            }

            // Collects the representation ids matched to an object, so the next loop can tell
            // which records went missing.
            var vus = new HashSet<string>();
            // Occurrences liées sans représentation retenue : étrangères et copies.
            var doublonsNonResolus = new List<Occurrence>();

            foreach (var groupe in parRepresentation)
            {
                repr.TryGetValue(groupe.Key, out var rep);
                // The link names a representation absent from this register, so every holder is
                // foreign and goes to copy resolution.
                if (rep == null)
                {
                    foreach (var o in groupe.Value) { Etrangeres.Add(Decrire(o)); doublonsNonResolus.Add(o); }
                    continue;
                }
                // The holder whose handle equals the stored one is the original. For example, in a
                // group of three where one handle matches, that one is present and the other two
                // are copies.
                var original = groupe.Value.FirstOrDefault(o => o.Handle == rep[Schema.Handle]);
                // Le handle enregistré a disparu mais une seule occurrence porte cette représentation :
                // on la rattache en mettant le handle à jour.
                bool enSecours = false;
                // A lone holder is adopted only when it is alone. With two holders and no handle
                // match, both become copies, the representation is not marked seen, and it is
                // reported missing below.
                if (original == null && groupe.Value.Count == 1)
                {
                    original = groupe.Value[0];
                    Rattaches.Add(Decrire(original) + " (ancien handle " + rep[Schema.Handle] + ")");
                    rep[Schema.Handle] = original.Handle;
                    enSecours = true;
                }
                foreach (var o in groupe.Value.Where(o => !ReferenceEquals(o, original)))
                {
                    Copies.Add(Decrire(o));
                    doublonsNonResolus.Add(o);
                }
                if (original == null) continue;
                vus.Add(groupe.Key);
                Presents.Add(original);
                bool aEcrire = enSecours;
                // A record previously marked missing is flipped back and reported as reappeared.
                if (rep[Schema.Etat] == Schema.EtatManquante) { rep[Schema.Etat] = Schema.EtatPresente; Reapparues.Add(Decrire(original)); aEcrire = true; }
                // For example, stored (10 ; 5) and found at (12 ; 5) reports "de (10 ; 5)" and
                // stores the new coordinates.
                if (!MemePosition(rep, original))
                {
                    Deplaces.Add($"{Decrire(original)} de ({rep[Schema.X]} ; {rep[Schema.Y]})");
                    rep[Schema.X] = Nombre(original.X);
                    rep[Schema.Y] = Nombre(original.Y);
                    aEcrire = true;
                }
                else Retrouves.Add(Decrire(original));
                // Attribute differences are only reported; the stored attributs_lus is never
                // updated here. A room's labels are read only with a label block, so without one
                // there is nothing to compare.
                if (rep[Schema.AttributsLus] != original.Attributs && (original.Kind != Schema.KindLocal || reglesLocaux != null && reglesLocaux.BlocEtiquette != ""))
                    Divergences.Add($"{Decrire(original)} : registre [{rep[Schema.AttributsLus]}] / dessin [{original.Attributs}]");
                // The record is rewritten only when the handle, state or position changed and
                // writing is on.
                if (aEcrire && ecrire) Stockage.EcrireXrecord(tr, dRep, groupe.Key, rep);
            }

            // Les représentations non vues sont marquées manquantes ; le registre n'efface rien.
            foreach (var kv in repr)
            {
                // Records already marked missing are skipped, so each disappearance is reported
                // only once.
                if (vus.Contains(kv.Key) || kv.Value[Schema.Etat] == Schema.EtatManquante) continue;
                Manquantes.Add($"{kv.Value[Schema.Bloc]} handle {kv.Value[Schema.Handle]} ({kv.Value[Schema.EntityKind]} {Court(kv.Value[Schema.EntityId])} conservé)");
                if (ecrire) { kv.Value[Schema.Etat] = Schema.EtatManquante; Stockage.EcrireXrecord(tr, dRep, kv.Key, kv.Value); }
            }

            // New items are always listed, but are created only when creerNouveaux survived the
            // constructor's ecrire check.
            foreach (var o in inconnus)
            {
                Nouveaux.Add(Decrire(o));
                if (creerNouveaux)
                {
                    Creer(tr, dEq, dLoc, dRep, meta, o, null);
                    Presents.Add(o);
                }
            }

            // Both foreign links and copies are resolved. NouvelEquipement gives each one a fresh
            // entity and replaces its link; the other choice keeps the linked entity and owner and
            // adds a further representation.
            if (resolution != ResolutionCopies.Signaler)
            {
                foreach (var o in doublonsNonResolus)
                {
                    if (resolution == ResolutionCopies.NouvelEquipement)
                    {
                        Creer(tr, dEq, dLoc, dRep, meta, o, null);
                        Resolues.Add(Decrire(o) + " -> nouvelle entité");
                    }
                    else
                    {
                        Creer(tr, dEq, dLoc, dRep, meta, o, o.Lien);
                        Resolues.Add(Decrire(o) + " -> représentation supplémentaire de " + Court(o.Lien[Schema.EntityId]));
                    }
                    Presents.Add(o);
                }
            }

            // Read back after all writes, so created records are included in the counts.
            Equipements = Stockage.Tout(tr, dEq);
            Locaux = Stockage.Tout(tr, dLoc);
            EquipementsAuRegistre = Equipements.Count;
            LocauxAuRegistre = Locaux.Count;
            RepresentationsAuRegistre = Stockage.Tout(tr, dRep).Count;
        }

        /// <summary>
        /// Crée une représentation au registre. Un lien existant impose son entité et son propriétaire ;
        /// sans lien, une nouvelle entité est créée.
        /// </summary>
        private void Creer(Transaction tr, DBDictionary dEq, DBDictionary dLoc, DBDictionary dRep,
                           Enregistrement meta, Occurrence o, Enregistrement lienExistant)
        {
            // With an existing link, the entity id and owner come from it and no entity record is
            // written. Otherwise a fresh 32-hex-digit GUID is used, owned by this document.
            string entiteId = lienExistant?[Schema.EntityId] ?? Guid.NewGuid().ToString("N");
            string proprietaire = lienExistant?[Schema.OwnerDocumentId] ?? meta[Schema.DocumentId];
            string idRep = Guid.NewGuid().ToString("N");
            string maintenant = DateTime.Now.ToString("s");

            if (lienExistant == null)
            {
                var e = new Enregistrement
                {
                    [Schema.EntityId] = entiteId
                };
                // Rooms store their label fields, and equipment stores its type, family and
                // identifier. Both are flagged "a_controler" for checking.
                if (o.Kind == Schema.KindLocal)
                {
                    e[Schema.Repere] = o.Repere;
                    e[Schema.NomLocal] = o.Nom;
                    e[Schema.SurfaceEtiquette] = o.SurfaceEtiquette;   // indicative
                }
                else
                {
                    e[Schema.Type] = o.Type;
                    e[Schema.Famille] = o.Famille;
                    e[Schema.Repere] = o.Repere;
                    // Le cycle de vie n'est pas connu à la création.
                    e[Schema.CycleDeVie] = Schema.CycleInconnu;
                }
                e[Schema.Verification] = Schema.VerifAControler;
                // For example, "DWG, bloc POMPE, handle 2A3" records which object produced the
                // entity.
                e[Schema.Provenance] = "DWG, " + (o.Kind == Schema.KindLocal ? "contour" : "bloc " + o.Bloc) + ", handle " + o.Handle;
                e[Schema.CreeLe] = maintenant;
                Stockage.EcrireXrecord(tr, o.Kind == Schema.KindLocal ? dLoc : dEq, entiteId, e);
            }

            // The position is stored in round-trip form so that MemePosition can compare it on
            // later runs.
            var r = new Enregistrement
            {
                [Schema.RepresentationId] = idRep,
                [Schema.EntityKind] = o.Kind,
                [Schema.EntityId] = entiteId,
                [Schema.OwnerDocumentId] = proprietaire,
                [Schema.Handle] = o.Handle,
                [Schema.Bloc] = o.Kind == Schema.KindLocal ? "contour" : o.Bloc,
                [Schema.X] = Nombre(o.X),
                [Schema.Y] = Nombre(o.Y),
                [Schema.AttributsLus] = o.Attributs,
                [Schema.Etat] = Schema.EtatPresente,
                [Schema.CreeLe] = maintenant
            };
            Stockage.EcrireXrecord(tr, dRep, idRep, r);

            // The link is written on the drawing object and assigned to o.Lien, so later steps see
            // the new representation.
            var lien = new Enregistrement
            {
                [Schema.SchemaVersion] = Schema.Version,
                [Schema.SiteId] = meta[Schema.SiteId],
                [Schema.EntityKind] = o.Kind,
                [Schema.EntityId] = entiteId,
                [Schema.OwnerDocumentId] = proprietaire,
                [Schema.RepresentationId] = idRep
            };
            // Le lien est posé sur l'objet du dessin.
            Stockage.EcrireLien(tr, o.Objet, lien);
            o.Lien = lien;
        }

        private Occurrence LireBloc(Transaction tr, BlockReference br)
        {
            string nom = NomEffectif(tr, br);
            regles.TryGetValue(nom, out var regle);
            var o = new Occurrence
            {
                Objet = br, Kind = Schema.KindEquipement, Bloc = nom,
                Type = string.IsNullOrWhiteSpace(regle?.Type) ? nom : regle.Type,   // profil absent : le nom du bloc
                Famille = regle?.Famille ?? "",
                Handle = br.Handle.ToString(), X = br.Position.X, Y = br.Position.Y
            };
            if (regle == null) o.Type = nom;
            var paires = new List<string>();
            // Pairs keep the raw, untrimmed values with '|' replaced, so this string is compared
            // exactly with attributs_lus.
            foreach (ObjectId idAtt in br.AttributeCollection)
            {
                var ar = (AttributeReference)tr.GetObject(idAtt, OpenMode.ForRead);
                string valeur = ar.TextString ?? "";
                paires.Add(ar.Tag + "=" + valeur.Replace("|", "¦"));
                // Repère désigné par le profil d'abord ; à défaut, la liste historique des noms courants.
                bool estRepere = regle != null && regle.AttributRepere != ""
                    ? string.Equals(ar.Tag, regle.AttributRepere, StringComparison.OrdinalIgnoreCase)
                    : AttributsRepere.Contains(ar.Tag.ToUpperInvariant());
                // The first matching tag sets the identifier while Repere is still empty, using
                // its trimmed value.
                if (o.Repere == "" && estRepere) o.Repere = valeur.Trim();
            }
            paires.Sort(StringComparer.Ordinal);   // ordre indépendant de celui des attributs dans le bloc
            o.Attributs = string.Join("|", paires);
            return o;
        }

        private static string NomEffectif(Transaction tr, BlockReference br)
        {
            // A dynamic block is named after its base definition rather than the definition its
            // modified instance points to, so rules and target names still match.
            var idBtr = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            return ((BlockTableRecord)tr.GetObject(idBtr, OpenMode.ForRead)).Name;
        }

        /// <summary>Même position que celle enregistrée, à la tolérance près.</summary>
        private static bool MemePosition(Enregistrement rep, Occurrence o)
        {
            // Coordinates that cannot be parsed count as a move, so the record is rewritten with
            // valid numbers.
            if (!double.TryParse(rep[Schema.X], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)) return false;
            if (!double.TryParse(rep[Schema.Y], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)) return false;
            return Math.Abs(x - o.X) <= TolerancePosition && Math.Abs(y - o.Y) <= TolerancePosition;
        }

        /// <summary>
        /// Round-trip format with the invariant culture keeps stored coordinates exact and free of
        /// locale separators.
        /// </summary>
        private static string Nombre(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Shows the first eight characters of an id, or "?" when the id is empty.
        /// </summary>
        private static string Court(string id) => string.IsNullOrEmpty(id) ? "?" : id.Substring(0, Math.Min(8, id.Length));
        /// <summary>
        /// For example, "POMPE handle 2A3 repère P1". Rooms print "local", and the identifier part
        /// is omitted when it is empty.
        /// </summary>
        private static string Decrire(Occurrence o) => (o.Kind == Schema.KindLocal ? "local" : o.Type)
            + " handle " + o.Handle + (o.Repere != "" ? " repère " + o.Repere : "");
    }

    /// <summary>
    /// Un enregistrement du registre : paires clé/valeur texte d'un <c>Xrecord</c>.
    /// </summary>
    public class Enregistrement
    {
        /// <summary>
        /// Field order follows insertion, and VersBuffer writes the fields in that order.
        /// </summary>
        public readonly Dictionary<string, string> Champs = new Dictionary<string, string>();
        public string this[string cle]
        {
            // A missing key reads as "", so callers compare fields without null checks.
            get => Champs.TryGetValue(cle, out var v) ? v : "";
            // A null value is stored as "", keeping every stored value a string.
            set => Champs[cle] = value ?? "";
        }

        public static Enregistrement Lire(Xrecord xr)
        {
            var e = new Enregistrement();
            if (xr?.Data == null) return e;
            var valeurs = xr.Data.AsArray();
            // Values are read as key, value pairs; an odd trailing value is dropped. Each value is
            // cast to string.
            for (int i = 0; i + 1 < valeurs.Length; i += 2)
                e.Champs[(string)valeurs[i].Value] = (string)valeurs[i + 1].Value;
            return e;
        }

        public ResultBuffer VersBuffer()
        {
            var resultat = new ResultBuffer();
            foreach (var kv in Champs)
            {
                // Each field becomes two DXF text values, key then value, which is exactly the
                // pairing Lire expects.
                resultat.Add(new TypedValue((int)DxfCode.Text, kv.Key));
                resultat.Add(new TypedValue((int)DxfCode.Text, kv.Value ?? ""));
            }
            return resultat;
        }
    }
}
