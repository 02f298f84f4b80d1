/*
 * Stand-in for AutoCAD (the host program): the drawing database. A Database keeps every object
 * under its handle; ObjectIds point into that table. Transactions open objects and keep a copy of
 * each object before its first change, so that Abort (or Dispose without Commit) puts the drawing
 * back as it was and removes what the transaction added. Symbol tables, dictionaries, xrecords,
 * extension dictionaries and layer states are plain objects here.
 */
using System.Collections;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }

    public sealed class Color
    {
        private Color(short indice) { ColorIndex = indice; }
        public short ColorIndex { get; }
        /// <summary>
        /// The colour method argument is ignored and only the index is kept, so every colour reads
        /// back as an index colour; AutoCAD's Color keeps its method, so ByLayer or ByBlock survive
        /// a round trip.
        /// </summary>
        public static Color FromColorIndex(ColorMethod methode, short indice) => new(indice);
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, Decimeters = 14 }

    public enum DxfCode { Start = 0, Text = 1, LayerName = 8 }

    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight025 = 25, LineWeight035 = 35, LineWeight050 = 50 }

    [Flags]
    public enum LayerStateMasks { None = 0, On = 1, Frozen = 2 }

    public readonly struct Handle
    {
        public Handle(long valeur) { Value = valeur; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database db, long h) { Db = db; H = h; }
        internal readonly Database Db;
        internal readonly long H;
        public static readonly ObjectId Null = default;
        public bool IsNull => Db == null;
        public RXClass ObjectClass => new(Db.Objet(H).GetType());
        public Handle Handle => new(H);
        public Database Database => Db;
        public bool Equals(ObjectId o) => Db == o.Db && H == o.H;
        public override bool Equals(object o) => o is ObjectId id && Equals(id);
        public override int GetHashCode() => H.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => IsNull ? "(0)" : $"({H:X})";
    }

    public readonly struct TypedValue
    {
        public TypedValue(int code, object valeur) { TypeCode = (short)code; Value = valeur; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : DisposableWrapper, IEnumerable
    {
        internal readonly List<TypedValue> Valeurs = new();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] valeurs) { Valeurs.AddRange(valeurs); }
        public void Add(TypedValue v) => Valeurs.Add(v);
        public TypedValue[] AsArray() => Valeurs.ToArray();
        public IEnumerator GetEnumerator() => Valeurs.GetEnumerator();
    }

    public class ObjectEventArgs : EventArgs
    {
        internal ObjectEventArgs(DBObject o) { DBObject = o; }
        public DBObject DBObject { get; }
    }

    public class ObjectErasedEventArgs : EventArgs
    {
        internal ObjectErasedEventArgs(DBObject o, bool efface) { DBObject = o; Erased = efface; }
        public DBObject DBObject { get; }
        public bool Erased { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public abstract class Drawable : RXObject { }

    public abstract class DBObject : Drawable
    {
        internal Database Db;
        internal long H;
        internal long Proprietaire;
        internal long Extension;
        internal bool Efface;
        [NonSerialized] internal Transaction Ouverture;
        [NonSerialized] internal bool Ecriture;

        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(Db, H);
        public ObjectId OwnerId => Db == null || Proprietaire == 0 ? ObjectId.Null : new ObjectId(Db, Proprietaire);
        public Handle Handle => new(H);
        public Database Database => Db;
        public ObjectId ExtensionDictionary => Db == null || Extension == 0 ? ObjectId.Null : new ObjectId(Db, Extension);
        public bool IsWriteEnabled => Db == null || Ecriture;
        public bool IsErased => Efface;

        public void UpgradeOpen() { Modifier(); Ecriture = true; }

        public void CreateExtensionDictionary()
        {
            if (Extension != 0) return;
            Modifier();
            var d = new DBDictionary();
            Db.Ajouter(d, H);
            Extension = d.H;
        }

        /// <summary>Efface l'objet (et le retire de son conteneur), comme la commande EFFACER.</summary>
        public void Erase()
        {
            Modifier(); Efface = true;
            if (Db?.Objet(Proprietaire, false) is BlockTableRecord btr) { btr.Modifier(); btr.Entites.Remove(H); }
            Db?.Signaler(this, true);
        }

        /// <summary>Garde une copie de l'objet dans la transaction en cours avant son premier changement.</summary>
        internal void Modifier() => Db?.TransactionManager.Courante?.Garder(this);

        /// <summary>Copie de l'objet, listes comprises (pour l'annulation).</summary>
        internal DBObject Copie()
        {
            var c = (DBObject)MemberwiseClone();
            foreach (var f in Champs(GetType()))
                if (f.GetValue(this) is IList l && f.FieldType.IsGenericType)
                    f.SetValue(c, Activator.CreateInstance(f.FieldType, l));
            return c;
        }

        internal void Restaurer(DBObject copie)
        {
            foreach (var f in Champs(GetType()))
                if (!f.IsNotSerialized) f.SetValue(this, f.GetValue(copie));
        }

        private static IEnumerable<FieldInfo> Champs(Type t)
        {
            for (; t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }
    }

    public class DBDictionaryEntry
    {
        internal DBDictionaryEntry(string cle, ObjectId valeur) { Key = cle; Value = valeur; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        internal List<string> Cles = new();
        internal List<long> Valeurs = new();

        public bool Contains(string cle) => Indice(cle) >= 0;
        public ObjectId GetAt(string cle)
        {
            int i = Indice(cle);
            if (i < 0) throw new Runtime.Exception("eKeyNotFound : " + cle);
            return new ObjectId(Db, Valeurs[i]);
        }
        public ObjectId SetAt(string cle, DBObject valeur)
        {
            Modifier();
            if (valeur.Db == null) Db.Ajouter(valeur, H);
            int i = Indice(cle);
            if (i >= 0) Valeurs[i] = valeur.H; else { Cles.Add(cle); Valeurs.Add(valeur.H); }
            return valeur.ObjectId;
        }
        private int Indice(string cle) => Cles.FindIndex(c => string.Equals(c, cle, StringComparison.OrdinalIgnoreCase));
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Cles.Count; i++)
                if (!Db.Objet(Valeurs[i]).Efface) yield return new DBDictionaryEntry(Cles[i], new ObjectId(Db, Valeurs[i]));
        }
    }

    public class Xrecord : DBObject
    {
        internal List<TypedValue> Valeurs = new();
        public ResultBuffer Data
        {
            get => new(Valeurs.ToArray());
            set { Modifier(); Valeurs = value == null ? new() : new(value.Valeurs); }
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        internal string nom = "";
        public string Name { get => nom; set { Modifier(); nom = value; } }
        /// <summary>Enregistrement venu d'une xref (nom « xref|calque »).</summary>
        public bool IsDependent => nom.Contains("|");
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal List<long> Enregistrements = new();
        public bool Has(string nom) => Chercher(nom) != null;
        public ObjectId this[string nom] => Chercher(nom)?.ObjectId ?? throw new Runtime.Exception("eKeyNotFound : " + nom);
        public ObjectId Add(SymbolTableRecord r)
        {
            if (Has(r.Name)) throw new Runtime.Exception("eDuplicateRecordName : " + r.Name);
            Modifier();
            Db.Ajouter(r, H);
            Enregistrements.Add(r.H);
            return r.ObjectId;
        }
        internal SymbolTableRecord Chercher(string nom) => Enregistrements.Select(h => (SymbolTableRecord)Db.Objet(h))
            .FirstOrDefault(r => !r.Efface && string.Equals(r.Name, nom, StringComparison.OrdinalIgnoreCase));
        public IEnumerator GetEnumerator() => Enregistrements.Where(h => !Db.Objet(h).Efface).Select(h => new ObjectId(Db, h)).GetEnumerator();
    }

    public sealed class LayerTable : SymbolTable { }
    public sealed class BlockTable : SymbolTable { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        internal bool eteint, gele;
        internal bool imprimable = true;
        internal short couleur = 7;
        internal LineWeight epaisseur = LineWeight.ByLineWeightDefault;
        public bool IsOff { get => eteint; set { Modifier(); eteint = value; } }
        public bool IsFrozen { get => gele; set { Modifier(); gele = value; } }
        public bool IsPlottable { get => imprimable; set { Modifier(); imprimable = value; } }
        public Colors.Color Color
        {
            get => Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, couleur);
            set { Modifier(); couleur = value.ColorIndex; }
        }
        public LineWeight LineWeight { get => epaisseur; set { Modifier(); epaisseur = value; } }
    }

    public sealed class ObjectIdCollection : IEnumerable
    {
        internal readonly List<ObjectId> Ids = new();
        public int Count => Ids.Count;
        public ObjectId this[int i] => Ids[i];
        public IEnumerator GetEnumerator() => Ids.GetEnumerator();
    }

    public sealed class DBObjectCollection : DisposableWrapper, IEnumerable
    {
        internal readonly List<DBObject> Objets = new();
        public int Count => Objets.Count;
        public void Add(DBObject o) => Objets.Add(o);
        public IEnumerator GetEnumerator() => Objets.GetEnumerator();
    }

    public sealed class LayerStateManager
    {
        private readonly Database db;
        internal LayerStateManager(Database d) { db = d; }
        internal Dictionary<string, Dictionary<string, (bool eteint, bool gele)>> Etats = new(StringComparer.OrdinalIgnoreCase);

        public bool HasLayerState(string nom) => Etats.ContainsKey(nom);
        /// <summary>
        /// The masks and the viewport are ignored: only on/off and frozen are recorded, for every
        /// layer, whereas AutoCAD saves the layer properties that the masks select.
        /// </summary>
        public void SaveLayerState(string nom, LayerStateMasks masques, ObjectId fenetre) =>
            Etats[nom] = db.Calques().ToDictionary(c => c.Name, c => (c.IsOff, c.IsFrozen), StringComparer.OrdinalIgnoreCase);
        public void DeleteLayerState(string nom) => Etats.Remove(nom);
        /// <summary>Remet chaque calque noté dans l'état comme il était (allumé, gelé), selon les masques.</summary>
        public void RestoreLayerState(string nom, ObjectId fenetre, int options, LayerStateMasks masques)
        {
            // The viewport id and the options are ignored here, whereas AutoCAD uses them when it
            // applies the saved state.
            if (!Etats.TryGetValue(nom, out var etat)) throw new Runtime.Exception("eKeyNotFound : " + nom);
            foreach (var c in db.Calques())
                if (etat.TryGetValue(c.Name, out var e))
                {
                    if ((masques & LayerStateMasks.On) != 0) c.eteint = e.eteint;
                    if ((masques & LayerStateMasks.Frozen) != 0) c.gele = e.gele;
                }
        }
    }

    public sealed class Transaction : DisposableWrapper
    {
        private readonly TransactionManager tm;
        private readonly Dictionary<DBObject, DBObject> copies = new();
        private readonly List<DBObject> nouveaux = new();
        private bool finie;
        internal Transaction(TransactionManager m) { tm = m; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool ouvrirEfface)
        {
            if (id.IsNull) throw new Runtime.Exception("eNullObjectId");
            var o = id.Db.Objet(id.H);
            if (o.Efface && !ouvrirEfface) throw new Runtime.Exception("eWasErased");
            if (mode == OpenMode.ForWrite) { Garder(o); o.Ecriture = true; }
            else if (o.Ouverture != this && !copies.ContainsKey(o)) o.Ecriture = false;
            o.Ouverture = this;
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject o, bool ajouter)
        {
            if (!nouveaux.Contains(o)) nouveaux.Add(o);
            // The ajouter flag is ignored and the object always stays in the transaction, whereas
            // AutoCAD takes it out of the transaction when the flag is false.
            o.Ecriture = true; o.Ouverture = this;
        }

        internal void Garder(DBObject o)
        {
            if (!copies.ContainsKey(o) && !nouveaux.Contains(o)) copies[o] = o.Copie();
        }
        internal void Nouveau(DBObject o) { if (!nouveaux.Contains(o)) nouveaux.Add(o); }

        public void Commit()
        {
            if (finie) return;
            finie = true;
            tm.Fermer(this);
            // Dans une transaction imbriquée, l'extérieure garde de quoi tout défaire.
            var parent = tm.Courante;
            if (parent != null)
            {
                foreach (var kv in copies) if (!parent.copies.ContainsKey(kv.Key) && !parent.nouveaux.Contains(kv.Key)) parent.copies[kv.Key] = kv.Value;
                foreach (var o in nouveaux) parent.Nouveau(o);
            }
            Liberer();
        }

        public void Abort()
        {
            if (finie) return;
            finie = true;
            tm.Fermer(this);
            foreach (var kv in copies) kv.Key.Restaurer(kv.Value);
            foreach (var o in nouveaux) o.Db?.Retirer(o);
            Liberer();
        }

        private void Liberer()
        {
            foreach (var o in copies.Keys.Concat(nouveaux)) if (o.Ouverture == this) { o.Ouverture = null; o.Ecriture = false; }
        }

        public override void Dispose() { if (!finie) Abort(); }
    }

    public sealed class TransactionManager
    {
        private readonly List<Transaction> pile = new();
        internal Transaction Courante => pile.Count == 0 ? null : pile[pile.Count - 1];
        public Transaction StartTransaction() { var t = new Transaction(this); pile.Add(t); return t; }
        public int NumberOfActiveTransactions => pile.Count;
        internal void Fermer(Transaction t) => pile.Remove(t);
    }

    public sealed partial class Database : RXObject
    {
        private readonly Dictionary<long, DBObject> objets = new();
        private long prochain = 1;
        internal long Calques_, Blocs_, Nod_, CalqueCourant;

        public Database()
        {
            TransactionManager = new TransactionManager();
            LayerStateManager = new LayerStateManager(this);
            // A new database holds only these three objects, layer 0 and the model and paper space
            // records; a new AutoCAD database also has text style, linetype and other tables and
            // layout dictionaries.
            var calques = new LayerTable(); Ajouter(calques, 0); Calques_ = calques.H;
            var blocs = new BlockTable(); Ajouter(blocs, 0); Blocs_ = blocs.H;
            var nod = new DBDictionary(); Ajouter(nod, 0); Nod_ = nod.H;
            CalqueCourant = calques.Add(new LayerTableRecord { nom = "0" }).H;
            blocs.Add(new BlockTableRecord { nom = BlockTableRecord.ModelSpace });
            blocs.Add(new BlockTableRecord { nom = BlockTableRecord.PaperSpace });
        }

        public TransactionManager TransactionManager { get; }
        public LayerStateManager LayerStateManager { get; }
        public ObjectId LayerTableId => new(this, Calques_);
        public ObjectId BlockTableId => new(this, Blocs_);
        public ObjectId NamedObjectsDictionaryId => new(this, Nod_);
        public ObjectId Clayer { get => new(this, CalqueCourant); set => CalqueCourant = value.H; }
        /// <summary>Style de texte courant : un seul style (Standard), sans table ici.</summary>
        public ObjectId Textstyle => ObjectId.Null;
        public UnitsValue Insunits { get; set; } = UnitsValue.Undefined;
        public string Filename { get; internal set; } = "";

        public event ObjectEventHandler ObjectAppended;
        public event ObjectErasedEventHandler ObjectErased;

        public ObjectId GetObjectId(bool creer, Handle h, int reserve)
        {
            if (!objets.TryGetValue(h.Value, out var o) || o.Efface) throw new Runtime.Exception("eUnknownHandle");
            return o.ObjectId;
        }

        internal DBObject Objet(long h, bool requis = true) =>
            objets.TryGetValue(h, out var o) ? o : requis ? throw new Runtime.Exception("eUnknownHandle") : null;

        /// <summary>Inscrit un objet neuf dans la base, avec un nouveau handle, sous son propriétaire.</summary>
        internal void Ajouter(DBObject o, long proprietaire, long handle = 0)
        {
            if (handle == 0 || objets.ContainsKey(handle)) handle = prochain;
            prochain = Math.Max(prochain, handle + 1);
            o.Db = this; o.H = handle; o.Proprietaire = proprietaire;
            objets[handle] = o;
            TransactionManager.Courante?.Nouveau(o);
            if (!Chargement) ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
        }

        internal void Retirer(DBObject o)
        {
            objets.Remove(o.H);
            if (o.Extension != 0 && objets.TryGetValue(o.Extension, out var x)) Retirer(x);
            o.Db = null;
        }

        internal void Signaler(DBObject o, bool efface) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o, efface));

        internal bool Chargement;
        internal IEnumerable<LayerTableRecord> Calques() => ((LayerTable)Objet(Calques_)).Enregistrements.Select(h => (LayerTableRecord)Objet(h)).Where(c => !c.Efface);
        internal BlockTableRecord EspaceObjet => (BlockTableRecord)((BlockTable)Objet(Blocs_)).Chercher(BlockTableRecord.ModelSpace);
        internal IEnumerable<DBObject> Tous => objets.Values;
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.EspaceObjet.ObjectId;
    }

    public sealed class HostApplicationServices : RXObject
    {
        public static HostApplicationServices Current { get; } = new();
        /// <summary>Échap n'est jamais enfoncé ici.</summary>
        public bool UserBreak() => false;
    }
}
