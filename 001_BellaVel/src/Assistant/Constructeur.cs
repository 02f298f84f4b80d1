/*
 * Turns the analysis results held in a Propositions object into a saved site profile, and a saved
 * profile back into choices on fresh propositions. Reprendre changes the Retenu flags, reasons and
 * label settings on the propositions in place. Blocages and CompteRendu only read the
 * propositions, and Construire copies only what is retained into a new ProfilSite. Blocages lists
 * the reasons that should stop writing, but Construire does not check them itself, so it builds a
 * profile from whatever state it is given. Reasons are inserted at index 0, so CompteRendu prints
 * them first.
 */
using System.Text;
using BellaVel.Profil;

namespace BellaVel.Assistant;

/// <summary>
/// Transforme les propositions en profil de site. N'assemble que ce que la personne a retenu.
/// </summary>
public static class Constructeur
{
    /// <summary>Raisons d'empêcher l'écriture du profil.</summary>
    public static List<string> Blocages(Propositions p)
    {
        // Every problem is collected instead of stopping at the first one; an empty list means
        // nothing blocks writing.
        var raisons = new List<string>();
        // The unit passes if the user confirmed it or if the confidence string is exactly "sûre";
        // any other confidence needs confirmation.
        if (!p.UniteConfirmee && p.UniteConfiance != "sûre")
        {
            raisons.Add("l'unité du dessin est incertaine : elle doit être confirmée.");
        }
        // An empty code from CodeUnite is the only test for an unsupported unit.
        if (Propositions.CodeUnite(p.U) == "")
        {
            raisons.Add("unité non prise en charge par le profil (m, cm, mm, pouce, pied).");
        }
        // There is one entry per block, so a retained block missing both family and type gives two
        // reasons: this one and the one below.
        foreach (var c in p.Equipements.Where(c => c.Retenu && string.IsNullOrWhiteSpace(c.Famille)))
        {
            raisons.Add($"le bloc {c.Bloc} est retenu sans famille : indiquer sa famille ou le décocher.");
        }
        foreach (var c in p.Equipements.Where(c => c.Retenu && string.IsNullOrWhiteSpace(c.Type)))
        {
            raisons.Add($"le bloc {c.Bloc} est retenu sans type.");
        }
        // The profile needs a contour layer or at least one retained block; building and
        // background layers alone are not enough.
        if (p.CalqueContours == "" && !p.Equipements.Any(c => c.Retenu))
        {
            raisons.Add("ni calque de contours ni équipement retenu : le profil ne servirait à rien (voir le diagnostic).");
        }
        return raisons;
    }

