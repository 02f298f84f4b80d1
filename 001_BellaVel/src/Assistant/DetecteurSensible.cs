/*
 * Scans an open drawing for layer, block, equipment-family and room names that read as security,
 * fire-safety or network items, and turns the user's choices back into the site profile's
 * sensitive-data rules. Proposer walks the layer table, the block table, the profile's families
 * and the model-space block attributes. It passes each name through Ajouter, which normalises it,
 * classifies it with Classer against ordered regex families, and merges it with what the profile
 * already retains or has rejected. Appliquer then rebuilds the profile's rules from the checked
 * and unchecked candidates, keeping what the drawing did not propose, and RevueNecessaire and
 * LocalMasque read those rules later.
 */
namespace BellaVel.Assistant;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Profil;

/// <summary>
/// Repère, dans le dessin, les calques, blocs, familles d'équipement et NOMS
/// DE LOCAUX qui ressemblent à de la sûreté, du SSI ou des réseaux.
///
/// Même principe que le vocabulaire des calques (normalisation), mais appliqué
/// au CONTENU du dessin : un calque s'appelle souvent "F2 - Cheminements", alors
/// qu'un local, lui, s'appelle "PC SECURITE".
///
/// Détecter ne suffit pas : tout ce qui est détecté est PROPOSÉ, jamais imposé.
/// </summary>
public class CandidatSensible
{
    /// <summary>
    /// Genre is one of the four literal strings that Proposer passes and Appliquer filters on, so
    /// adding a kind means changing both sides.
    /// </summary>
    public string Genre = "";   // "calque" | "bloc" | "famille" | "local"
    public string Valeur = "";
    /// <summary>
    /// Holds one of the family constants below, or "Choisi" for a name kept only because the
    /// profile already retained it.
    /// </summary>
    public string Famille = ""; // Sûreté / SSI / Réseaux
    /// <summary>
    /// Proposed checked state: Appliquer stores checked candidates as retained and unchecked ones
    /// as rejections.
    /// </summary>
    public bool Coche;
    /// <summary>
    /// True when the name already sits in the profile's list for its kind; RevueNecessaire ignores
    /// such candidates.
    /// </summary>
    public bool DejaRetenu;

    /// <summary>
    /// Display text, e.g. "[SSI / incendie] local : PC SECURITE  (déjà exclu)" when that room was
    /// already retained.
    /// </summary>
    public override string ToString() =>
        $"[{Famille}] {Genre} : {Valeur}{(DejaRetenu ? "  (déjà exclu)" : "")}";
}

public static class DetecteurSensible
{
    /// <summary>
    /// These texts are both the labels shown and the values the final sort compares, so they must
    /// stay distinct.
    /// </summary>
    public const string Surete = "Sûreté / accès";
    public const string Ssi = "SSI / incendie";
    public const string Reseaux = "Réseaux / techniques";
    public const string NomsLocaux = "Nom de local";

    // Familles de termes sensibles, classées par ordre de priorité : la première
    // qui correspond l'emporte. Chaque famille dit aussi si la proposition est
    // cochée par défaut.
    private static readonly (string Famille, bool Cochee, Regex Motifs)[] Familles =
    {
        (Surete, true, new Regex(@"\b(VIDEO\w*|CCTV|CAMERAS?|CAM|DOMES?|SURET\w*|SURVEILLANCE|VIDEOSURV\w*|TELESURV\w*|INTRUS\w*|ANTI ?INTRUSION|ACCESS ?CONTROL|CTRL ?ACC\w*|CONTROLE ?D? ?ACC\w*|BADGE\w*|LECTEURS? (DE )?BADGES?|TOURNIQUETS?|PORTIQUES?|ZSAR|PIF|GARDIEN\w*|SECURITY)\b")),
        (Ssi, false, new Regex(@"\b(SSI|INCENDIE|DETECT\w*|DAI|DESENFUM\w*|SPRINKL\w*|RIA|EXTINCT\w*|SIRENES?|DECLENCHEUR\w*|EVACUATION|ALARMES?|SECURITE|SECU)\b")),
        (Reseaux, false, new Regex(@"\b(BAIES?|SERVEURS?|INFORMATIQUE|VDI|RESEAUX?|COURANTS? FAIBLES?|CFA|CFO|TGBT|ONDULEURS?|GROUPE ELECTROGENE|TRANSFO\w*|HTA|TELECOM\w*|FIBRES?|DATACENTER)\b")),
    };

