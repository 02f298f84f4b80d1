/*
 * Talks to the portal's HTTP API on behalf of a signed-in administrator. Password or refresh-token
 * sign-in fills the access token, refresh token and expiry fields, and only the refresh token is
 * written to a per-user DPAPI-protected file so that Reprendre can restore the session at the next
 * start. Every authenticated request passes through Garantir, which renews the token once it has
 * expired, either inside Appel or before the direct storage calls. Publishing is three ordered
 * steps: reserve a version by RPC, upload the page bytes to the storage path it returns, then
 * confirm that version. Lookup and deletion reuse the plans_espace and versions_plan RPCs and
 * compare classifications through Normaliser.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BellaVel.Publication;

/// <summary>
/// Client du système extérieur, en direct depuis BellaVel : connexion, espaces,
/// classement des plans, publication et suppression.
/// </summary>
public class EspaceClient
{
    /// <summary>Le projet partagé. La clé publique est faite pour être visible ;
    /// la sécurité repose sur les droits, pas sur le secret de la clé.</summary>
    public static readonly string Url = Environment.GetEnvironmentVariable("BELLAVEL_URL") ?? "https://projet-espace.supabase.example";
    public const string ClePublique = "VOTRE_CLE_PUBLIQUE";
    public const string Portail = "https://espace.portail.example";

    public static void OuvrirPortail() => Ouvrir(Portail);

    /// <summary>Ouvre un lien du portail dans le navigateur ; tout autre lien
    /// ramène à l'accueil du portail.</summary>
    public static void Ouvrir(string lien)
    {
        // Any link that does not begin with the portal address, compared case-insensitively, is
        // replaced by the portal home page; null and empty links are replaced too.
        if (string.IsNullOrEmpty(lien) || !lien.StartsWith(Portail, StringComparison.OrdinalIgnoreCase))
            lien = Portail;
        // UseShellExecute hands the URL to the Windows shell so the default browser opens it; any
        // launch failure is swallowed, so this UI action never throws.
        try { Process.Start(new ProcessStartInfo(lien) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    /// <summary>
    /// Signed-in status rests only on holding a refresh token, not on the access token, which may
    /// have expired and is renewed on demand by Garantir.
    /// </summary>
    public bool Connecte => renouvellement != "";

    /// <summary>
    /// One client is shared by all instances; the 120-second timeout covers page uploads as well as
    /// ordinary API calls.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>Session : déposée APRÈS confirmation de l'identité de l'admin
    /// (login + mot de passe vérifiés par l'API).</summary>
    private string jeton = "";
    private string renouvellement = "";
    /// <summary>
    /// MinValue makes Garantir treat the access token as expired until Session sets a real expiry.
    /// </summary>
    private DateTime expire = DateTime.MinValue;
    public string Email { get; private set; } = "";
    public string UserId { get; private set; } = "";

    /// <summary>Sans réseau : un client dont l'email est le dernier compte connu sur ce poste.</summary>
    public static EspaceClient Charger() => new() { Email = Licence.Lire()?.Email ?? "" };

    /// <summary>Session gardée d'une fois sur l'autre, à côté des autres réglages
    /// BellaVel : sans ça, chaque démarrage redemandait la connexion.
    /// PORTÉE : le fichier est protégé par DPAPI (ProtectedData, scope utilisateur
    /// Windows) — chiffré, illisible par un autre compte.</summary>
    private static readonly string FichierSession = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BellaVel", "session.bin");

    /// <summary>Garde la session si elle existe encore et si l'API en veut :
    /// false = il faut se reconnecter.</summary>
    public async Task<bool> Reprendre(CancellationToken ct)
    {
        // Without a stored file there is nothing to restore, so no network call is made.
        if (!File.Exists(FichierSession))
            return false;
        try
        {
            // Unprotect must use the same CurrentUser scope and the same UTF-8 entropy bytes as
            // the Protect call in Session, otherwise it throws and the stored session is
            // forgotten.
            string contenu = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(FichierSession), Encoding.UTF8.GetBytes("BellaVel"),
                DataProtectionScope.CurrentUser));
            // Only the refresh token is stored; the access token, Email and UserId are filled by
            // the Renouveler call that follows.
            renouvellement = contenu;
        }
        catch (Exception) // fichier d'une autre machine/profil : illisible
        {
            Oublier();
            return false;
        }
        try
        {
            // Renouvelle tout de suite (le jeton n'est pas gardé : il dure peu)
            await Renouveler(ct);
            return true;
        }
        catch (ErreurServeur e) when (e.Statut >= 400 && e.Statut < 500)
        {
            Oublier(); // jeton de renouvellement refusé : il faut se reconnecter
            return false;
        }
        // Le serveur hors d'atteinte : on garde tel quel pour la prochaine fois
    }

    public async Task Connecter(string email, string motDePasse, CancellationToken ct)
    {
        // The email is trimmed and lower-cased, so case and surrounding spaces do not matter; the
        // call is unauthenticated because no token exists yet.
        var r = new JsonObject { ["email"] = email.Trim().ToLowerInvariant(), ["password"] = motDePasse };
        try
        {
            // Session stores the returned tokens and persists the refresh token, which makes
            // Connecte true.
            Session(await Appel(HttpMethod.Post, "/auth/v1/token?grant_type=password", r, false, ct));
        }
        catch (ErreurServeur e) when (e.Message.Contains("Invalid login credentials"))
        {
            // The two recognised server messages become French user-facing errors; any other
            // ErreurServeur propagates unchanged.
            throw new InvalidOperationException("email ou mot de passe incorrect.");
        }
        catch (ErreurServeur e) when (e.Message.Contains("Email not confirmed"))
        {
            throw new InvalidOperationException("adresse pas encore confirmée : cliquer le lien reçu par email à la création du compte.");
        }

        // Les invitations en attente sont acceptées à la connexion.
        await Appel(HttpMethod.Post, "/rest/v1/rpc/accepter_invitations", new JsonObject(), true, ct);
    }

    public void Oublier()
    {
        // The chained assignment clears all four strings, so Connecte becomes false and the next
        // authenticated call throws "non connecté".
        Email = UserId = jeton = renouvellement = "";
        expire = DateTime.MinValue;
        // Removing the file stops Reprendre from restoring the session; a failed delete is
        // ignored.
        try { if (File.Exists(FichierSession)) File.Delete(FichierSession); } catch (Exception) { }
    }

    private async Task Renouveler(CancellationToken ct)
    {
        // This call is unauthenticated because the access token may already be expired, and
        // passing false also keeps Appel from calling Garantir, which would call back into this
        // method.
        var r = await Appel(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token",
            new JsonObject { ["refresh_token"] = renouvellement }, false, ct);
        Session(r);
    }

    private void Session(JsonNode? r)
    {
        // The throw happens before any field is assigned, so a response without access_token
        // leaves the previous session intact.
        jeton = (string?)r?["access_token"] ?? throw new InvalidOperationException("réponse de connexion sans jeton");
        // A response without refresh_token empties renouvellement, which makes Connecte false.
        renouvellement = (string?)r?["refresh_token"] ?? "";
        // With expires_in 3600 the expiry is set 3540 seconds from now, and a missing value also
        // counts as 3600; the 60-second margin makes Garantir renew before the token runs out.
        expire = DateTime.UtcNow.AddSeconds(((int?)r?["expires_in"] ?? 3600) - 60);
        Email = (string?)r?["user"]?["email"] ?? "";
        UserId = (string?)r?["user"]?["id"] ?? "";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FichierSession)!);
            // The file is rewritten on every sign-in and renewal so it holds the latest refresh
            // token returned; write errors are ignored, which keeps the session for this run but
            // prevents its restoration.
            File.WriteAllBytes(FichierSession, ProtectedData.Protect(
                Encoding.UTF8.GetBytes(renouvellement), Encoding.UTF8.GetBytes("BellaVel"),
                DataProtectionScope.CurrentUser));
        }
        catch (Exception) { }
    }

    /// <summary>Les espaces dont l'utilisateur connecté est membre, triés par nom.</summary>
    public async Task<List<Espace>> MesEspaces(CancellationToken ct)
    {
        // Membership rows are filtered on the signed-in user's id with the related espace
        // embedded, so UserId must already be set by Connecter or Reprendre.
        var r = await Appel(HttpMethod.Get, "/rest/v1/membres?select=role,espaces(id,nom)&user_id=eq." + Uri.EscapeDataString(UserId),
            null, true, ct);
        // Rows whose embedded espace is null are dropped before the culture-aware,
        // case-insensitive sort by name.
        return r!.AsArray()
            .Where(m => m?["espaces"] is not null)
            .Select(m => new Espace
            {
                Id = (string?)m!["espaces"]!["id"],
                Nom = (string?)m["espaces"]!["nom"],
                Role = (string?)m["role"],
            })
            .OrderBy(e => e.Nom, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Les classements (site / bâtiment / niveau / métier) déjà présents dans l'espace.</summary>
    public async Task<List<Classement>> Classements(Espace espace, CancellationToken ct)
    {
        // Missing columns become empty strings, a missing metier becomes Architecture and a
        // missing numero becomes 0, so callers never see null classification fields.
        var r = await Appel(HttpMethod.Post, "/rest/v1/rpc/plans_espace?select=site,batiment,niveau,metier,numero",
            new JsonObject { ["p_espace"] = espace.Id }, true, ct);
        return r!.AsArray()
            .Where(x => x is not null)
            .Select(x => new Classement
            {
                Site = (string?)x!["site"] ?? "",
                Batiment = (string?)x["batiment"] ?? "",
                Niveau = (string?)x["niveau"] ?? "",
                Metier = (string?)x["metier"] ?? "Architecture",
                Numero = (int?)x["numero"] ?? 0,
            })
            .ToList();
    }

    /// <summary>Réserve une version, dépose le fichier puis confirme la publication.</summary>
    public async Task<ResultatPublication> Publier(Espace espace, string site, string niveau, string titre, byte[] page,
        string versionBellavel, CancellationToken ct, string? vignette = null, string batiment = "", string metier = "Architecture")
    {
        string empreinte;
        using (var sha = SHA256.Create())
            empreinte = string.Concat(sha.ComputeHash(page).Select(b => b.ToString("x2")));

        var reponse = await Appel(HttpMethod.Post, "/rest/v1/rpc/preparer_publication", new JsonObject
        {
            ["p_espace"] = espace.Id,
            ["p_site"] = site,
            ["p_niveau"] = niveau ?? "",
            ["p_titre"] = titre ?? "",
            ["p_taille"] = (long)page.Length,
            ["p_sha256"] = empreinte,
            ["p_version_bellavel"] = versionBellavel,
            ["p_vignette"] = vignette,
            ["p_batiment"] = batiment ?? "",
            ["p_metier"] = string.IsNullOrWhiteSpace(metier) ? "Architecture" : metier,
        }, true, ct);
        // An empty reservation array throws; otherwise its first row supplies the storage path,
        // version id, version number and plan id used in the next two steps.
        var reservation = reponse!.AsArray().FirstOrDefault()
            ?? throw new InvalidOperationException("réservation de la version refusée");

        string? chemin = (string?)reservation["chemin"];
        string? version = (string?)reservation["version_id"];
        int? numero = (int?)reservation["numero"];
        string planId = (string?)reservation["plan_id"] ?? "";

        // The upload bypasses Appel, so the token is checked and renewed here before the Bearer
        // header is built.
        await Garantir(ct);
        using (var req = new HttpRequestMessage(HttpMethod.Post, Url + "/storage/v1/object/plans/" + chemin))
        {
            req.Headers.Add("apikey", ClePublique);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
            // Setting x-upsert to false asks storage not to replace an object that already exists
            // at the reserved path.
            req.Headers.Add("x-upsert", "false");
            req.Content = new ByteArrayContent(page);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html") { CharSet = "utf-8" };
            using var rep = await http.SendAsync(req, ct);
            if (!rep.IsSuccessStatusCode)
                throw new InvalidOperationException("dépôt du fichier refusé : " + Erreur(await rep.Content.ReadAsStringAsync(), rep));
        }

        var confirme = await Appel(HttpMethod.Post, "/rest/v1/rpc/confirmer_publication",
            new JsonObject { ["p_version"] = version }, true, ct);
        // A null or false confirmation returns a result with Ok left false and a retry message
        // rather than throwing; the uploaded file is not removed.
        if (!(confirme?.GetValue<bool>() ?? false))
            return new ResultatPublication { Message = "Le fichier est parti mais la publication n'a pas été confirmée : réessayer." };

        // Empty parts are skipped: site "A", batiment "", niveau "R+1", metier "Architecture"
        // gives "A · R+1 · Architecture".
        string classement = string.Join(" · ", new[] { site, batiment, niveau, metier }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return new ResultatPublication
        {
            Ok = true,
            Lien = Portail + "/#/plan/" + planId,
            Message = $"Publié dans l'espace « {espace.Nom} » : {classement}{(numero.HasValue ? $", version V{numero}" : "")}. Consultable sur {Portail}",
        };
    }

    /// <summary>Licence de l'administrateur connecté : espace, formule, fin,
    /// statut actif. null = pas de licence.</summary>
    public async Task<(string Espace, string Formule, DateTime? Fin, bool Active)?> MaLicence(CancellationToken ct)
    {
        var r = await Appel(HttpMethod.Post, "/rest/v1/rpc/ma_licence", new JsonObject(), true, ct);
        // A null response or an empty array yields null, meaning no licence.
        var lic = r?.AsArray().FirstOrDefault();
        if (lic is null)
            return null;
        DateTime? fin = null;
        // Each value accepts two field names, and the first one present wins.
        var dateFin = (string?)lic["date_fin_abonnement"] ?? (string?)lic["fin"];
        // The date is parsed with the invariant culture and treated as UTC when it carries no
        // offset; an unparsable date leaves Fin null.
        if (dateFin is not null && DateTime.TryParse(dateFin, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d))
            fin = d;
        // With espace_nom "Atelier Sud" and espace_nom_court "AS" the result below becomes
        // "Atelier Sud (AS)"; with only "AS" it becomes "AS"; names that are equal ignoring case
        // keep the full name.
        var espace = (string?)lic["espace_nom"] ?? (string?)lic["espace"] ?? "";
        // A statut field takes precedence, and only "actif" counts as active; without it the
        // boolean active field decides, and the licence counts as active when both are absent.
        bool active = lic["statut"] is not null
            ? (string?)lic["statut"] == "actif"
            : ((bool?)lic["active"] ?? true);
        // Espace au nom court sous la forme affichée sur la carte de licence :
        // « Nom (COURT) » si les deux sont connus et différents, le nom seul si
        // seul le nom est renseigné, le nom court seul sinon.
        if (lic["espace_nom_court"] is not null
            && !string.Equals((string?)lic["espace_nom"], (string?)lic["espace_nom_court"], StringComparison.OrdinalIgnoreCase))
            espace = lic["espace_nom"] is null
                ? (string?)lic["espace_nom_court"] ?? espace
                : $"{(string?)lic["espace_nom"]} ({(string?)lic["espace_nom_court"]})";
        return (
            espace,
            (string?)lic["type_formule"] ?? (string?)lic["formule"] ?? "",
            fin, active);
    }

    /// <summary>Le plan rangé au même classement dans l'espace, avec les chemins
    /// de ses versions ; null s'il n'existe pas.</summary>
    public async Task<PlanEnLigne?> TrouverPlan(string espaceId, string site, string batiment, string niveau, string metier, CancellationToken ct)
    {
        // Both sides are normalised, so "  Bât  A " matches "bât a"; an empty metier is matched as
        // "architecture", the same default Publier sends.
        string m = string.IsNullOrWhiteSpace(metier) ? "architecture" : Normaliser(metier);
        var plans = await Appel(HttpMethod.Post, "/rest/v1/rpc/plans_espace?select=plan_id,site,batiment,niveau,metier",
            new JsonObject { ["p_espace"] = espaceId }, true, ct);
        // If several plans share the classification, the first one returned is used.
        var trouve = plans?.AsArray().FirstOrDefault(x =>
            x is not null
            && Normaliser((string?)x["site"]) == Normaliser(site)
            && Normaliser((string?)x["batiment"]) == Normaliser(batiment)
            && Normaliser((string?)x["niveau"]) == Normaliser(niveau)
            && Normaliser((string?)x["metier"]) == m);
        if (trouve is null)
            return null;

        var plan = new PlanEnLigne
        {
            Id = (string)trouve["plan_id"]!,
            Nom = string.Join(" · ", new[] { (string?)trouve["site"], (string?)trouve["batiment"], (string?)trouve["niveau"], (string?)trouve["metier"] }
                .Where(x => !string.IsNullOrWhiteSpace(x))),
        };
        var versions = await Appel(HttpMethod.Post, "/rest/v1/rpc/versions_plan?select=chemin",
            new JsonObject { ["p_plan"] = plan.Id }, true, ct);
        // Only non-empty storage paths are kept, and a null response gives an empty list, so
        // SupprimerPlan can iterate Chemins without checks.
        plan.Chemins = versions?.AsArray()
            .Select(v => (string?)v?["chemin"])
            .Where(c => !string.IsNullOrEmpty(c))
            .ToList()! ?? new List<string>();
        return plan;
    }

    /// <summary>Supprime les fichiers du plan puis le plan lui-même (admin de l'espace).</summary>
    public async Task SupprimerPlan(PlanEnLigne p, CancellationToken ct)
    {
        // The token is checked once before the loop, because the storage deletions bypass Appel.
        await Garantir(ct);
        foreach (string c in p.Chemins)
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete, Url + "/storage/v1/object/plans/" + c);
            req.Headers.Add("apikey", ClePublique);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
            using var rep = await http.SendAsync(req, ct);
            // A 404 or 400 from storage does not stop the deletion, so files that are already gone
            // are skipped; any other failure throws before the plan row is touched.
            if (!rep.IsSuccessStatusCode && rep.StatusCode != HttpStatusCode.NotFound && rep.StatusCode != HttpStatusCode.BadRequest)
                throw new InvalidOperationException("suppression du fichier refusée : " + Erreur(await rep.Content.ReadAsStringAsync(), rep));
        }
        // return=representation makes the server send back the deleted rows; an empty array means
        // nothing was deleted and is reported as missing admin rights.
        var r = await Appel(HttpMethod.Delete, "/rest/v1/plans?id=eq." + Uri.EscapeDataString(p.Id), null, true, ct, "return=representation");
        if (r is null || r.AsArray().Count == 0)
            throw new InvalidOperationException("suppression refusée : il faut être admin de l'espace");
    }

    private async Task Garantir(CancellationToken ct)
    {
        // Without a refresh token this throws; with one, renewal happens only once the clock
        // reaches the expiry stored by Session.
        if (!Connecte)
            throw new InvalidOperationException("non connecté");
        if (DateTime.UtcNow >= expire)
            await Renouveler(ct);
    }

    /// <summary>
    /// Builds every API request: apikey is always sent, Prefer only when given, and the Bearer
    /// token only for authenticated calls after Garantir; a JSON body is serialised as UTF-8. A
    /// non-success status throws ErreurServeur carrying the status and Erreur's text.
    /// </summary>
    private async Task<JsonNode?> Appel(HttpMethod methode, string chemin, JsonNode? corps, bool authentifie, CancellationToken ct, string? prefer = null)
    {
        if (authentifie)
            await Garantir(ct);
        using var req = new HttpRequestMessage(methode, Url + chemin);
        req.Headers.Add("apikey", ClePublique);
        if (prefer is not null)
            req.Headers.Add("Prefer", prefer);
        if (authentifie)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
        if (corps is not null)
            req.Content = new StringContent(corps.ToJsonString(), Encoding.UTF8, "application/json");
        using var rep = await http.SendAsync(req, ct);
        string texte = await rep.Content.ReadAsStringAsync();
        if (!rep.IsSuccessStatusCode)
            throw new ErreurServeur((int)rep.StatusCode, Erreur(texte, rep));
        // A blank response body returns null, which callers read as no rows.
        return string.IsNullOrWhiteSpace(texte) ? null : JsonNode.Parse(texte);
    }

    /// <summary>
    /// Looks for msg, message, error_description and error in that order and truncates the first
    /// non-blank one to 300 characters; non-JSON text or no such field gives a fallback such as
    /// "erreur 404 Not Found".
    /// </summary>
    private static string Erreur(string texte, HttpResponseMessage rep)
    {
        try
        {
            var j = JsonNode.Parse(texte);
            string? m = (string?)j?["msg"] ?? (string?)j?["message"] ?? (string?)j?["error_description"] ?? (string?)j?["error"];
            if (!string.IsNullOrWhiteSpace(m))
                return m.Length > 300 ? m[..300] : m;
        }
        catch (Exception) { }
        return $"erreur {(int)rep.StatusCode} {rep.ReasonPhrase}";
    }

    /// <summary>
    /// Trims, collapses each whitespace run (tabs included) into one space and lower-cases
    /// invariantly; null becomes "", and " Rez  de\tChaussée " becomes "rez de chaussée".
    /// </summary>
    internal static string Normaliser(string? s) =>
        Regex.Replace((s ?? "").Trim(), @"\s+", " ").ToLowerInvariant();

    /// <summary>
    /// One row read by Classements; its fields mirror the RPC columns site, batiment, niveau,
    /// metier and numero.
    /// </summary>
    public class Classement
    {
        public string? Site;
        public string? Batiment;
        public string? Niveau;
        public string? Metier;
        public int Numero;
    }

    /// <summary>
    /// Filled by TrouverPlan with the plan id, a " · "-joined display name and its versions'
    /// storage paths, then consumed by SupprimerPlan.
    /// </summary>
    public class PlanEnLigne
    {
        public string Id = "";
        public string Nom = "";
        public List<string> Chemins = new();
    }

    /// <summary>
    /// Carries the HTTP status so Reprendre can forget the session only on 4xx; the message is
    /// Erreur's text, which Connecter matches against known sign-in failures.
    /// </summary>
    public class ErreurServeur : InvalidOperationException
    {
        public int Statut { get; }

        public ErreurServeur(int statut, string message) : base(message)
        {
            Statut = statut;
        }
    }
}