    /// <summary>
    /// Reprend un profil de site existant (déjà enregistré) pour cadre de révision : tout ce qui
    /// s'y trouve est coché, tout ce qui n'y est pas est décoché et signalé, pour un plan dessiné
    /// de la même manière. On ajoute ce qui manque, on décoche ce qui ne sert plus, et on enregistre.
    /// </summary>
    public static string Reprendre(Propositions p, ProfilSite profil)
    {
        // All layer and block names are matched without regard to case, so "MURS" in the profile
        // matches "murs" in the drawing.
        var cmp = StringComparer.OrdinalIgnoreCase;
        // A profile with no Bati section gives an empty set, which unchecks every building layer.
        var calques = new HashSet<string>(profil.Bati?.Calques ?? [], cmp);
        foreach (var l in p.Bati)
        {
            var dans = calques.Contains(l.Calque);
            if (dans != l.Retenu)
            {
                // A reason is added only when the flag actually changes, so unchanged layers keep
                // their analysis reasons on top.
                l.Raisons.Insert(0, dans ? "coché dans le profil existant" : "décoché dans le profil existant");
            }
            l.Retenu = dans;
        }

        var fond = profil.Fond ?? new ReglesFond();
        // The saved background is applied only when it holds something; otherwise the analysis's
        // own background choices stay as proposed.
        if (fond.Calques.Count + fond.CalquesAxes.Count > 0 || fond.BlocReperes != "")
        {
            var aRetenir = new HashSet<string>(fond.Calques, cmp);
            var axes = new HashSet<string>(fond.CalquesAxes, cmp);
            foreach (var f in p.Fond)
            {
                var dans = aRetenir.Contains(f.Calque) || axes.Contains(f.Calque);
                if (dans != f.Retenu)
                {
                    f.Raisons.Insert(0, dans ? "coché dans le profil existant" : "décoché dans le profil existant");
                }
                f.Retenu = dans;
                if (axes.Contains(f.Calque))
                {
                    // Forcing the genre makes Construire write this layer back into CalquesAxes
                    // rather than Calques.
                    f.Genre = "axes";   // le profil dit que c'est la grille : on le suit
                }
            }
            // The marker block and attribute are replaced even when the saved values are empty.
            p.BlocReperes = fond.BlocReperes ?? "";
            p.AttrReperes = fond.AttributRepere ?? "";
        }

        // Label settings are restored only when the saved profile has a non-empty contour layer;
        // p.CalqueContours itself is left as the analysis chose it.
        if (profil.Locaux is { CalqueContours: { Length: > 0 } })
        {
            p.Etiquette.Bloc = profil.Locaux.BlocEtiquette ?? "";
            p.Etiquette.AttrCode = profil.Locaux.AttributCode ?? "";
            p.Etiquette.AttrNom = profil.Locaux.AttributNom ?? "";
            p.Etiquette.AttrSurface = profil.Locaux.AttributSurface ?? "";
        }

        var regles = new Dictionary<string, RegleEquipement>(cmp);
        foreach (var e in profil.Equipements)
        {
            // If two rules name the same block, whatever the case, the later one wins.
            regles[e.Bloc] = e;
        }
        foreach (var c in p.Equipements)
        {
            // Saved type, family and marker attribute overwrite the analysis values, and the
            // reason is added even if the block was already retained.
            if (regles.TryGetValue(c.Bloc, out var r))
            {
                c.Retenu = true;
                c.Type = r.Type;
                c.Famille = r.Famille;
                c.AttributRepere = r.AttributRepere ?? "";
                c.Raisons.Insert(0, "retenu dans le profil existant");
            }
            else if (c.Retenu)
            {
                // Only blocks that the analysis had retained are unchecked and annotated; blocks
                // that were already unchecked are left without a new reason.
                c.Retenu = false;
                c.Raisons.Insert(0, "absent du profil existant : décoché (à cocher s'il est nouveau dans le plan)");
            }
        }
        // Counts saved building layers and blocks with no counterpart in the drawing; background
        // layers are not counted. For example, 2 missing layers and 1 missing block give 3.
        var manquants = calques.Count(x => !p.Bati.Any(l => cmp.Equals(l.Calque, x)))
                      + profil.Equipements.Count(e => !p.Equipements.Any(c => cmp.Equals(c.Bloc, e.Bloc)));
        return $"profil existant repris ({profil.Origine?.Date ?? "date inconnue"}) : " +
               $"{p.Bati.Count(l => l.Retenu)} calques du bâti, {p.Fond.Count(f => f.Retenu)} du fond, " +
               $"{p.Equipements.Count(c => c.Retenu)} équipements, tels qu'enregistrés. " +
               "Ajoutez ce qui manque puis enregistrez." +
               (manquants > 0 ? $" {manquants} élément(s) du profil ne sont plus dans le plan." : "");
    }

