// Stand-in for AutoCAD's COM automation API: Autodesk.AutoCAD.Interop (menu groups, pop-up menus,
// the menu bar). The host shows the menu bar as the main window's menu.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Interop
{
    public enum AcMenuItemType { acMenuItem = 0, acMenuSeparator = 1, acMenuSubMenu = 2 }

    public class AcadApplication
    {
        internal static readonly AcadApplication Instance = new AcadApplication();
        AcadApplication() { }
        public AcadMenuGroups MenuGroups { get; } = new AcadMenuGroups();
        public AcadMenuBar MenuBar { get; } = new AcadMenuBar();
        public string Name => "AutoCAD";

        /// <summary>Index arguments: an int position (past the end appends) or a name.</summary>
        internal static int Position(object index, int count, Func<string, int> byName)
        {
            int i = index is string s && !int.TryParse(s, out _) ? byName(s) : Convert.ToInt32(index);
            return i < 0 || i > count ? count : i;
        }
    }

    public class AcadMenuGroups : IEnumerable
    {
        /// <summary>
        /// The stub starts with a single fixed group named ACAD and offers no Load method, whereas
        /// AutoCAD's collection lists whatever menu groups are currently loaded.
        /// </summary>
        readonly List<AcadMenuGroup> groups = new List<AcadMenuGroup> { new AcadMenuGroup("ACAD") };
        public int Count => groups.Count;
        /// <summary>
        /// An unknown name makes First throw InvalidOperationException here, where the COM
        /// collection raises a COM error instead.
        /// </summary>
        public AcadMenuGroup Item(object index) => index is string s ? groups.First(g => g.Name == s) : groups[Convert.ToInt32(index)];
        public IEnumerator GetEnumerator() => groups.GetEnumerator();
    }

    public class AcadMenuGroup
    {
        internal AcadMenuGroup(string name) { Name = name; Menus = new AcadPopupMenus(this); }
        public string Name { get; }
        public AcadPopupMenus Menus { get; }
    }

    public class AcadPopupMenus : IEnumerable
    {
        readonly List<AcadPopupMenu> menus = new List<AcadPopupMenu>();
        internal AcadPopupMenus(AcadMenuGroup parent) { Parent = parent; }
        public AcadMenuGroup Parent { get; }
        public int Count => menus.Count;
        public AcadPopupMenu Item(object index) => index is string s ? menus.First(m => m.Name == s) : menus[Convert.ToInt32(index)];
        public AcadPopupMenu Add(string menuName) { var m = new AcadPopupMenu(menuName); menus.Add(m); return m; }
        public IEnumerator GetEnumerator() => menus.GetEnumerator();
    }

    public class AcadMenuBar : IEnumerable
    {
        internal readonly List<AcadPopupMenu> menus = new List<AcadPopupMenu>();
        public int Count => menus.Count;
        public AcadPopupMenu Item(object index) => index is string s ? menus.First(m => m.Name == s) : menus[Convert.ToInt32(index)];
        public IEnumerator GetEnumerator() => menus.GetEnumerator();
    }

    public class AcadPopupMenu : IEnumerable
    {
        internal readonly List<AcadPopupMenuItem> items = new List<AcadPopupMenuItem>();
        internal AcadPopupMenu(string name) { Name = name; }

        public string Name { get; set; }
        public string NameNoMnemonic => Name.Replace("&", "");
        public int Count => items.Count;
        public bool OnMenuBar => AcadApplication.Instance.MenuBar.menus.Contains(this);
        public AcadPopupMenuItem Item(object index) => index is string s ? items.First(i => i.Label == s) : items[Convert.ToInt32(index)];

        AcadPopupMenuItem Insert(object index, AcadPopupMenuItem item)
        {
            items.Insert(AcadApplication.Position(index, items.Count, s => items.FindIndex(i => i.Label == s)), item);
            global::AcadHost.Host.MenusChanged();
            return item;
        }

        public AcadPopupMenuItem AddMenuItem(object index, string label, string macro) =>
            Insert(index, new AcadPopupMenuItem(this, AcMenuItemType.acMenuItem) { Label = label, Macro = macro });

        public AcadPopupMenu AddSubMenu(object index, string label)
        {
            var sub = new AcadPopupMenu(label);
            Insert(index, new AcadPopupMenuItem(this, AcMenuItemType.acMenuSubMenu) { Label = label, SubMenu = sub });
            return sub;
        }

        public AcadPopupMenuItem AddSeparator(object index) => Insert(index, new AcadPopupMenuItem(this, AcMenuItemType.acMenuSeparator) { Label = "" });

        public void InsertInMenuBar(object index)
        {
            var bar = AcadApplication.Instance.MenuBar.menus;
            if (bar.Contains(this)) return;
            bar.Insert(AcadApplication.Position(index, bar.Count, s => bar.FindIndex(m => m.Name == s)), this);
            global::AcadHost.Host.MenusChanged();
        }

        public void RemoveFromMenuBar()
        {
            AcadApplication.Instance.MenuBar.menus.Remove(this);
            global::AcadHost.Host.MenusChanged();
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class AcadPopupMenuItem
    {
        internal AcadPopupMenuItem(AcadPopupMenu parent, AcMenuItemType type) { Parent = parent; Type = type; }
        public AcadPopupMenu Parent { get; }
        public AcMenuItemType Type { get; }
        public string Label { get; set; }
        public string Macro { get; set; } = "";
        public AcadPopupMenu SubMenu { get; internal set; }
        public int Index => Parent.items.IndexOf(this);
    }
}
