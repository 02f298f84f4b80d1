/*
 * Holds one room, block or label found in the drawing: its source entity and handle, kind, type,
 * block name, attributes and readable name, its anchor point, and for rooms the outline and label
 * point, plus the register record matched to it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BellaVel.Registre;

/// <summary>Une occurrence extraite du dessin : local, bloc ou étiquette.</summary>
public class Occurrence
{
    public Entity Objet = null!;                  // BlockReference ou Entity (point de rattachement)
    public string Kind;                           // local | equipement
    public string Type;
    public string Famille;
    public string Bloc = "";                      // nom du BlockReference (brut dessin)
    public string Attributs = "";
    public string Repere = "";                    // valeur de l'attribut repère
    public string Nom = "";                       // libellé lisible ex. "SRH - 12 m²"
    public string Handle;
    /// <summary>
    /// Anchor position; for a room the outline is in Contour instead.
    /// </summary>
    public double X, Y;                           // centre de rattachement
    public List<Point2d> Contour;                 // contour du local, si local
    public Point2d? PointEtiquette;               // point d'étiquette quand connu
    public Enregistrement Lien;                   // enregistrement registre retrouvé
    public string SurfaceEtiquette = "";          // SURFACE lue dans l'étiquette, ex. "12 m²"
}
