// Sustituto de AutoCAD (programa anfitrión que aquí no se puede tener): Autodesk.AutoCAD.Windows (paleta
// anclable, ventana principal) y Autodesk.Windows (cinta y barra de acceso rápido).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Input;
using Anfitrion;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Top = 0x2000, Right = 0x4000, Bottom = 0x8000 }

    public class Window
    {
        internal Window(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; }
    }

    // Ventana de herramientas propiedad de la principal; cerrarla solo la oculta.
    public class PaletteSet
    {
        readonly Form _f;
        DockSides _dock;

        public PaletteSet(string name)
        {
            _f = new Form { Text = name, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false,
                            StartPosition = FormStartPosition.Manual, Owner = Sesion.Ventana };
            _f.FormClosing += (s, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                Visible = false;
            };
        }

        public event EventHandler StateChanged;
        /// <summary>
        /// The name is ignored and each control fills the whole form, so a second one covers the
        /// first; AutoCAD shows each added control as its own tab labelled with the name.
        /// </summary>
        public void Add(string name, Control control) { control.Dock = DockStyle.Fill; _f.Controls.Add(control); }
        /// <summary>
        /// KeepFocus and DockEnabled are only stored by this stub; AutoCAD acts on them.
        /// </summary>
        public bool KeepFocus { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get => _dock; set { _dock = value; Colocar(); } }
        public Size Size { get => _f.Size; set { _f.Size = value; Colocar(); } }
        public Size MinimumSize { get => _f.MinimumSize; set => _f.MinimumSize = value; }

        public bool Visible
        {
            get => _f.Visible;
            set
            {
                if (value == _f.Visible) return;
                if (value) { _f.Show(); Colocar(); } else _f.Hide();
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // A lo alto del área cliente de la ventana principal, en el lado que diga Dock.
        void Colocar()
        {
            var v = Sesion.Ventana;
            // Top and Bottom leave the form floating where it is, unlike AutoCAD, which docks to
            // those sides too.
            if (!_f.Visible || v == null || (_dock != DockSides.Left && _dock != DockSides.Right)) return;
            var r = v.RectangleToScreen(v.ClientRectangle);
            _f.Bounds = new Rectangle(_dock == DockSides.Right ? r.Right - _f.Width : r.Left, r.Top, _f.Width, r.Height);
        }
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; internal set; }
        public static QuickAccessToolBarSource QuickAccessToolBar { get; internal set; }
    }

    public class RibbonControl { public List<RibbonTab> Tabs { get; } = new(); }

    public class RibbonTab
    {
        public string Id { get; set; }
        public List<RibbonPanel> Panels { get; } = new();
    }

    public class RibbonPanel { public RibbonPanelSource Source { get; set; } }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public List<RibbonItem> Items { get; } = new();
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem { public ICommand CommandHandler { get; set; } }

    // Cada elemento añadido sale como botón con su texto en la barra de la ventana principal.
    public class QuickAccessToolBarSource
    {
        public List<RibbonItem> Items { get; } = new();
        public void AddStandardItem(RibbonItem item) { Items.Add(item); Sesion.BotonRapido(item); }
    }
}
