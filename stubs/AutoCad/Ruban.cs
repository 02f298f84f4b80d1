/*
 * Stand-in for AutoCAD (the host program): the ribbon (Autodesk.Windows) as plain objects, and
 * the three WPF names the plug-in's ribbon code uses. WPF itself is not rebuilt: an ImageSource
 * here is the decoded PNG (System.Drawing), made by BitmapFrame.Create from a stream.
 */
using System.Collections.ObjectModel;

namespace System.Windows.Controls
{
    public enum Orientation { Horizontal, Vertical }
}

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
        public abstract double Width { get; }
        public abstract double Height { get; }
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource { }

    public sealed class BitmapFrame : BitmapSource
    {
        private readonly System.Drawing.Bitmap image;
        private BitmapFrame(System.Drawing.Bitmap b) { image = b; }
        /// <summary>Décode l'image (PNG) lue dans le flux.</summary>
        public static BitmapFrame Create(IO.Stream flux) => new(new System.Drawing.Bitmap(flux));
        public override double Width => image.Width;
        public override double Height => image.Height;
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard, Large }

    public static class ComponentManager
    {
        /// <summary>Null tant que le ruban n'est pas construit par l'hôte.</summary>
        public static RibbonControl Ribbon { get; internal set; }
    }

    public sealed class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new();
    }

    public sealed class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new();
    }

    public sealed class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public sealed class RibbonPanelSource
    {
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; } = new();
    }

    public class RibbonItem
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public bool IsToolTipEnabled { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public System.Windows.Input.ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
    }

    public sealed class RibbonRowPanel : RibbonItem
    {
        public Collection<RibbonItem> Items { get; } = new();
    }

    public sealed class RibbonRowBreak : RibbonItem { }
}
