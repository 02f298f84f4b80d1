/*
 * Stand-in for AutoCAD (the host program): the application and its documents. One document is
 * active at a time; system variables CMDACTIVE (bit 1 while a command runs, bit 4 while input comes
 * from a script), OSMODE and INSUNITS; modal and modeless WinForms dialogs; SendStringToExecute
 * queues its text as typed input for the host (Acad.Hote).
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentLock : IDisposable { public void Dispose() { } }

    public sealed class Document
    {
        internal Document(Database db) { Database = db; Editor = new EditorInput.Editor(this); }
        public Database Database { get; }
        public EditorInput.Editor Editor { get; }
        public string Name => Database.Filename;
        public DocumentLock LockDocument() => new();
        /// <summary>Tape le texte sur la ligne de commande : Ctrl-C et le préfixe « _. » tombent, l'espace vaut Entrée.</summary>
        public void SendStringToExecute(string texte, bool activer, bool enveloppe, bool echo) =>
            Acad.Hote.Envoyer(texte.Replace("\u0003", "").Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(m => m.TrimStart('_', '.')));
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document d) { Document = d; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        internal void Fermer()
        {
            if (MdiActiveDocument == null) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
            MdiActiveDocument = null;
        }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string nom) => Core.Application.GetSystemVariable(nom);
        public static DialogResult ShowModalDialog(Form f) => f.ShowDialog();
        public static void ShowModelessDialog(Form f) => f.Show();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> variables = new(StringComparer.OrdinalIgnoreCase) { ["OSMODE"] = 4133 };
        public static DocumentCollection DocumentManager { get; } = new();
        public static event EventHandler Idle;
        internal static void Repos() => Idle?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string nom) => nom.ToUpperInvariant() switch
        {
            "CMDACTIVE" => (Acad.Hote.EnCommande ? 1 : 0) | (Acad.Hote.Script ? 4 : 0),
            "INSUNITS" => (int)(DocumentManager.MdiActiveDocument?.Database.Insunits ?? UnitsValue.Undefined),
            _ => variables.TryGetValue(nom, out var v) ? v : throw new Runtime.Exception("eInvalidInput : " + nom),
        };

        public static void SetSystemVariable(string nom, object valeur)
        {
            if (nom.Equals("CMDACTIVE", StringComparison.OrdinalIgnoreCase)) throw new Runtime.Exception("eIsReadOnly : CMDACTIVE");
            if (nom.Equals("INSUNITS", StringComparison.OrdinalIgnoreCase)) DocumentManager.MdiActiveDocument.Database.Insunits = (UnitsValue)Convert.ToInt32(valeur);
            else variables[nom] = valeur;
        }
    }
}
