/*
 * Rescales whole control trees when the interface scale changes. A weak table records, per
 * control, its font size at scale 1 and the scale its measurements already carry, so each pass
 * multiplies only by the ratio between the old and new scale. Aplicar walks the tree with layout
 * suspended and Medidas resizes each control. Cambiar runs the walk over the open Ventana forms
 * before and after writing the new value into Tema.Escala.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace NorroVex
{
    public static class Escalado
    {
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(System.Drawing.Point p, uint flags);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr mon, int tipo, out uint x, out uint y); // tipo 0 = efectivo

        /// <summary>Escala forzada por los ajustes; 0 = automática.</summary>
        public static float Forzada = 0;

        /// <summary>El DPI del monitor donde cae el punto, como factor sobre 96.</summary>
        public static float DelMonitor(System.Drawing.Point p)
        {
            if (Forzada > 0) return Forzada;
            try
            {
                // Flag 2 picks the nearest monitor. A success code of 0 with at least 48 DPI gives
                // the factor, e.g. 144 DPI returns 1.5. Any failure or exception falls back to 1.
                if (GetDpiForMonitor(MonitorFromPoint(p, 2), 0, out var x, out _) == 0 && x >= 48)
                    return x / 96f;
            }
            catch (Exception) { }
            return 1f;
        }

        // Estado por control: la letra base y la escala ya aplicada. Se cuelga del propio control y se libera con él.
        static readonly ConditionalWeakTable<Control, Hecho> hechos = new();
        /// <summary>
        /// Letra is the font size in pixels at scale 1, or 0 when the font is not managed here.
        /// Escala starts at 1, so a newly seen control's measurements count as design sizes.
        /// </summary>
        sealed class Hecho { public float Letra; public float Escala = 1f; }

        public static void Aplicar(Control raiz)
        {
            var suspendidos = new List<Control>();
            Uno(raiz, suspendidos);
            // Resumed in reverse of visiting order, so every descendant lays out before its
            // ancestors and the root comes last.
            for (int i = suspendidos.Count - 1; i >= 0; i--) suspendidos[i].ResumeLayout(true);
        }
        static void Uno(Control c, List<Control> suspendidos)
        {
            if (!hechos.TryGetValue(c, out var h))
            {
                var f = c.Font;
                // Only a pixel-unit font that is not the parent's own instance counts as set on
                // the control. Dividing by the current scale stores its design size, e.g. 21 px at
                // 1.5 gives 14.
                bool relativa = f.Unit == GraphicsUnit.Pixel && (c.Parent is null || !ReferenceEquals(f, c.Parent.Font));
                hechos.Add(c, h = new Hecho { Letra = relativa ? f.Size / Tema.Escala : 0 });
                // Hooked once per control. Later children are scaled on arrival, and a Fill child
                // first takes the parent's display area because Medidas never resizes Fill
                // controls.
                c.ControlAdded += (_, e) => { if (e.Control.Dock == DockStyle.Fill) e.Control.Bounds = c.DisplayRectangle; Aplicar(e.Control); };
            }

            c.SuspendLayout();
            suspendidos.Add(c);
            if (h.Escala != Tema.Escala)
            {
                // Only the ratio is applied, e.g. moving from 1.25 to 1.5 multiplies by 1.2.
                Medidas(c, Tema.Escala / h.Escala);
                h.Escala = Tema.Escala;
            }
            if (h.Letra > 0 && Math.Abs(c.Font.Size - h.Letra * Tema.Escala) > 0.01f)
                c.Font = new Font(c.Font.FontFamily, h.Letra * Tema.Escala, c.Font.Style, GraphicsUnit.Pixel);
            foreach (Control hijo in c.Controls) Uno(hijo, suspendidos);
        }

        /// <summary>Escala las medidas del control por el factor k, incluidas columnas y filas de las listas.</summary>
        static void Medidas(Control c, float k)
        {
            int R(int v) => (int)Math.Round(v * k);
            Size S(Size s) => new(R(s.Width), R(s.Height));
            Padding P(Padding p) => new(R(p.Left), R(p.Top), R(p.Right), R(p.Bottom));

            var minimo = c.MinimumSize;
            var maximo = c.MaximumSize;
            // Limits are cleared first so the old minimum or maximum cannot clamp the new bounds,
            // then restored at the new scale.
            c.MinimumSize = Size.Empty;
            c.MaximumSize = Size.Empty;
            if (c is Form f)
            {
                if (f.WindowState == FormWindowState.Normal) f.Size = S(f.Size);
            }
            else if (c is not TarjetaFoto && c.Dock != DockStyle.Fill)
                c.Bounds = new(R(c.Left), R(c.Top), R(c.Width), R(c.Height));
            c.MaximumSize = S(maximo);
            c.MinimumSize = S(minimo);
            c.Margin = P(c.Margin);
            c.Padding = P(c.Padding);
            if (c is ListView lv)
            {
                foreach (ColumnHeader col in lv.Columns) col.Width = R(col.Width);
                // Row height follows the small image list, so it is replaced by an empty
                // one-pixel-wide list of the scaled height, kept within 1 to 256.
                if (lv.SmallImageList is { } il) lv.SmallImageList = new() { ImageSize = new(1, Math.Clamp(R(il.ImageSize.Height), 1, 256)) };
            }
            else if (c is ListBox lb && lb.DrawMode == DrawMode.OwnerDrawFixed)
                lb.ItemHeight = Math.Clamp(R(lb.ItemHeight), 1, 255); // tamaños de las filas fijas del programa
        }

        /// <summary>Pasa todas las ventanas abiertas del programa a la escala e.</summary>
        public static void Cambiar(float e)
        {
            var abiertas = Application.OpenForms.Cast<Form>().Where(f => f is Ventana).ToList();
            // This first pass registers any unseen control at the old scale, so the second pass
            // scales it by the ratio instead of treating its sizes as design sizes.
            foreach (var f in abiertas) Aplicar(f);
            Tema.Escala = e;
            foreach (Form f in abiertas)
            {
                Control c = f;
                Aplicar(c);
                c.Invalidate(true);
                (c as Ventana)?.Encajar();
            }
        }
    }
}