    // Les noms de pièces : un PC sécurité ou une salle des serveurs ne se voient
    // sur aucun calque.
    private static readonly Regex LocalSensible = new(
        @"\b(PC|PCS|PCC|POSTE (DE )?(SURETE|SECURITE|GARDE|CONTROLE|COMMANDEMENT)|SALLE (DES? )?(SERVEURS?|CONTROLE|SURETE|SECURITE|INFORMATIQUE)|LOCAL (SERVEURS?|BAIES?|INFORMATIQUE|TELECOM|TGBT|ONDULEURS?|SURETE|VIDEO)|COFFRE\w*|ARMURERIE|DATACENTER)\b");

    /// <summary>Normalise un nom pour comparaison : majuscules, sans accents,
    /// caractères non alphanumériques réduits à des espaces. "F-41_Sûreté" →
    /// "F 41 SURETE", comparable à un motif comme .*\bSURETE\b.*</summary>
    public static string Normaliser(string s)
    {
        // FormD splits an accented letter into a base letter plus a combining mark, so the mark
        // can be dropped; letters with no ASCII base, such as Greek ones, stay and are
        // upper-cased.
        string decompose = (s ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in decompose)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ');
        // Collapsing runs of spaces and trimming turns "  cam__01 " into "CAM 01", so the \b word
        // boundaries in the patterns line up with the original separators.
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>Classe un nom : la famille sensible, et si l'on coche par défaut.</summary>
    private static (string Famille, bool Cochee)? Classer(string nom, bool local)
    {
        // Matching runs on the normalised form, so the patterns only need upper-case unaccented
        // words; a name made only of symbols normalises to nothing and is never classified.
        string n = Normaliser(nom);
        if (n.Length == 0) return null;
        // Families are tried in array order: "PC SECURITE" has no Sûreté term but matches SECURITE
        // in the SSI family, so it comes back as SSI, unchecked, before the room pattern is
        // consulted.
        foreach (var (famille, cochee, motifs) in Familles)
            if (motifs.IsMatch(n)) return (famille, cochee);
        // The room pattern is a fallback for rooms only: "ARMURERIE" as a room gives Nom de local,
        // unchecked, while the same word as a layer name gives null.
        if (local && LocalSensible.IsMatch(n)) return (NomsLocaux, false);
        return null;
    }

    /// <summary>Passe le dessin au crible : calques, blocs, familles et noms de local.</summary>
    public static List<CandidatSensible> Proposer(Database db, Transaction tr, ProfilSite profil)
    {
        var res = new List<CandidatSensible>();
        // A profile with no Sensible rules is read through a new ReglesSensible instead of failing
        // on null.
        var sensible = profil.Sensible ?? new ReglesSensible();

        // Appends to res; dejaListe is the profile's list for the same kind, used both to mark a
        // name as already retained and to keep it when no pattern matches.
        void Ajouter(string genre, string valeur, bool local, List<string> dejaListe)
        {
            if (string.IsNullOrWhiteSpace(valeur)) return;
            // A repeat of the same kind and value, ignoring case, is dropped, so the first source
            // to offer a name decides its entry; a block and a layer with the same name still give
            // two candidates.
            if (res.Any(c => c.Genre == genre &&
                c.Valeur.Equals(valeur, StringComparison.OrdinalIgnoreCase))) return;

            bool dejaRetenu = dejaListe.Contains(valeur, StringComparer.OrdinalIgnoreCase);
            var classement = Classer(valeur, local);
            if (classement is null && !dejaRetenu) return; // rien de sensible, et pas déjà pris

            // Rejection keys use the same "genre:valeur" format that Appliquer writes, compared
            // without case.
            bool ecarte = sensible.Ecartes.Contains(genre + ":" + valeur, StringComparer.OrdinalIgnoreCase);
            res.Add(new CandidatSensible
            {
                Genre = genre,
                Valeur = valeur,
                Famille = classement?.Famille ?? "Choisi",
                DejaRetenu = dejaRetenu,
                // Déjà retenu : reste coché. Sinon la famille décide, sauf si l'exploitant
                // l'a déjà écarté : son choix prime sur le pré-cochage.
                Coche = dejaRetenu || (!ecarte && (classement?.Cochee ?? false))
            });
        }

        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        foreach (ObjectId id in lt)
        {
            var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Xref-dependent layers are skipped, since their names come from the referenced
            // drawing.
            if (!l.IsDependent) Ajouter("calque", l.Name, false, sensible.Calques);
        }

        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in bt)
        {
            var b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Layouts, anonymous blocks and xref blocks are left out, so only named blocks of this
            // drawing are proposed.
            if (!b.IsLayout && !b.IsAnonymous && !b.IsFromExternalReference && !b.IsDependent)
                Ajouter("bloc", b.Name, false, sensible.Blocs);
        }

        // Families come from both the profile's family table and the families named on its
        // equipment, merged without regard to case.
        foreach (string f in profil.Familles.Keys
            .Concat(profil.Equipements.Select(e => e.Famille))
            .Distinct(StringComparer.OrdinalIgnoreCase))
            Ajouter("famille", f, false, sensible.Familles);

        // On lit aussi l'attribut nom déclaré au profil (ou l'attribut NOM) des blocs
        // du dessin, pour faire remonter "PC SECURITE" même s'il n'a jamais été étiqueté.
        string attr = profil.Locaux?.AttributNom ?? "";
        // Only block references placed directly in model space are read; references in paper space
        // or nested inside other blocks are not visited.
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
            if (br.AttributeCollection.Count == 0) continue;
            foreach (ObjectId aid in br.AttributeCollection)
            {
                // A tag is accepted if it equals the profile's declared name attribute or NOM,
                // ignoring case; the trimmed text is then classified as a room name.
                if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar &&
                    (ar.Tag.Equals(attr, StringComparison.OrdinalIgnoreCase) ||
                     ar.Tag.Equals("NOM", StringComparison.OrdinalIgnoreCase)))
                    Ajouter("local", ar.TextString.Trim(), true, sensible.NomsLocaux);
            }
        }

        // Une salle déjà retenue mais dont le nom n'est plus dans les attributs lus
        // reste proposable pour ne pas la perdre de vue.
        foreach (string nom in sensible.NomsLocaux)
            Ajouter("local", nom, true, sensible.NomsLocaux);

        // Sort key: Sûreté 0, SSI 1, Réseaux 2, and both Nom de local and "Choisi" 3, then by kind
        // and by value, so a retained layer that matches no pattern lands after every classified
        // entry.
        int ordre(CandidatSensible c) => c.Famille == Surete ? 0 : c.Famille == Ssi ? 1 : c.Famille == Reseaux ? 2 : 3;
        return res.OrderBy(ordre).ThenBy(c => c.Genre).ThenBy(c => c.Valeur).ToList();
    }

    /// <summary>Remplace le domaine sensible du profil d'après les choix.</summary>
    public static void Appliquer(ProfilSite profil, IEnumerable<CandidatSensible> coches,
        IEnumerable<CandidatSensible> decoches, string qui)
    {
        // The checked candidates are materialised once, because they are filtered four times
        // below.
        var r = coches.ToList();
        var d = decoches.ToList();
        // Only what this drawing proposed is decided again: a layer, block, family or rejection
        // kept from another drawing of the site, and not proposed here, stays as it was.
        var avant = profil.Sensible ?? new ReglesSensible();
        var vus = new HashSet<string>(r.Concat(d).Select(x => x.Genre + ":" + x.Valeur), StringComparer.OrdinalIgnoreCase);
        List<string> Garder(string genre, List<string> anciens) =>
            r.Where(x => x.Genre == genre).Select(x => x.Valeur).Concat(anciens.Where(v => !vus.Contains(genre + ":" + v))).ToList();
        profil.Sensible = new ReglesSensible
        {
            Calques = Garder("calque", avant.Calques),
            Blocs = Garder("bloc", avant.Blocs),
            Familles = Garder("famille", avant.Familles),
            NomsLocaux = Garder("local", avant.NomsLocaux),
            // Ce qu'on écarte aujourd'hui reste écarté au prochain dessin du site :
            // l'écarté gagne sur la détection.
            Ecartes = d.Select(x => x.Genre + ":" + x.Valeur).Concat(avant.Ecartes.Where(e => !vus.Contains(e)))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Revu = true,
            RevuLe = DateTime.Now.ToString("s"),
            RevuPar = qui ?? ""
        };
    }

    /// <summary>Avec un profil déjà revu, la revue n'est nécessaire que s'il y a
    /// une nouvelle proposition cochée.</summary>
    public static bool RevueNecessaire(ProfilSite profil, List<CandidatSensible> candidats)
    {
        // Once the rules are reviewed, only a checked candidate not yet retained triggers a
        // review; since only Sûreté matches are pre-checked, a new SSI or network match alone
        // returns false.
        if (profil.Sensible is not null && profil.Sensible.Revu)
            return candidats.Any(c => c.Coche && !c.DejaRetenu);
        // With no rules, or rules not yet reviewed, a review is always required.
        return true;
    }

    /// <summary>Vrai si le nom appartient à une salle retenue comme sensible.</summary>
    public static bool LocalMasque(ReglesSensible s, string nom) =>
        s != null && !string.IsNullOrWhiteSpace(nom) &&
        s.NomsLocaux.Any(n => Normaliser(n) == Normaliser(nom));
}
