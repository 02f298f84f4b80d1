/*
 * Stand-in for AutoCAD (the host program): the Autodesk.AutoCAD.Runtime types the plug-in uses.
 * Commands are found by their CommandMethod attribute, the start class by IExtensionApplication,
 * and RXClass wraps a .NET type so that class tests on ObjectIds work as in AutoCAD.
 */
namespace Autodesk.AutoCAD.Runtime;

[Flags]
public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
    public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { Flags = flags; }
    public string GlobalName { get; }
    public CommandFlags Flags { get; }
}

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

/// <summary>Erreur levée par l'API, comme eInvalidExtents ou eWasErased.</summary>
public class Exception : System.Exception
{
    public Exception(string message) : base(message) { }
}

public abstract class DisposableWrapper : IDisposable
{
    private static long suivant = 1;
    private readonly IntPtr pointeur = new(System.Threading.Interlocked.Increment(ref suivant));
    /// <summary>Identifiant propre à chaque objet, comme le pointeur natif d'AutoCAD.</summary>
    public IntPtr UnmanagedObject => pointeur;
    public virtual void Dispose() { }
}

public abstract class RXObject : DisposableWrapper
{
    public static RXClass GetClass(Type type) => new(type);
    public RXClass GetRXClass() => new(GetType());
}

public sealed class RXClass : RXObject
{
    internal readonly Type Type;
    internal RXClass(Type type) { Type = type; }
    public bool IsDerivedFrom(RXClass autre) => autre.Type.IsAssignableFrom(Type);
    public string DxfName => DatabaseServices.Dxf.Nom(Type);
}

/// <summary>Barre de progression de la ligne d'état : rien à afficher ici.</summary>
public sealed class ProgressMeter : DisposableWrapper
{
    public void Start(string message) { }
    public void SetLimit(int limite) { }
    public void MeterProgress() { }
    public void Stop() { }
}
