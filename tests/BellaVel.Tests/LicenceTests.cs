/*
 * The licence and the activation against the client space stand-in: NC_ACTIVER's window signs in and
 * shows the refused licence, its sign-in errors, the gate in front of a command (script and typed),
 * and EspaceClient's session kept on this workstation.
 */
using BellaVel.Commandes;
using BellaVel.Publication;
using Xunit;
using static BellaVel.Tests.PortailEssai;

namespace BellaVel.Tests;

[Collection("Portail")]
public class LicenceTests
{
    /// <summary>Clique « Se connecter » puis attend la fin de la connexion, menée en arrière-plan.</summary>
    private static Func<bool>[] SeConnecter(Func<FenetreActivation> f, string email, string mdp) => new Func<bool>[]
    {
        () => { f().tEmail.Text = email; f().tMdp.Text = mdp; f().bConnexion.PerformClick(); return true; },
        () => f().bConnexion.Enabled && f().lMessage.Text != "Connexion…",
    };

    [Fact]
    public void ActiverOuvreLaFenetreEtLaConnexionMontreLaLicenceRefusee()
    {
        // Forgets any saved session and licence, so the window starts on "Non activé sur ce
        // poste."
        PosteNeuf();
        using var e = new Essai(script: false);
        FenetreActivation f = null;
        string avant = null, apres = null; bool liens = false;
        // The steps wait for the window, read its state, sign in and then read it again.
        // ActiverCommande blocks until Piloter closes the window after the last step.
        using (Piloter(new Func<bool>[] { () => (f = Ouverte<FenetreActivation>()) != null, () => (avant = f.lEtat.Text) != null }
            .Concat(SeConnecter(() => f, "lecteur@atelier.example", "lecteur-mdp"))
            .Append(() => { apres = f.lEtat.Text; liens = f.lTesteurs.Visible && f.lContact.Visible; return true; }).ToArray()))
            new CmdLicence().ActiverCommande();
        Assert.Equal("Non activé sur ce poste.", avant);
        Assert.Equal("lecteur@atelier.example : aucun accès BellaVel pour ce compte (licence refusée).", apres);
        Assert.True(liens);
        Assert.Equal("écrire à " + Licence.Contact, f.lContact.Text);
        Assert.False(Licence.Lire().Valide);
    }

    /// <summary>
    /// Each case is refused. An empty email is stopped by the window itself, before any sign-in,
    /// and Resultat stays null every time.
    /// </summary>
    [Theory]
    [InlineData("editeur@atelier.example", "faux", "Échec : email ou mot de passe incorrect.")]
    [InlineData("nouveau@atelier.example", "nouveau-mdp", "Échec : adresse pas encore confirmée : cliquer le lien reçu par email à la création du compte.")]
    [InlineData("", "editeur-mdp", "Saisir l'adresse email et le mot de passe du compte.")]
    public void ConnexionRefuseeDansLaFenetre(string email, string mdp, string message)
    {
        using var f = new FenetreActivation(null);
        using (Piloter(SeConnecter(() => f, email, mdp))) f.ShowDialog();
        Assert.Equal(message, f.lMessage.Text);
        Assert.Null(f.Resultat);
    }

    [Fact]
    public void CommandeDepuisUnScriptSansLicenceRefusee()
    {
        // Without a licence, a command run from a script only prints the gate message and opens no
        // window.
        PosteNeuf();
        using var e = new Essai("portes.dwg");
        new CmdSensible().Sensible();
        Assert.Equal("BellaVel : non activé sur ce poste. Cliquer « Activer BellaVel » (onglet BELLAVEL, panneau Aide).", e.Sortie.Trim());
    }

    [Fact]
    public void CommandeTapeeOuvreLActivationEtSArreteSansLicence()
    {
        PosteNeuf();
        // When typed, the same command opens the activation window instead. Once it is closed, the
        // command stops without printing anything.
        using var e = new Essai("portes.dwg", script: false);
        FenetreActivation f = null;
        using (Piloter(() => (f = Ouverte<FenetreActivation>()) != null, () => { f.bFermer.PerformClick(); return true; }))
            new CmdSensible().Sensible();
        Assert.NotNull(f);
        Assert.Equal("", e.Sortie);
    }

    [Fact]
    public async Task SessionGardeeSurLePosteEtEspacesAvecLeurRole()
    {
        PosteNeuf();
        // The sign-in saves session.bin, and a fresh EspaceClient resumes it. This editor account
        // has three spaces but no licence, so MaLicence returns null.
        await Connecter("editeur@atelier.example", "editeur-mdp");
        Assert.True(File.Exists(Path.Combine(Donnees, "session.bin")));
        var client = new EspaceClient();
        Assert.True(await client.Reprendre(CancellationToken.None));
        Assert.Equal("editeur@atelier.example", client.Email);
        var espaces = await client.MesEspaces(CancellationToken.None);
        Assert.Equal(new[] { "Agence Nord  (éditeur)", "Atelier Sud  (éditeur)", "Bureau Est  (lecteur)" }, espaces.Select(x => x.ToString()));
        Assert.Null(await client.MaLicence(CancellationToken.None));
    }
}
