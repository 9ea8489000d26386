namespace NorroVex;

/// <summary>«Mi Skin.rpf» (content\skin.rpf) de FiveM, arma por arma. Permite cambiar un arma por la de un mod, ya sea de archivos,
///  de la biblioteca o de la web. También permite volver a la anterior.</summary>
public static class MiSkin
{
    /// <summary>Un arma del juego en Mi Skin: su nombre de base, cómo se llama, dónde está su modelo y el mod que la puso (si hay).</summary>
    public record Arma(string Raiz, string Que, string Rpf, string Modelo, Mod? Mod, List<Ordenar.Cosa> Archivos)
    {
        public bool DeDaltavo => Mod?.Origen == "daltavo";

        public string? Foto()
        {
            try { return Fotos.DelJuego(Rpf, Modelo); }
            catch { return null; }
        }
    }

    /// <summary>Las armas del juego que hay en este Mi Skin, una por nombre de base. Para cada una se toma primero el archivo puesto
    ///  y, entre esos, el más reciente. La lista sale ordenada por nombre.</summary>
    public static List<Arma> Armas(Instalacion inst)
    {
        return Ordenar.Leer(inst).Cosas
            .Where(c => c.Raiz.StartsWith("w_"))
            .GroupBy(c => c.Raiz)
            .Select(g =>
            {
                // The .ydr is preferred; if it is missing, the .ytd stands for the weapon. Among
                // them, an installed file comes before one that is not, and newer comes before
                // older.
                var modelo = g.Where(c => c.Nombre == g.Key + ".ydr").OrderByDescending(c => c.Puesta != null).ThenByDescending(c => c.Fecha).FirstOrDefault()
                          ?? g.Where(c => c.Nombre == g.Key + ".ytd").OrderByDescending(c => c.Puesta != null).ThenByDescending(c => c.Fecha).FirstOrDefault();
                // Groups that have neither model nor texture are dropped from the list.
                if (modelo == null) return null;
                // Suffixes such as " (textura)" are removed so each weapon shows a single plain
                // name.
                var que = System.Text.RegularExpressions.Regex.Replace(Indice.Amigable(g.Key + ".ydr"), @" \((texturas|textura|cargador|FiveM)\)", "");
                // Only the files in the same rpf as the chosen model are attached to the weapon.
                return new Arma(g.Key, que, modelo.Rpf, modelo.Interna, modelo.Puesta is { } pu ? Datos.ModPorId(pu.Mod) : null, g.Where(c => string.Equals(c.Rpf, modelo.Rpf, StringComparison.OrdinalIgnoreCase)).ToList());
            })
            .Where(a => a != null)
            .OrderBy(a => a!.Que)
            .ToList()!;
    }

    /// <summary>Analiza lo que se trajo para cambiarlo en Mi Skin.</summary>
    public static Analisis DeArchivos(string[] rutas, Action<string>? estado) => Biblioteca.Analizar(rutas, estado);

    /// <summary>Un mod de la biblioteca, de a una de sus armas, listo para poner en el paquete igual que uno recién cargado.</summary>
    public static Analisis DeBiblioteca(Mod m, string raiz)
    {
        var a = new Analisis { Nombre = m.Nombre, Origen = m.Origen, Premium = m.Premium };
        foreach (var p in m.Piezas.Where(p => Grupos.MismaArma(p.Nombre, raiz)))
            a.Archivos.Add(new Archivo { Origen = Path.Combine(Datos.CarpetaMod(m), p.Archivo), Nombre = p.Nombre,
                Destino = new Pieza { Rpf = p.Rpf, Interna = p.Interna, Que = p.Que, Tipo = p.Tipo } });
        return a;
    }

    /// <summary>Las armas que trae la carpeta: las que traen su modelo o su textura.</summary>
    public static List<string> ArmasDe(Analisis a) =>
        a.Archivos.GroupBy(x => Grupos.Raiz(x.Nombre))
            .Where(g => g.Key.StartsWith("w_") && g.Any(x => x.Nombre.Equals(g.Key + ".ydr", StringComparison.OrdinalIgnoreCase) || x.Nombre.Equals(g.Key + ".ytd", StringComparison.OrdinalIgnoreCase)))
            .Select(g => g.Key).ToList();

