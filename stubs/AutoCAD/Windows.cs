// Stand-in for AutoCAD's .NET API: Autodesk.AutoCAD.Windows (palette sets as real WinForms windows,
// one tab per palette; the drawing window's size).
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    [Flags]
    public enum PaletteSetStyles
    {
        NoTitleBar = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, NameEditable = 16,
        ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128, SingleRowDock = 0x200, SingleColDock = 0x400,
        Snappable = 0x8000, PauseAutoRollupForChildModalDialog = 0x10000,
    }

    public class Window
    {
        readonly Control control;
        internal Window(Control control) { this.control = control; }
        internal Control Control => control ?? global::AcadHost.Host.View;

        /// <summary>Client size of the window (96 dpi, so pixels are device independent units).</summary>
        public System.Windows.Size DeviceIndependentSize
        {
            get
            {
                Control c = Control;
                return c == null ? new System.Windows.Size(0, 0) : new System.Windows.Size(c.ClientSize.Width, c.ClientSize.Height);
            }
        }
    }

    public sealed class Palette
    {
        internal Palette(string name, PaletteSet set) { Name = name; PaletteSet = set; }
        public string Name { get; set; }
        public PaletteSet PaletteSet { get; }
    }

    /// <summary>A tool window titled with the set's name holding a TabControl with one tab per
    /// palette. Closing it only hides it, as in AutoCAD.</summary>
    public class PaletteSet : Window
    {
        internal static readonly List<PaletteSet> All = new List<PaletteSet>();
        readonly List<Palette> palettes = new List<Palette>();
        readonly TabControl tabs;
        DockSides dock;

        public PaletteSet(string name) : this(name, Guid.Empty) { }

        public PaletteSet(string name, Guid toolID) : base(NewForm(name))
        {
            Id = toolID;
            tabs = new TabControl { Dock = DockStyle.Fill };
            Form.Controls.Add(tabs);
            Form.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Form.Hide(); } };
            lock (All) All.Add(this);
        }

        static Form NewForm(string name) => new Form
        {
            Text = name, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual, Size = new System.Drawing.Size(300, 400),
        };

        internal Form Form => (Form)Control;
        internal TabControl Tabs => tabs;

        public Guid Id { get; }
        public string Name { get => Form.Text; set => Form.Text = value; }
        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right;
        /// <summary>
        /// In this stub Style is only stored. AutoCAD applies these flags to the palette set's
        /// title bar and buttons.
        /// </summary>
        public PaletteSetStyles Style { get; set; }
        public int Count => palettes.Count;
        public Palette this[int index] => palettes[index];

        public bool Visible
        {
            get => Form.Visible;
            set
            {
                if (!value) { Form.Hide(); return; }
                Form.Show();
                Place();
            }
        }

        public System.Drawing.Size Size { get => Form.Size; set { Form.Size = value; Place(); } }
        public System.Drawing.Size MinimumSize { get => Form.MinimumSize; set => Form.MinimumSize = value; }

        /// <summary>Docked left or right: the window stands at that edge of the screen, full height.</summary>
        public DockSides Dock { get => dock; set { dock = value; Place(); } }

        /// <summary>
        /// Docking here only moves the floating form to the left or right edge of the primary
        /// screen's working area, at that area's full height. Any other side leaves the form where
        /// it is. AutoCAD instead docks the palette set into its own application window.
        /// </summary>
        void Place()
        {
            if (dock != DockSides.Left && dock != DockSides.Right) return;
            var area = Screen.PrimaryScreen.WorkingArea;
            Form.Height = area.Height;
            Form.Location = new System.Drawing.Point(dock == DockSides.Left ? area.Left : area.Right - Form.Width, area.Top);
        }

        public Palette Add(string name, Control control)
        {
            var page = new TabPage(name);
            page.Controls.Add(control);
            tabs.TabPages.Add(page);
            var p = new Palette(name, this);
            palettes.Add(p);
            return p;
        }

        public void Activate(int index) => tabs.SelectedIndex = index;
    }
}
