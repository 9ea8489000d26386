#if WINDOWS
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Forms;
using CodeWalker.GameFiles;

namespace NorroVex;

public partial class Principal : Ventana
{
    void LlenarDeLaWeb(Galeria gal)
    {
        Task.Run<(List<DeLaWeb>? lista, string? error)>(() =>
        {
            try { return (cuenta.Descargas(), null); }
            catch (Exception ex) { return (null, ex.Message); }
        }).ContinueWith(r =>
        {
            if (!IsHandleCreated || gal.IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                var (lista, error) = r.Result;
                gal.Controls.Clear();
                if (lista == null) { gal.Vacia(error); return; }
                foreach (var x in lista)
                {
                    gal.Agregar(new TarjetaFoto(x, x.Nombre, x.Que == "mia" ? "Mía" : x.Que == "regalo" ? "Regalo" : "Compartida", () => FotoWeb(x), new[]
                    {
                        "De " + x.Autor + " · " + x.Fecha,
                        x.Que == "regalo" || x.Descarga == "libre" ? "Gratis para ti" : x.Descarga == "bloqueada" ? "Bloqueada por ahora" : "Premium"
                    }));
                }
                if (lista.Count == 0)
                    gal.Vacia("Todavía no tienes nada en la web: guarda armas en el editor (Mis armas) o canjea un regalo con \"Tengo un código\".");
            }));
        });
    }

    DeLaWeb? DeLaWebElegida(Galeria gal)
    {
        if (gal.Elegida?.Dato is DeLaWeb x) return x;
        Pista("Toca primero una de la lista y vuelve a tocar el botón.", null);
        return null;
    }

    void AbrirTarjetaWeb(TarjetaFoto t)
    {
        var x = (DeLaWeb)t.Dato;
        InstalarDeLaWeb(new Protocolo.Pedido(x.U, x.Nombre, null));
    }

    void InstalarElegidaDeLaWeb(Galeria gal)
    {
        var x = DeLaWebElegida(gal);
        if (x != null) InstalarDeLaWeb(new Protocolo.Pedido(x.U, x.Nombre, null));
    }

    static bool UsaElAgarre(Mod m, HashSet<string> ids, AgarreArma a)
        => ids.Contains(m.Id) && m.Anim != "sin" && m.Agarre != null && m.Agarre.Any(x => x.Modelo == a.Modelo);

    void AgregarFiveMAMano(List<Instalacion> fms)
    {
        if (fms.Count == 0 ? ElegirAMano(true, null, null) : ElegirAMano(true, null, AgregarFiveM))
            Ir("rutas");
    }

    void DetectarFiveM()
    {
        string? c = DetectarSola(true);
        if (c != null) NoEncontramos(true, c);
        Ir("rutas");
    }

    void AgregarGtaAMano()
    {
        if (ElegirAMano(false, null, null)) Ir("rutas");
    }

    void DetectarGta()
    {
        string? c = DetectarSola(false);
        if (c != null) NoEncontramos(false, c);
        Ir("rutas");
    }

    Instalacion? InstalacionElegida(Lista l)
    {
        if (l.SelectedItems.Count > 0) return (Instalacion)l.SelectedItems[0].Tag!;
        Pista("Toca primero una instalación de la lista y vuelve a tocar el botón.", null);
        return null;
    }

    void CambiarComoInstala(Lista l)
    {
        var i = InstalacionElegida(l);
        if (i == null) return;
        if (i.EsFiveM) { Pista("Esto es para un GTA V: toca uno de la lista.", null); return; }
        if (Datos.Inv.Archivos.Any(x => x.Inst == i.Id))
        {
            if (Estilo.Preguntar(this, "Primero, restaurar", "Para cambiar cómo instala, primero hay que restaurar lo que la app puso en " + i.Nombre + " (tus mods siguen en la biblioteca).", "Restaurar " + i.Nombre, "Cancelar") == 0)
                Trabajar("Restaurando…", _ => Instalador.RestaurarInstalacion(i), () => Ir("rutas"));
            return;
        }
        if (i.Directo)
        {
            i.Directo = false;
            Datos.Guardar();
            Datos.Registrar(i.Nombre + ": vuelve a instalar en la carpeta mods.");
            Ir("rutas");
            return;
        }
        if (PreguntarDirecto(i) != 0) return;
        i.Directo = true;
        i.AceptoDirecto = DateTime.Now;
        Datos.Guardar();
        Datos.Registrar("Activaste \"Editar el juego directamente\" en " + i.Nombre + ".");
        Ir("rutas");
    }

    void ElegirGtaDelFiveM(Lista l)
    {
        var c = InstalacionElegida(l);
        if (c == null) return;
        if (!c.EsFiveM) { Pista("Esto es para un FiveM: toca uno de la lista.", null); return; }
        var gtas = Datos.Config.Instalaciones.Where(x => !x.EsFiveM).ToList();
        int e = Estilo.Preguntar(this, "¿Qué GTA V usa?", "La ropa y el equipo de " + c.Nombre + " se ponen en su GTA V (FiveM los toma de ahí). ¿Cuál es?", gtas.Select(x => x.Nombre).Append("Cancelar").ToArray());
        if (e >= 0 && e < gtas.Count)
        {
            c.Gta = gtas[e].Id;
            Datos.Guardar();
            Ir("rutas");
        }
    }

    void AgregarGtaMio()
    {
        AgregarMio("GTA V");
        Ir("rutas");
    }

    void RenombrarInstalacion(Lista l)
    {
        var c = InstalacionElegida(l);
        if (c == null) return;
        string? d = PedirTexto("Cambiar nombre", "Nombre nuevo:", c.Nombre);
        if (!string.IsNullOrWhiteSpace(d))
        {
            c.Nombre = d.Trim();
            Datos.Guardar();
            Ir("rutas");
        }
    }

    void QuitarInstalacion(Lista l)
    {
        var c = InstalacionElegida(l);
        if (c != null) QuitarDeLista(c);
    }

    void BuscarVersion(bool decirSiNada = false)
    {
        var reporta = Task.Run(() => { try { return Actualizador.Buscar(); } catch (Exception) { return null; } });
        _ = reporta.ContinueWith(r =>
        {
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                var n = r.Result;
                if (!Actualizador.EsNueva(n))
                {
                    if (decirSiNada) { if (n == null) Problema("No pude preguntarle a la web por una versión nueva: revisa tu internet.", () => BuscarVersion(true), null, "No se pudo"); else Pista($"Estás al día: tienes la versión {Actualizador.Actual}, la última."); }
                    return;
                }
                bool obligatoria = Actualizador.Obligatoria(n);
                if (AvisoVersion(n) != 0) { if (obligatoria) Application.Exit(); return; }
                string? nuevo = null;
                Trabajar("Bajando la versión nueva…", e => { nuevo = Actualizador.Bajar(n, Path.Combine(Datos.Carpeta, "actualizacion"), e); return null; }, () =>
                {
                    if (nuevo == null) return;
                    try
                    {
                        Actualizador.Reemplazar(Environment.ProcessPath!, nuevo);
                        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--actualizada") { UseShellExecute = false });
                        Application.Exit();
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        if (Estilo.Preguntar(this, "No pude actualizarla sola", $"No pude cambiar la app en su carpeta ({ex.Message}). La versión nueva quedó en {nuevo}: cierra esta y abre esa.", "Abrir esa carpeta", "Cerrar") == 0)
                            try { Process.Start("explorer.exe", $"/select,\"{nuevo}\""); } catch { }
                    }
                });
            }));
        });
    }
}
#endif
