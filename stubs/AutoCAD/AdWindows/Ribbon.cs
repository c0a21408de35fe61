// Stand-in of the CAD host's ribbon API (Autodesk.Windows, AdWindows): the ribbon as plain objects, nothing drawn.
// The WPF-typed members live on RibbonButton and are stored untyped, so the rest loads where WPF does not.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object Tag { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public System.Windows.Input.ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        object _largeImage, _image, _orientation;
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)_largeImage; set => _largeImage = value; }
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)_image; set => _image = value; }
        public System.Windows.Controls.Orientation Orientation { get => (System.Windows.Controls.Orientation)(_orientation ?? 0); set => _orientation = value; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public bool IsActive { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonItemEventArgs : EventArgs
    {
    }

    public static class ComponentManager
    {
        /// <summary>The host example has no ribbon window; a host that shows one sets it.</summary>
        public static RibbonControl Ribbon { get; set; }
        /// <summary>No ribbon window is created here, so this is never raised.</summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized { add { } remove { } }
    }
}
