/*
 * Every command is gated on a licence state kept encrypted for the current Windows user. Verifier
 * reads the cached Etat through Lire and trusts it for 24 hours. After that it refreshes the state
 * through Actualiser, which saves it with Ecrire. If the network fails, it allows a seven-day
 * offline window; otherwise it opens the activation dialog, or only prints a message when a script
 * runs the command. Lire, Ecrire and Oublier share the single path Fichier and swallow their
 * errors, so a missing or unreadable file just means "not activated". The AutoCAD console process
 * skips the check entirely.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Security.Cryptography;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Acg = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BellaVel.Publication
{
    /// <summary>Activation et droits d'accès. Après connexion sur le portail, l'état de la licence
    /// est enregistré chiffré sur le poste ; BellaVel le lit à chaque commande, le rafraîchit sur
    /// le réseau, et la fin de l'accès se constate à la date.</summary>
    public static class Licence
    {
        /// <summary>
        /// Lives in the per-user roaming application data folder; with CurrentUser scope on
        /// ProtectedData below, another Windows account cannot decrypt it.
        /// </summary>
        static readonly string Fichier = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "BellaVel", "licence.bin");
        public const string PageTesteurs = "https://calmelor.example/bellavel.html#testeurs";
        public const string Contact = "hello@calmelor.example";

        public class Etat
        {
            public string Email { get; set; } = "";
            public string Espace { get; set; } = "";
            public string Formule { get; set; } = "";     // essai | solo | bureau | grand_compte | interne
            public DateTime? Fin { get; set; }             // null = illimité
            public bool Active { get; set; }
            public DateTime VerifieLe { get; set; }
            /// <summary>
            /// True only when the server marked the licence active and the end date, compared in
            /// UTC, is still ahead; a null end never expires.
            /// </summary>
            public bool Valide => Active && (Fin == null || Fin > DateTime.UtcNow);
            /// <summary>
            /// Days left, rounded up and clamped at zero: an end 2.1 days away gives 3, a past end
            /// gives 0; null when there is no end date.
            /// </summary>
            public int? Jours => Fin == null ? null : Math.Max(0, (int)Math.Ceiling((Fin.Value - DateTime.UtcNow).TotalDays));
            /// <summary>
            /// Unknown plan codes, including "aucune" set by Actualiser, are shown as their raw
            /// code.
            /// </summary>
            public string Libelle => Formule switch
            {
                "essai" => "Accès testeur",
                "solo" => "Solo",
                "bureau" => "Bureau d'études",
                "grand_compte" => "Grand compte",
                "interne" => "Calmelor", _ => Formule };
            /// <summary>
            /// Example: plan "solo", space "A", 4.2 days left gives "Solo · espace « A » · 5
            /// jour(s) restant(s)"; an expired state ends with " · terminé" and an unlimited one
            /// has no suffix.
            /// </summary>
            public string Resume => $"{Libelle} · espace « {Espace} »"
                + (Fin == null ? "" : Valide ? $" · {Jours} jour(s) restant(s)" : " · terminé");
        }

        /// <summary>
        /// True inside the AutoCAD console process, where no dialog can be shown.
        /// </summary>
        static bool SansEcran() => Process.GetCurrentProcess().ProcessName.Equals("accoreconsole",
            StringComparison.OrdinalIgnoreCase);

        public static Etat Lire()
        {
            try
            {
                if (!File.Exists(Fichier)) return null;
                // The entropy bytes must match those in Ecrire or Unprotect fails. A corrupt file,
                // another user's file or bad JSON all end in the catch and return null, which
                // callers treat as not activated.
                return JsonSerializer.Deserialize<Etat>(ProtectedData.Unprotect(
                    File.ReadAllBytes(Fichier), System.Text.Encoding.UTF8.GetBytes("BellaVel-licence"),
                    DataProtectionScope.CurrentUser));
            }
            catch (System.Exception) { return null; }
        }

        static void Ecrire(Etat e)
        {
            try
            {
                // Creates the folder on first write; a failed write is swallowed, so the next
                // command simply asks the server again.
                Directory.CreateDirectory(Path.GetDirectoryName(Fichier));
                File.WriteAllBytes(Fichier, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(e),
                    System.Text.Encoding.UTF8.GetBytes("BellaVel-licence"), DataProtectionScope.CurrentUser));
            }
            catch (System.Exception) { }
        }

        /// <summary>Déconnexion de BellaVel sur ce poste (la session du portail en ligne n'est pas touchée).</summary>
        public static void Oublier()
        {
            // Removes only the local cache; the next Verifier finds no state and refreshes from
            // the server.
            try { if (File.Exists(Fichier)) File.Delete(Fichier); } catch (System.Exception) { }
        }

        /// <summary>Rafraîchit le droit depuis le serveur ; lève si impossible (pas de réseau), null sans session enregistrée.</summary>
        public static Etat Actualiser() => System.Threading.Tasks.Task.Run(async () =>
        {
            // The body runs on a pool thread through Task.Run while the caller blocks on
            // GetResult, so the awaits continue there rather than on the blocked caller thread;
            // the 30-second timeout covers both server calls.
            using var delai = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
            var client = new EspaceClient();
            // With no saved session it returns null and leaves the cache untouched; network errors
            // and timeouts propagate to Verifier's offline branch.
            if (!await client.Reprendre(delai.Token)) return null;
            var mine = await client.MaLicence(delai.Token);
            // A signed-in account without a licence is stored as inactive with plan "aucune", so
            // Valide is false and Verifier goes on to the dialog.
            var e = mine == null ? new Etat { Email = client.Email, Active = false, Formule = "aucune", VerifieLe = DateTime.UtcNow }
                : new Etat { Email = client.Email, Espace = mine.Value.Espace, Formule = mine.Value.Formule,
                             Fin = mine.Value.Fin, Active = mine.Value.Active, VerifieLe = DateTime.UtcNow };
            // Each successful refresh rewrites the cache and resets VerifieLe, which restarts both
            // the 24-hour trust window and the 7-day offline window.
            Ecrire(e);
            return e;
        }).GetAwaiter().GetResult();

        /// <summary>Contrôle au démarrage de chaque commande. Vrai = on peut travailler.</summary>
        public static bool Verifier()
        {
            if (SansEcran()) return true;   // environnement serveur/CI : pas de verrou ici
            // Null when no drawing is open; every message below goes through ?.
            var ed = Acg.DocumentManager.MdiActiveDocument?.Editor;
            var e = Lire();
            // le serveur fait foi souvent, pas à chaque commande : au plus 24 h de cache
            if (e?.Valide == true && (DateTime.UtcNow - e.VerifieLe).TotalHours < 24)
            { Rappel(ed, e); return true; }
            // Reached when the cache is missing, invalid or older than 24 hours; a null result (no
            // session) replaces even a cached state.
            try { e = Actualiser(); }
            catch (System.Exception)
            {
                // hors ligne : cache récent, ou grâce sur la fin de période (7 j)
                if (e?.Valide == true && (DateTime.UtcNow - e.VerifieLe).TotalDays <= 7) { Rappel(ed, e); return true; }
                // Reached offline when the cache is invalid or was verified more than 7 days ago,
                // e.g. 8 days earlier.
                ed?.WriteMessage("\nBellaVel : licence impossible à vérifier (pas de réseau). Se reconnecter à internet, puis relancer la commande.");
                return false;
            }
            // After a successful refresh, the server's answer alone decides.
            if (e?.Valide == true) { Rappel(ed, e); return true; }
            // commande lancée par un script (CMDACTIVE & 4) : pas de fenêtre, seulement un message
            if ((Convert.ToInt32(Acg.GetSystemVariable("CMDACTIVE")) & 4) != 0)
            { ed?.WriteMessage(e == null
                ? "\nBellaVel : non activé sur ce poste. Cliquer « Activer BellaVel » (onglet BELLAVEL, panneau Aide)."
                : "\nBellaVel : " + e.Resume + ". Pour prolonger l'accès : " + Contact); return false; }
            // Interactive case: the command runs only if the state returned by the activation
            // dialog is valid.
            e = Activer(e);
            return e?.Valide == true;
        }

        static void Rappel(Editor ed, Etat e)
        {
            // Warns only on the tester plan with 3 days or fewer; with no end date Jours is null
            // and the comparison is false.
            if (e.Formule == "essai" && e.Jours <= 3) ed?.WriteMessage(
                $"\nBellaVel : accès testeur, plus que {e.Jours} jour(s). Pour le prolonger : {Contact}");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Etat Activer(Etat? actuel)
        {
            // Shown modally by AutoCAD; the form is disposed after its result is read.
            using var f = new FenetreActivation(actuel);
            Application.ShowModalDialog(f);
            return f.Resultat;
        }
    }

    public class CmdLicence
    {
        /// <summary>
        /// Opens the activation dialog even when the current licence is already valid.
        /// </summary>
        [CommandMethod("NC_ACTIVER")]
        public void ActiverCommande()
        {
            // hors écran (accoreconsole) : état du poste, pas de fenêtre qui bloquerait le flux
            if (Process.GetCurrentProcess().ProcessName.Equals("accoreconsole",
                StringComparison.OrdinalIgnoreCase))
            {
                // Console mode only reports the cached state; it never refreshes from the server.
                var e = Licence.Lire();
                Acg.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\nBellaVel : " + (e == null ? "non activé" : e.Resume));
                return;
            }
            Licence.Activer(Licence.Lire());
        }
    }
}
