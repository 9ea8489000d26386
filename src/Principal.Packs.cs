/*
 * Handles the main window's actions on weapon skins, packs, the pack editor and installed mods.
 * Most actions first read a selection from a gallery or list. The selection helpers show a hint
 * and return null, so callers simply stop. The action then either edits the saved data and calls
 * Datos.Guardar, or hands longer work to Trabajar with a follow-up that navigates with Ir. Editor
 * actions read the marked row's (Mod, weapon root) tuple through Marcado and rebuild the rows with
 * LlenarLista from the pack's mod ids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NorroVex
{
    public partial class Principal : Ventana
    {
        // ===== Skins de armas =======================================================

        /// <summary>Pone en el arma lo que trae el mod; si trae varias armas y ninguna es esa, pregunta cuál.</summary>
        private void PonerSkin(Instalacion inst, MiSkin.Arma a, Analisis an, string nombre)
        {
            // MiSkin.ArmasDe gives the weapon roots found in the analysis. Three cases follow:
            // none found, several found without the target among them, or otherwise cual stays
            // null.
            List<string> armas = MiSkin.ArmasDe(an);
            string cual = null;
            if (armas.Count == 0)
            {
                // The analysis is cleaned up on every path that abandons it, here and when the
                // selector is cancelled. It is not cleaned on the path that passes it to Trabajar.
                Biblioteca.Limpiar(an);
                if (Estilo.Preguntar(this, "No es un arma", "No encontré un arma en lo que elegiste (su modelo .ydr o su textura .ytd). No se tocó nada.", "Elegir otra", "Cancelar") == 0)
                    BeginInvoke(() => CambiarArma(inst, a));
                return;
            }
            // With one weapon, or several where one matches a.Raiz, nothing is asked and
            // MiSkin.Cambiar receives a null choice.
            if (armas.Count > 1 && !armas.Contains(a.Raiz))
            {
                // Each root gets ".ydr" appended so the Selector can list it. The choice is
                // stripped back to the root below, e.g. "x" becomes "x.ydr" and then "x" again.
                List<Lugar> ops = armas.Select(x => new Lugar { Rpf = "@juego", Interna = x + ".ydr" }).ToList();
                using Selector s = new($"¿Cuál de las {armas.Count} armas pongo?", ops, null, null);
                if (s.ShowDialog(this) != DialogResult.OK)
                {
                    Biblioteca.Limpiar(an);
                    return;
                }
                cual = Path.GetFileNameWithoutExtension(s.Elegido.Interna);
            }
            Trabajar("Cambiando la " + a.Que + "…", e => MiSkin.Cambiar(inst, a.Raiz, an, cual, nombre, e), () => Ir("miskin"));
        }

        // ===== PACKS ================================================================

        /// <summary>El pack que está elegido en la galería: si no hay, avisa y no hace nada.</summary>
        private Pack PackElegido(Galeria gal)
        {
            // A null Elegida and data that is not a Pack both fall through to the hint.
            if (gal.Elegida?.Dato is Pack p)
                return p;

            Pista("Toca primero un pack y vuelve a tocar el botón.", null);
            return null;
        }

        private void CrearPack()
        {
            // NuevoPack may return something other than a Pack, for example on cancel. In that
            // case no editor opens and no navigation happens.
            if (NuevoPack() is Pack p)
            {
                EditarPack(p);
                Ir("packs");
            }
        }

        private void EditarPackElegido(Galeria gal)
        {
            if (PackElegido(gal) is Pack p)
            {
                EditarPack(p);
                Ir("packs");
            }
        }

        private void AbrirPack(TarjetaFoto x)
        {
            EditarPack((Pack)x.Dato);
            Ir("packs");
        }

        private void PonerPack(Galeria gal)
        {
            if (PackElegido(gal) is not Pack p)
                return;

            // The destination dialog gets a temporary Mod holding the pieces of every mod in the
            // pack, so one choice covers the whole pack.
            Eleccion destinos = ElegirDestinos("¿Dónde instalo \"" + p.Nombre + "\"?", new Mod { Piezas = ModsDelPack(p).SelectMany(m => m.Piezas).ToList() });
            if (destinos is null)
                return;

            // Only checked entries count, and each checked entry's Tag must be an Instalacion.
            List<Instalacion> insts = destinos.Insts.Where(c => c.Checked).Select(c => (Instalacion)c.Tag).ToList();
            // Every pack mod is installed into every chosen install, e.g. 2 mods × 3 installs = 6
            // Instalar calls. Empty results are dropped and the rest are joined with newlines.
            Trabajar("Instalando el pack…", e => string.Join("\n", ModsDelPack(p).SelectMany(m => insts.Select(i => Instalador.Instalar(m, i, true, e))).Where(r => r != "")), () => Ir("packs"));
        }

        private void QuitarPack(Galeria gal)
        {
            if (PackElegido(gal) is not Pack p)
                return;

            // RestaurarMod is called once per mod with no install argument, and its results are
            // joined as they come, empty ones included.
            Trabajar("Quitando…", _ => string.Join("\n", ModsDelPack(p).Select(m => Instalador.RestaurarMod(m))), () => Ir("packs"));
        }

        private void RenombrarPack(Galeria gal)
        {
            if (PackElegido(gal) is not Pack p)
                return;

            string nuevo = PedirTexto("Renombrar el pack", "¿Cómo se llama ahora?", p.Nombre);
            // A blank or cancelled answer leaves the name as it was. The stored name is trimmed.
            if (string.IsNullOrWhiteSpace(nuevo))
                return;

            p.Nombre = nuevo.Trim();
            Datos.Guardar();
            Ir("packs");
        }

        private void BorrarPack(Galeria gal)
        {
            if (PackElegido(gal) is not Pack p)
                return;

            // The pack counts as installed when any of its mod ids appears in Datos.Inv.Puestas.
            bool instalado = ModsDelPack(p).Any(m => Datos.Inv.Puestas.Any(x => x.Mod == m.Id));
            int esta = Estilo.Preguntar(this, "Borrar el pack", "¿Borro el pack \"" + p.Nombre + "\"? Sus mods siguen en Mis mods." + (instalado ? " También está instalado: ¿lo quito del juego?" : ""), instalado ? new[] { "Borrar y quitarlo del juego", "Borrar solo el pack", "Cancelar" } : new[] { "Borrar", "Cancelar" });
            // The cancel index moves with the number of buttons, so this check has to follow the
            // same instalado test that built the list.
            if (esta < 0 || esta == (instalado ? 2 : 1)) return;

            // Execution reaches here with esta 0 or 1. The pack is removed and saved before any
            // uninstall starts, so the uninstall runs independently of the saved list.
            Datos.Config.Packs.Remove(p);
            Datos.Guardar();
            // ModsDelPack(p) is still read after the pack left Config.Packs; it works from the removed
            // object p, not from the saved list.
            if (instalado && esta == 0)
                Trabajar("Quitando el pack del juego…", _ => string.Join("\n", ModsDelPack(p).Select(m => Instalador.RestaurarMod(m))), () => Ir("packs"));
            else
                Ir("packs");
        }

        private void ExportarPack(Galeria gal)
        {
            if (PackElegido(gal) is not Pack p)
                return;

            // The suggested file name is the pack name plus ".zip".
            SaveFileDialog d = new SaveFileDialog { FileName = p.Nombre + ".zip", Filter = "Pack (*.zip)|*.zip" };
            try
            {
                if (d.ShowDialog(this) != DialogResult.OK)
                    return;
                // An existing file at the chosen path is deleted on the UI thread before the
                // export work starts.
                if (File.Exists(d.FileName)) File.Delete(d.FileName);
                Trabajar("Exportando…", _ => Biblioteca.Exportar(p, d.FileName), null);
            }
            finally
            {
                d.Dispose();
            }
        }

        // ===== Editor del pack ======================================================

        /// <summary>Estira la ayuda del editor al ancho de la tabla.</summary>
        private static void AjustarAyuda(Label ay, TableLayoutPanel t)
        {
            // The wrap width is the table's client width minus its horizontal padding and Px(10),
            // never below Px(300). A height of 0 leaves the height free, so the label grows
            // downward as it wraps.
            ay.MaximumSize = new Size(Math.Max(Tema.Px(300), t.ClientSize.Width - t.Padding.Horizontal - Tema.Px(10)), 0);
        }

        /// <summary>Una fila por cada arma de cada mod del pack.</summary>
        private static void LlenarLista(Lista lista, Pack p)
        {
            lista.BeginUpdate();
            lista.Items.Clear();
            // Ids that Datos.ModPorId cannot resolve are skipped, so they stay in p.Mods but show
            // no row.
            foreach (Mod m in p.Mods.Select(Datos.ModPorId).Where(m => m != null))
                foreach (var gr in m.Piezas.GroupBy(z => Grupos.Raiz(z.Nombre)))
                {
                    // The pieces of one root are wrapped as Archivo objects so that Grupos.Que can
                    // describe the group.
                    List<Archivo> gen = gr.Select(z => new Archivo { Nombre = z.Nombre, Destino = z }).ToList();
                    // The columns are a description with the file count, the kind, and the mod
                    // name; 1 file reads "1 archivo" and 3 read "3 archivos". The Tag tuple is
                    // what Marcado reads back.
                    lista.Items.Add(new ListViewItem(new[] { Grupos.Que(gen) + " — " + gen.Count + " archivo" + (gen.Count > 1 ? "s" : ""), Grupos.Que(gen), m.Nombre }) { Tag = (m, gr.Key) });
                }
            lista.EndUpdate();
            // Lista.Llenar runs after EndUpdate, once all rows exist.
            lista.Llenar();
        }

        /// <summary>Suma al pack mods que ya tienes, y los instala si el pack está puesto.</summary>
        private void AgregarAlPack(Pack p, Lista lista, Ventana f)
        {
            // Only mods not yet in the pack are offered. When none remain, a hint is shown instead
            // of an empty dialog.
            List<Mod> que = Datos.Mods().Where(m => !p.Mods.Contains(m.Id)).ToList();
            if (que.Count == 0)
            {
                Pista("Ya están todos tus mods en este pack: para sumar uno nuevo, toca «Agregar desde archivos…».", f);
                return;
            }
            using Ventana r = new("Agregar al pack", false, 40) { StartPosition = FormStartPosition.CenterParent, Size = new Size(620, 560) };
            FlowLayoutPanel cajita = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24, 16, 24, 8), BackColor = Tema.Fondo };
            List<Casilla> cs = que.Select(Elegible).ToList();
            cajita.Controls.AddRange(cs.ToArray());
            Boton agregar = new("Agregar", true) { Dock = DockStyle.Bottom };
            // listo becomes true only through the Agregar button. Closing the window any other way
            // discards the checks.
            bool listo = false;
            agregar.Click += (a, b) => { listo = true; r.Close(); };
            r.Cuerpo.Controls.Add(cajita);
            r.Cuerpo.Controls.Add(agregar);
            r.ShowDialog(f);
            if (!listo) return;
            foreach (Casilla c in cs.Where(c => c.Checked))
            {
                // Each checked mod is added and installed if the pack is in place. A single
                // Guardar runs after the loop.
                p.Mods.Add(((Mod)c.Tag).Id);
                InstalarSiPuesto(f, p, (Mod)c.Tag);
            }
            Datos.Guardar();
            LlenarLista(lista, p);
        }

        /// <summary>La fila marcada: su mod y su arma.</summary>
        private static (Mod m, string raiz)? Marcado(Lista lista)
        {
            // The result is null when nothing is selected or the Tag is not the tuple. With
            // several rows selected, the first one is used.
            return lista.SelectedItems.Count > 0 && lista.SelectedItems[0].Tag is ValueTuple<Mod, string> sel ? sel : null;
        }

        /// <summary>Cambia a qué arma del juego reemplaza la fila marcada.</summary>
        private void CambiarEnMod(Pack p, Lista lista, Ventana f)
        {
            if (Marcado(lista) is not (Mod m, string raiz))
            {
                Pista("Toca primero una fila y vuelve a tocar el botón.", f);
                return;
            }
            List<Lugar> ops = Grupos.Opciones(raiz);
            // Clothing is detected by testing the root with a ".ydd" extension. Clothing roots and
            // roots with no replacement options are refused with a hint.
            if (Grupos.EsRopa(raiz + ".ydd") || ops.Count == 0)
            {
                Pista("La ropa se cambia al importarla («Instalar un mod» › «Mira qué reemplaza»).", f);
                return;
            }
            using Selector s = new(Grupos.Que(m.Piezas.Where(z => Grupos.Raiz(z.Nombre) == raiz).Select(z => new Archivo { Nombre = z.Nombre, Destino = z })), ops, q => ops.Where(l => l.Que.Contains(q, StringComparison.OrdinalIgnoreCase) || l.Interna.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList(), FotoDelJuego);
            if (s.ShowDialog(f) != DialogResult.OK)
                return;
            // Confirmation is asked only when the mod is currently installed. Otherwise the change
            // is applied directly.
            if (Datos.Inv.Puestas.Any(x => x.Mod == m.Id) && Estilo.Preguntar(f, "Cambiar en el juego", "Se va a cambiar 1 arma en el juego: " + Grupos.Que(m.Piezas.Where(z => Grupos.Raiz(z.Nombre) == raiz).Select(z => new Archivo { Nombre = z.Nombre, Destino = z })) + " → " + s.Elegido.Que + ". Lo demás queda igual.", "Cambiar", "Cancelar") != 0)
                return;
            try
            {
                // The chosen location's file name without extension becomes the new root. An Aviso
                // from here skips the refresh and is shown as a problem.
                string hecho = Biblioteca.CambiarEnMod(m, raiz, Path.GetFileNameWithoutExtension(s.Elegido.Interna));
                LlenarLista(lista, p);
                Estado(hecho);
            }
            catch (Aviso ex) { Problema(ex.Message, null, f, "No se pudo"); }
        }

        /// <summary>Le saca SOLO esa arma al mod, y le explica qué pasó.</summary>
        private void QuitarDelMod(Pack p, Lista lista, Ventana f)
        {
            if (Marcado(lista) is not (Mod m, string raiz))
            {
                Pista("Toca primero una fila y vuelve a tocar el botón.", f);
                return;
            }
            if (Estilo.Preguntar(f, "Quitar", "¿Saco esta del mod \"" + m.Nombre + "\"? Si está instalada, también sale del juego (vuelve lo de antes). Lo demás queda igual.", "Quitar", "Cancelar") != 0)
                return;
            // The list is refreshed only when QuitarDeMod returns without throwing.
            try { Estado(Biblioteca.QuitarDeMod(m, raiz)); LlenarLista(lista, p); }
            catch (Aviso ex) { Problema(ex.Message, null, f, "No se pudo"); }
        }

        /// <summary>Saca el mod del pack y, si sigue instalado, pregunta si lo quita también del juego.</summary>
        private void SacarDelPack(Pack p, Lista lista, Ventana f)
        {
            if (Marcado(lista) is not (Mod m, _)) return;
            // The id leaves the pack and is saved before the question. Answering "Dejarlo" keeps
            // the mod installed but outside the pack.
            p.Mods.Remove(m.Id);
            Datos.Guardar();
            LlenarLista(lista, p);
            if (Datos.Inv.Puestas.Any(x => x.Mod == m.Id) && Estilo.Preguntar(f, "Sacar del pack", "\"" + m.Nombre + "\" sigue instalado. ¿Lo quito también del juego?", "Quitarlo del juego", "Dejarlo") == 0)
                Estado(Instalador.RestaurarMod(m));
        }

        private void MoverMod(Pack p, Lista lista, Ventana f)
        {
            if (Marcado(lista) is not (Mod m, _)) return;
            // Reference comparison excludes only this pack object, even if another pack has the
            // same name.
            List<Pack> otros = Datos.Config.Packs.Where(x => !ReferenceEquals(x, p)).ToList();
            if (otros.Count == 0) { Pista("No tienes otro pack: crea uno en «Mis packs» › «Pack nuevo».", f); return; }
            int esa = Estilo.Preguntar(f, "Mover a otro pack", "¿A qué pack muevo \"" + m.Nombre + "\"?", otros.Select(x => x.Nombre).Append("Cancelar").ToArray());
            // The buttons are the other packs' names followed by Cancelar. With two other packs, 0
            // and 1 pick a pack, while 2 or a negative result cancel.
            if (esa < 0 || esa >= otros.Count)
                return;
            p.Mods.Remove(m.Id);
            // The id is added to the target only if missing, so the target never gets a duplicate.
            if (!otros[esa].Mods.Contains(m.Id)) otros[esa].Mods.Add(m.Id);
            Datos.Guardar();
            LlenarLista(lista, p);
        }

        /// <summary>Importa un mod desde archivos directo al pack.</summary>
        private void ImportarAlPack(Pack p, Lista lista, Ventana f)
        {
            using OpenFileDialog d = new OpenFileDialog { Multiselect = true, Title = "Elige tu mod", Filter = "Mods (*.zip;*.rpf;*.oiv;*.rar;*.7z;*.ydr;*.ytd;*.yft;*.ydd)|*.zip;*.rpf;*.oiv;*.rar;*.7z;*.ydr;*.ytd;*.yft;*.ydd|Todos|*.*" };
            if (d.ShowDialog(f) != DialogResult.OK)
                return;

            try
            {
                // This is the main window's cursor, even though the dialogs belong to f. The
                // finally block restores it on every exit.
                Cursor = Cursors.WaitCursor;
                Analisis an = Biblioteca.Analizar(d.FileNames, null);
                // A non-null Hecho message means the analysis finished on its own. The message is
                // shown and nothing is added to the pack.
                if (an.Hecho != null)
                {
                    Estilo.Preguntar(f, "Listo", an.Hecho, "Seguir");
                    return;
                }
                // If any file has no destination, the import has to go through the install screen.
                if (an.Archivos.Any(x => x.Destino == null))
                {
                    if (Estilo.Preguntar(f, "Falta elegir", "La app no sabe qué reemplazan algunos archivos. Ábrelo en «Instalar un mod»: ahí eliges qué es y después lo agregas al pack.", "Abrirlo en «Instalar un mod»", "Cancelar") == 0)
                    {
                        // The analysis is handed over instead of cleaned. The editor closes, and
                        // navigation is deferred with BeginInvoke until after that close.
                        Actual = an;
                        RecienGuardado = null;
                        f.Close();
                        BeginInvoke(() => Ir("instalar"));
                    }
                    else Biblioteca.Limpiar(an);
                    return;
                }
                // The mod is stored under the analysis name, then added, saved, listed, and
                // installed if the pack is in place.
                Mod m = Biblioteca.Guardar(an, an.Nombre);
                p.Mods.Add(m.Id);
                Datos.Guardar();
                LlenarLista(lista, p);
                InstalarSiPuesto(f, p, m);
            }
            catch (Aviso ex)
            {
                Problema(ex.Message, null, f, "No se pudo");
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        // ===== Instalado ============================================================

        /// <summary>Lo puesto que está elegido en la galería: si no hay, avisa y no hace nada.</summary>
        private Puesta PuestaElegida(Galeria gal)
        {
            if (gal.Elegida?.Dato is Puesta x)
                return x;

            Pista("Toca primero un mod y vuelve a tocar el botón.", null);
            return null;
        }

        private void QuitarPuesta(Galeria gal)
        {
            Puesta x = PuestaElegida(gal);
            if (x == null)
                return;

            // If the library no longer has the mod, a minimal Mod is built from the id and name
            // kept in the Puesta. The restore then targets only the install recorded in that
            // Puesta.
            Mod m = Datos.ModPorId(x.Mod) ?? new Mod { Id = x.Mod, Nombre = x.ModNombre };
            Trabajar("Quitando…", _ => Instalador.RestaurarMod(m, Datos.Inst(x.Inst)), () => Ir("instalado"));
        }
    }
}