    /// <summary>Lo cambia en Mi Skin: lo que trajo va a la biblioteca y se instala encima de lo que hay. Vuelve lo que dijo la instalación.</summary>
    public static string Cambiar(Instalacion inst, string raiz, Analisis a, string? cual, string nombre, Action<string>? estado)
    {
        if (!inst.EsFiveM) throw new Aviso("«Mi Skin.rpf» es de FiveM.");
        var traia = ArmasDe(a);
        // The analysis is cleaned up before throwing, since nothing from it gets used.
        if (traia.Count == 0) { Biblioteca.Limpiar(a); throw new Aviso("No encontré un arma en lo que elegiste (su modelo .ydr o su textura .ytd). No se tocó nada."); }
        cual ??= traia.Contains(raiz) ? raiz : traia[0];
        // When a different weapon is taken from the pack, files naming a grip are dropped, since
        // the grip belongs to the source weapon and not to raiz.
        var mismas = a.Archivos.Where(x => Grupos.MismaArma(x.Nombre, cual) && (cual == raiz || Grupos.AgarreDe(x.Nombre) == null)).ToList();
        a.Archivos.RemoveAll(x => !mismas.Contains(x));
        a.Notas.Clear();
        foreach (var x in mismas)
        {
            // The part after the first '^' is kept and lowercased; with no '^', IndexOf gives -1
            // and the whole name is used.
            var n = x.Nombre[(x.Nombre.IndexOf('^') + 1)..].ToLowerInvariant();
            x.Nombre = n;
            // Pieces with a Tipo go straight into content\skin.rpf; the rest go into the nested
            // skin_final.rpf.
            x.Destino = new Pieza { Rpf = "@skin", Interna = x.Destino?.Tipo != null ? $@"content\skin.rpf\{n}" : $@"{Rpf.SkinFinal}\{n}", Que = Indice.Amigable(n), Tipo = x.Destino?.Tipo };
        }
        // The files are renamed from cual to raiz so they take the slot of the weapon being
        // replaced.
        if (cual != raiz) Grupos.Cambiar(mismas, raiz);
        Grupos.Completar(a);
        // Skins the user already has are adopted once, before the first managed change, so they
        // are not overwritten untracked.
        if (inst.SkinModo == null && Ordenar.SkinsDelUsuario(inst).Count > 0)
        { estado?.Invoke("Ordenando tu Skin.rpf…"); Ordenar.Adoptar(inst, estado); }
        if (inst.SkinModo == null) { inst.SkinModo = "administrar"; Datos.Guardar(); }
        // The previous mod is read before installing, because once the install is done Armas would
        // return the new one.
        var anterior = Armas(inst).FirstOrDefault(x => x.Raiz == raiz)?.Mod?.Id;
        var paquete = Biblioteca.Guardar(a, nombre);
        string hecho;
        try { hecho = Instalador.Instalar(paquete, inst, true, estado, false); }
        catch { Directory.Delete(Datos.CarpetaMod(paquete), true); throw; }
        Datos.Inv.Cambios.Add(new Cambio { Inst = inst.Id, Raiz = raiz, Nuevo = paquete.Id, Viejo = anterior });
        Datos.Guardar();
        Datos.Registrar($"Mi Skin.rpf de {inst.Nombre}: cambié {Indice.Amigable(raiz + ".ydr")} por \"{paquete.Nombre}\".");
        return hecho;
    }

    /// <summary>Lo último que se le cambió a esa arma en esta instancia.</summary>
    public static Cambio? Ultimo(Instalacion inst, string raiz) =>
        Datos.Inv.Cambios.LastOrDefault(c => c.Inst == inst.Id && c.Raiz == raiz && Datos.ModPorId(c.Nuevo) != null);

