/*
 * Collects what is known about one mod: descriptive fields, weapon-grip and vehicle-handling
 * lists, the files found, notes, and a private temporary folder. Copiar writes raw bytes into that
 * folder and returns each new path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CodeWalker.GameFiles;

namespace NorroVex
{
public class Analisis
{
	int contador;

	public string Nombre { get; set; }
	public bool Premium { get; set; }
	public string Hecho { get; set; }
	public byte[] Foto { get; set; }
	public string Web { get; set; }
	public string Version { get; set; }
	public List<AgarreArma> Agarre { get; set; }
	public List<ManejoVeh> Manejo { get; set; }

	public string Origen { get; set; } = "propio";
	public List<Archivo> Archivos { get; } = new List<Archivo>();
	public List<string> Notas { get; } = new List<string>();
	/// <summary>
	/// Takes the first eight hex digits of a fresh Guid; the folder itself is only created by the
	/// first Copiar.
	/// </summary>
	public string Tmp { get; } = Path.Combine(Datos.Carpeta, "tmp", Guid.NewGuid().ToString("N").Substring(0, 8));

	public string Copiar(string nombre, byte[] datos)
	{
		Directory.CreateDirectory(Tmp);
		string limpio = string.Concat(nombre.Split(Path.GetInvalidFileNameChars()));
		// The counter prefix keeps equal names apart: two calls with "a.ytd" give 0000_a.ytd, then
		// 0001_a.ytd.
		string ruta = Path.Combine(Tmp, $"{contador++:0000}_{limpio}");
		File.WriteAllBytes(ruta, datos);
		return ruta;
	}
}
}
