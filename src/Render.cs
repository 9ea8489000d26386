/*
 * Builds a still preview image of a model resource by rasterizing it in software. Modelo loads the
 * drawable and any texture dictionaries, picks one diffuse texture per shader, and flattens every
 * triangle into a list with world positions, UVs and texture. It then fixes an orthographic view
 * from a direction chosen by the file name and renders with a z-buffer and simple lighting. If the
 * covered area is off-size or off-centre by more than 3%, it renders again. Hueso supplies the
 * bone transform for rigid models.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CodeWalker.GameFiles;
using CodeWalker.Utils;
using SharpDX;

namespace NorroVex;

/// <summary>Vista previa por rasterizado propio: recorremos la geometria del modelo (UVs + textura diffuse)
/// con z-buffer por software. Proyeccion ortografica: .ydd y armas (w_) con su propia camara, resto de perfil.</summary>
public static class Render
{
    private const uint DiffuseSampler = 4059966321u; // DiffuseSampler de los shaders CodeWalker
    private const int UsoPosicion = 0, UsoUv = 6; // indices de semantica: Position, TexCoord0

    private record struct Tex(byte[] Px, int W, int H);

    /// <summary>Bitmap 480x320 letterboxed, o null si no se pudo componer.</summary>
    public static Bitmap Modelo(string interna, byte[] datos, List<byte[]> ytds)
    {
        string ext = Path.GetExtension(interna).ToLowerInvariant();
        string nombre = Path.GetFileName(interna).ToLowerInvariant();
        // CreateResourceFileEntry modifica el buffer: trabajar sobre copia.
        byte[] buf = (byte[])datos.Clone();
        // The entry is read from buf, and buf is passed by ref so the call can replace it.
        // Decompress then works on whatever buf holds afterwards.
        RpfResourceFileEntry entry = RpfFile.CreateResourceFileEntry(ref buf, 0);
        byte[] descomprimido = ResourceBuilder.Decompress(buf);
        DrawableBase dr = null;
        try
        {
            // Only the first drawable of a .ydd is previewed. Any load exception makes the whole
            // preview null.
            if (ext == ".ydd") { var f = new YddFile(); f.Load(descomprimido, entry); dr = f.Drawables?.FirstOrDefault(); }
            else if (ext == ".ydr") { var f = new YdrFile(); f.Load(descomprimido, entry); dr = f.Drawable; }
            else { var f = new YftFile(); f.Load(descomprimido, entry); dr = f.Fragment?.Drawable; }
        }
        catch { return null; }
        if (dr == null) return null;

        var dicts = new List<Dictionary<uint, Texture>>();
        if (dr.ShaderGroup?.TextureDictionary?.Dict != null) dicts.Add(dr.ShaderGroup.TextureDictionary.Dict);
        foreach (byte[] ytd in ytds)
        {
            try
            {
                // Each external dictionary is cloned and loaded on its own. One that fails is
                // skipped without stopping the rest.
                byte[] yb = (byte[])ytd.Clone();
                RpfResourceFileEntry ye = RpfFile.CreateResourceFileEntry(ref yb, 0);
                var yt = new YtdFile(); yt.Load(ResourceBuilder.Decompress(yb), ye);
                if (yt.TextureDict?.Dict != null) dicts.Add(yt.TextureDict.Dict);
            }
            catch { }
        }
        // Keyed by texture NameHash; failed decodes are stored as null, so they are not retried.
        var cache = new Dictionary<uint, Tex?>();

        // Diffuse por prenda: en .ydd se toma la primera textura "diff" (por nombre) de los ytd externos.
        // Si no hay, localizamos el sampler diffuse real en el shader del drawable; si no aparece,
        // la primera textura "diff" por nombre de todos los diccionarios.
        var ropaDiff = nombre.EndsWith(".ydd")
            ? dicts.Skip(dr.ShaderGroup?.TextureDictionary?.Dict != null ? 1 : 0).SelectMany(x => x.Values)
                .Where(v => v.Name != null && v.Name.Contains("diff")).OrderBy(v => v.Name).FirstOrDefault()
            : null;

        Tex? TexDe(ShaderFX sh)
        {
            Texture tx = ropaDiff;
            // A garment-wide texture overrides the shader, so its parameters are not scanned at
            // all.
            var pb = tx == null ? sh?.ParametersList : null;
            if (pb?.Hashes != null)
                for (int k = 0; k < pb.Hashes.Length; k++)
                    if ((uint)pb.Hashes[k] == DiffuseSampler && pb.Parameters[k].Data is TextureBase tb)
                    {
                        tx = tb as Texture;
                        if (tx?.Data?.FullData == null)
                        {
                            uint h = JenkHash.GenHash((tb.Name ?? "").ToLowerInvariant());
                            tx = dicts.Select(x => x.TryGetValue(h, out var v) ? v : null).FirstOrDefault(v => v != null);
                        }
                    }
            tx ??= dicts.SelectMany(x => x.Values).Where(v => v.Name != null && v.Name.Contains("diff"))
                .OrderBy(v => v.Name).FirstOrDefault();
            if (tx == null) return null;
            if (cache.TryGetValue(tx.NameHash, out Tex? ce)) return ce;
            Tex? r = null;
            try
            {
                // Picks the first mip no wider than 512 while a smaller level exists. Example:
                // width 2048 with 12 levels gives 1024, then 512, so lv is 2 and fw is 512.
                int lv = 0; while (tx.Width >> lv > 512 && lv < tx.Levels - 1) lv++;
                byte[] px = DDSIO.GetPixels(tx, lv); // RGBA 8888, rowstride Width*4
                int fw = Math.Max(1, tx.Width >> lv), fh = Math.Max(1, tx.Height >> lv);
                if (px != null && px.Length >= fw * fh * 4) r = new Tex(px, fw, fh);
            }
            catch { }
            return cache[tx.NameHash] = r;
        }

        // Triangulos en espacio mundo con UV desenrolladas del vertex buffer real
        var tris = new List<(Vector3 A, Vector3 B, Vector3 C, Vector2 A2, Vector2 B2, Vector2 C2, Tex? T, bool recorteAlfa)>();
        // HighDetail primero; cae a medium/low (props).
        var modelos = dr.DrawableModels?.High ?? dr.DrawableModels?.Med ?? dr.DrawableModels?.Low ?? Array.Empty<DrawableModel>();
        foreach (DrawableModel dm in modelos)
        {
            // Skinned HighDetail: vertices ya en espacio modelo; BoneIndex solo vale para props rigidos
            Matrix? mtx = dm.HasSkin != 0 ? null : Hueso(dr.Skeleton, dm.BoneIndex);
            foreach (DrawableGeometry g in dm.Geometries ?? Array.Empty<DrawableGeometry>())
            {
                var vd = g.VertexData;
                // Positions go through the bone matrix only for rigid models. mtx is null for
                // skinned ones.
                Vector3 P(int v) { Vector3 p = vd.GetVector3(v, UsoPosicion); return mtx.HasValue ? Vector3.TransformCoordinate(p, mtx.Value) : p; }
                // Capa UV = Usage.TexCoord0 = indice 6. Bit TEXCOORD0 en el stream layout flags = (Flags>>6)&1.
                bool conUv;
                Vector2 U(int v) => !conUv ? Vector2.Zero : vd.Info.GetComponentType(UsoUv) == VertexComponentType.Half2
                    ? new Vector2(vd.GetHalf2(v, UsoUv).X, vd.GetHalf2(v, UsoUv).Y)
                    : vd.GetVector2(v, UsoUv);
                ushort[] idx = g.IndexBuffer?.Indices;
                // Geometry without a vertex layout or index buffer is dropped.
                if (vd?.Info == null || idx == null) continue;
                conUv = (vd.Info.Flags >> UsoUv & 1u) != 0;
                var t = TexDe(g.Shader);
                bool recorteAlfa = g.Shader?.RenderBucket != 0;
                // Reads indices as a triangle list. A trailing 1 or 2 indices are ignored.
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    // A triangle with any index past VertexCount is discarded whole.
                    if (a < vd.VertexCount && b < vd.VertexCount && c < vd.VertexCount)
                        tris.Add((P(a), P(b), P(c), U(a), U(b), U(c), t, recorteAlfa));
                }
            }
        }
        if (tris.Count == 0) return null;

        bool esCabello = nombre.EndsWith(".ydd"), esArma = nombre.StartsWith("w_"); // armas: de frente
        // Each branch's fixed vector only decides the viewing angle.
        Vector3 dir = Vector3.Normalize(esCabello ? new Vector3(0.55f, 1.0f, 0.12f)
                                        : esArma ? new Vector3(0.12f, -1.0f, 0.18f)
                                        : new Vector3(1.0f, 0.32f, 0.22f));
        var luz = -dir;
        // der and arriba form the screen axes perpendicular to luz. Z is kept as the up reference.
        var der = Vector3.Normalize(Vector3.Cross(luz, Vector3.UnitZ));
        var arriba = Vector3.Cross(der, luz);
        // Bounds of all vertices projected onto the screen axes, used for the first fit.
        float mnD = float.MaxValue, mxD = float.MinValue, mnV = float.MaxValue, mxV = float.MinValue;
        foreach (var t in tris)
            foreach (Vector3 w in new[] { t.A, t.B, t.C })
            {
                float pd = Vector3.Dot(w, der), pv = Vector3.Dot(w, arriba);
                mnD = Math.Min(mnD, pd); mxD = Math.Max(mxD, pd); mnV = Math.Min(mnV, pv); mxV = Math.Max(mxV, pv);
            }
        int W = 960, H = 640;
        // Fits 84% of width and 80% of height. Example: 2 units wide and 1 tall gives min(403.2,
        // 512) = 403.2 px per unit. The 1e-4 floor avoids dividing by zero on flat extents.
        float sc = Math.Min(W * 0.84f / Math.Max(1e-4f, mxD - mnD), H * 0.8f / Math.Max(1e-4f, mxV - mnV));
        float cxD = (mnD + mxD) / 2, cyV = (mnV + mxV) / 2;
        var luzRelleno = Vector3.Normalize(dir * 0.8f + arriba * 0.9f - der * 0.5f); // fill light estilizada
        var contraluz = Vector3.Normalize(-der + arriba * 0.2f);                    // rim light
        using var capa = Fotos.Fondo(W, H);
        BitmapData bd = capa.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        int[] basePx = new int[W * H];
        // Background pixels are read once. Each Raster pass clones them, so the second pass starts
        // from a clean background.
        Marshal.Copy(bd.Scan0, basePx, 0, basePx.Length);
        (float, float, float) V(Vector3 p) => (W / 2f + (Vector3.Dot(p, der) - cxD) * sc, H / 2f - (Vector3.Dot(p, arriba) - cyV) * sc, Vector3.Dot(p, dir));
        int[] Raster(out Rectangle cubierto)
        {
            var px = (int[])basePx.Clone();
            int minX = W, minY = H, maxX = -1, maxY = -1;
            var prof = new float[W * H]; Array.Fill(prof, float.MinValue);
            // Recorrido por baricentricas del triangulo recortado al lienzo, con z-buffer.
            foreach (var t in tris)
            {
                Vector3 n = Vector3.Cross(t.B - t.A, t.C - t.A);
                // Skips degenerate triangles that have no usable normal.
                if (n.LengthSquared() < 1e-12f) continue;
                n.Normalize();
                float brillo = 0.32f + 0.62f * Math.Abs(Vector3.Dot(n, luzRelleno)) + 0.16f * Math.Max(0f, Vector3.Dot(n, contraluz));
                var (ax, ay, adp) = V(t.A); var (bx, by, bdp) = V(t.B); var (cxx, cyy, cdp) = V(t.C);
                // Twice the signed screen area. Dividing by it below gives correct barycentrics
                // for either winding.
                float den = (bx - ax) * (cyy - ay) - (cxx - ax) * (by - ay);
                if (Math.Abs(den) < 1e-6f) continue;
                // Bounding box of the triangle clipped to the canvas, so only pixels that can be
                // inside are tested.
                int lo = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cxx)))), hi = Math.Min(W - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cxx))));
                int vlo = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cyy)))), vhi = Math.Min(H - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cyy))));
                for (int y = vlo; y <= vhi; y++)
                    for (int x = lo; x <= hi; x++)
                    {
                        // Samples at pixel centres.
                        float pxs = x + 0.5f, py = y + 0.5f;
                        float la = ((bx - pxs) * (cyy - py) - (cxx - pxs) * (by - py)) / den;
                        float lb = ((cxx - pxs) * (ay - py) - (ax - pxs) * (cyy - py)) / den;
                        float lc = 1 - la - lb;
                        if (la < 0 || lb < 0 || lc < 0) continue; // inclusivo en bordes
                        float dp = la * adp + lb * bdp + lc * cdp;
                        int pi = y * W + x;
                        if (dp <= prof[pi]) continue;
                        // Neutral grey is used when the shader has no texture.
                        int r = 150, gg = 150, b2 = 156;
                        if (t.T is Tex tx)
                        {
                            float fu = la * t.A2.X + lb * t.B2.X + lc * t.C2.X, fv = la * t.A2.Y + lb * t.B2.Y + lc * t.C2.Y;
                            // Wraps UVs into [0,1), which repeats tiled textures.
                            fu -= MathF.Floor(fu); fv -= MathF.Floor(fv);
                            // Example: fu 0.25, fv 0.5 on a 256x128 texture gives row 64, column
                            // 64, so ti = (64*256+64)*4 = 65792.
                            int ti = (((int)((fv - MathF.Floor(fv)) * tx.H) % tx.H) * tx.W + ((int)(fu * tx.W) % tx.W)) * 4;
                            // Cut-out fragments are rejected before the depth write, so surfaces
                            // behind them still show.
                            if (t.recorteAlfa && tx.Px[ti + 3] < 64) continue;
                            r = tx.Px[ti]; gg = tx.Px[ti + 1]; b2 = tx.Px[ti + 2];
                        }
                        prof[pi] = dp;
                        // The coverage box grows only from pixels actually written.
                        minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                        // Packs opaque ARGB with each channel scaled by brillo and capped at 255.
                        px[pi] = unchecked((int)0xFF000000) | (Math.Min(255, (int)(r * brillo)) << 16) | (Math.Min(255, (int)(gg * brillo)) << 8) | Math.Min(255, (int)(b2 * brillo));
                    }
            }
            cubierto = maxX < 0 ? Rectangle.Empty : Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
            return px;
        }
        // 1) composicion en lienzo provisional 960x640 y bbox de lo cubierto (cabelleras no llenan el cuadro).
        // 2) si la escala o el centro del bbox difieren >3%, recentramos y rasterizamos de nuevo el mismo
        //    contenido (no es un escalado de canvas).
        int[] px0 = Raster(out Rectangle box0);
        if (box0.Width > 0)
        {
            // Inverts V's mapping to turn the covered pixel box back into projected world extents.
            float left = cxD + (box0.Left - W / 2f) / sc, right = cxD + (box0.Right - W / 2f) / sc;
            float bottom = cyV - (box0.Bottom - H / 2f) / sc, top = cyV - (box0.Top - H / 2f) / sc;
            float scA = Math.Min(W * 0.84f / Math.Max(1e-4f, right - left), H * 0.8f / Math.Max(1e-4f, top - bottom));
            // Example: Left 100 plus Right 800 is 900, which is 60 off from 960. That exceeds
            // 28.8, so the model is re-rendered.
            if (Math.Abs(scA / sc - 1) > 0.03f || Math.Abs(box0.Left + box0.Right - W) > W * 0.03f || Math.Abs(box0.Top + box0.Bottom - H) > H * 0.03f)
            {
                // Refits scale and centre to what was actually drawn, not to the vertex bounds.
                sc = scA; cxD = (left + right) / 2; cyV = (bottom + top) / 2;
                px0 = Raster(out _);
            }
        }
        // Writes the final pixels back and unlocks before the layer is drawn.
        Marshal.Copy(px0, 0, bd.Scan0, px0.Length);
        capa.UnlockBits(bd);
        // Resamples the working canvas down to the output size with bicubic filtering. The caller
        // owns the returned bitmap.
        var res = new Bitmap(Fotos.Ancho, Fotos.Alto);
        using (Graphics g = Graphics.FromImage(res))
        { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality; g.DrawImage(capa, 0, 0, Fotos.Ancho, Fotos.Alto); }
        return res;
    }

    /// <summary>Transformacion absoluta del hueso (cadena de padres por ParentIndices). Null si indice invalido
    /// o sin transformaciones.</summary>
    private static Matrix? Hueso(Skeleton sk, int i)
    {
        // Returns null when the skeleton or its transforms are absent or i is past the end.
        Matrix[] T = sk?.Transformations; short[] P = sk?.ParentIndices;
        if (T == null || i >= T.Length) return null;
        // Replaces the fourth column with (0,0,0,1) on every matrix it combines.
        Matrix m = T[i]; m.Column4 = Vector4.UnitW;
        // Walks parent indices upward, multiplying child by parent. It stops at a negative or
        // out-of-range index, and after 256 steps so a parent cycle cannot loop forever.
        for (int k = P != null && i < P.Length ? P[i] : -1, iter = 0; k >= 0 && k < T.Length && iter < 256; k = k < P.Length ? P[k] : -1, iter++)
        { Matrix a = T[k]; a.Column4 = Vector4.UnitW; m *= a; }
        return m;
    }
}
