using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CodeWalker.GameFiles;

namespace NorroVex;

public static class Fotos
{
    public const int Ancho = 480, Alto = 320;

    static string Carpeta
    {
        get
        {
            string c = Path.Combine(Datos.Carpeta, "fotos");
            Directory.CreateDirectory(c);
            return c;
        }
    }

    public static string Propia(Mod m) => Path.Combine(Datos.CarpetaMod(m), "foto.png");

    /// <summary>Mira foto.png → caché → dibuja el modelo del mod con sus texturas.</summary>
    public static string DeMod(Mod m)
    {
        if (File.Exists(Propia(m))) return Propia(m);
        string png = Path.Combine(Carpeta, "mod2_" + m.Id + ".png");
        if (File.Exists(png)) return png;
        // Only .ydd, .ydr and .yft parts count as models. Names without "_hi" sort first, so the
        // lower-detail model is drawn whenever one exists.
        Pieza modelo = m.Piezas.Where(p => Modelos.Contains(Path.GetExtension(p.Nombre).ToLowerInvariant()))
                       .OrderBy(p => p.Nombre.Contains("_hi") ? 1 : 0).FirstOrDefault();
        if (modelo == null) return null;
        string dir = Datos.CarpetaMod(m);
        List<byte[]> ytds = m.Piezas.Where(p => p.Nombre.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase))
                            .Select(p => File.ReadAllBytes(Path.Combine(dir, p.Archivo))).ToList();
        return Guardar(png, () => Render.Modelo(modelo.Interna, File.ReadAllBytes(Path.Combine(dir, modelo.Archivo)), ytds));
    }

    /// <summary>Dibuja la foto de un modelo del juego, leído del RPF al vuelo.
    /// Se guarda en caché según la ruta, el tamaño y la fecha del RPF.</summary>
    public static string DelJuego(string rpf, string interna)
    {
        if (!File.Exists(rpf) || !Modelos.Contains(Path.GetExtension(interna).ToLowerInvariant())) return null;
        FileInfo fi = new FileInfo(rpf);
        // The cache key covers the paths in lower case plus the RPF size and write time, so a
        // changed archive gives a new file name and the old PNG is no longer used. The "v6" prefix
        // is part of the key, so changing it invalidates every cached game picture.
        string huella = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"v6|{rpf.ToLowerInvariant()}|{interna.ToLowerInvariant()}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}"))).Substring(0, 16);
        string png = Path.Combine(Carpeta, "juego_" + huella + ".png");
        if (File.Exists(png)) return png;
        return Guardar(png, () =>
        {
        RpfFileEntry f = Rpf.Buscar(Rpf.Abrir(rpf), interna);
        if (f == null) return null;
        string stem = Path.GetFileNameWithoutExtension(f.Name).ToLowerInvariant();
        // For example, the stem "rim_015_hi" matches with group 1 "rim" and group 2 "015", which
        // picks textures starting with "rim_diff_015".
        Match dh = Regex.Match(stem, @"^(.*?)_(\d{3})");      // nombre_123… → sus texturas nombre_diff_123
        // At most six texture dictionaries from the same folder are read.
        List<byte[]> ytds = new List<byte[]>(f.Parent.Files.Where(x => x.NameLower.EndsWith(".ytd") && (x.NameLower.StartsWith(stem.Replace("_hi", ""))
                          || (dh.Success && x.NameLower.StartsWith(dh.Groups[1].Value + "_diff_" + dh.Groups[2].Value)))
                           ).Take(6).Select(Rpf.Leer));
        // Si sus texturas no están al lado, se buscan en el índice del juego.
        if (!f.Parent.Files.Any(x => x.NameLower == stem.Replace("_hi", "") + ".ytd") && !dh.Success && Indice.Cantidad > 0)
        {
            // Only the first index candidate is tried, and only when no matching .ytd sits beside
            // the model and the name has no three-digit suffix.
            string gta = Datos.Config.RutaGta;
            if (gta != null)
                foreach (Lugar lu in Indice.Candidatos(stem.Replace("_hi", "") + ".ytd", null).Take(1))
                {
                    RpfFileEntry d = Rpf.Buscar(Rpf.Abrir(Path.Combine(gta, lu.Rpf)), lu.Interna);
                    if (d != null) ytds.Add(Rpf.Leer(d));
                }
        }
        return Render.Modelo(interna, Rpf.Leer(f), ytds);
        });
    }
    static string Guardar(string archivo, Func<Bitmap> dibujar)
    {
        // The lock makes concurrent callers for the same PNG wait, and the second one finds the
        // file already written instead of drawing the model again.
        lock (cerrojo)
        {
            if (File.Exists(archivo)) return archivo;
            // A null bitmap or any exception while drawing or saving returns null and leaves no
            // PNG, so the next call tries to draw again.
            try { using (Bitmap bmp = dibujar()) { if (bmp == null) return null; bmp.Save(archivo, ImageFormat.Png); return archivo; } }
            catch { return null; }
        }
    }
    static readonly object cerrojo = new object();
    static readonly string[] Modelos = { ".ydd", ".ydr", ".yft" };

    /// <summary>Pone la imagen elegida como foto del mod, encajada sin estirar.</summary>
    public static void Elegir(Mod m, string imagen)
    {
        using (Image src = Image.FromFile(imagen))
        using (Bitmap foto = Recorte(src))
        {
            foto.Save(Propia(m), ImageFormat.Png);
            // Se borra la foto dibujada que había en caché.
            string png = Path.Combine(Carpeta, "mod2_" + m.Id + ".png");
            if (File.Exists(png)) File.Delete(png);
            Datos.Registrar("Cambiaste la foto de \"" + m.Nombre + "\".");
        }
    }

    public static Bitmap Recorte(Image src)
    {
        Bitmap bmp = new Bitmap(Ancho, Alto);
        using (Graphics g = Graphics.FromImage(bmp)) { Encajar(g, src, new Rectangle(0, 0, Ancho, Alto)); return bmp; }
    }

    /// <summary>La imagen entera y centrada — lo que sobre, con el fondo gris del marco, no negro.</summary>
    public static void Encajar(Graphics g, Image src, Rectangle r)
    {
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // The smaller ratio keeps the whole image inside the frame. For example, 960×320 gives k =
        // 0.5 and a 480×160 picture with bands above and below.
        float k = Math.Min(r.Width / (float)src.Width, r.Height / (float)src.Height);
        int w = (int)Math.Round(src.Width * k), h = (int)Math.Round(src.Height * k);
        // The one-pixel allowance absorbs rounding, so an image that fills the frame skips drawing
        // the background.
        if (w < r.Width - 1 || h < r.Height - 1 || Image.IsAlphaPixelFormat(src.PixelFormat))
            using (Bitmap fondo = Fondo(r.Width, r.Height)) g.DrawImage(fondo, r);   // también bajo imágenes con transparencia
        // The image is centred by splitting the leftover space evenly. For example, (320 − 160) /
        // 2 = 80 pixels above.
        g.DrawImage(src, r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
    }

    public static bool DeImagen(byte[] datos, string destino)
    {
        try
        {
            using (var ms = new MemoryStream(datos))
            using (Image src = Image.FromStream(ms))
            using (Bitmap b = Recorte(src))
            { b.Save(destino, ImageFormat.Png); return true; }
        }
        catch { return false; }
    }

    /// <summary>Marco con un rombo cuando el mod no tiene foto — el mismo fondo gris, no un hueco negro.</summary>
    public static Bitmap SinFoto()
    {
        Bitmap bmp = Fondo(Ancho, Alto);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Tema.Rombo(g, Ancho / 2f, Alto / 2f, 26, Tema.RojoFondo);
            using (Pen l = new Pen(Tema.Rojo, 2))
                g.DrawPolygon(l, new[] { new PointF(Ancho / 2f, Alto / 2f - 26), new PointF(Ancho / 2f + 26, Alto / 2f), new PointF(Ancho / 2f, Alto / 2f + 26), new PointF(Ancho / 2f - 26, Alto / 2f) });
            return bmp;
        }
    }

    /// <summary>Fondo gris del marco — las fotos dibujadas se encajan enteras sobre él (Fotos.Encajar).</summary>
    public static Bitmap Fondo(int w, int h)
    {
        Bitmap bmp = new Bitmap(w, h);
        using (Graphics g = Graphics.FromImage(bmp))
        using (GraphicsPath p = new GraphicsPath())
        {
            // The ellipse reaches past the top and sides, so the brighter centre sits above the
            // middle and only the corners fade to the clear colour.
            p.AddEllipse(-w * 0.3f, -h * 0.5f, w * 1.6f, h * 1.9f);
            using (PathGradientBrush lum = new PathGradientBrush(p)
            {
                CenterColor = Color.FromArgb(38, 38, 44),            // el centro, bastante más claro
                SurroundColors = new[] { Color.FromArgb(10, 10, 12) }
            })
            {
                // Clearing first gives the corners the edge colour, so no transparent pixels
                // remain outside the gradient.
                g.Clear(Color.FromArgb(10, 10, 12));                 // negro en las esquinas
                g.FillRectangle(lum, 0, 0, w, h);
            }
        }
        return bmp;
    }
}
