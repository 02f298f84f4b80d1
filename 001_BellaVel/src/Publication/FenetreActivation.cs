/*
 * The activation window that Licence.Activer shows. It displays this workstation's access state,
 * signs in to the client space with the account's email and password (EspaceClient.Connecter, which
 * keeps the session), then refreshes and stores the licence state through Licence.Actualiser; that
 * state becomes Resultat. Without a valid access it offers the testers' page and the contact address.
 * "Se déconnecter" forgets both the stored state and the saved session on this workstation. Network
 * calls run on the thread pool and are awaited, so the window stays responsive.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BellaVel.Publication
{
    /// <summary>Activation de BellaVel : connexion au compte de votre accès (une fois par poste),
    /// état de l'accès et jours restants.</summary>
    public class FenetreActivation : Form
    {
        /// <summary>L'état à la fermeture : celui reçu, puis celui rapporté par la dernière connexion.</summary>
        public Licence.Etat Resultat { get; private set; }

        internal readonly Label lEtat = new() { AutoSize = false, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        internal readonly Label lAcces = new() { Text = "Obtenir un accès :", AutoSize = true };
        internal readonly LinkLabel lTesteurs = new() { Text = "devenir testeur", AutoSize = true };
        internal readonly LinkLabel lContact = new() { Text = "écrire à " + Licence.Contact, AutoSize = true };
        internal readonly TextBox tEmail = new(), tMdp = new() { PasswordChar = '\u2022' };
        /// <summary>Refus de saisie et erreurs de connexion, en rouge.</summary>
        internal readonly Label lMessage = new() { ForeColor = Color.Firebrick, AutoSize = false };
        internal readonly Button bConnexion = new() { Text = "Se connecter", BackColor = Color.FromArgb(138, 90, 45), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Width = 130, Height = 30 };
        internal readonly Button bDeconnexion = new() { Text = "Se déconnecter", Width = 120, Height = 30 };
        internal readonly Button bFermer = new() { Text = "Fermer", Width = 90, Height = 30 };

        public FenetreActivation(Licence.Etat? actuel)
        {
            Resultat = actuel;
            Text = "BellaVel : activation";
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 360);

            Controls.Add(new Label { Text = "Activer BellaVel", Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                                     ForeColor = Color.FromArgb(138, 90, 45), AutoSize = true, Location = new Point(16, 12) });
            Controls.Add(new Label { Text = "Connexion au compte de votre accès BellaVel, une fois par poste : email et mot de passe du portail.",
                                     Location = new Point(18, 44), Size = new Size(440, 36) });
            Controls.Add(new Label { Text = "État de l'accès", Location = new Point(18, 86), Size = new Size(200, 20) });
            lEtat.Location = new Point(18, 106); lEtat.Size = new Size(440, 40);
            lAcces.Location = new Point(18, 150); lTesteurs.Location = new Point(140, 150); lContact.Location = new Point(250, 150);
            Controls.Add(new Label { Text = "Email", Location = new Point(18, 182), Size = new Size(200, 20) });
            tEmail.Location = new Point(18, 202); tEmail.Width = 434;
            Controls.Add(new Label { Text = "Mot de passe", Location = new Point(18, 232), Size = new Size(200, 20) });
            tMdp.Location = new Point(18, 252); tMdp.Width = 434;
            lMessage.Location = new Point(18, 280); lMessage.Size = new Size(434, 34);
            Controls.AddRange(new Control[] { lEtat, lAcces, lTesteurs, lContact, tEmail, tMdp, lMessage });

            // Right-to-left flow: "Se connecter" rightmost, then "Fermer", then "Se déconnecter".
            var barre = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46,
                                              FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
            barre.Controls.AddRange(new Control[] { bConnexion, bFermer, bDeconnexion });
            Controls.Add(barre);
            AcceptButton = bConnexion; CancelButton = bFermer;

            tEmail.Text = actuel?.Email ?? "";
            Afficher(actuel);

            lTesteurs.LinkClicked += (s, e) => Ouvrir(Licence.PageTesteurs);
            lContact.LinkClicked += (s, e) => Ouvrir("mailto:" + Licence.Contact);
            bFermer.Click += (s, e) => Close();
            bConnexion.Click += async (s, e) =>
            {
                if (!tEmail.Text.Contains("@") || tMdp.Text.Length == 0)
                { lMessage.ForeColor = Color.Firebrick; lMessage.Text = "Saisir l'adresse email et le mot de passe du compte."; return; }
                string email = tEmail.Text, mdp = tMdp.Text;
                UseWaitCursor = true; bConnexion.Enabled = bDeconnexion.Enabled = false;
                lMessage.ForeColor = Color.DimGray; lMessage.Text = "Connexion…";
                try
                {
                    // Connecter keeps the session on this workstation; Actualiser resumes it, asks for
                    // the licence and stores the state.
                    var etat = await Task.Run(async () =>
                    {
                        using var delai = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                        await new EspaceClient().Connecter(email, mdp, delai.Token);
                        return Licence.Actualiser();
                    });
                    if (IsDisposed) return;
                    Resultat = etat; tMdp.Clear(); lMessage.Text = "";
                    Afficher(etat);
                }
                catch (Exception ex)
                {
                    if (IsDisposed) return;
                    lMessage.ForeColor = Color.Firebrick; lMessage.Text = "Échec : " + ex.Message;
                }
                finally
                {
                    if (!IsDisposed) { UseWaitCursor = false; bConnexion.Enabled = bDeconnexion.Enabled = true; }
                }
            };
            bDeconnexion.Click += (s, e) =>
            {
                Licence.Oublier(); new EspaceClient().Oublier();
                Resultat = null; tMdp.Clear(); Afficher(null);
                lMessage.ForeColor = Color.DimGray; lMessage.Text = "Déconnecté de ce poste.";
            };
        }

        /// <summary>L'état en clair ; sans accès valide, le chemin pour en obtenir un.</summary>
        private void Afficher(Licence.Etat? e)
        {
            lEtat.Text = e == null ? "Non activé sur ce poste."
                : e.Formule == "aucune" ? $"{e.Email} : aucun accès BellaVel pour ce compte (licence refusée)."
                : $"{e.Email} : {e.Resume}";
            lEtat.ForeColor = e?.Valide == true ? Color.DarkGreen : Color.Firebrick;
            lAcces.Visible = lTesteurs.Visible = lContact.Visible = e?.Valide != true;
        }

        private static void Ouvrir(string lien)
        {
            try { Process.Start(new ProcessStartInfo(lien) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }
}
