/*
 * Dialog for choosing a zone type, a zone name and a mode. It keeps a count per type code so that
 * it can propose a numbered default name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BellaVel.Profil;

namespace BellaVel.Zones;

/// <summary>Choix du type de zone, de son nom et de son mode.</summary>
public class FenetreZone : Form
{
    /// <summary>Type choisi.</summary>
    public string Code { get; private set; }

    /// <summary>Nom saisi.</summary>
    public string NomZone { get; private set; }

    /// <summary>Locaux, Dessiner ou Polyligne.</summary>
    public string Mode { get; private set; }

    private readonly ComboBox cType;
    private readonly TextBox tNom;
    private readonly RadioButton rLocaux;
    private readonly RadioButton rPolyligne;
    private readonly RadioButton rDessiner;
    private readonly Dictionary<string, int> nbParType;
    private bool nomSaisi;

    private class Choix
    {
        public string Code, Nom, Libelle;
        /// <summary>
        /// Makes the type combo show Libelle.
        /// </summary>
        public override string ToString() { return Libelle; }
    }

    /// <param name="nbParType">Noms de zones déjà donnés, par code de type : le nom proposé suit.</param>
    /// <param name="dernier">Dernier type créé, proposé par défaut.</param>
    public FenetreZone(ProfilSite profil, Dictionary<string, int> nbParType, string dernier)
    {
        this.nbParType = nbParType;
        Code = ""; NomZone = ""; Mode = "";
        Text = "BellaVel : créer une zone";
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 170);
        cType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(90, 12), Width = 318 };
        // The profile's types first, then the catalogue's that the profile does not have.
        foreach (var (code, nom) in (profil.Zones?.Types ?? []).Select(t => (t.Code, t.Nom)).Concat(Catalogue.Types.Select(t => (t.Code, t.Nom))))
            if (!cType.Items.Cast<Choix>().Any(c => c.Code.Equals(code, StringComparison.OrdinalIgnoreCase)))
                cType.Items.Add(new Choix { Code = code, Nom = nom, Libelle = $"{nom} ({code})" });
        cType.SelectedItem = cType.Items.Cast<Choix>().FirstOrDefault(c => c.Code.Equals(dernier, StringComparison.OrdinalIgnoreCase)) ?? cType.Items[0];
        tNom = new TextBox { Location = new Point(90, 44), Width = 318, Text = NomPropose() };
        // The name follows the type until the operator types another one.
        tNom.TextChanged += (s, e) => nomSaisi = tNom.Text != NomPropose();
        cType.SelectedIndexChanged += (s, e) => { if (!nomSaisi) tNom.Text = NomPropose(); };
        rLocaux = new RadioButton { Text = "Locaux choisis", Checked = true, Location = new Point(90, 76), AutoSize = true };
        rPolyligne = new RadioButton { Text = "Polyligne fermée", Location = new Point(200, 76), AutoSize = true };
        rDessiner = new RadioButton { Text = "Dessiner", Location = new Point(325, 76), AutoSize = true };
        var bOk = new Button { Text = "Créer", DialogResult = DialogResult.OK, Location = new Point(222, 124), Width = 90 };
        var bAnnuler = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, Location = new Point(318, 124), Width = 90 };
        AcceptButton = bOk; CancelButton = bAnnuler;
        bOk.Click += (s, e) =>
        {
            Code = ((Choix)cType.SelectedItem).Code;
            // An empty name is asked on the command line afterwards.
            NomZone = tNom.Text.Trim() is { Length: > 0 } n ? n : null;
            Mode = rLocaux.Checked ? "Locaux" : rPolyligne.Checked ? "Polyligne" : "Dessiner";
        };
        Controls.AddRange(new Control[]
        {
            new Label { Text = "Type :", Location = new Point(12, 15), AutoSize = true }, cType,
            new Label { Text = "Nom :", Location = new Point(12, 47), AutoSize = true }, tNom,
            new Label { Text = "Contour :", Location = new Point(12, 78), AutoSize = true }, rLocaux, rPolyligne, rDessiner, bOk, bAnnuler,
        });
    }

    private string NomPropose()
    {
        var choix = cType.SelectedItem as Choix;
        if (choix == null) return "";
        // Gives the type's Nom, a space, and the count for its code plus one: a count of 2 gives
        // 3, and a code with no count gives 1. It gives "" when nothing is selected.
        return choix.Nom + " " + ((nbParType.TryGetValue(choix.Code, out int n) ? n : 0) + 1);
    }
}
