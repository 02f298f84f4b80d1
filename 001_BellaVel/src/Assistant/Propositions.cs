/*
 * Works out, from a drawing already read into a Lecture, which unit the drawing uses, which layers
 * draw walls, which are background or grid axes, which layer outlines the rooms, which attributed
 * block labels them, and which repeated blocks are equipment, each choice with its reasons. The
 * constructor detects the unit at once. Calculer must then be called with a unit that passes
 * VerifierUnite; it fills every public list in a fixed order (contours, label, wall scores,
 * impact, background and axis markers, equipment, levels, diagnostics), because each step reads
 * what the earlier ones set. Every threshold is in metres and is divided by U to compare with
 * drawing coordinates.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace BellaVel.Assistant;

/// <summary>Les propositions de la page, avec leurs raisons. Aucune modification du dessin.
/// Les seuils de mesure ci-dessous sont en mètres ; on les divise par U, l'unité du dessin
/// en mètres, pour les comparer.</summary>
public class Propositions
{
    /// <summary>
    /// Seuil is the score from which a wall layer is ticked. BandeSure and BandeExclue split scores
    /// into "sûr" (5 and over), "à confirmer" (1.5 to under 5) and "exclu" (under 1.5). For
    /// example, a score of 3 is ticked but lands in "à confirmer".
    /// </summary>
    public const double Seuil = 2.5, BandeSure = 5.0, BandeExclue = 1.5;

    /// <summary>Unités proposées : facteur en mètres, code et libellé.</summary>
    public static readonly (double facteur, string code, string libelle)[] Unites =
    {
        (1.0, "m", "mètre"), (0.01, "cm", "centimètre"), (0.001, "mm", "millimètre"),
        (0.0254, "in", "pouce"), (0.3048, "ft", "pied"),
    };

    /// <summary>
    /// Maps an INSUNITS header code to metres per unit. Codes absent from the map give 0 through
    /// TryGetValue and are treated as unitless. Code 14 gives 0.1, which has no entry in Unites, so
    /// a unit taken from it is later dropped by the CodeUnite check in DetecterUnite.
    /// </summary>
    private static readonly Dictionary<int, double> Insunits = new()
    { [1] = 0.0254, [2] = 0.3048, [4] = 0.001, [5] = 0.01, [6] = 1.0, [14] = 0.1 };
    /// <summary>
    /// Radius window for the unit vote only: a 90° arc votes for a unit when its radius, converted
    /// with that unit, falls between 0.6 and 1.2 m.
    /// </summary>
    private const double VoteRayonMin = 0.6, VoteRayonMax = 1.2;   // portes : 0,7 à 1,1 m
    /// <summary>
    /// Plausible overall width of a building plan in metres, used both by DetecterUnite and by
    /// VerifierUnite.
    /// </summary>
    private const double EtendueMin = 2.0, EtendueMax = 20000;
    private const int VoteMinArcs = 5;
    private const double PorteRayonMin = 0.3, PorteRayonMax = 1.4;
    private const double PorteBalayageMin = 80, PorteBalayageMax = 100;
    private const double MurEpMin = 0.05, MurEpMax = 0.6;
    private const double HachureMurLargeurMax = 1.0;
    /// <summary>
    /// GrillePas is the cell side of the Grille spatial index. PresDmax is the distance under which
    /// a sampled point counts as bordered, and PresPas is the sampling step along segments. ExactD
    /// is the "lying on the outline" tolerance.
    /// </summary>
    private const double GrillePas = 2.0, PresDmax = 0.40, PresPas = 0.5, ExactD = 0.02;
    private const int PresMaxSegments = 4000;
    private const int BlocRepeteMin = 10, PortesMin = 3, PrefixeFamilleMin = 3;
    private const int PeuEntites = 5;
    private const double PartMin = 0.3;
    /// <summary>
    /// Weights and limits of the name part of Score. A neutral name (score 0) can lose at most 0.25
    /// from a hostile prefix family.
    /// </summary>
    private const double PoidsNomPos = 2, PoidsNomNeg = 3, PoidsNomMixte = 1, PoidsPrefixe = 0.75, PrefixeMoyenneMin = 0.5, PrefixePenaliteMaxNomNeutre = 0.25;
    /// <summary>
    /// Weights of the geometric evidence in Score. The parallel-face and contour-proximity terms
    /// are each capped at 2 points, door evidence adds a flat 1 point, and the annotation and
    /// repeated-block shares are subtracted with weights 3 and 2.5.
    /// </summary>
    private const double PoidsParal = 2, PoidsPres = 2, PoidsPortes = 1, PoidsAnnot = 3, PoidsRepete = 2.5;
    /// <summary>
    /// A layer whose sampled points lie within 2 cm of the room outlines at least 85 % of the time,
    /// while under half of its length has a parallel wall face, is treated as a copy of the
    /// outlines and loses 2 points.
    /// </summary>
    private const double CopieContourExactMin = 0.85, CopieContourPenalite = 2, CopieContourParalMax = 0.5;
    private const double ZoneAireMin = 1.0, ZoneLargeurMin = 0.6;
    private const double PenaliteNonImprimable = 1.0, PenalitePeuEntites = 0.5;
    /// <summary>
    /// Impact rules: a layer with no wall name that borders under 1 % of outline points beyond the
    /// sure walls loses 2 points. Any candidate that borders 3 % or more gains 1 point.
    /// </summary>
    private const double ImpactSurScore = 5, ImpactGainMin = 0.01, ImpactGainBonus = 0.03, ImpactPenalite = 2, ImpactBonus = 1;
    /// <summary>
    /// Room-size window for closed polylines: 1 to 5000 m² in area, and a mean width
    /// 2·area/perimeter of at least 0.5 m. FermetureTol is the largest closing gap (Ecart) accepted
    /// for a closed polyline.
    /// </summary>
    private const double ContourAireMin = 1.0, ContourAireMax = 5000, ContourLargeurMin = 0.5, FermetureTol = 0.02;
    /// <summary>
    /// Level detection works on 10 m cells. A connected group of cells counts as a separate level
    /// only if it carries at least 15 % of the total wall length.
    /// </summary>
    private const double NiveauxCase = 10, NiveauxPartMin = 0.15;
    /// <summary>
    /// A block whose median size exceeds 5 m is discarded as equipment unless its name is
    /// recognised first.
    /// </summary>
    private const double EquipementTailleMax = 5;

    /// <summary>
    /// Source of all geometry, blocks, texts and layer statistics. It is only read here, never
    /// modified.
    /// </summary>
    private readonly Lecture lu;
    private readonly Vocabulaire vocab;

    /// <summary>
    /// Null when the unit is ambiguous or was rejected. U still always holds a usable factor.
    /// </summary>
    public double? UniteDetectee;
    public string UniteSource = "", UniteConfiance = "", UniteDetail = "";
    /// <summary>Facteur d'unité effectif, quel que soit le cas (même si l'unité est ambiguë :
    /// il sert alors de repli et chaque ligne porte son propre doute). Les contours se calculent
    /// avec lui.</summary>
    public double U;
    public bool UniteConfirmee;
    /// <summary>
    /// Meaningful only after Calculer, since Diagnostics is filled at its end. Before that call the
    /// list is empty and this returns true.
    /// </summary>
    public bool Exploitable => !Diagnostics.Any(d => d.Gravite == "bloquant");
    /// <summary>
    /// Set by ProposerReperes together with BlocReperes, AttrReperes and RaisonsReperes, and reset
    /// by it on every Calculer.
    /// </summary>
    public int NbReperes;
    public bool ReperesSurs;   // nom du bloc ou calque évoquant des axes

    /// <summary>
    /// Result lists. Calculer clears them (or, for Etiquette, replaces it) before refilling, so a
    /// caller must not keep references across two calls and expect the old content.
    /// </summary>
    public List<LigneBati> Bati = new();
    public List<string> Caches = new();
    public List<CandidatContours> Contours = new();
    public string CalqueContours = "";
    public ProposEtiquette Etiquette = new();
    public List<CandidatEquipement> Equipements = new();
    public List<LigneFond> Fond = new();
    public string BlocReperes = "", AttrReperes = "";
    public List<string> RaisonsReperes = new();
    public List<Diagnostic> Diagnostics = new();
    /// <summary>
    /// NbPointsContours is the number of outline sample points. Every Couvre bitmap has exactly
    /// this length, which Coherence relies on.
    /// </summary>
    public int NbNiveaux = 1, NbPointsContours;

    /// <summary>Appelé de temps en temps pendant les calculs.</summary>
    public Action Interruption;
    /// <summary>
    /// Thread-static copy of Interruption, set in Calculer so that static helpers such as Grille
    /// and PartParalleles can reach it through V without an instance. On a thread where Calculer
    /// never ran it stays null and V does nothing.
    /// </summary>
    [ThreadStatic] private static Action verif;
    private static void V() => verif?.Invoke();
    /// <summary>Nombre maximal de cases d'une grille : au-delà, l'unité est probablement fausse.</summary>
    private const long CasesMax = 20_000_000;

    /// <summary>null si l'unité u donne une étendue plausible, un message d'erreur sinon. Le choix
    /// de l'utilisateur n'est jamais appliqué sans ce contrôle.</summary>
    public string VerifierUnite(double u)
    {
        // With no extent there is nothing to check, so every unit is accepted.
        if (lu.Etendue <= 0) return null;
        var m = lu.Etendue * u;
        if (m >= EtendueMin && m <= EtendueMax) return null;
        // Human-readable width. For example, an extent of 50 000 units with u = 1 gives 50 000 m,
        // shown as "50 km" and rejected. The same extent in millimetres gives 50 m, which is
        // accepted.
        var libelle = m >= 1000 ? (m / 1000).ToString("0.#") + " km" : m >= 1 ? m.ToString("0.#") + " m" : (m * 100).ToString("0.#") + " cm";
        var suggestion = UniteDetectee.HasValue ? " L'unité proposée est " + CodeUnite(UniteDetectee.Value) + "." : "";
        return $"avec l'unité {CodeUnite(u)}, le plan mesurerait {libelle} de large : c'est invraisemblable pour un bâtiment (2 m à 20 km).{suggestion}";
    }

    /// <summary>
    /// Unit detection runs in the constructor, so UniteDetectee, U and the unit texts are ready for
    /// a unit menu before any Calculer call.
    /// </summary>
    public Propositions(Lecture lu, Vocabulaire vocab) { this.lu = lu; this.vocab = vocab; DetecterUnite(); }

    /// <summary>
    /// Only factors equal to an entry of Unites within 1e-12 get a code. Any other factor returns
    /// "", which DetecterUnite and the messages treat as unsupported.
    /// </summary>
    public static string CodeUnite(double f) => Unites.Where(x => Math.Abs(x.facteur - f) < 1e-12).Select(x => x.code).FirstOrDefault() ?? "";
    public static double? FacteurUnite(string code) => Unites.Where(x => x.code == code).Select(x => (double?)x.facteur).FirstOrDefault();

    /// <summary>L'étendue doit rester vraisemblable en mètres : on départage l'en-tête INSUNITS
    /// et le vote sur les arcs de porte. L'unité conditionne toutes les propositions en dessous.</summary>
    private void DetecterUnite()
    {
        Insunits.TryGetValue((int)lu.Insunits, out var enTete);
        // For each menu unit, counts the 90° arcs whose radius, converted with that unit, fits a
        // door leaf. For example, a radius of 900 counts for millimetres (0.9 m) but not for
        // centimetres (9 m) or metres.
        var nbArcs = Unites.Select(x => (facteur: x.facteur, n: lu.Rayons90.Count(r => { var m = r * x.facteur; return m >= VoteRayonMin && m <= VoteRayonMax; })))
                            .ToList();
        // On equal counts the stable ordering keeps menu order, so metres win over centimetres,
        // then millimetres, and so on.
        var gagnant = nbArcs.OrderByDescending(v => v.n).First();
        var votee = gagnant.n >= VoteMinArcs ? (double?)gagnant.facteur : null;
        // Number of arcs that fit the header unit, or 0 when the header has no unit or its unit
        // has no entry in the menu.
        var nbArcsEnTete = enTete > 0 ? nbArcs.Where(v => Math.Abs(v.facteur - enTete) < 1e-12).Select(v => v.n).FirstOrDefault() : 0;

        UniteDetail = $"INSUNITS={(int)lu.Insunits}" + (enTete > 0 ? $" ({enTete} m)" : " (sans unité)")
                    + " · arcs de porte : " + string.Join(", ", nbArcs.Select(v => $"{CodeUnite(v.facteur)} {v.n}"))
                    + (lu.Etendue > 0 ? $" · étendue {lu.Etendue:0} unités" : "");

        // Decision table. The header is "sûr" when at least 5 arcs fit it. It is "à confirmer"
        // when there are too few arcs to vote. Header and vote disagree when the vote reaches 5
        // arcs for another unit; that case stays unknown with no unit. The vote alone is "à
        // confirmer". Nothing usable leaves the unit unknown.
        double? u = null;
        if (enTete > 0 && nbArcsEnTete >= VoteMinArcs) { u = enTete; UniteSource = "en-tête, confirmé par les portes"; UniteConfiance = "sûre"; }
        else if (enTete > 0 && votee == null) { u = enTete; UniteSource = "en-tête seul (trop peu d'arcs de porte pour le vérifier)"; UniteConfiance = "à confirmer"; }
        else if (enTete > 0 && votee != null) { UniteSource = $"désaccord : en-tête {CodeUnite(enTete)}, portes {CodeUnite(votee.Value)}"; UniteConfiance = "inconnue"; }
        else if (votee != null) { u = votee; UniteSource = "vote des arcs de porte (en-tête sans unité)"; UniteConfiance = "à confirmer"; }
        else { UniteSource = "en-tête sans unité et trop peu d'arcs de porte"; UniteConfiance = "inconnue"; }

        // Even a confirmed unit is dropped if it makes the plan smaller than 2 m or wider than 20
        // km.
        if (u != null && lu.Etendue > 0)
        {
            var etendue = lu.Etendue * u.Value;
            if (etendue < EtendueMin || etendue > EtendueMax)
            {
                UniteSource += $", mais étendue de {lu.Etendue * u.Value:0} m invraisemblable";
                UniteConfiance = "inconnue";
                u = null;
            }
        }
        // A unit outside the menu cannot be saved, so it is dropped as unknown.
        if (u != null && CodeUnite(u.Value) == "")
        {
            UniteSource += $" ; unité de {u} m non prise en charge par le profil";
            UniteConfiance = "inconnue";
            u = null;
        }
        // Fallback chain for U: the detected unit; else the header unit if it has a code; else the
        // most-voted unit if any arc matched at all; else the first menu unit giving 10 to 1000 m.
        // For example, an extent of 25 000 with no clues fails metres (25 km) and picks
        // centimetres (250 m).
        UniteDetectee = u;
        // Jamais nul : l'utilisateur choisit, mais les calculs ont toujours une unité.
        U = u ?? (enTete > 0 && CodeUnite(enTete) != "" ? enTete
            : nbArcs.OrderByDescending(v => v.n).First().n > 0 ? nbArcs.OrderByDescending(v => v.n).First().facteur
            // pas d'information du tout : la première unité du menu qui donne un bâtiment plausible
            : Unites.Select(x => x.facteur).FirstOrDefault(f => lu.Etendue * f >= 10 && lu.Etendue * f <= 1000));
        // FirstOrDefault yields 0 when no unit fits, which would break every division by U.
        if (U <= 0) U = 1;   // étendue nulle : aucune unité n'est plausible, les contours seront vides
    }

    /// <summary>Calcule toutes les propositions avec l'unité u, et avec le calque de contours choisi
    /// à la main s'il est donné. L'unité est vérifiée d'abord.</summary>
    public void Calculer(double u, string calqueContours = null)
    {
        // The unit is checked before any state changes, so on an exception the results of the
        // previous call stay in place.
        var pb = VerifierUnite(u);
        if (pb != null) throw new ArgumentException(pb);
        // Installs the interruption hook for this thread before the heavy loops that call V.
        verif = Interruption;
        U = u;
        Bati.Clear(); Caches.Clear(); Contours.Clear(); Equipements.Clear();
        Diagnostics.Clear(); Fond.Clear(); Etiquette = new ProposEtiquette();
        // Label points are the insertion points of non-xref attributed blocks plus text positions.
        // They only decide whether a room outline is labelled.
        var etiquettes = lu.Blocs.Where(b => !b.Xref && b.Attributs.Count > 0).Select(b => b.Position)
                          .Concat(lu.Textes).ToList();

        // All per-layer dictionaries ignore case, matching the layer-name comparisons used
        // everywhere else.
        var segsParCalque = new Dictionary<string, List<Seg>>(StringComparer.OrdinalIgnoreCase);
        var fermees = new Dictionary<string, List<FermeeLue>>(StringComparer.OrdinalIgnoreCase);
        var battements = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var st in lu.Calques.Values)
        {
            // A fresh list, so arcs and hatch edges added below do not touch the layer's own Segs.
            var segs = new List<Seg>(st.Segs);
            var n = 0;
            foreach (var a in st.Arcs)
            {
                // Door swings are counted and kept out of the segments, so they add neither wall
                // faces nor outline coverage. For example, radius 900 with a 90° sweep and U =
                // 0.001 gives 0.9 m and counts as a swing.
                if (EstBattement(a.Rayon * U, a.Balayage)) { n++; continue; }
                for (var i = 1; i < a.Points.Count; i++)
                    segs.Add(new Seg(a.Points[i - 1].X, a.Points[i - 1].Y, a.Points[i].X, a.Points[i].Y));
            }
            // Hachure : seuls ses contours comptent, et seulement si elle est étroite comme un mur
            // (largeur moyenne 2 × aire / périmètre).
            foreach (var h in st.Hachures)
                if (h.Perimetre <= 0 || 2 * h.Aire / h.Perimetre * U <= HachureMurLargeurMax)
                    foreach (var b in h.Boucles)
                        for (var i = 0; i < b.Count; i++)
                            segs.Add(new Seg(b[i].X, b[i].Y, b[(i + 1) % b.Count].X, b[(i + 1) % b.Count].Y));
            segsParCalque[st.Nom] = segs;
            battements[st.Nom] = n;
            // Only closed polylines whose closing gap is under 2 cm in drawing units are kept for
            // the contour search.
            fermees[st.Nom] = st.Fermees.Where(f => f.Ecart <= FermetureTol / U).ToList();
        }

        // Contours come first: the chosen contour layer is left out of wall scoring, and it
        // supplies the sample points and the grid used below.
        ProposerContours(fermees, etiquettes);
        // A layer chosen by hand wins, then the best candidate. With neither, CalqueContours is ""
        // and no coverage is measured.
        CalqueContours = calqueContours ?? Contours.FirstOrDefault()?.Calque ?? "";
        var cand = Contours.FirstOrDefault(c => c.Calque.Equals(CalqueContours, StringComparison.OrdinalIgnoreCase));
        // A hand-picked layer that is not among the candidates gives no candidate here, so
        // Etiquette stays empty.
        if (cand != null) ProposerEtiquette(cand);

        // Points de contrôle de la couverture : le bord des contours des locaux.
        var points = new List<Point2d>();
        // Outline sample points every 0.5 m. Only the start of each step is kept (k < n), so the
        // shared corners of a closed outline are not sampled twice. For example, a 3 m side with U
        // = 1 gives 6 points, at 0, 0.5 … 2.5 m.
        if (CalqueContours != "" && segsParCalque.TryGetValue(CalqueContours, out var segsC))
            foreach (var s in segsC)
            {
                var n = Math.Max(1, (int)(s.Longueur / (PresPas / U)));
                for (var k = 0; k < n; k++) points.Add(new Point2d(s.X1 + (s.X2 - s.X1) * k / n, s.Y1 + (s.Y2 - s.Y1) * k / n));
            }
        NbPointsContours = points.Count;
        // Without a contour layer the grid is null, so Pres stays null and contributes nothing to
        // Score.
        var grille = CalqueContours != "" && segsParCalque.ContainsKey(CalqueContours) ? new Grille(segsParCalque[CalqueContours], GrillePas / U) : null;

        foreach (var st in lu.Calques.Values)
        {
            // Empty layers and the contour layer are skipped. Hidden, frozen or non-printable
            // layers are only listed in Caches and never scored.
            if (st.N == 0 || st.Nom.Equals(CalqueContours, StringComparison.OrdinalIgnoreCase)) continue;
            if (st.Cache || !st.Imprimable) { Caches.Add(st.Nom); continue; }
            Interruption?.Invoke();
            Bati.Add(LigneDe(st, segsParCalque[st.Nom], battements[st.Nom], grille));
        }

        // Familles de préfixe : un préfixe partagé par au moins 3 calques au nom reconnu prend
        // la moyenne de leurs scores de nom.
        var pfxScore = Bati.Where(l => l.ScoreNom != 0 && l.Pfx != "").GroupBy(l => l.Pfx)
            .Where(g => g.Count() >= PrefixeFamilleMin).Select(g => (g.Key, moyenne: g.Average(l => l.ScoreNom)))
            .Where(x => Math.Abs(x.moyenne) >= PrefixeMoyenneMin).ToDictionary(x => x.Key, x => x.moyenne);
        // PfxScore must be set before Score, which reads it. For example, if BAT-MUR, BAT-CLOI and
        // BAT-POT all have a name score of 1, the family mean is 1, and every layer with prefix
        // BAT, even one with a neutral name, gets PfxScore 1 and so 0.75 more points.
        foreach (var l in Bati)
        {
            l.PfxScore = pfxScore.TryGetValue(l.Pfx, out var p) ? p : 0;
            l.Score = Score(l);
            if (l.PfxScore != 0) l.Raisons.Add("préfixe " + l.Pfx + " : " + (l.PfxScore > 0 ? "famille de bâti" : "famille hors bâti") + " sur ce plan");
        }

        // Impact : ce que chaque calque ajoute aux contours bordés par le bâti sûr.
        if (points.Count > 0) AppliquerImpact(points, segsParCalque);

        // Tick and band are decided only now, after AppliquerImpact may have moved scores by −2 or
        // +1.
        foreach (var l in Bati)
        {
            l.Retenu = l.Score >= Seuil;
            l.Bande = l.Score >= BandeSure ? "sûr" : l.Score >= BandeExclue ? "à confirmer" : "exclu";
            // Les calques par défaut d'AutoCAD ne sont jamais cochés d'office.
            if (l.Calque == "0" || l.Calque.Equals("DEFPOINTS", StringComparison.OrdinalIgnoreCase))
            {
                if (l.Retenu) l.Raisons.Add("calque par défaut d'AutoCAD : à cocher seulement s'il porte des murs");
                l.Retenu = false;
                if (l.Bande == "sûr") l.Bande = "à confirmer";
            }
        }
        // Highest score first. Callers can rely on this order for display.
        Bati.Sort((a, b) => b.Score.CompareTo(a.Score));
        // Order matters: ProposerFond reads Retenu and sets the marker block. ProposerEquipements
        // then excludes that block and the label block. The level count and the diagnostics use
        // everything set before them.
        ProposerFond(segsParCalque);
        ProposerEquipements();
        NbNiveaux = NiveauxProbables(Bati.Where(l => l.Retenu).SelectMany(l => segsParCalque[l.Calque]), U);
        Diagnostiquer();
    }

    /// <summary>Arc de battement de porte : rayon de 0,3 à 1,4 m, balayage de 80 à 100°.</summary>
    private static bool EstBattement(double rayonM, double balayage) =>
        rayonM >= PorteRayonMin && rayonM <= PorteRayonMax && balayage >= PorteBalayageMin && balayage <= PorteBalayageMax;

    /// <summary>
    /// Builds the evidence for one layer. Every share it computes depends only on the layer's
    /// geometry and U, so it is computed once per Calculer.
    /// </summary>
    private LigneBati LigneDe(StatsCalque st, List<Seg> segs, int portes, Grille grille)
    {
        // Floor of 1 so that the shares below never divide by zero.
        var nb = Math.Max(1, st.N);
        // Trait is the share of the layer's entities that are drawing entities; Annot is the share
        // that are annotations. Both are counts from st.Type over the entity count.
        string[] traits = { "LINE", "LWPOLYLINE", "POLYLINE", "ARC", "HATCH", "CIRCLE", "ELLIPSE", "SPLINE",
                            "SOLID", "TRACE", "3DFACE", "MLINE" };
        string[] annot = { "TEXT", "MTEXT", "DIMENSION", "ARC_DIMENSION", "ATTRIB", "ATTDEF", "LEADER", "MULTILEADER", "TOLERANCE", "ACAD_TABLE" };
        var l = new LigneBati
        {
            Calque = st.Nom, N = st.N, ScoreNom = vocab.ScoreNom(st.Nom), NomMixte = vocab.NomMixte(st.Nom),
            Imprimable = st.Imprimable, Portes = portes, BlocsMen = st.BlocsMenuiserie, Pfx = Prefixe(st.Nom),
            Trait = (double)traits.Sum(t => st.Type(t)) / nb,
            Annot = (double)annot.Sum(t => st.Type(t)) / nb,
        };
        // Les parts de géométrie dépendent du segment et du calque seuls, jamais du score :
        // calculées une fois ici.
        if (segs.Count > 0) l.Paral = PartParalleles(segs, MurEpMin / U, MurEpMax / U);
        if (grille != null && segs.Count > 0)
        {
            // At most 4000 segments are sampled, at a regular stride, to bound the cost of the
            // distance queries on large layers.
            var (pres, exact) = PartPresContours(Echantillon(segs, PresMaxSegments), grille, PresDmax / U, PresPas / U, ExactD / U);
            l.Pres = pres; l.Exact = exact;
        }
        // Zone is the share of the layer's length carried by closed, room-sized, wide enough
        // polylines.
        double perimetres = 0, longueur = segs.Sum(s => s.Longueur);
        foreach (var f in st.Fermees.Where(f => f.Ecart <= FermetureTol / U))
        {
            var a = Geo.Geometrie.Aire(f.Points);
            var per = Perimetre(f.Points);
            // Kept when the area is at least 1 m² and the mean width 2·area/perimeter is at least
            // 0.6 m. For example, a 4 × 3 m rectangle has area 12 and perimeter 14, so its width
            // is 1.71 m and it is kept.
            if (a * U * U >= ZoneAireMin && per > 0 && 2 * a / per * U >= ZoneLargeurMin) perimetres += per;
        }
        l.Zone = longueur > 0 ? perimetres / longueur : 0;
        var horsInserts = Math.Max(1, st.N - st.Type("INSERT"));
        // Share of the layer's entities that sit inside blocks inserted at least 10 times in the
        // drawing, over the layer's entities that are not INSERTs.
        l.Repete = (double)st.EnBloc.Where(kv => lu.Instances.TryGetValue(kv.Key, out var c) && c >= BlocRepeteMin).Sum(kv => kv.Value) / horsInserts;

        if (l.ScoreNom > 0) l.Raisons.Add("nom de bâti");
        else if (l.ScoreNom < 0) l.Raisons.Add(l.NomMixte ? "nom mêlant bâti et hors bâti" : "nom hors bâti (annotation, équipement, mobilier…)");
        // PartMin is the threshold for the parallel-face, annotation and repeated-block reasons.
        // Score uses the same value.
        if (l.Paral >= PartMin) l.Raisons.Add($"faces parallèles de mur : {l.Paral:P0}");
        if (l.Pres >= 0.5) l.Raisons.Add($"traits le long des contours de locaux : {l.Pres:P0}");
        if (l.Portes >= PortesMin) l.Raisons.Add($"{l.Portes} battements de porte");
        if (l.BlocsMen > 0) l.Raisons.Add($"{l.BlocsMen} blocs de porte ou fenêtre");
        if (l.Annot >= PartMin) l.Raisons.Add($"annotations : {l.Annot:P0}");
        if (l.Repete >= PartMin) l.Raisons.Add($"petits blocs répétés : {l.Repete:P0}");
        if (l.Exact >= CopieContourExactMin && l.Paral < CopieContourParalMax) l.Raisons.Add("posé sur les contours sans faces de mur : copie du contour ou zones");
        if (!l.Imprimable) l.Raisons.Add("calque non imprimable");
        if (l.N < PeuEntites) l.Raisons.Add($"seulement {l.N} entités");
        if (segs.Count == 0) l.Raisons.Add("aucun trait");
        return l;
    }

    /// <summary>
    /// Worked example: name score 1 gives +2. Paral 0.6 is capped at +2. Pres 0.4 gives 2 × 0.8 =
    /// +1.6. Four swings give +1. Annot 0.1 gives −0.3. The total is 6.3, band "sûr". A hostile
    /// name instead costs a flat −3, or −1 when it is mixed.
    /// </summary>
    private static double Score(LigneBati l)
    {
        double s = 0;
        if (l.ScoreNom >= 0) s += PoidsNomPos * l.ScoreNom; else s -= l.NomMixte ? PoidsNomMixte : PoidsNomNeg;
        var pfx = PoidsPrefixe * l.PfxScore;
        if (l.ScoreNom == 0 && pfx < 0) pfx = Math.Max(pfx, -PrefixePenaliteMaxNomNeutre);
        s += pfx;
        s += PoidsParal * Math.Min(l.Paral / PartMin, 1);
        if (l.Pres != null) s += PoidsPres * Math.Min(l.Pres.Value / 0.5, 1);
        s += (l.BlocsMen > 0 || l.Portes >= PortesMin ? PoidsPortes : 0);
        s -= PoidsAnnot * l.Annot;
        // Repeated small blocks count against a layer only when nothing else speaks for walls: no
        // wall name, fewer than 3 swings, no door or window blocks.
        if (l.ScoreNom <= 0 && l.Portes < PortesMin && l.BlocsMen == 0) s -= PoidsRepete * l.Repete;
        // Copie du contour sans faces de mur : le tracé du local ne fait pas un mur.
        if (l.Exact >= CopieContourExactMin && l.Paral < CopieContourParalMax) s -= CopieContourPenalite;
        if (!l.Imprimable) s -= PenaliteNonImprimable;
        if (l.N < PeuEntites) s -= PenalitePeuEntites;
        return s;
    }

    /// <summary>Impact : part des points de contour que le calque borde et que le bâti sûr au nom
    /// de bâti ne borde pas. Seul un calque sans nom de bâti peut y perdre.</summary>
    private void AppliquerImpact(List<Point2d> points, Dictionary<string, List<Seg>> segs)
    {
        foreach (var l in Bati) l.Couvre = Couverts(segs[l.Calque], points);
        var sur = new System.Collections.BitArray(points.Count);
        // Référence : les calques sûrs au nom de bâti.
        foreach (var l in Bati.Where(l => l.ScoreNom > 0 && l.Score >= BandeSure && l.Couvre != null)) sur.Or(l.Couvre);
        // Candidates are every other layer still above 1.5. For example, with 1000 points and 50
        // covered outside the reference, the impact is 5 % and the layer gains 1 point.
        foreach (var l in Bati.Where(l => !(l.ScoreNom > 0 && l.Score >= BandeSure) && l.Score >= BandeExclue && l.Couvre != null))
        {
            var impact = (double)Compter(new System.Collections.BitArray(l.Couvre).And(new System.Collections.BitArray(sur).Not())) / points.Count;
            l.Impact = impact;
            if (impact < ImpactGainMin && l.ScoreNom <= 0)
            { l.Score -= ImpactPenalite; l.Raisons.Add("ne borde aucun contour de plus que le bâti sûr"); }
            else if (impact >= ImpactGainBonus) { l.Score += ImpactBonus; l.Raisons.Add($"borde {impact:P0} de contour en plus du bâti sûr"); }
        }
    }

    /// <summary>
    /// Builds a grid for this layer alone and marks each point within 0.4 m of one of its segments.
    /// V is called every 256 points to keep the interruption responsive.
    /// </summary>
    private System.Collections.BitArray Couverts(List<Seg> segs, List<Point2d> points)
    {
        var covered = new System.Collections.BitArray(points.Count);
        if (segs.Count == 0) return covered;
        var g = new Grille(segs, GrillePas / U);
        for (var i = 0; i < points.Count; i++)
        {
            if ((i & 255) == 0) V();
            covered[i] = g.Distance(points[i].X, points[i].Y) <= PresDmax / U;
        }
        return covered;
    }

    private static int Compter(System.Collections.BitArray b) { var n = 0; foreach (bool v in b) if (v) n++; return n; }

    /// <summary>Part des points de contour bordés par l'union des calques choisis.</summary>
    public double? Coherence(IEnumerable<string> calques)
    {
        if (NbPointsContours == 0) return null;
        var couvert = new System.Collections.BitArray(NbPointsContours);
        var choisis = new HashSet<string>(calques, StringComparer.OrdinalIgnoreCase);
        foreach (var l in Bati.Where(l => l.Couvre != null && choisis.Contains(l.Calque))) couvert.Or(l.Couvre);
        return (double)Compter(couvert) / NbPointsContours;
    }

    /// <summary>
    /// The bounding box of the retained wall segments, grown by 25 % of its width and height, marks
    /// the building footprint. For example, a 40 × 20 m box is widened by 10 m and 5 m on each
    /// side.
    /// </summary>
    private void ProposerFond(Dictionary<string, List<Seg>> segsParCalque)
    {
        var bati = Bati.Where(l => l.Retenu).SelectMany(l => segsParCalque[l.Calque]).ToList();
        var longBati = bati.Sum(s => s.Longueur);
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var s in bati)
        {
            minX = Math.Min(minX, Math.Min(s.X1, s.X2)); minY = Math.Min(minY, Math.Min(s.Y1, s.Y2));
            maxX = Math.Max(maxX, Math.Max(s.X1, s.X2)); maxY = Math.Max(maxY, Math.Max(s.Y1, s.Y2));
        }
        // False when no wall was retained: the min and max values stay at their extremes, and the
        // footprint test is then skipped.
        var connue = maxX > minX;
        var marge = (maxX - minX) * 0.25;   // hors bâti = reste (cartouche, légende, autre vue)
        var margeY = (maxY - minY) * 0.25;

        // Markers are found here because the layers that carry their blocks are classed as axes
        // below.
        ProposerReperes();
        // Les calques qui portent les blocs de repères sont des calques d'axes.
        var calquesReperes = new HashSet<string>(lu.Blocs.Where(b => BlocReperes != "" && b.Nom.Equals(BlocReperes, StringComparison.OrdinalIgnoreCase)).Select(b => b.Calque), StringComparer.OrdinalIgnoreCase);

        // Each non-ticked layer gets exactly one rejection reason, the first rule that matches.
        // Reordering these tests changes which layers end up as background.
        foreach (var l in Bati.Where(l => !l.Retenu))
        {
            V();
            var segs = segsParCalque[l.Calque];
            var f = new LigneFond { Calque = l.Calque, Genre = EstAxes(l.Calque) || calquesReperes.Contains(l.Calque) ? "axes" : "fond" };
            var st = lu.Calques[l.Calque];
            // Same repeated-block share as in LigneDe, except that marker blocks do not count, so
            // an axis layer is not rejected as furniture.
            var enbloc = (double)st.EnBloc.Where(kv => !kv.Key.Equals(BlocReperes, StringComparison.OrdinalIgnoreCase) && lu.Instances.TryGetValue(kv.Key, out var c) && c >= BlocRepeteMin).Sum(kv => kv.Value)
                         / Math.Max(1, st.N - st.Type("INSERT"));
            double longueur = segs.Sum(s => s.Longueur);
            var voc = vocab.Reconnaitre(l.Calque);

            if (segs.Count == 0) f.Raisons.Add("aucun trait");
            else if (l.Calque == "0" || l.Calque.Equals("DEFPOINTS", StringComparison.OrdinalIgnoreCase)) f.Raisons.Add("calque par défaut d'AutoCAD");
            else if (l.Annot >= PartMin) f.Raisons.Add($"annotations : {l.Annot:P0}");
            else if (enbloc >= 0.5) f.Raisons.Add($"petits blocs répétés : {enbloc:P0} (mobilier, équipements)");
            // Le vocabulaire des réseaux et équipements passe avant le score de nom.
            else if (f.Genre == "fond" && voc != null && voc.Role != "annotation") f.Raisons.Add($"nom de {(voc.Role == "equipement" ? "réseau ou d'équipement" : voc.Role)} ({voc.Mot})");
            else if (f.Genre == "fond" && l.ScoreNom < 0) f.Raisons.Add("nom d'annotation, de réseau ou d'équipement");
            else if (l.Exact >= CopieContourExactMin && l.Paral < CopieContourParalMax) f.Raisons.Add("posé sur les contours des locaux : copie des contours ou zones");
            else if (PartPieces(st, longueur) >= 0.5) f.Raisons.Add("surtout des polylignes fermées de la taille d'une pièce : zones ou contours, pas du fond");
            else if (bati.Count > 0 && longueur < 0.005 * longBati) f.Raisons.Add("trop peu de traits");
            else if (connue && !Dedans(segs, minX - marge, minY - margeY, maxX + marge, maxY + margeY)) f.Raisons.Add("hors de l'emprise du bâtiment (cartouche, légende, autre vue)");
            else
            {
                f.Retenu = true;
                f.Raisons.Add(f.Genre == "axes" ? (calquesReperes.Contains(l.Calque) ? "porte les bulles de repères d'axes" : "nom d'axes ou de files") : "traits dans l'emprise du bâtiment, ni mur, ni annotation, ni mobilier");
                if (l.Paral >= PartMin) f.Raisons.Add($"faces parallèles : {l.Paral:P0}");
                if (bati.Count > 0) f.Raisons.Add($"longueur : {longueur / longBati:P0} de celle du bâti");
            }
            Fond.Add(f);
        }
        // Proposed layers first, then by name, ignoring case.
        Fond.Sort((a, b) => a.Retenu != b.Retenu ? b.Retenu.CompareTo(a.Retenu) : string.Compare(a.Calque, b.Calque, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Part de la longueur du calque portée par des polylignes fermées de la taille d'une pièce.</summary>
    private double PartPieces(StatsCalque st, double longueur)
    {
        if (longueur <= 0) return 0;
        double c = 0;
        foreach (var f in st.Fermees.Where(f => f.Ecart <= FermetureTol / U))
        {
            var a = Geo.Geometrie.Aire(f.Points);
            var per = Perimetre(f.Points);
            if (a * U * U >= ContourAireMin && a * U * U <= ContourAireMax && per > 0 && 2 * a / per * U >= ContourLargeurMin) c += per;
        }
        return c / longueur;
    }

    /// <summary>
    /// Matches whole normalised tokens of the layer name against grid and axis words.
    /// </summary>
    private static bool EstAxes(string calque) => Vocabulaire.Normaliser(calque).Any(j =>
        j == "FILE" || j == "FILES" || j == "AXE" || j == "AXES" || j == "GRID" || j == "GRIDS" || j == "TRAME" || j == "RASTER");

    /// <summary>
    /// A layer is inside when the segments whose midpoints fall in the box carry at least half of
    /// its total length. An empty list gives false.
    /// </summary>
    private static bool Dedans(List<Seg> segs, double x0, double y0, double x1, double y1)
    {
        double inside = 0, total = 0;
        foreach (var s in segs)
        {
            var l = s.Longueur;
            var mx = (s.X1 + s.X2) / 2; var my = (s.Y1 + s.Y2) / 2;
            total += l;
            if (mx >= x0 && mx <= x1 && my >= y0 && my <= y1) inside += l;
        }
        return total > 0 && inside >= 0.5 * total;
    }

    // ---------- Repères d'axes : blocs ou attributs ----------

    private void ProposerReperes()
    {
        BlocReperes = AttrReperes = ""; NbReperes = 0; RaisonsReperes.Clear(); ReperesSurs = false;
        // Les repères d'axes sont posés hors des locaux.
        var pieces = Contours.FirstOrDefault(c => c.Calque.Equals(CalqueContours, StringComparison.OrdinalIgnoreCase))?.Pieces;
        var cand = lu.Blocs.Where(b => !b.Xref && b.Attributs.Count == 1 && !b.Nom.Equals(Etiquette.Bloc, StringComparison.OrdinalIgnoreCase))
            .GroupBy(b => b.Nom, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var inst = g.ToList();
                var vals = inst.Select(b => (b.Attributs.First().Value ?? "").Trim()).ToList();
                // For example, values A, B, 12 and PORTE give 3/4 = 0.75 short values, under 0.8,
                // so the block is dropped.
                var court = (double)vals.Count(v => v.Length >= 1 && v.Length <= 4 && v.All(char.IsLetterOrDigit)) / vals.Count;
                var hors = pieces == null ? 1 : (double)inst.Count(b => PieceContenant(pieces, b.Position) == null) / inst.Count;
                var surs = EstAxes(g.Key) || inst.Any(b => EstAxes(b.Calque))
                    || Vocabulaire.Normaliser(g.Key).Any(j => j.StartsWith("RPAX") || j.StartsWith("AXIS"));
                // The attribute name comes from the first insert. All inserts have exactly one
                // attribute.
                return (bloc: g.Key, attr: inst[0].Attributs.Keys.First(), nb: inst.Count, court, hors, surs, distinctes: vals.Distinct().Count());
            })
            .Where(x => x.nb >= 4 && x.court >= 0.8 && x.hors >= 0.5 && x.distinctes >= 0.5 * x.nb)
            .OrderByDescending(x => x.surs).ThenByDescending(x => x.nb).ToList();
        if (cand.Count == 0) return;
        var b = cand[0];
        BlocReperes = b.bloc; AttrReperes = b.attr; NbReperes = b.nb; ReperesSurs = b.surs;
        RaisonsReperes.Add($"bloc {b.bloc} : {b.nb} insertions, un seul attribut ({b.attr}) aux valeurs courtes, {b.hors:P0} hors des locaux");
        if (!b.surs) RaisonsReperes.Add("ni le nom du bloc ni son calque n'évoquent des axes : à confirmer");
    }

    // ---------- Calque de contours de locaux ----------

    private void ProposerContours(Dictionary<string, List<FermeeLue>> fermees, List<Point2d> etiquettes)
    {
        foreach (var (calque, toutes) in fermees)
        {
            // Polylignes fermées de premier niveau, de la taille d'une pièce.
            var pieces = new List<List<Point2d>>();
            foreach (var f in toutes.Where(f => f.Profondeur == 0))
            {
                var a = Geo.Geometrie.Aire(f.Points);
                var p = Perimetre(f.Points);
                if (a * U * U >= ContourAireMin && a * U * U <= ContourAireMax && p > 0 && 2 * a / p * U >= ContourLargeurMin) pieces.Add(f.Points);
            }
            if (pieces.Count < 5) continue;
            var nbEtiq = pieces.Count(p => ContientUn(p, etiquettes));
            var part = (double)nbEtiq / pieces.Count;
            var c = new CandidatContours { Calque = calque, NbPieces = pieces.Count, NbEtiquetees = nbEtiq, Score = pieces.Count * Math.Max(part, 0.05), Pieces = pieces };
            c.Raisons.Add($"{pieces.Count} polylignes fermées de taille de pièce");
            c.Raisons.Add(nbEtiq > 0 ? $"{part:P0} contiennent une étiquette (bloc à attributs ou texte)" : "aucune étiquette à l'intérieur");
            if (vocab.ScoreNom(calque) > 0) c.Raisons.Add("nom de calque de bâti : peut-être des murs ou des zones plutôt que des locaux");
            Contours.Add(c);
        }
        Contours.Sort((a, b) => b.Score.CompareTo(a.Score));
        // Only the top candidate can be "sûr": at least half of its outlines labelled, at least 10
        // outlines, and a runner-up under 80 % of its score.
        for (var i = 0; i < Contours.Count; i++)
        {
            var c = Contours[i];
            var proche = Contours.Count > 1 && i == 0 && Contours[1].Score >= 0.8 * c.Score;
            c.Certitude = i == 0 && c.NbEtiquetees >= 0.5 * c.NbPieces && c.NbPieces >= 10 && !proche ? "sûr" : i == 0 ? "à confirmer" : "autre candidat";
        }
    }

    /// <summary>
    /// The bounding-box test rejects most points before the costlier polygon test.
    /// </summary>
    private static bool ContientUn(List<Point2d> poly, List<Point2d> pts)
    {
        double x0 = poly.Min(p => p.X), x1 = poly.Max(p => p.X), y0 = poly.Min(p => p.Y), y1 = poly.Max(p => p.Y);
        return pts.Any(p => p.X >= x0 && p.X <= x1 && p.Y >= y0 && p.Y <= y1 && Geo.Geometrie.Contient(poly, p));
    }

    /// <summary>
    /// The smallest containing outline wins, so a point inside nested outlines is assigned to the
    /// inner room.
    /// </summary>
    private static List<Point2d> PieceContenant(List<List<Point2d>> pieces, Point2d p) =>
        pieces.Where(c => Geo.Geometrie.Contient(c, p)).OrderBy(c => Geo.Geometrie.Aire(c)).FirstOrDefault();

    /// <summary>
    /// Attributed blocks are grouped by name after being assigned to the room that contains them. A
    /// name must appear in at least 3 distinct rooms, and only the 6 most widespread names are
    /// evaluated.
    /// </summary>
    private void ProposerEtiquette(CandidatContours contours)
    {
        var avecPiece = new List<(BlocLu bloc, List<Point2d> piece)>();
        foreach (var b in lu.Blocs.Where(b => !b.Xref && b.Attributs.Count > 0))
        {
            var p = PieceContenant(contours.Pieces, b.Position);
            if (p != null) avecPiece.Add((b, p));
        }
        var meilleurs = avecPiece.GroupBy(x => x.bloc.Nom, StringComparer.OrdinalIgnoreCase)
            .Select(g => (groupe: g.ToList(), nb: g.Select(x => x.piece).Distinct().Count()))
            .Where(x => x.nb >= 3).OrderByDescending(x => x.nb).Take(6).ToList();

        var evalues = new List<(ProposEtiquette e, double score)>();
        foreach (var (groupe, nbPieces) in meilleurs)
        {
            var e = EvaluerEtiquette(groupe);
            var par = (double)groupe.Count / nbPieces;
            e.Raisons.Insert(0, $"bloc à attributs présent dans {nbPieces} contours sur {contours.NbPieces}, {par:0.#} par contour ({e.NbTotal} insertions en tout)");
            // Un bloc qui porte un code de local est préféré, sans être exigé.
            double score = nbPieces / par * (e.AttrCode != "" ? 1.5 : 1.0);
            evalues.Add((e, score));
        }
        if (evalues.Count == 0) return;
        evalues.Sort((a, b) => b.score.CompareTo(a.score));
        Etiquette = evalues[0].e;
        // A runner-up at 80 % or more of the best score is reported, but the best one is still
        // proposed.
        if (evalues.Count > 1 && evalues[1].score >= 0.8 * evalues[0].score)
            Etiquette.Ambiguites.Add("le bloc " + evalues[1].e.Bloc + " pourrait aussi être l'étiquette : vérifier");
    }

    /// <summary>
    /// Measures each attribute of the block, over its inserts inside rooms, then picks a surface
    /// attribute, a code attribute and a name attribute in that order, each excluding the ones
    /// already picked.
    /// </summary>
    private ProposEtiquette EvaluerEtiquette(List<(BlocLu bloc, List<Point2d> piece)> groupe)
    {
        var e = new ProposEtiquette { Bloc = groupe[0].bloc.Nom, NbDansContours = groupe.Count };
        e.NbTotal = lu.Blocs.Count(b => b.Nom.Equals(e.Bloc, StringComparison.OrdinalIgnoreCase));
        e.Tags = groupe.SelectMany(x => x.bloc.Attributs.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var mesures = e.Tags.Select(tag =>
        {
            var avecPieces = groupe.Select(x => (v: x.bloc.Attributs.TryGetValue(tag, out var s) ? (s ?? "").Trim() : "", x.piece)).ToList();
            var remplies = avecPieces.Where(x => x.v != "").ToList();
            // Floors of 1 keep the ratios defined when a tag is absent from every insert or never
            // filled.
            int total = Math.Max(1, avecPieces.Count), nbR = Math.Max(1, remplies.Count);
            var nombres = remplies.Select(x => (x.v, x.piece, n: Nombre(x.v))).ToList();
            return new
            {
                tag,
                rempli = (double)remplies.Count / total,
                unique = (double)remplies.Select(x => x.v).Distinct().Count() / nbR,
                distincts = remplies.Select(x => x.v).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                numerique = (double)nombres.Count(x => x.n != null && Regex.IsMatch(x.v, @"^[\d\s.,]+\s*(m²|m2|M²|M2|m)?$")) / nbR,
                accord = (double)nombres.Count(x => x.n != null && Math.Abs(x.n.Value - Geo.Geometrie.Aire(x.piece) * U * U) <= 0.1 * Math.Max(x.n.Value, 1e-9)) / nbR,
                chiffres = (double)remplies.Count(x => x.v.Any(char.IsDigit)) / nbR,
                lettres = (double)remplies.Count(x => x.v.Count(char.IsLetter) >= 3 && x.v.Count(char.IsDigit) <= 1) / nbR,
                longueur = remplies.Count > 0 ? remplies.Average(x => x.v.Length) : 0,
            };
        }).ToList();

        // Surface : valeur égale à l'aire du contour, ou intitulé de surface aux valeurs numériques.
        var surface = mesures.Where(m => m.rempli >= 0.3 && (m.accord >= 0.5 || m.numerique >= 0.8 && Indice(m.tag, "SURF", "AREA", "SUP", "M2")))
            .OrderByDescending(m => m.accord).FirstOrDefault();
        if (surface != null)
        {
            e.AttrSurface = surface.tag;
            e.Raisons.Add(surface.accord >= 0.5 ? $"surface : attribut {surface.tag}, égal à l'aire du contour (à 10 % près) dans {surface.accord:P0} des cas" : "surface : attribut " + surface.tag + " (nom et valeurs numériques), sans accord avec l'aire du contour");
            if (surface.accord < 0.5) e.Ambiguites.Add("la surface lue dans " + surface.tag + " ne correspond pas à l'aire des contours : vérifier l'unité ou l'attribut");
        }

        // Vocabulaire des numéros de local : départage des attributs aux valeurs également uniques.
        var codes = mesures.Where(m => m.tag != e.AttrSurface && m.rempli >= 0.5 && m.unique >= 0.8 && m.chiffres >= 0.5 && m.longueur <= 15)
            .Select(m => (m, score: m.unique + m.chiffres + (Indice(m.tag, "NUM", "CODE", "NO", "ID", "REF", "LOCAL", "ROOM", "NR", "PIECE") ? 1 : 0)))
            .OrderByDescending(x => x.score).ToList();
        if (codes.Count > 0)
        {
            e.AttrCode = codes[0].m.tag;
            e.Raisons.Add($"code : attribut {e.AttrCode}, rempli à {codes[0].m.rempli:P0}, valeurs uniques à {codes[0].m.unique:P0}");
            // A second attribute within 0.2 of the best score is reported as a possible code.
            if (codes.Count > 1 && codes[1].score >= codes[0].score - 0.2)
                e.Ambiguites.Add($"code : {codes[0].m.tag} ou {codes[1].m.tag} ?");
        }
        else e.Ambiguites.Add("aucun attribut ne ressemble à un code de local (rempli, unique, avec des chiffres)");

        // A name attribute needs letters (at least 3 letters and at most 1 digit) in half its
        // values, and enough distinct values. Its score is the letter share, plus up to 0.5 for
        // variety, plus 1.5 for a name-like tag.
        var noms = mesures.Where(m => m.tag != e.AttrSurface && m.tag != e.AttrCode && m.rempli >= 0.3 && m.lettres >= 0.5 && m.distincts >= Math.Min(3, groupe.Count))
            .Select(m => (m, score: m.lettres + Math.Min(m.distincts / 5.0, 1) * 0.5
                + (Indice(m.tag, "NOM", "NAME", "DESIGN", "LIBEL", "USAGE", "FONCTION", "AFFECT", "DESC", "BEZEICH", "NAAM", "INTITUL") ? 1.5 : 0)))
            .OrderByDescending(x => x.score).ToList();
        if (noms.Count > 0)
        {
            e.AttrNom = noms[0].m.tag;
            e.Raisons.Add($"nom : attribut {e.AttrNom}, texte en lettres dans {noms[0].m.lettres:P0} des cas");
            if (noms.Count > 1 && noms[1].score >= noms[0].score - 0.2)
                e.Ambiguites.Add($"nom : {noms[0].m.tag} ou {noms[1].m.tag} ?");
        }
        // Trop peu de valeurs en lettres, mais un intitulé de nom explicite : à défaut d'en faire foi on en fait un recours.
        else if (mesures.FirstOrDefault(m => m.tag != e.AttrSurface && m.tag != e.AttrCode && Indice(m.tag, "NOM", "NAME", "DESIGN", "LIBEL", "INTITUL", "BEZEICH", "NAAM")) is { } choisi)
        {
            e.AttrNom = choisi.tag;
            e.Raisons.Add("nom : attribut " + e.AttrNom + ", choisi par son intitulé");
            if (choisi.rempli < 0.3) e.Ambiguites.Add($"l'attribut {e.AttrNom} est vide dans {1 - choisi.rempli:P0} des étiquettes : les locaux n'auront pas de nom");
        }
        return e;
    }

    private static bool Indice(string tag, params string[] mots)
    {
        // Each normalised token of the tag is compared by prefix with the hint words.
        var n = Vocabulaire.Normaliser(tag);
        return n.Any(j => mots.Any(m => j.StartsWith(m, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Reads the first number in the text and accepts a comma as the decimal mark. For example,
    /// "Surface 12,5 m²" gives 12.5. With no digit it returns null.
    /// </summary>
    private static double? Nombre(string texte)
    {
        var m = Regex.Match(texte ?? "", @"\d+(?:[.,]\d+)?");
        return m.Success && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    // ---------- Équipements ----------

    /// <summary>Blocs candidats aux équipements, classés par certitude.</summary>
    private void ProposerEquipements()
    {
        var bati = new HashSet<string>(Bati.Where(l => l.Retenu).Select(l => l.Calque), StringComparer.OrdinalIgnoreCase);
        // Grille des textes à 1 m : un texte proche d'une insertion se trouve sans parcourir tous les textes.
        double pasT = 1.0 / U;
        var grilleTextes = new Dictionary<(int, int), int>();
        foreach (var p in lu.Textes) { var c = ((int)Math.Floor(p.X / pasT), (int)Math.Floor(p.Y / pasT)); grilleTextes.TryGetValue(c, out var k); grilleTextes[c] = k + 1; }
        bool textes(Point2d p)
        {
            int cx = (int)Math.Floor(p.X / pasT), cy = (int)Math.Floor(p.Y / pasT);
            for (var dx = -1; dx <= 1; dx++) for (var dy = -1; dy <= 1; dy++) if (grilleTextes.ContainsKey((cx + dx, cy + dy))) return true;
            return false;
        }
        // Excludes xrefs, blocks whose names start with "*" (AutoCAD anonymous blocks), the
        // room-label block and the axis-marker block.
        var nommes = lu.Blocs.Where(b => !b.Xref && !b.Nom.StartsWith("*") && !b.Nom.Equals(Etiquette.Bloc, StringComparison.OrdinalIgnoreCase) && !b.Nom.Equals(BlocReperes, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var g in nommes.GroupBy(b => b.Nom, StringComparer.OrdinalIgnoreCase))
        {
            var inst = g.ToList();
            var c = new CandidatEquipement { Bloc = g.Key, Nb = inst.Count };
            // The group's layer is the one holding most of its inserts.
            c.Calque = inst.GroupBy(b => b.Calque).OrderByDescending(x => x.Count()).First().Key;
            var tailles = inst.Select(b => b.Taille * U).OrderBy(x => x).ToList();
            // The median size in metres; for an even count this is the upper of the two middle
            // values.
            var tailleMediane = tailles[tailles.Count / 2];   // m, médiane

            var voc = vocab.Reconnaitre(g.Key);
            var vocCalque = vocab.Reconnaitre(c.Calque);
            var vocAttr = inst.SelectMany(b => b.Attributs.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                              .Select(vocab.Reconnaitre).FirstOrDefault(r => r != null && r.Role == "equipement");
            // Order of the chain: a door or window name always excludes. A known block name then
            // decides first. Size, insert count, the layer name and attribute names follow, and
            // wall layers exclude last. Only a recognised block name sets Retenu.
            if (vocab.BlocMenuiserie(g.Key))
            {
                // Un bloc Porte/Fenêtre ne doit jamais devenir équipement, ni par le nom ni par
                // ses attributs.
                c.Certitude = "écarté"; c.Role = "menuiserie";
                c.Raisons.Add("nom de porte ou de fenêtre : partie du bâti");
            }
            else if (voc != null && voc.Role != "equipement")
            { c.Certitude = "écarté"; c.Role = voc.Role; c.Raisons.Add($"nom de {voc.Role} ({voc.Mot})"); }
            else if (voc != null)
            {
                c.Certitude = "nom reconnu"; c.Role = voc.Role; c.Type = voc.Type; c.Famille = voc.Famille; c.Retenu = true;
                c.Raisons.Add($"nom du bloc : « {voc.Mot} » → {voc.Type} ({voc.Famille})");
                if (vocCalque != null && vocCalque.Role == "equipement" && vocCalque.Famille != voc.Famille)
                    c.Ambiguites.Add($"le calque {c.Calque} évoque plutôt {vocCalque.Famille}");
            }
            else if (tailleMediane > EquipementTailleMax) { c.Certitude = "écarté"; c.Raisons.Add($"trop grand pour un équipement ({tailleMediane:0.#} m) : cartouche, meuble ou sous-plan"); }
            else if (inst.Count < 2) { c.Certitude = "écarté"; c.Raisons.Add("une seule insertion, nom non reconnu"); }
            else if (vocCalque != null && vocCalque.Role == "equipement")
            { c.Certitude = "à valider"; c.Role = vocCalque.Role; c.Type = vocCalque.Type; c.Famille = vocCalque.Famille; c.Raisons.Add($"famille déduite du calque {c.Calque} (« {vocCalque.Mot} ») : le nom du bloc ne la confirme pas"); }
            else if (vocAttr != null)
            { c.Certitude = "à valider"; c.Role = vocAttr.Role; c.Type = vocAttr.Type; c.Famille = vocAttr.Famille; c.Raisons.Add("famille déduite d'un nom d'attribut (« " + vocAttr.Mot + " ») : à confirmer"); }
            else if (inst.Count < 3) { c.Certitude = "écarté"; c.Raisons.Add($"{inst.Count} insertions, nom non reconnu"); }
            else if (bati.Contains(c.Calque)) { c.Certitude = "écarté"; c.Raisons.Add($"posé sur le calque du bâti {c.Calque} : menuiserie ou élément de construction probable"); }
            else { c.Certitude = "inconnue"; c.Type = g.Key; c.Raisons.Add($"bloc répété ({inst.Count} fois, {tailleMediane:0.##} m) sans famille reconnue : fonction à indiquer s'il s'agit d'un équipement"); }

            if (c.Certitude != "écarté") c.Raisons.Add($"{inst.Count} insertions, surtout sur le calque {c.Calque}");
            c.Tags = inst.SelectMany(b => b.Attributs.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The marker attribute must be at least half filled and 80 % unique. Tags with a
            // date-like name or mostly date-shaped values are excluded. The score adds 1 for
            // marker-like tag names.
            var mesures = c.Tags.Select(tag =>
            {
                var vs = inst.Select(b => b.Attributs.TryGetValue(tag, out var v) ? (v ?? "").Trim() : "").ToList();
                var remplis = vs.Where(v => v != "").ToList();
                var rempli = (double)remplis.Count / Math.Max(1, vs.Count);
                var unique = (double)remplis.Distinct().Count() / Math.Max(1, remplis.Count);
                // Une date n'est pas un repère d'équipement.
                var douteux = Indice(tag, "DATE", "DAT", "REV", "VERIF") || remplis.Count(v => Regex.IsMatch(v, @"\d{1,4}[/.\-]\d{1,2}[/.\-]\d{1,4}")) > remplis.Count / 2;
                return (tag, rempli, unique, douteux, score: rempli + unique + (Indice(tag, "REP", "TAG", "NR", "NUM", "NO", "CODE", "ID", "REF", "IDENT") ? 1 : 0));
            }).Where(x => x.rempli >= 0.5 && x.unique >= 0.8 && !x.douteux && (inst.Count > 1 || x.rempli > 0))
              .OrderByDescending(x => x.score).ToList();
            if (mesures.Count > 0)
            {
                var m = mesures[0];
                c.AttributRepere = m.tag;
                c.Raisons.Add($"repère : attribut {m.tag}, rempli à {m.rempli:P0}, valeurs uniques à {m.unique:P0}");
                // A second attribute within 0.2 of the best score is reported as ambiguous.
                if (mesures.Count > 1 && mesures[1].score >= m.score - 0.2) c.Ambiguites.Add($"repère : {m.tag} ou {mesures[1].tag} ?");
            }
            else if (c.Certitude != "écarté")
            {
                var proches = inst.Count(b => textes(b.Position));
                c.Raisons.Add(c.Tags.Count == 0 ? "aucun attribut : pas de repère dans le bloc" : "aucun attribut ne porte un repère unique");
                if (proches >= 0.5 * inst.Count) c.Ambiguites.Add($"{proches} insertions ont un texte à moins d'un mètre : le repère est peut-être un texte séparé (non lu pour l'instant)");
            }
            Equipements.Add(c);
        }
        // Ranked by certainty (recognised name, to validate, unknown, discarded), then by insert
        // count descending.
        Equipements.Sort((a, b) =>
        {
            static int rang(CandidatEquipement c) => c.Certitude == "nom reconnu" ? 0 : c.Certitude == "à valider" ? 1
                                      : c.Certitude == "inconnue" ? 2 : 3;
            return rang(a) != rang(b) ? rang(a).CompareTo(rang(b)) : b.Nb.CompareTo(a.Nb);
        });
    }

    // ---------- Diagnostics ----------

    private void Ajouter(string code, string gravite, string message) =>
        Diagnostics.Add(new Diagnostic { Code = code, Gravite = gravite, Message = message });

    /// <summary>
    /// Reads every result, so it must run last. Any "bloquant" entry makes Exploitable false.
    /// </summary>
    private void Diagnostiquer()
    {
        if (lu.NbEntites == 0) Ajouter("VIDE", "bloquant", "l'espace objet est vide : rien à lire (le plan est peut-être dans une présentation ou une xref).");
        var eq = Equipements.Where(c => c.Certitude != "écarté").ToList();
        // The drawing is blocking only when neither room outlines nor any non-discarded equipment
        // block exist.
        if (Contours.Count == 0 && eq.Count == 0)
            Ajouter("NON_EXPLOITABLE", "bloquant", "ni contours de locaux (polylignes fermées de taille de pièce) ni blocs répétés : BellaVel ne peut pas encore tirer une page de ce plan. Il faudra dessiner les contours des locaux (fonction à venir).");

        if (UniteConfiance == "inconnue") Ajouter("UNITE_INCONNUE", "ambigu", $"unité du dessin inconnue ({UniteSource}) : elle doit être donnée. Propositions calculées en {CodeUnite(U)} provisoirement. Détail : {UniteDetail}");
        else if (UniteConfiance == "à confirmer") Ajouter("UNITE_A_CONFIRMER", "ambigu", $"unité {CodeUnite(U)} à confirmer : {UniteSource}. Détail : {UniteDetail}");
        else Ajouter("UNITE_SURE", "info", $"unité {CodeUnite(U)} : {UniteSource}.");

        if (Bati.Count(l => l.Retenu) == 0) Ajouter("SANS_BATI", "ambigu", "aucun calque ne ressemble à du bâti : la page n'aura pas de fond de plan tant qu'aucun calque n'est coché.");
        if (Bati.Any(l => l.Bande == "à confirmer")) Ajouter("BATI_A_CONFIRMER", "ambigu", $"{Bati.Count(l => l.Bande == "à confirmer")} calques du bâti sont incertains (score entre {BandeExclue} et {BandeSure}) : à vérifier.");
        var couv = Coherence(Bati.Where(l => l.Retenu).Select(l => l.Calque));
        // Coverage under 80 % is reported as ambiguous, otherwise as info.
        if (couv != null) Ajouter(couv < 0.8 ? "COHERENCE_FAIBLE" : "COHERENCE", couv < 0.8 ? "ambigu" : "info", $"contours des locaux bordés par le bâti retenu : {couv:P1}.");

        var nbFond = Fond.Count(f => f.Retenu);
        Ajouter("FOND", "info", nbFond != 0 || BlocReperes != ""
            ? $"fond de plan : {nbFond} calques proposés ({Fond.Count(f => f.Retenu && f.Genre == "axes")} d'axes)" + (BlocReperes != "" ? $", bulles de repères {BlocReperes} ({NbReperes}){(ReperesSurs ? "" : ", à confirmer")}" : "") + "."
            : "aucun fond de plan proposé en plus du bâti.");
        if (Contours.Count == 0) Ajouter("SANS_CONTOURS", "limite", "aucun calque de contours de locaux reconnu : les locaux devront être dessinés (création des contours pas encore dans le plugin). Le profil peut servir aux équipements seuls.");
        else if (Contours.Count > 1 && Contours[1].Score >= 0.8 * Contours[0].Score) Ajouter("CONTOURS_AMBIGUS", "ambigu", $"deux calques de contours possibles : {Contours[0].Calque} ({Contours[0].NbPieces} pièces) et {Contours[1].Calque} ({Contours[1].NbPieces}).");
        if (CalqueContours != "" && Etiquette.Bloc == "")
        {
            // The label points counted as labelled include texts. Labelled outlines without a
            // label block therefore mean codes written as plain text.
            var c = Contours.FirstOrDefault(x => x.Calque == CalqueContours);
            Ajouter(c != null && c.NbEtiquetees > 0 ? "ETIQUETTES_TEXTE" : "SANS_ETIQUETTE", "limite",
                c != null && c.NbEtiquetees > 0 ? "les contours contiennent des textes mais pas de bloc étiquette à attributs : codes écrits en texte, pas encore lus. Les locaux n'auront pas de code." : "aucune étiquette dans les contours : les locaux n'auront pas de code.");
        }
        if (Etiquette.Ambiguites.Count > 0) Ajouter("ETIQUETTE_AMBIGUE", "ambigu", string.Join(" ; ", Etiquette.Ambiguites));

        var douteux = Equipements.Where(c => c.Certitude == "à valider").ToList();
        if (douteux.Count > 0) Ajouter("FAMILLES_A_VALIDER", "ambigu", $"{douteux.Count} blocs candidats dont la famille est déduite du calque ou d'un attribut, pas du nom du bloc (non retenus tant qu'ils ne sont pas validés) : " + string.Join(", ", douteux.Take(8).Select(c => c.Bloc + " (" + c.Famille + " ?)")) + (douteux.Count > 8 ? "…" : ""));
        var inconnus = Equipements.Count(c => c.Certitude == "inconnue");
        if (inconnus > 0) Ajouter("BLOCS_SANS_FAMILLE", "info", $"{inconnus} blocs répétés sans famille reconnue, listés pour contrôle et non retenus : à cocher avec une famille s'il s'agit d'équipements.");
        var ambigus = Equipements.Where(c => c.Certitude != "écarté" && c.Ambiguites.Count > 0).ToList();
        if (ambigus.Count > 0) Ajouter("EQUIPEMENTS_AMBIGUS", "ambigu", string.Join(" ; ", ambigus.Take(5).Select(c => c.Bloc + " : " + string.Join(", ", c.Ambiguites))));
        if (Equipements.Any(c => c.Certitude != "écarté" && c.Ambiguites.Any(a => a.Contains("texte séparé")))) Ajouter("REPERES_TEXTE", "limite", "des repères d'équipements semblent écrits en texte à côté des blocs : la lecture des repères en texte n'est pas encore dans le plugin.");
        if (NbNiveaux > 1) Ajouter("NIVEAUX_MULTIPLES", "limite", $"{NbNiveaux} groupes de bâti séparés : plusieurs niveaux semblent dessinés dans ce DWG. Le multiniveau n'est pas encore géré : tout sera mis sur un seul niveau.");
        if (lu.NbXrefs > 0) Ajouter("XREFS", "limite", $"{lu.NbXrefs} xrefs attachées : leur contenu n'est pas lu. Ouvrir le plan de la xref s'il porte le bâti ou les locaux.");
        if (Caches.Count > 0) Ajouter("CALQUES_CACHES", "info", $"{Caches.Count} calques gelés, éteints ou non imprimables ne sont pas proposés pour le bâti.");
        if (lu.Ignores.Count > 0) Ajouter("IGNORES", "info", "non lu : " + string.Join(", ", lu.Ignores.OrderByDescending(kv => kv.Value).Take(5).Select(kv => $"{kv.Key} ×{kv.Value}")));
    }

    // ---------- Calculs géométriques ----------

    /// <summary>Noms des blocs à attributs du dessin, du plus inséré au moins inséré.</summary>
    public List<string> BlocsAAttributs() => lu.Blocs.Where(b => !b.Xref && b.Attributs.Count > 0).GroupBy(b => b.Nom, StringComparer.OrdinalIgnoreCase)
        .OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();

    /// <summary>Attributs d'un bloc dans le dessin.</summary>
    public List<string> TagsDuBloc(string bloc) => lu.Blocs.Where(b => b.Nom.Equals(bloc ?? "", StringComparison.OrdinalIgnoreCase))
        .SelectMany(b => b.Attributs.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Closes the loop by joining the last point back to the first.
    /// </summary>
    private static double Perimetre(List<Point2d> p)
    {
        double s = 0;
        for (var i = 0; i < p.Count; i++) s += p[i].GetDistanceTo(p[(i + 1) % p.Count]);
        return s;
    }

    /// <summary>Préfixe = jetons initiaux courts (2 caractères au plus) ou avec chiffre, sinon le
    /// premier jeton : « Bat-Mur-Ext » donne « BAT », « Walls » rien.</summary>
    private static string Prefixe(string nom)
    {
        var j = Regex.Split(nom ?? "", @"[^A-Za-z0-9]+").Where(x => x.Length > 0).ToList();
        if (j.Count < 2) return "";
        var pfx = new List<string>();
        foreach (var x in j.Take(j.Count - 1))
        {
            if (!x.Any(char.IsDigit) && x.Length > 2) break;
            pfx.Add(x.ToUpperInvariant());
        }
        return pfx.Count == 0 ? j[0].ToUpperInvariant() : string.Join("-", pfx);
    }

    /// <summary>Part de la longueur des traits qui ont une face parallèle à une épaisseur de mur.</summary>
    private static double PartParalleles(List<Seg> segs, double epMin, double epMax)
    {
        var par = new Dictionary<int, List<(double rho, double lo, double hi, double l)>>();
        double total = 0;
        foreach (var s in segs)
        {
            V();
            var l = s.Longueur;
            // Segments shorter than the minimum thickness are ignored, and they are left out of
            // the total too.
            if (l < epMin) continue;
            total += l;
            // The angle is folded into [0, π) so that opposite drawing directions share a bucket.
            // rho is the signed offset of the line, and u and v are the end projections along its
            // direction.
            var ang = Math.Atan2(s.Y2 - s.Y1, s.X2 - s.X1) % Math.PI; if (ang < 0) ang += Math.PI;
            var cle = (int)Math.Round(ang * 180 / Math.PI) % 180;
            double rho = -Math.Sin(ang) * s.X1 + Math.Cos(ang) * s.Y1,
                   u = Math.Cos(ang) * s.X1 + Math.Sin(ang) * s.Y1, v = Math.Cos(ang) * s.X2 + Math.Sin(ang) * s.Y2;
            if (!par.TryGetValue(cle, out var ls)) par[cle] = ls = new();
            ls.Add((rho, Math.Min(u, v), Math.Max(u, v), l));
        }
        if (total == 0) return 0;
        double longueurParallele = 0;
        foreach (var (cle, ls) in par)
        {
            // Voisins d'orientation à 1° près.
            var autres = new List<(double rho, double lo, double hi, double l)>(ls);
            if (par.TryGetValue((cle + 1) % 180, out var a)) autres.AddRange(a);
            if (par.TryGetValue((cle + 179) % 180, out var b)) autres.AddRange(b);
            // Offsets are sorted, so each side's thickness window is found by binary search
            // instead of by a scan.
            autres.Sort((x, y) => x.rho.CompareTo(y.rho));
            var rhos = autres.Select(v => v.rho).ToArray();
            foreach (var (rho, lo, hi, l) in ls)
            {
                V();
                var trouve = false;
                foreach (var d in new[] { 1, -1 })
                {
                    var rlo = d == 1 ? rho + epMin : rho - epMax;
                    var rhi = d == 1 ? rho + epMax : rho - epMin;
                    var k = Array.BinarySearch(rhos, rlo);
                    // BinarySearch gives the first index at or above rlo when there is no exact
                    // match. On a match it steps back over equal values. The window always starts
                    // at epMin, so a segment never matches itself.
                    if (k < 0) k = ~k; else while (k > 0 && rhos[k - 1] >= rlo) k--;
                    while (k < rhos.Length && rhos[k] <= rhi)
                    {
                        var o = autres[k];
                        if (Math.Min(hi, o.hi) - Math.Max(lo, o.lo) > 0.5 * Math.Min(hi - lo, o.hi - o.lo))
                        { trouve = true; break; }
                        k++;
                    }
                    if (trouve) break;
                }
                if (trouve) longueurParallele += l;
            }
        }
        return longueurParallele / total;
    }

    /// <summary>Au plus nmax segments, pris à pas régulier.</summary>
    private static List<Seg> Echantillon(List<Seg> l, int nmax)
    {
        // Takes indices k·Count/nmax, an even spread that keeps the first segment.
        if (l.Count <= nmax) return l;
        var pas = (double)l.Count / nmax;
        return Enumerable.Range(0, nmax).Select(k => l[(int)(k * pas)]).ToList();
    }

    /// <summary>
    /// Samples n + 1 points along each segment, both ends included, and returns the shares lying
    /// within dmax and within dexact of the grid's segments.
    /// </summary>
    private static (double, double) PartPresContours(List<Seg> segs, Grille grille, double dmax, double pas, double dexact)
    {
        int total = 0, proches = 0, exacts = 0;
        foreach (var s in segs)
        {
            V();
            for (int n = Math.Max(1, (int)(s.Longueur / pas)), k = 0; k <= n; k++)
            {
                var t = (double)k / n;
                var d = grille.Distance(s.X1 + t * (s.X2 - s.X1), s.Y1 + t * (s.Y2 - s.Y1));
                total++;
                if (d <= dmax) proches++;
                if (d <= dexact) exacts++;
            }
        }
        return total > 0 ? ((double)proches / total, (double)exacts / total) : (0.0, 0.0);
    }

    // ---------- Niveaux ----------

    /// <summary>Nombre de groupes de bâti séparés (cases de 10 m voisines) portant chacun au moins
    /// 15 % de la longueur totale : plusieurs niveaux dessinés côte à côte.</summary>
    public static int NiveauxProbables(IEnumerable<Seg> segs, double u)
    {
        var pas = NiveauxCase / u;
        var cases = new Dictionary<(int, int), double>();
        foreach (var s in segs)
        {
            var c = ((int)Math.Floor((s.X1 + s.X2) / 2 / pas), (int)Math.Floor((s.Y1 + s.Y2) / 2 / pas));
            cases.TryGetValue(c, out var l);
            cases[c] = l + s.Longueur;
        }
        var total = cases.Values.Sum();
        if (total <= 0) return 1;
        var vus = new HashSet<(int, int)>();
        var n = 0;
        foreach (var depart in cases.Keys)
        {
            if (vus.Contains(depart)) continue;
            var pile = new Stack<(int, int)>();
            pile.Push(depart); vus.Add(depart);
            double longueur = 0;
            while (pile.Count > 0)
            {
                var (x, y) = pile.Pop();
                longueur += cases[(x, y)];
                for (var dx = -1; dx <= 1; dx++)
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        var v = (x + dx, y + dy);
                        if (cases.ContainsKey(v) && vus.Add(v)) pile.Push(v);
                    }
            }
            if (longueur / total >= NiveauxPartMin) n++;
        }
        return Math.Max(1, n);
    }

    /// <summary>Index des segments par cases carrées, pour la distance d'un point aux traits proches.</summary>
    private class Grille
    {
        private readonly double pas;
        private readonly Dictionary<(int, int), List<Seg>> cases = new();

        public Grille(List<Seg> segs, double pas)
        {
            this.pas = pas;
            // Counts cell visits before filling, so that an implausible unit aborts early with an
            // exception instead of exhausting memory.
            long n = 0;
            foreach (var s in segs)
            {
                V();
                n += ((long)Math.Floor(Math.Max(s.X1, s.X2) / pas) - (long)Math.Floor(Math.Min(s.X1, s.X2) / pas) + 1)
                   * ((long)Math.Floor(Math.Max(s.Y1, s.Y2) / pas) - (long)Math.Floor(Math.Min(s.Y1, s.Y2) / pas) + 1);
                if (n > CasesMax) throw new InvalidOperationException("calcul trop lourd pour ce plan (grille de plus de 20 millions de cases) : l'unité est probablement fausse.");
            }
            // Each segment is stored in every cell of its bounding box, so a query only needs its
            // own cell and the 8 around it.
            foreach (var s in segs)
                for (var i = (int)Math.Floor(Math.Min(s.X1, s.X2) / pas); i <= (int)Math.Floor(Math.Max(s.X1, s.X2) / pas); i++)
                    for (var j = (int)Math.Floor(Math.Min(s.Y1, s.Y2) / pas); j <= (int)Math.Floor(Math.Max(s.Y1, s.Y2) / pas); j++)
                    {
                        if (!cases.TryGetValue((i, j), out var l)) cases[(i, j)] = l = new List<Seg>();
                        l.Add(s);
                    }
        }

        /// <summary>
        /// Looks only at the 3×3 cells around the point. Distances under one cell side are exact.
        /// Farther segments can be missed, and with nothing nearby the result is double.MaxValue.
        /// </summary>
        public double Distance(double x, double y)
        {
            int cx = (int)Math.Floor(x / pas), cy = (int)Math.Floor(y / pas);
            var d = double.MaxValue;
            for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 1; dy++)
                {
                    if (!cases.TryGetValue((cx + dx, cy + dy), out var l)) continue;
                    foreach (var s in l)
                    {
                        double vx = s.X2 - s.X1, vy = s.Y2 - s.Y1, n2 = vx * vx + vy * vy;
                        // A zero-length segment is treated as a point, avoiding a division by
                        // zero.
                        if (n2 < 1e-12) n2 = 1e-12;
                        // The projection is clamped to the segment, so beyond either end the
                        // distance is taken to the nearest endpoint.
                        var t = Math.Max(0, Math.Min(1, ((x - s.X1) * vx + (y - s.Y1) * vy) / n2));
                        double ex = x - s.X1 - t * vx, ey = y - s.Y1 - t * vy;
                        d = Math.Min(d, Math.Sqrt(ex * ex + ey * ey));
                    }
                }
            return d;
        }
    }
}

/// <summary>net48 : KeyValuePair n'a pas de Deconstruct, que les boucles foreach (var (cle, valeur) in …) demandent.</summary>
internal static class Paires
{
    public static void Deconstruct<TCle, TValeur>(this KeyValuePair<TCle, TValeur> p, out TCle cle, out TValeur valeur) { cle = p.Key; valeur = p.Value; }
}
