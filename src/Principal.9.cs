#if WINDOWS
using sd = System.Drawing;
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
using sw = System.Windows.Forms;

namespace NorroVex;

public partial class Principal : Ventana
{
    Control EntraYActualiza(Yo y)
    {
        bool enlaces = Protocolo.Estado();
        string? exe = Estilo.RutaExe();

        void ropa(object? a, EventArgs b)
        {
            string v = (string)((RadioButton)a!).Tag!, txt = ((RadioButton)a!).Text;
            if (v == y.RopaDestino) return;
            Trabajar("Guardando…", _ => { cuenta.CambiarRopa(v); Datos.Registrar("La ropa va ahora: " + txt + "."); return null; }, () => Ir("cuenta"));
        }

        var pila = new sw.FlowLayoutPanel { Dock = sw.DockStyle.Top, AutoSize = true, AutoSizeMode = sw.AutoSizeMode.GrowAndShrink, FlowDirection = sw.FlowDirection.TopDown, WrapContents = false, BackColor = Estilo.Fondo, Padding = new sw.Padding(10), Width = 640 };
        var tarjeta = new sw.Panel { Width = 600, Height = 68, BackColor = System.Drawing.Color.White };
        tarjeta.Paint += (_, p) =>
        {
            p.Graphics.DrawRectangle(Estilo.Borde, 0, 0, tarjeta.Width - 1, tarjeta.Height - 1);
            p.Graphics.DrawString(y.Nombre, Estilo.Fuente, new System.Drawing.SolidBrush(Estilo.Texto), 14, 24);
            var w = p.Graphics.MeasureString(y.Nombre, Estilo.Fuente).Width;
            p.Graphics.DrawString("en tu cuenta de norrovex:", Estilo.FuenteP, new System.Drawing.SolidBrush(Estilo.Gris), 18 + w, 24);
        };
        pila.Controls.Add(Maquetar.Hueco(6));
        pila.Controls.Add(tarjeta);
        var fila = new sw.FlowLayoutPanel { Width = 600, Height = 32, WrapContents = false, BackColor = System.Drawing.Color.Transparent, Margin = new sw.Padding(0) };
        fila.Controls.Add(Estilo.Lueguito("Ver mi cuenta", (_, _) => EntrarConDiscord(null), 170, 28, false));
        fila.Controls.Add(Estilo.Lueguito("Tengo un código", (_, _) => TengoCodigo(), 160, 28, false));
        fila.Controls.Add(Estilo.Lueguito("Ver si hay algo nuevo en mi cuenta", (_, _) => RevisarCuenta(), 280, 28, false));
        pila.Controls.Add(fila);
        pila.Controls.Add(Maquetar.Hueco(2));
        pila.Controls.Add(Estilo.Lueguito("Salir de mi cuenta en esta PC", (_, _) =>
        {
            if (Estilo.Preguntar(this, "Salir", "La app se desconecta de tu cuenta en esta PC (la web revoca su acceso). Lo que instalaste queda como está.", "Salir", "Cancelar") != 0) return;
            Trabajar("Saliendo…", _ => { cuenta.Salir(); return null; }, () => { Barra.Invalidate(); Ir("cuenta"); });
        }, 224, 30, false));
        pila.Controls.Add(Estilo.Texto((y.Cuenta == "discord" ? "Inició con tu cuenta de Discord." : "Inició con su cuenta.") + " Bajo el aire, sus ropas y opiniones.", 580, 18, System.Drawing.Color.Gray, true));
        pila.Controls.Add(Maquetar.Hueco(2));
        pila.Controls.Add(Estilo.Texto("Cada tres días la app le pregunta a la web si hay algo nuevo. Si trae algo gratis, lo guarda sola; si trae algo premium, se asoma para preguntarte y no. Tocas aquí para ver esa revisión en vivo.", 580, 26, System.Drawing.Color.Gray, false));
        pila.Controls.Add(Maquetar.Hueco(8));

        pila.Controls.Add(Estilo.Subtitulo("Ropa del juego", 600));
        var f1 = new sw.FlowLayoutPanel { Width = 600, Height = 30, WrapContents = false, BackColor = System.Drawing.Color.Transparent, Margin = new sw.Padding(0) };
        Estilo.Radio(f1, y.RopaDestino == "mp_m_freemode_01", "Cuerpo masculino", "mp_m_freemode_01", ropa);
        Estilo.Radio(f1, y.RopaDestino == "mp_f_freemode_01", "Cuerpo femenino", "mp_f_freemode_01", ropa);
        pila.Controls.Add(f1);
        pila.Controls.Add(Estilo.Texto("Tus ropas van al cuerpo de arriba (máximo una, para que no choquen). Al cambiar el cuerpo te avisa antes que se va la que uses.", 580, 18, System.Drawing.Color.Gray, true));
        pila.Controls.Add(Maquetar.Hueco(4));

        pila.Controls.Add(Estilo.Subtitulo("Conectarse al GTA V desde la web", 600));
        var fL = new sw.FlowLayoutPanel { Width = 600, Height = 36, WrapContents = false, BackColor = System.Drawing.Color.Transparent, Margin = new sw.Padding(0) };
        fL.Controls.Add(Estilo.Lueguito(enlaces ? "Quitar el enlace" : "Conectar la web con la app", (_, _) =>
        {
            if (enlaces) { Protocolo.Quitar(); Datos.Config.Protocolo = false; Datos.Registrar("Quitaste los enlaces norrovex:// de la app."); }
            else if (PreguntarProtocolo(this) == 0)
            {
                if (exe != null) { Protocolo.Registrar(exe); Datos.Config.Protocolo = true; Datos.Registrar("Activaste los enlaces norrovex:// (\"Instalar con la app\")."); }
            }
            Datos.Guardar(); Ir("cuenta");
        }, 300, 30, enlaces));
        pila.Controls.Add(fL);
        pila.Controls.Add(Estilo.Texto(enlaces
            ? "Los enlaces norrovex:// apuntan a esta carpeta. La web ya les ofrece \"Instalar con la app\"."
            : "Así, cuando un mod esté bien terminado, arriba de él sale un botón para mandarlo directo a tus GTA V. Nadie instala por fuerza: a ti te pregunta.", 580, 30, System.Drawing.Color.Gray, false));

        pila.Controls.Add(Estilo.Hueco(6));
        pila.Controls.Add(Estilo.Subtitulo("Versión de la app", 600));
        var t = Estilo.Texto("", 600, 20, System.Drawing.Color.Gray, false); t.Name = "txtVersion"; t.Text = "La versión que tienes es la " + Actualizador.Actual + ".";
        pila.Controls.Add(t);
        pila.Controls.Add(Estilo.Lueguito("Buscar si hay versión nueva", (_, _) => BuscarVersion(true), 240, 30, false));
        pila.Controls.Add(Estilo.Lueguito("Reportar un fallo a la web", (_, _) => ReportarFallo(), 240, 30, false));
        pila.Controls.Add(Estilo.Texto("La app revisa sola cada tres días; está versión sale en cada reporte de fallo y en la página de la app.", 600, 30, System.Drawing.Color.Gray, false));
        return pila;
    }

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

