/*
 * Reads a tab-separated text listing, keeps the lines that contain "(hex)", and writes each line's
 * key and value as a pair of length-prefixed strings with BinaryWriter. The bytes are
 * Deflate-compressed and Base64-encoded, then printed as the source of a C# method that holds the
 * Base64 as string literals, decodes it back and rebuilds a key-to-value dictionary. Test performs
 * the same decoding in-process and prints one lookup. Main runs both on the same file, so the file
 * is read twice.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace GeneratoreDbOUI {

	/*
	 * Generatore di metodi:
	 * produce un metodo stampabile per l'aggiunta
	 * al pacchetto di tools del database OUI
	 */
	class Generatore {
		
		/// <summary>
		/// Path opened anew by generaDb on every call.
		/// </summary>
		private String nomeFile;
		private String descrizione;
		
		public Generatore(String nomeFile, String descrizione) {
			this.nomeFile = nomeFile;
			this.descrizione = descrizione;
		}
		
		public void stampaMetodo() {			
			int i = 0;
			String b64 = comprimi(generaDb());
			
			Console.WriteLine("public Dictionary<string, string> databaseOUI() {");
			Console.WriteLine("\n\t//{0}\n", descrizione);
			
			Console.WriteLine("\tbyte[] bufferDb;");
			Console.WriteLine("\tDictionary<string, string> d = new Dictionary<string, string>();");
			Console.WriteLine("\tStringBuilder sb = new StringBuilder();");
			while (i < b64.Length) {
				// Splits the Base64 into literals of at most 500 characters each: 1203 characters
				// give chunks of 500, 500 and 203.
				Console.WriteLine("\tsb.Append(\"{0}\");", b64.Substring(i, Math.Min(b64.Length - i, 500)));
				i += 500;
			}
			Console.WriteLine("\tusing (var cs = new MemoryStream(Convert.FromBase64String(sb.ToString()))) {");
			Console.WriteLine("\t\tusing (var us = new MemoryStream()) {");
			Console.WriteLine("\t\t\tusing (var ds = new DeflateStream(cs, CompressionMode.Decompress)) {");
			Console.WriteLine("\t\t\t\tds.CopyTo(us);");
			Console.WriteLine("\t\t\t\tus.Seek(0, SeekOrigin.Begin);");
			Console.WriteLine("\t\t\t\tbufferDb = us.ToArray();");
			Console.WriteLine("\t\t\t}");
			Console.WriteLine("\t\t}");
			Console.WriteLine("\t}");
			Console.WriteLine("\tusing (BinaryReader r = new BinaryReader(new MemoryStream(bufferDb))) {");
			// Pairs are read back in the order generaDb wrote them, key then value.
			Console.WriteLine("\t\twhile (r.PeekChar() != -1) {");
			Console.WriteLine("\t\t\tstring chiave = r.ReadString();");
			Console.WriteLine("\t\t\tstring valore = r.ReadString();");
			// The first pair seen for a key wins, and later duplicates are skipped.
			Console.WriteLine("\t\t\tif (!d.ContainsKey(chiave))");
			Console.WriteLine("\t\t\t\td[chiave] = valore;");
			Console.WriteLine("\t\t}");
			Console.WriteLine("\t}");
			Console.WriteLine("\treturn d;");
			Console.WriteLine("}");
		}
		
		private byte[] generaDb() {
			MemoryStream ms = new MemoryStream();
			using (StreamReader sr = new StreamReader(nomeFile)) {
				using (BinaryWriter w = new BinaryWriter(ms)) {
					String riga;
					while ((riga = sr.ReadLine()) != null) {
						if (riga.Length > 0 && riga.IndexOf("(hex)") >= 0) {
							String[] componenti = riga.Split('\t');
							// The key is the first 8 characters of the trimmed first column, the
							// same form as the "00-00-0F" lookup in Test, and the value is the
							// third column.
							String chiave = componenti[0].Trim().Substring(0, 8);
							String valore = componenti[2];

							w.Write(chiave);
							w.Write(valore);
						}
					}
				}
			}
			// MemoryStream.ToArray still returns the data after the writer has closed the stream.
			return ms.ToArray();
		}
		
		private String comprimi(byte[] buffer) {
			String risultato;
			using (MemoryStream us = new MemoryStream(buffer)) {
				us.Seek(0, SeekOrigin.Begin);
				using (MemoryStream cs = new MemoryStream()) {
					using (DeflateStream ds = new DeflateStream(cs, CompressionMode.Compress)) {
						us.CopyTo(ds);
					}
					// Read only after the DeflateStream is disposed, because disposing it flushes
					// the final compressed block.
					risultato = Convert.ToBase64String(cs.ToArray());
				}
			}
			return risultato;
		}
		
		public void Test() {
			String b64 = comprimi(generaDb());
			
			byte[] bufferDb;
			Dictionary<string, string> d = new Dictionary<string, string>();
			using (var cs = new MemoryStream(Convert.FromBase64String(b64))) {
				using (var us = new MemoryStream()) {
					using (var ds = new DeflateStream(cs, CompressionMode.Decompress)) {
						ds.CopyTo(us);
						us.Seek(0, SeekOrigin.Begin);
						bufferDb = us.ToArray();
					}
				}
			}
			using (BinaryReader r = new BinaryReader(new MemoryStream(bufferDb))) {
				while (r.PeekChar() != -1) {
					string chiave = r.ReadString();
					string valore = r.ReadString();
					if (!d.ContainsKey(chiave))
						d[chiave] = valore;
				}
			}
			Console.WriteLine(d["00-00-0F"]);
		}
		
	}
	
	
	/*
	 * programma principale del GeneratoreDbOUI
	 */
	class Program {
		private static void Main(string[] args) {
			Generatore g = new Generatore("oui.txt",
			                              "Aggiornato al: 16-01-2015   Fonte: http://www.ieee.org/netstorage/standards/oui.txt");
			g.stampaMetodo();
			g.Test();
		}
	}
}