    public static ProfilSite Construire(Propositions p, InfosSite site, string plan, string mode)
    {
        // The unit code comes from CodeUnite, so an unsupported unit is stored as an empty code.
        var profil = new ProfilSite
        {
            Site = site,
            Unite = Propositions.CodeUnite(p.U),
            Bati = new ReglesBati
            {
                Calques = p.Bati.Where(l => l.Retenu).Select(l => l.Calque).ToList(),
            },
            Fond = new ReglesFond
            {
                Calques = p.Fond.Where(f => f.Retenu && f.Genre != "axes").Select(f => f.Calque).ToList(),
                CalquesAxes = p.Fond.Where(f => f.Retenu && f.Genre == "axes").Select(f => f.Calque).ToList(),
                BlocReperes = p.BlocReperes ?? "",
                AttributRepere = p.AttrReperes ?? "",
            },
            Locaux = new ReglesLocaux
            {
                CalqueContours = p.CalqueContours ?? "",
                BlocEtiquette = p.Etiquette.Bloc ?? "",
                AttributCode = p.Etiquette.AttrCode ?? "",
                AttributNom = p.Etiquette.AttrNom ?? "",
                AttributSurface = p.Etiquette.AttrSurface ?? "",
            },
        };
        // Type and family are trimmed so that stray spaces do not create separate families; the
        // block name is kept exactly.
        foreach (var c in p.Equipements.Where(c => c.Retenu))
        {
            profil.Equipements.Add(new RegleEquipement
            {
                Bloc = c.Bloc,
                Type = c.Type.Trim(),
                Famille = c.Famille.Trim(),
                AttributRepere = c.AttributRepere ?? "",
            });
        }
        // Each distinct family, in order of first appearance, gets the next palette colour. The
        // palette wraps after ten, so an eleventh family shares the first colour. Distinct is
        // case-sensitive, so families that differ only in case get different colours.
        var i = 0;
        foreach (var famille in profil.Equipements.Select(e => e.Famille).Distinct())
        {
            profil.Familles[famille] = Palette[i++ % Palette.Length];
        }
        // Origine records provenance: the assembly version (three parts), local time in sortable
        // "s" format, and the detected unit with its confidence.
        profil.Origine = new OrigineProfil
        {
            Outil = "BellaVel " + typeof(Constructeur).Assembly.GetName().Version?.ToString(3) + " · NC_PROFIL",
            Date = DateTime.Now.ToString("s"),
            Plan = plan,
            Mode = mode,
            UniteDetectee = p.UniteDetectee is { } ud ? Propositions.CodeUnite(ud) : "",
            UniteConfiance = p.UniteConfiance,
            UniteConfirmee = p.UniteConfirmee,
            NonRetenusAValider = p.Equipements
                .Where(c => !c.Retenu && (c.Certitude == "à valider" || c.Certitude == "inconnue"))
                .Select(c => c.Bloc).ToList(),
            Diagnostics = p.Diagnostics.Where(d => d.Gravite != "info").Select(d => d.Code).ToList(),
        };
        return profil;
    }

    // Couleurs attribuées aux familles d'équipements, dans l'ordre de leur apparition.
    private static readonly string[] Palette =
        ["#b23838", "#d9822b", "#2e9e44", "#2b6cb0", "#7b3fa0", "#1a9aa0", "#a0522d", "#c2185b", "#5f6b7a", "#8a9a1b"];

