/*
 * Stand-in for the online client space's server, the hosted backend that BellaVel's EspaceClient
 * talks to. A small HTTP server on 127.0.0.1 answering exactly the calls EspaceClient makes:
 * sign-in by password and by refresh token (tokens issued, checked on every other call, refresh
 * tokens rotate), the REST reads and RPCs, and file storage. Accounts, spaces, members and pending
 * invitations come from a seed JSON file and live in memory; uploaded files go into a folder.
 * ma_licence stands in for the licence server and always refuses: it answers no licence ([]).
 * Start: mono Portail.exe <port> <seed.json> <storage folder>
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Portail;

public class Compte
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Email { get; set; } = "";
    public string MotDePasse { get; set; } = "";
    public bool Confirme { get; set; }
}

public class Espace { public string Id { get; set; } = ""; public string Nom { get; set; } = ""; }

/// <summary>Un membre d'un espace, ou une invitation en attente (même forme).</summary>
public class Membre { public string Email { get; set; } = ""; public string Espace { get; set; } = ""; public string Role { get; set; } = ""; }

/// <summary>Le fichier de départ : comptes, espaces, membres, invitations (noms en snake_case).</summary>
public class Graine
{
    public List<Compte> Comptes { get; set; } = new();
    public List<Espace> Espaces { get; set; } = new();
    public List<Membre> Membres { get; set; } = new();
    public List<Membre> Invitations { get; set; } = new();
}

class Plan { public string Id = Guid.NewGuid().ToString(), Espace = "", Site = "", Batiment = "", Niveau = "", Metier = ""; }
class VersionPlan { public string Id = Guid.NewGuid().ToString(), Plan = "", Espace = "", Chemin = ""; public int Numero; public bool Confirmee; }

static class Serveur
{
    static Graine g = new();
    static string dossier = "";
    static readonly List<Plan> plans = new();
    static readonly List<VersionPlan> versions = new();
    static readonly Dictionary<string, (Compte compte, DateTime fin)> acces = new();
    static readonly Dictionary<string, Compte> renouvellements = new();

    static void Main(string[] args)
    {
        if (args.Length != 3) { Console.Error.WriteLine("usage : mono Portail.exe <port> <seed.json> <dossier de stockage>"); Environment.Exit(2); }
        g = JsonSerializer.Deserialize<Graine>(File.ReadAllText(args[1]),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        dossier = Directory.CreateDirectory(args[2]).FullName;
        var ecoute = new HttpListener();
        ecoute.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        ecoute.Start();
        Console.WriteLine($"Portail (stand-in de l'espace client) : http://127.0.0.1:{args[0]}/");
        // One request at a time: the state needs no locking.
        while (true)
        {
            var ctx = ecoute.GetContext();
            int statut; JsonNode? reponse;
            try
            {
                var corps = new MemoryStream();
                ctx.Request.InputStream.CopyTo(corps);
                (statut, reponse) = Traiter(ctx.Request, corps.ToArray());
            }
            catch (Exception ex) { (statut, reponse) = (400, Msg(ex.Message)); }
            Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} -> {statut}");
            var octets = Encoding.UTF8.GetBytes(reponse?.ToJsonString() ?? "null");
            ctx.Response.StatusCode = statut;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(octets, 0, octets.Length);
            ctx.Response.Close();
        }
    }

    static (int, JsonNode?) Traiter(HttpListenerRequest req, byte[] brut)
    {
        string chemin = req.Url.AbsolutePath, route = req.HttpMethod + " " + chemin;
        const string stockage = "/storage/v1/object/plans/";
        JsonNode? corps = brut.Length > 0 && !chemin.StartsWith(stockage) ? JsonNode.Parse(brut) : null;
        string S(string cle) => (string?)corps?[cle] ?? "";
        string? Eq(string cle) => req.QueryString[cle] is string v && v.StartsWith("eq.") ? v.Substring(3) : null;

        if (route == "POST /auth/v1/token")
            return Connexion(req.QueryString["grant_type"], S("email"), S("password"), S("refresh_token"));

        // Every other call needs a valid access token.
        string auth = req.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !acces.TryGetValue(auth.Substring(7), out var a) || a.fin < DateTime.UtcNow)
            return (401, Msg("jeton absent, invalide ou expiré"));
        Compte moi = a.compte;

        if (chemin.StartsWith(stockage))
            return Stocker(req.HttpMethod, Uri.UnescapeDataString(chemin.Substring(stockage.Length)), brut, moi);

        switch (route)
        {
            case "POST /rest/v1/rpc/accepter_invitations":
            {
                var miennes = g.Invitations.Where(i => Meme(i.Email, moi.Email)).ToList();
                foreach (var i in miennes)
                {
                    g.Invitations.Remove(i);
                    if (Role(moi, i.Espace) == null)
                        g.Membres.Add(new Membre { Email = moi.Email, Espace = i.Espace, Role = i.Role });
                }
                return (200, miennes.Count);
            }
            case "GET /rest/v1/membres":
                // Each user reads only their own memberships, with the space embedded.
                return (200, Tableau(g.Membres.Where(m => Meme(m.Email, moi.Email) && Eq("user_id") == moi.Id)
                    .Select(m => new JsonObject
                    {
                        ["role"] = m.Role,
                        ["espaces"] = g.Espaces.Where(e => e.Id == m.Espace)
                            .Select(e => new JsonObject { ["id"] = e.Id, ["nom"] = e.Nom }).FirstOrDefault(),
                    })));
            case "POST /rest/v1/rpc/plans_espace":
                // Only members see a space's plans; numero is the plan's last version.
                return (200, Tableau(plans.Where(p => p.Espace == S("p_espace") && Role(moi, p.Espace) != null)
                    .Select(p => new JsonObject
                    {
                        ["plan_id"] = p.Id, ["site"] = p.Site, ["batiment"] = p.Batiment, ["niveau"] = p.Niveau,
                        ["metier"] = p.Metier, ["numero"] = DerniereVersion(p),
                    })));
            case "POST /rest/v1/rpc/preparer_publication":
            {
                string esp = S("p_espace");
                if (Role(moi, esp) is not ("admin" or "editeur"))
                    return (403, Msg("publier demande le rôle admin ou éditeur dans cet espace"));
                // Same classification, compared as EspaceClient.Normaliser does: same plan, next version.
                var p = plans.FirstOrDefault(x => x.Espace == esp && N(x.Site) == N(S("p_site")) && N(x.Batiment) == N(S("p_batiment"))
                    && N(x.Niveau) == N(S("p_niveau")) && N(x.Metier) == N(S("p_metier")));
                if (p == null)
                    plans.Add(p = new Plan { Espace = esp, Site = S("p_site"), Batiment = S("p_batiment"), Niveau = S("p_niveau"), Metier = S("p_metier") });
                int numero = DerniereVersion(p) + 1;
                var v = new VersionPlan { Plan = p.Id, Espace = esp, Numero = numero, Chemin = $"{esp}/{p.Id}/v{numero}.html" };
                versions.Add(v);
                return (200, new JsonArray(new JsonObject { ["chemin"] = v.Chemin, ["version_id"] = v.Id, ["numero"] = numero, ["plan_id"] = p.Id }));
            }
            case "POST /rest/v1/rpc/confirmer_publication":
            {
                // Confirmed only once its file is in storage, by an admin or editor of the space.
                var v = versions.FirstOrDefault(x => x.Id == S("p_version"));
                if (v == null || Role(moi, v.Espace) is not ("admin" or "editeur") || !File.Exists(Path.Combine(dossier, v.Chemin)))
                    return (200, false);
                v.Confirmee = true;
                return (200, true);
            }
            case "POST /rest/v1/rpc/versions_plan":
                return (200, Tableau(versions.Where(v => v.Plan == S("p_plan") && Role(moi, v.Espace) != null).OrderBy(v => v.Numero)
                    .Select(v => new JsonObject { ["version_id"] = v.Id, ["numero"] = v.Numero, ["chemin"] = v.Chemin, ["confirmee"] = v.Confirmee })));
            case "POST /rest/v1/rpc/ma_licence":
                // Stand-in for the licence server: it always refuses, no account has a licence here.
                return (200, new JsonArray());
            case "DELETE /rest/v1/plans":
            {
                // Only an admin of the plan's space deletes it; for anyone else nothing matches.
                var supprimes = plans.Where(p => p.Id == Eq("id") && Role(moi, p.Espace) == "admin").ToList();
                foreach (var p in supprimes) { plans.Remove(p); versions.RemoveAll(v => v.Plan == p.Id); }
                return (200, (req.Headers["Prefer"] ?? "").Contains("return=representation")
                    ? Tableau(supprimes.Select(p => new JsonObject { ["id"] = p.Id, ["espace_id"] = p.Espace, ["site"] = p.Site,
                        ["batiment"] = p.Batiment, ["niveau"] = p.Niveau, ["metier"] = p.Metier }))
                    : new JsonArray());
            }
        }
        return (404, Msg("appel inconnu : " + route));
    }

    static (int, JsonNode?) Connexion(string? type, string email, string motDePasse, string jetonRenouvellement)
    {
        Compte? c;
        if (type == "password")
        {
            c = g.Comptes.FirstOrDefault(x => Meme(x.Email, email) && x.MotDePasse == motDePasse);
            if (c == null) return (400, Msg("Invalid login credentials"));
            if (!c.Confirme) return (400, Msg("Email not confirmed"));
        }
        else if (type == "refresh_token")
        {
            // Rotation: a refresh token serves once.
            if (!renouvellements.TryGetValue(jetonRenouvellement, out c)) return (400, Msg("Invalid Refresh Token: Refresh Token Not Found"));
            renouvellements.Remove(jetonRenouvellement);
        }
        else return (400, Msg("grant_type non pris en charge"));
        string jeton = Guid.NewGuid().ToString("N"), renouvellement = Guid.NewGuid().ToString("N");
        acces[jeton] = (c, DateTime.UtcNow.AddHours(1));
        renouvellements[renouvellement] = c;
        return (200, new JsonObject
        {
            ["access_token"] = jeton, ["token_type"] = "bearer", ["expires_in"] = 3600, ["refresh_token"] = renouvellement,
            ["user"] = new JsonObject { ["id"] = c.Id, ["email"] = c.Email },
        });
    }

    /// <summary>Dépôt (sans remplacer un fichier existant) et suppression des fichiers des versions.</summary>
    static (int, JsonNode?) Stocker(string methode, string chemin, byte[] octets, Compte moi)
    {
        // Only the paths handed out by preparer_publication exist in storage.
        var v = versions.FirstOrDefault(x => x.Chemin == chemin);
        string fichier = Path.Combine(dossier, chemin);
        if (methode == "POST")
        {
            if (v == null || Role(moi, v.Espace) is not ("admin" or "editeur")) return (403, Msg("dépôt non autorisé à cet emplacement"));
            if (File.Exists(fichier)) return (409, Msg("The resource already exists"));
            Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
            File.WriteAllBytes(fichier, octets);
            return (200, new JsonObject { ["Key"] = "plans/" + chemin });
        }
        if (methode == "DELETE")
        {
            if (v == null || !File.Exists(fichier)) return (404, Msg("Object not found"));
            if (Role(moi, v.Espace) != "admin") return (403, Msg("suppression réservée aux admins de l'espace"));
            File.Delete(fichier);
            return (200, Msg("Successfully deleted"));
        }
        return (405, Msg("méthode non prise en charge"));
    }

    static string? Role(Compte c, string espace) => g.Membres.FirstOrDefault(m => Meme(m.Email, c.Email) && m.Espace == espace)?.Role;
    static int DerniereVersion(Plan p) => versions.Where(v => v.Plan == p.Id).Select(v => v.Numero).DefaultIfEmpty().Max();
    static bool Meme(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>Comme EspaceClient.Normaliser : espaces resserrés, minuscules.</summary>
    static string N(string s) => Regex.Replace(s.Trim(), @"\s+", " ").ToLowerInvariant();
    static JsonObject Msg(string message) => new() { ["message"] = message };
    static JsonArray Tableau(IEnumerable<JsonNode> lignes) => new(lignes.ToArray());
}
