/*
 * Stores Enregistrement values as Xrecords in drawing dictionaries, always through a Transaction
 * supplied by the caller, which owns every object opened or created here. Dictionnaire finds a
 * named sub-dictionary, or creates it on request. LireXrecord, EcrireXrecord and Tout then work on
 * keyed records inside it. LireLien and EcrireLien apply the same record logic to one object's
 * extension dictionary under the fixed key BELLAVEL_LIEN.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace BellaVel.Registre;

/// <summary>
/// Couche d’accès aux dictionnaires de la base et aux dictionnaires
/// d’extensions d’objets.
/// </summary>
public static class Stockage
{
    /// <summary>Retourne (s’il existe, ou le crée) le sous-dictionnaire appelé <paramref name="nom"/> dans <paramref name="parentId"/>.</summary>
    public static DBDictionary Dictionnaire(Transaction tr, ObjectId parentId, string nom, bool creer)
    {
        var conteneur = (DBDictionary)tr.GetObject(parentId, OpenMode.ForRead);
        if (conteneur.Contains(nom))
            return (DBDictionary)tr.GetObject(conteneur.GetAt(nom), OpenMode.ForRead);
        if (!creer)
            return null;
        // The parent was opened for read and is upgraded only when a new entry must actually be
        // added.
        conteneur.UpgradeOpen();
        var dict = new DBDictionary();
        conteneur.SetAt(nom, dict);
        // Registering the new dictionary ties it to the transaction, so it is kept or discarded
        // together with the other changes.
        tr.AddNewlyCreatedDBObject(dict, true);
        return dict;
    }

    /// <summary>Lit un enregistrement (Xrecord) par clé dans un dictionnaire. Retourne null s’il n’existe pas.</summary>
    public static Enregistrement LireXrecord(Transaction tr, DBDictionary dict, string cle)
    {
        // A null dictionary is accepted, which matches Dictionnaire returning null when creer is
        // false.
        if (dict == null || !dict.Contains(cle))
            return null;
        var xr = (Xrecord)tr.GetObject(dict.GetAt(cle), OpenMode.ForRead);
        return Enregistrement.Lire(xr);
    }

    /// <summary>Écrit ou remplace un enregistrement (Xrecord) par clé dans un dictionnaire.</summary>
    public static void EcrireXrecord(Transaction tr, DBDictionary dict, string cle, Enregistrement e)
    {
        if (dict.Contains(cle))
        {
            var xr = (Xrecord)tr.GetObject(dict.GetAt(cle), OpenMode.ForWrite);
            // Replacing Data in place keeps the existing Xrecord and its ObjectId.
            xr.Data = e.VersBuffer();
        }
        else
        {
            // The dictionary may arrive open for read, for example from Dictionnaire, so it is
            // upgraded only if needed before SetAt.
            if (!dict.IsWriteEnabled)
                dict.UpgradeOpen();
            var xr = new Xrecord { Data = e.VersBuffer() };
            dict.SetAt(cle, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }
    }

    /// <summary>Énumère tous les enregistrements d’un dictionnaire sous forme cle -> Enregistrement.</summary>
    public static Dictionary<string, Enregistrement> Tout(Transaction tr, DBDictionary dict)
    {
        var res = new Dictionary<string, Enregistrement>();
        if (dict == null)
            return res;
        foreach (DBDictionaryEntry entree in dict)
        {
            // Entries that are not Xrecords, such as nested dictionaries, are skipped rather than
            // raising a cast error.
            var xr = tr.GetObject(entree.Value, OpenMode.ForRead) as Xrecord;
            if (xr != null)
                res[entree.Key] = Enregistrement.Lire(xr);
        }
        return res;
    }

    /// <summary>Lecture du lien d’un objet (dictionnaire d’extension).</summary>
    public static Enregistrement LireLien(Transaction tr, DBObject obj)
    {
        // A missing extension dictionary means no link, and reading never creates one.
        if (obj.ExtensionDictionary.IsNull)
            return null;
        var dict = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForRead);
        return LireXrecord(tr, dict, Schema.CleLien);
    }

    /// <summary>Écriture du lien d’un objet (dictionnaire d’extension, créé au besoin).</summary>
    public static void EcrireLien(Transaction tr, DBObject obj, Enregistrement lien)
    {
        if (obj.ExtensionDictionary.IsNull)
        {
            // CreateExtensionDictionary requires the object to be open for write.
            if (!obj.IsWriteEnabled)
                obj.UpgradeOpen();
            obj.CreateExtensionDictionary();
        }
        var dict = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForWrite);
        EcrireXrecord(tr, dict, Schema.CleLien, lien);
    }
}