    /// <summary>Vuelve el arma a lo que tenía antes del último cambio (o la saca del todo, si ya era la original).</summary>
    public static string Volver(Instalacion inst, string raiz, Action<string>? estado)
    {
        var c = Ultimo(inst, raiz) ?? throw new Aviso("Esa arma no tiene una anterior para volver.");
        var sale = Datos.ModPorId(c.Nuevo)!;
        // Only this weapon's pieces are restored; any other weapons in the same mod stay as they
        // are.
        Instalador.RestaurarPiezas(sale, sale.Piezas.Where(p => Grupos.MismaArma(p.Nombre, raiz)).Select(p => p.Archivo));
        var arma = Indice.Amigable(raiz + ".ydr");
        if (c.Viejo != null)
        {
            var viejo = Datos.ModPorId(c.Viejo);
            if (viejo != null && viejo.Piezas.Any(p => Grupos.MismaArma(p.Nombre, raiz)))
                Instalador.Instalar(new Mod { Id = viejo.Id, Nombre = viejo.Nombre, Origen = viejo.Origen, Premium = viejo.Premium, Piezas = viejo.Piezas.Where(p => Grupos.MismaArma(p.Nombre, raiz)).ToList() }, inst, true, estado, false);
        }
        Datos.Inv.Cambios.Remove(c);
        Datos.Guardar();
        Datos.Registrar($"Mi Skin.rpf de {inst.Nombre}: volví {arma} a la anterior.");
        return c.Viejo == null ? $"Listo: sacaste la {arma} nueva (queda la del juego)." : $"Listo: volvió la {arma} anterior.";
    }

    /// <summary>Baja el pack de la web con la animación pedida (o con el pack de animaciones de la instancia) y lo cambia en Mi Skin.
    ///  Guarda de dónde salió y el agarre que trae para esa arma.</summary>
    public static string DeLaWeb(Cuenta c, Protocolo.Pedido p, Instalacion inst, string raiz, string? cual, Action<string>? estado, string? anim = null)
    {
        var pack = Ordenar.PackAnimaciones([inst]);
        // The pack suffix is removed from the URL before downloading, and that clean URL is what
        // gets stored in Url.
        var d = anim ?? pack ?? "juego"; p = p with { U = Instalador.SinPack(p.U) };
        var zip = c.BajarPack(p, Path.Combine(Datos.Carpeta, "tmp"), estado, d);
        try
        {
            Progreso.SiCancelo();
            Progreso.Decir("Guardando en tu biblioteca…");
            var a = Biblioteca.Analizar([zip], estado);
            if (a.Hecho != null) return a.Hecho;
            Progreso.SiCancelo();
            Progreso.Decir($"Cambiando en {inst.Nombre}…", detalle: "Con copia de lo que había.");
            // If cual is not in the download, the weapon is picked as Cambiar picks it (raiz if
            // it came, else the first), so the grip below is that weapon's.
            var traia = ArmasDe(a);
            if (!traia.Contains(cual!)) cual = traia.Contains(raiz) ? raiz : traia.FirstOrDefault();
            var hecho = Cambiar(inst, raiz, a, cual, a.Nombre, estado);
            // Cambiar adds its Cambio last, so the final entry holds the package it just saved;
            // this relies on nothing else adding to Cambios in between.
            var nuevo = Datos.ModPorId(Datos.Inv.Cambios[^1].Nuevo);  // lo que recién metió Cambiar en la biblioteca
            if (nuevo != null)
            {
                // de dónde salió y el agarre del paquete de la web para esa arma
                nuevo.Url = p.U;
                // Only the grip entries for the weapon taken from the pack (cual) are kept,
                // renamed to the target raiz; an empty result is stored as null rather than an
                // empty list.
                nuevo.Agarre = a.Agarre?.Count > 0 ? a.Agarre.Where(x => x.Modelo == cual).Select(x => new AgarreArma { Modelo = raiz, Desvio = x.Desvio }).ToList() is [_, ..] s ? s : null : null;
                if (anim != null || nuevo.Agarre != null)
                {
                    nuevo.Anim = d;
                    hecho += "\n" + Ordenar.Uso(d, pack);
                }
                Datos.GuardarMod(nuevo);
            }
            Progreso.Decir("Listo", 1); return hecho;
        }
        finally { try { File.Delete(zip); } catch (IOException) { } }
    }
}
