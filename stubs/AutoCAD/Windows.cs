// Stand-in for AutoCAD's ribbon (Autodesk.Windows): the tab, panels and buttons that the plug-in
// builds. It keeps what it is given and draws nothing.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>Null until AutoCAD has made its ribbon.</summary>
        public static RibbonControl Ribbon { get; set; }
    }

    public enum RibbonItemSize { Standard, Large }

    /// <summary>
    /// Unlike AutoCAD's RibbonControl, which is a WPF control, this is a plain class that only
    /// keeps its tabs.
    /// </summary>
    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public Collection<RibbonButton> Items { get; } = new Collection<RibbonButton>();
    }

    public class RibbonButton
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public object ToolTip { get; set; }
        public RibbonItemSize Size { get; set; }
        public bool ShowText { get; set; }
        public Orientation Orientation { get; set; }
        public ICommand CommandHandler { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }
}