    /// <summary>Compte rendu lisible de l'analyse.</summary>
    public static string CompteRendu(Propositions p)
    {
        // The first line is a one-line key=value summary; spaces in the confidence become
        // underscores so each pair stays one token.
        var r = new StringBuilder();
        r.AppendLine($"PROPOSITIONS unite={Propositions.CodeUnite(p.U)} confiance={p.UniteConfiance.Replace(' ', '_')} bati={p.Bati.Count(l => l.Retenu)} bati_a_confirmer={p.Bati.Count(l => l.Bande == "à confirmer")} " +
            $"fond={p.Fond.Count(f => f.Retenu)} reperes={(p.BlocReperes == "" ? "-" : "oui")} contours={(p.CalqueContours == "" ? "-" : "oui")} candidats_contours={p.Contours.Count} etiquette={(p.Etiquette.Bloc == "" ? "-" : "oui")} " +
            $"equipements_nom_reconnu={p.Equipements.Count(c => c.Certitude == "nom reconnu")} equipements_a_valider={p.Equipements.Count(c => c.Certitude == "à valider")} blocs_sans_famille={p.Equipements.Count(c => c.Certitude == "inconnue")} " +
            $"blocs_ecartes={p.Equipements.Count(c => c.Certitude == "écarté")} exploitable={(p.Exploitable ? "oui" : "non")}");
        r.AppendLine($"Unité : {Propositions.CodeUnite(p.U)} ({p.UniteConfiance}) · {p.UniteSource} · {p.UniteDetail}");
        r.AppendLine("Bâti (calque · bande · score · raisons) :");
        // Layers in the "exclu" band are not listed, only counted below.
        foreach (var l in p.Bati.Where(l => l.Bande != "exclu"))
        {
            r.AppendLine($"  [{(l.Retenu ? "x" : " ")}] {l.Calque} · {l.Bande} · {l.Score:0.0} · {string.Join(" ; ", l.Raisons)}");
        }
        r.AppendLine($"  ({p.Bati.Count(l => l.Bande == "exclu")} calques exclus non listés)");
        r.AppendLine("Fond de plan (calque · genre · raisons) :");
        foreach (var f in p.Fond.Where(f => f.Retenu))
        {
            r.AppendLine($"  [x] {f.Calque} · {f.Genre} · {string.Join(" ; ", f.Raisons)}");
        }
        // Layers whose reasons contain exactly "aucun trait" are left out of the not-retained
        // summary.
        var nonRetenusFond = p.Fond.Where(f => !f.Retenu && !f.Raisons.Contains("aucun trait")).ToList();
        r.AppendLine($"  non retenus pour le fond ({nonRetenusFond.Count}) : " +
                     string.Join(" ; ", nonRetenusFond.Select(f => $"{f.Calque} ({string.Join(", ", f.Raisons)})")));
        if (p.BlocReperes != "")
        {
            r.AppendLine($"  bulles de repères : {string.Join(" ; ", p.RaisonsReperes)}");
        }
        r.AppendLine("Contours de locaux :");
        if (p.Contours.Count == 0)
        {
            r.AppendLine("  aucun candidat");
        }
        // Only the first three candidates are shown; the mark compares layer names with a
        // case-sensitive ==.
        foreach (var c in p.Contours.Take(3))
        {
            r.AppendLine($"  [{(c.Calque == p.CalqueContours ? "x" : " ")}] {c.Calque} · {c.Certitude} · {string.Join(" ; ", c.Raisons)}");
        }
        if (p.Etiquette.Bloc != "")
        {
            r.AppendLine($"Étiquette : bloc {p.Etiquette.Bloc} · code {Vide(p.Etiquette.AttrCode)} · nom {Vide(p.Etiquette.AttrNom)} · surface {Vide(p.Etiquette.AttrSurface)}");
            foreach (var raison in p.Etiquette.Raisons)
            {
                r.AppendLine("  " + raison);
            }
            foreach (var amb in p.Etiquette.Ambiguites)
            {
                r.AppendLine("  à vérifier : " + amb);
            }
        }
        r.AppendLine("Équipements (bloc · certitude · type · famille · repère) :");
        // Recognised, to-validate and retained blocks are listed in detail, unknown unretained
        // ones are summarised after, and discarded ones are only counted.
        foreach (var c in p.Equipements.Where(c => c.Certitude == "nom reconnu" || c.Certitude == "à valider" || c.Retenu))
        {
            r.AppendLine($"  [{(c.Retenu ? "x" : " ")}] {c.Bloc} ×{c.Nb} · {c.Certitude} · {Vide(c.Type)} · {Vide(c.Famille)} · repère {Vide(c.AttributRepere)}");
            r.AppendLine("      " + string.Join(" ; ", c.Raisons.Concat(c.Ambiguites.Select(a => "à vérifier : " + a))));
        }
        var sansFamille = p.Equipements.Where(c => c.Certitude == "inconnue" && !c.Retenu).ToList();
        if (sansFamille.Count > 0)
        {
            r.AppendLine($"  sans famille reconnue, non retenus ({sansFamille.Count}) : " +
                         string.Join(", ", sansFamille.Select(c => $"{c.Bloc} ×{c.Nb}")));
        }
        r.AppendLine($"  ({p.Equipements.Count(c => c.Certitude == "écarté")} blocs écartés : portes, mobilier, annotations, trop grands, isolés ou posés sur le bâti)");
        foreach (var d in p.Diagnostics)
        {
            r.AppendLine("DIAG " + d);
        }
        return r.ToString();
    }

    /// <summary>
    /// Shows null or empty values as "(aucun)" so report fields never look blank.
    /// </summary>
    private static string Vide(string s) => string.IsNullOrEmpty(s) ? "(aucun)" : s;
}
