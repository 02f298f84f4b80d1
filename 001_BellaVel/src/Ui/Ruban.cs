/*
 * The other half of Ruban (Apropos.cs): the ribbon icons, PNG files embedded in the plug-in and
 * loaded by name.
 */
using System.Reflection;

namespace BellaVel.Ui;

internal static partial class Ruban
{
    /// <summary>Icône embarquée (ex. « settings.png »), une seule image pour les deux tailles de bouton.</summary>
    private static System.Windows.Media.ImageSource Image(string nom)
    {
        var asm = Assembly.GetExecutingAssembly();
        // Le flux reste ouvert : l'image peut le relire tant qu'elle vit.
        var flux = asm.GetManifestResourceStream(asm.GetManifestResourceNames().First(n => n.EndsWith(nom, StringComparison.OrdinalIgnoreCase)));
        return System.Windows.Media.Imaging.BitmapFrame.Create(flux);
    }
}
