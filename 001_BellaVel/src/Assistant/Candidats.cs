/*
 * Data records for the proposals drawn from a reading: wall layers, background layers,
 * surface-outline sources, space-label block types and equipment blocks. They carry only public
 * fields and no logic. Each pairs its supporting figures with a Raisons list of readable reasons,
 * and several add a Retenu flag, a certainty, or an Ambiguites list. List fields start as empty
 * lists, and some string fields start as "", so those are never null on a new object.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace BellaVel.Assistant
{
    /// <summary>Un calque proposé pour les murs, avec les chiffres qui l'appuient.</summary>
    public class LigneBati
    {
        public string Calque, Bande;
        public int N, ScoreNom, Portes, BlocsMen;
        public bool NomMixte, Imprimable, Retenu;
        public double Trait, Annot, Paral, Zone, Repete, PfxScore, Score;
        /// <summary>
        /// These figures are nullable, so one that was never set stays null instead of reading as
        /// 0.
        /// </summary>
        public double? Pres, Exact, Impact;
        /// <summary>
        /// Stays null until a caller assigns a bit array.
        /// </summary>
        public System.Collections.BitArray Couvre;
        public List<string> Raisons = new List<string>();
        public string Pfx = "";
    }

    /// <summary>Un calque proposé par défaut, avec ce qui le distingue d'un mur.</summary>
    public class LigneFond
    {
        public string Calque, Genre;
        public bool Retenu;
        public List<string> Raisons = new List<string>();
    }

    /// <summary>Un calque ou un bloc pouvant porter un contour de surface, avec ce qui l'appuie.</summary>
    public class CandidatContours
    {
        public string Calque, Certitude;
        public int NbPieces, NbEtiquetees;
        public double Score;
        public List<List<Point2d>> Pieces = new List<List<Point2d>>();
        public List<string> Raisons = new List<string>();
    }

    /// <summary>Un type d'étiquette d'espace : le bloc, les attributs qui font foi, ce qui l'appuie.</summary>
    public class ProposEtiquette
    {
        public string Bloc = "";
        public string AttrCode = "", AttrNom = "", AttrSurface = "";
        public int NbDansContours, NbTotal;
        public List<string> Tags = new List<string>();
        public List<string> Raisons = new List<string>();
        public List<string> Ambiguites = new List<string>();
    }

    /// <summary>
    /// Un bloc proposé comme équipement, avec ce qui l'appuie.
    /// </summary>
    public class CandidatEquipement
    {
        public string Bloc;
        public string Type = "";
        public string Famille = "";
        public string Role = "";
        public string Calque;
        public string Certitude;
        public int Nb;
        public bool Retenu;
        public string AttributRepere = "";        // attribut ou texte choisi pour le repère
        public List<string> Tags = new List<string>();
        public List<string> Raisons = new List<string>();
        public List<string> Ambiguites = new List<string>();
    }
}
