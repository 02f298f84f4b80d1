/*
 * Turns a path string of structural lines and a list of room outlines into a compact JSON preview
 * that carries its view box. Lire splits the path into strokes, Chemin thins each stroke's points
 * and writes them back as M/L text, and Construire retries with a coarser tolerance until the JSON
 * fits under Plafond, or returns null.
 */
using System.Text.RegularExpressions;
using System.Globalization;

namespace BellaVel.Page;

/// <summary>
/// La vignette de la page. Elle rend en JSON le bâti, relu
/// depuis son tracé, et la silhouette des locaux. Les points sont
/// regroupés par une tolérance qui grossit jusqu'à ce que le JSON
/// tienne sous le plafond ; sinon, rien n'est rendu.
/// </summary>
public static class Vignette
{
    /// <summary>
    /// Maximum length of the whole JSON string, in characters.
    /// </summary>
    private const int Plafond = 90000;

    public static string? Construire(string bati, IEnumerable<List<double[]>> locaux, double[] vb)
    {
        if (vb == null || vb.Length != 4) return null;
        var traitsBati = Lire(bati ?? "");
        var pieces = (locaux ?? Enumerable.Empty<List<double[]>>())
            .Where(p => p != null && p.Count >= 3)
            .ToList();
        // The starting tolerance is 1/500 of the larger view-box side, so a box 1000 wide gives
        // 2.0. Eight tries at ×1.8 each end near 61 times that.
        double tol = Math.Max(vb[2], vb[3]) / 500.0;
        for (int essai = 0; essai < 8; essai++)
        {
            string b = Chemin(traitsBati, tol, false);
            string l = Chemin(pieces, tol, true);
            string j = "{\"vb\":[" + string.Join(",", vb.Select(v => F(v, 2))) +
                       "],\"b\":\"" + b + "\",\"l\":\"" + l + "\"}";
            if (j.Length <= Plafond) return j;
            tol *= 1.8;
        }
        return null;
    }

    private static List<List<double[]>> Lire(string d)
    {
        var traits = new List<List<double[]>>();
        List<double[]> cur = null;
        // Only absolute M and L commands followed by an x,y pair are read, each number with at
        // most one dot. Anything else in the string is skipped.
        foreach (Match m in Regex.Matches(d,
            @"([ML])\s*(-?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)[\s,]+(-?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)"))
        {
            double x = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            double y = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // An L that comes before any M still opens a new stroke.
            if (m.Groups[1].Value == "M" || cur == null) { cur = new List<double[]>(); traits.Add(cur); }
            cur.Add(new double[] { x, y });
        }
        return traits;
    }

    private static string Chemin(List<List<double[]>> traits, double tol, bool ferme)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var t in traits)
        {
            var pts = new List<double[]>();
            // Each point is compared with the last kept point, not the previous raw one. With tol
            // 2, x values 0, 1, 2.5 keep 0 and 2.5.
            foreach (var p in t)
                if (pts.Count == 0 ||
                    Math.Abs(p[0] - pts[pts.Count - 1][0]) > tol ||
                    Math.Abs(p[1] - pts[pts.Count - 1][1]) > tol)
                    pts.Add(p);
            if (pts.Count < 2) continue;
            double ex = pts.Max(p => p[0]) - pts.Min(p => p[0]);
            double ey = pts.Max(p => p[1]) - pts.Min(p => p[1]);
            // Strokes whose extent is under tol on both axes are dropped.
            if (ex < tol && ey < tol) continue;  // point dégénéré
            for (int i = 0; i < pts.Count; i++)
                sb.Append(i == 0 ? 'M' : 'L').Append(F(pts[i][0], 1)).Append(' ').Append(F(pts[i][1], 1));
            // Only room outlines are closed.
            if (ferme) sb.Append('Z');
        }
        return sb.ToString();
    }

    private static string F(double v, int d) => Math.Round(v, d).ToString(CultureInfo.InvariantCulture);
}
