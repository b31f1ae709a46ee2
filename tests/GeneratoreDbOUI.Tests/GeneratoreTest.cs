/*
 * Tests a generator that reads oui.txt and prints the source of a C# method that rebuilds the
 * prefix-to-vendor table. Esegui writes the input into a fresh temporary folder, makes it the
 * current directory and captures Console.Out while the generator runs. Compila then compiles the
 * printed method with Roslyn, loads it and calls it to compare the returned dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace GeneratoreDbOUI {

	/*
	 * Test del GeneratoreDbOUI: cambiano la cartella corrente e Console.Out,
	 * per questo stanno in una sola classe
	 */
	public class GeneratoreTest {
		
		/// <summary>
		/// Header lines that come before the first entry, matching the layout of the registry file.
		/// </summary>
		private const String Intestazione = "OUI/MA-L\t\tOrganization\ncompany_id\t\tOrganization\n\t\tAddress\n\n";
		
		/// <summary>
		/// Builds one entry: a dashed hex line, a base-16 line with the dashes removed (for example
		/// "00-22-72" becomes "002272"), two address lines and a blank line.
		/// </summary>
		private static String Voce(String prefisso, String fornitore) {
			return prefisso + "   (hex)\t\t" + fornitore + "\n" + prefisso.Replace("-", "") + "     (base 16)\t\t" + fornitore + "\n\t\t\t\tVia Roma 1\n\t\t\t\tIT\n\n";
		}
		
		// Scrive oui.txt in una cartella temporanea e vi esegue l'azione, restituendo quanto stampato
		private static String Esegui(String testo, Action azione) {
			String cartella = Directory.CreateTempSubdirectory().FullName;
			File.WriteAllText(Path.Combine(cartella, "oui.txt"), testo);
			String prima = Directory.GetCurrentDirectory();
			TextWriter console = Console.Out;
			StringWriter uscita = new StringWriter();
			Directory.SetCurrentDirectory(cartella);
			Console.SetOut(uscita);
			// The finally block restores the console and the folder even when the action throws,
			// so one failing test leaves no changed global state for the others.
			try {
				azione();
			} finally {
				Console.SetOut(console);
				Directory.SetCurrentDirectory(prima);
			}
			return uscita.ToString();
		}
		
		// Compila il metodo stampato dentro una classe con gli using del README e lo chiama
		private static Dictionary<string, string> Compila(String metodo) {
			String sorgente = "using System; using System.Collections.Generic; using System.Text; using System.IO; using System.IO.Compression;\npublic class Db {\n" + metodo + "\n}";
			// Every trusted platform assembly is referenced so that the generated code can resolve
			// System and System.IO.Compression types.
			var riferimenti = ((String)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Select(p => MetadataReference.CreateFromFile(p));
			var compilazione = CSharpCompilation.Create("Db", new[] { CSharpSyntaxTree.ParseText(sorgente) }, riferimenti, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
			MemoryStream ms = new MemoryStream();
			var esito = compilazione.Emit(ms);
			// On failure the assertion message lists the compiler diagnostics.
			Assert.True(esito.Success, String.Join("\n", esito.Diagnostics));
			Type tipo = Assembly.Load(ms.ToArray()).GetType("Db");
			return (Dictionary<string, string>)tipo.GetMethod("databaseOUI").Invoke(Activator.CreateInstance(tipo), null);
		}
		
		[Fact]
		public void AvvioStampaMetodoEVerifica() {
			String uscita = Esegui(Intestazione + Voce("00-22-72", "American Micro-Fuel Device Corp.") + Voce("00-00-0F", "NEXT, INC."),
			                       () => typeof(Generatore).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
			// The last printed line is the vendor for 00-00-0F, and every earlier line belongs to
			// the printed method.
			String[] righe = uscita.TrimEnd().Split(Environment.NewLine);
			String metodo = String.Join("\n", righe[..^1]);
			
			Assert.Equal("NEXT, INC.", righe[^1]);
			Assert.Contains("//Aggiornato al: 16-01-2015", metodo);
			Assert.Equal(new Dictionary<string, string> { ["00-22-72"] = "American Micro-Fuel Device Corp.", ["00-00-0F"] = "NEXT, INC." }, Compila(metodo));
		}
		
		[Fact]
		public void RegoleDeiDati() {
			Dictionary<string, string> attese = new Dictionary<string, string> { ["00-00-0F"] = "NEXT, INC." };
			// The second entry for 00-00-0F must be ignored, because the expected value keeps the
			// first vendor.
			StringBuilder testo = new StringBuilder(Intestazione + Voce("00-00-0F", "NEXT, INC.") + Voce("00-00-0F", "Altro"));
			// Adds 512 prefixes: 0x100 gives "000100", then "00-01-00", with vendor "Fornitore
			// 2027264".
			for (int i = 0x100; i < 0x300; i++) {
				String prefisso = i.ToString("X6").Insert(4, "-").Insert(2, "-");
				attese[prefisso] = "Fornitore " + i * 7919;
				testo.Append(Voce(prefisso, attese[prefisso]));
			}
			String metodo = Esegui(testo.ToString(), () => new Generatore("oui.txt", "prova").stampaMetodo());
			// Measures each string literal passed to sb.Append; the data must be split into
			// several chunks of 1 to 500 characters.
			var pezzi = Regex.Matches(metodo, "sb\\.Append\\(\"(.*)\"\\);").Select(m => m.Groups[1].Value.Length).ToList();
			
			Assert.True(pezzi.Count > 1);
			Assert.All(pezzi, n => Assert.InRange(n, 1, 500));
			Assert.Equal(attese, Compila(metodo));
		}
		
		[Fact]
		public void VerificaSenza00000FLancia() {
			// Without a 00-00-0F entry, Test is expected to throw KeyNotFoundException.
			Assert.Throws<KeyNotFoundException>(() => Esegui(Intestazione + Voce("00-22-72", "IGT"), () => new Generatore("oui.txt", "prova").Test()));
		}
		
	}
}
