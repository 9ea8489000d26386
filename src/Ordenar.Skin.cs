namespace NorroVex;

/// <summary>Las armas que el jugador puso a mano en su Skin.rpf: pasarlas a la app (adoptarlas) y devolvérselas.</summary>
public static partial class Ordenar
{
    /// <summary>Las armas del Skin.rpf de ese FiveM que no puso la app.</summary>
    public static List<Cosa> SkinsDelUsuario(Instalacion inst) => DelUsuario(inst, Leer(inst).Cosas);

    static List<Cosa> DelUsuario(Instalacion inst, IEnumerable<Cosa> cosas) =>
        cosas.Where(c => c.Puesta == null && c.Raiz.StartsWith("w_") && c.Rpf.Equals(RutaSkin(inst), StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Pasa a la app las armas puestas a mano en el Skin.rpf: un mod de la biblioteca con una copia de cada archivo, y
    /// cada uno anotado como puesto por ese mod con su original guardado. El Skin.rpf no se toca: siguen igual en el juego.
    /// </summary>
    public static string Adoptar(Instalacion inst, Action<string>? estado)
    {
        var tuyas = SkinsDelUsuario(inst);
        if (tuyas.Count > 0)
        {
            var ruta = tuyas[0].Rpf;
            // The record keeps a whole copy of the Skin.rpf as it was before the app.
            Instalador.Refrescar(Instalador.Asegurado(inst, ruta));
            var r = Rpf.Abrir(ruta);
            var adentro = Rpf.Archivos(r);
            var m = new Mod { Nombre = $"Tus armas de {inst.Nombre}", Adoptado = inst.Id, Origen = Rpf.DaltavoViejo(r) ? "daltavo" : "propio" };
            Directory.CreateDirectory(Datos.CarpetaMod(m));
            foreach (var c in tuyas)
            {
                estado?.Invoke($"Guardando {c.Nombre}…");
                var datos = Rpf.Leer(adentro[c.Interna]);
                // The same name can be in two folders of the Skin.rpf; the mod's folder needs one file each.
                var p = new Pieza { Archivo = m.Piezas.Any(x => x.Archivo == c.Nombre) ? $"{m.Piezas.Count}_{c.Nombre}" : c.Nombre, Rpf = "@skin", Interna = c.Interna, Que = Indice.Amigable(c.Nombre) };
                File.WriteAllBytes(Path.Combine(Datos.CarpetaMod(m), p.Archivo), datos);
                m.Piezas.Add(p);
                // Its original is the same bytes: restoring it leaves the user's file, and a mod put later in its place inherits it.
                Datos.Inv.Puestas.Add(new Puesta { Inst = inst.Id, Ruta = ruta, Interna = c.Interna, Mod = m.Id, ModNombre = m.Nombre, Que = p.Que,
                    Archivo = p.Archivo, Fecha = DateTime.Now, Original = Instalador.Guardar(datos, c.Nombre) });
            }
            Datos.GuardarMod(m);
        }
        inst.SkinModo = "administrar";
        Datos.Guardar();
        if (tuyas.Count == 0) return "";
        Datos.Registrar($"Pasé a la app {tuyas.Count} archivo(s) de las armas que pusiste a mano en {inst.Nombre}.");
        return $"Listo: las armas que pusiste a mano en {inst.Nombre} ({tuyas.Count} archivo(s)) ahora las administra la app. Siguen igual en el juego, y lo tuyo queda guardado con copia.";
    }

    /// <summary>
    /// Deshace la adopción: las armas vuelven a ser del jugador tal como están en el juego (no se toca ningún archivo del
    /// juego); se borran los mods de la adopción y sus copias, y no se vuelve a preguntar.
    /// </summary>
    public static string DeshacerAdopcion(Instalacion i)
    {
        try
        {
            foreach (var m in Datos.Mods().Where(m => m.Adoptado == i.Id))
            {
                foreach (var p in Datos.Inv.Puestas.Where(p => p.Mod == m.Id).ToList()) Instalador.Olvidar(p);
                Directory.Delete(Datos.CarpetaMod(m), true);
            }
            // With nothing of the app left in it, the Skin.rpf is the user's again: its record and whole copy go too.
            if (Instalador.Tocado(RutaSkin(i)) is { } at && !Datos.Inv.Puestas.Any(p => p.Ruta.Equals(at.Ruta, StringComparison.OrdinalIgnoreCase)))
            { Instalador.Borrar(at.Copia); Datos.Inv.Archivos.Remove(at); }
            i.SkinModo = null;
            i.NoOrdenar = true;
            Datos.Guardar();
            Datos.Registrar($"Las armas de {i.Nombre} volvieron a ser tuyas (la app ya no las administra).");
            return $"Tus armas de {i.Nombre} vuelven a ser tuyas (la app ya no las administra).";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return $"No pude devolverte las armas de {i.Nombre}: {e.Message}"; }
    }
}
