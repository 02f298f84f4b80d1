/*
 * Lets Escape stop a long analysis. Reinitialiser clears the shared static flag and installs the
 * message filter once, the analysis then calls Verifier or Demande repeatedly, and Terminer
 * removes the filter. The flag is set from two places: the filter when Windows dispatches an
 * Escape key message, and Demande when it finds an Escape in the queue or when AutoCAD reports a
 * user break. Once set, the flag stays set until the next Reinitialiser. Without a screen
 * (accoreconsole), only the flag is consulted.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = System.Windows.Forms.Application;

namespace BellaVel.Assistant;

/// <summary>
/// Interruption de l'analyse par <kbd>Échap</kbd>.
/// </summary>
/// <remarks>
/// <para>Un filtre de messages Windows, posé par <c>Application.AddMessageFilter</c>, retient
/// la touche Échap et lève le signal d'interruption.</para>
/// <para>Au plus toutes les 200 ms, la file de messages est aussi lue par <c>PeekMessage</c>,
/// puis l'état d'interruption d'AutoCAD (<c>UserBreak()</c>) est consulté. Hors hôte graphique
/// (accoreconsole), ni filtre ni lecture de la file ne sont utilisés.</para>
/// </remarks>
public static class Echap
{
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_CHAR = 0x0102;
    private const int VK_ESCAPE = 0x1B;
    private const uint PM_NOREMOVE = 0;
    private const uint PM_REMOVE = 1;

    /// <summary>
    /// This flag is sticky: every path that sets it leaves it true until Reinitialiser.
    /// </summary>
    private static bool demande;
    /// <summary>
    /// This guard keeps the filter from being added twice or removed when it was never added.
    /// </summary>
    private static bool filtreActif;
    /// <summary>
    /// This stopwatch throttles how often the queue is read.
    /// </summary>
    private static readonly Stopwatch dernier = Stopwatch.StartNew();
    // accoreconsole n'a pas d'écran : ni filtre de messages ni lecture de la file.
    private static readonly bool avecEcran =
        !Process.GetCurrentProcess().ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase);
    private static readonly Filtre filtre = new();

    /// <summary>Début d'une analyse : remet le signal à zéro et pose le filtre.</summary>
    public static void Reinitialiser()
    {
        demande = false;
        dernier.Restart();
        // Calling Reinitialiser again without Terminer resets the flag but does not add a second
        // filter.
        if (avecEcran && !filtreActif)
        {
            Application.AddMessageFilter(filtre);
            filtreActif = true;
        }
    }

    /// <summary>Fin de l'analyse (aboutie ou interrompue) : retire le filtre.</summary>
    public static void Terminer()
    {
        if (filtreActif)
        {
            Application.RemoveMessageFilter(filtre);
            filtreActif = false;
        }
    }

    /// <summary>
    /// Échap enfoncé depuis le début de l'analyse, ou interruption demandée à AutoCAD. La file
    /// de messages n'est lue qu'au plus toutes les 200 ms.
    /// </summary>
    public static bool Demande()
    {
        if (demande)
        {
            return true;
        }
        // A loop calling this every millisecond reads the queue at most five times a second; other
        // calls cost almost nothing.
        if (!avecEcran || dernier.ElapsedMilliseconds < 200)
        {
            // Hors hôte graphique ou trop tôt : seul le signal déjà levé par le filtre compte.
            return false;
        }
        dernier.Restart();
        try
        {
            // Échap en attente dans la file : on le retire et on lève le signal.
            if (PeekMessage(out var msg, IntPtr.Zero, WM_KEYDOWN, WM_KEYUP, PM_NOREMOVE) && (uint)msg.wParam == VK_ESCAPE)
            {
                // Using the same message number as both bounds removes just that kind of message.
                PeekMessage(out _, IntPtr.Zero, msg.message, msg.message, PM_REMOVE);
                return demande = true;
            }
            // Traite les messages en attente, puis consulte l'interruption d'AutoCAD.
            Application.DoEvents();
            return demande = demande || HostApplicationServices.Current.UserBreak();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Exception propre en cas d'interruption : annulation de commande.</summary>
    public static void Verifier()
    {
        if (Demande())
        {
            // OperationCanceledException lets callers tell an interruption apart from an analysis
            // failure.
            throw new OperationCanceledException("analyse interrompue par l'utilisateur");
        }
    }

    /// <summary>Filtre de messages : retient Échap et lève le signal.</summary>
    private sealed class Filtre : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // Returning true keeps the Escape key-down, key-up and character messages from being
            // dispatched further.
            if ((m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP || m.Msg == WM_CHAR) && (int)m.WParam == VK_ESCAPE)
            {
                demande = true;
                return true;
            }
            return false;
        }
    }

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG msg, nint hWnd, uint min, uint max, uint remove);

    /// <summary>
    /// The fields follow the Win32 MSG layout in sequence, and nint and nuint take the process's
    /// pointer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nuint wParam;
        public nint lParam;
        public uint time;
        public int x, y;
    }
}
