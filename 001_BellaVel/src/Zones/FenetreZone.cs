/*
 * Dialog for choosing a zone type, a zone name and a mode. It keeps a count per type code so that
 * it can propose a numbered default name.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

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

    private string NomPropose()
    {
        var choix = cType.SelectedItem as Choix;
        if (choix == null) return "";
        // Gives the type's Nom, a space, and the count for its code plus one: a count of 2 gives
        // 3, and a code with no count gives 1. It gives "" when nothing is selected.
        return choix.Nom + " " + ((nbParType.TryGetValue(choix.Code, out int n) ? n : 0) + 1);
    }
}