    void AgregarGtaAMano(List<Instalacion> fms)
    {
        if (fms.Count == 0 ? ElegirAMano(true, null, null) : ElegirAMano(true, null, AgregarFiveM))
            Ir("rutas");
    }

    void DetectarGta()
    {
        string? c = DetectarSola(true);
        if (c != null) NoEncontramos(true, c);
        Ir("rutas");
    }

    void AgregarFiveMAMano()
    {
        if (ElegirAMano(false, null, null)) Ir("rutas");
    }

    void DetectarFiveM()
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
                string? foto = null;
                Trabajar("Bajando la versión nueva…", e => { foto = Actualizador.Bajar(n, Path.Combine(Datos.Carpeta, "actualizacion"), e); return null; }, () =>
                {
                    if (foto == null) return;
                    try
                    {
                        Actualizador.Reemplazar(Environment.ProcessPath!, foto);
                        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--actualizada") { UseShellExecute = false });
                        Application.Exit();
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        if (Estilo.Preguntar(this, "No pude actualizarla sola", $"No pude cambiar la app en su carpeta ({ex.Message}). La versión nueva quedó en {foto}: cierra esta y abre esa.", "Abrir esa carpeta", "Cerrar") == 0)
                            try { Process.Start("explorer.exe", $"/select,\"{foto}\""); } catch { }
                    }
                });
            }));
        });
    }
}
#endif
