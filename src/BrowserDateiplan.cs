/*
 * Turns the file types into one text line each, with the name, the valid media types and the
 * extensions as tab-separated fields, and builds the suggested name for saving.
 */
using System.Text;
using System.Text.RegularExpressions;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts;

namespace Wellavik.UI.Hosts.Browser;

internal static partial class BrowserDateiplan
{
	// Ein Medientyp der Form typ/untertyp.
	[GeneratedRegex(@"^[A-Za-z0-9!#$&^_.+-]{1,127}/[A-Za-z0-9!#$&^_.+*-]{1,127}$")]
	private static partial Regex MimeRegel();

	// Ein Typ mit '*.*' steht als '*' für alle Dateien.
	public static string Typen(IReadOnlyList<Dateityp> typen)
	{
		var z = new StringBuilder();
		foreach (var t in typen)
		{
			if (z.Length > 0) z.Append('\n');
			// Any pattern containing "*.*" turns the whole entry into a lone '*' line, with no
			// name or other fields.
			if (t.Muster.Contains("*.*")) { z.Append('*'); continue; }
			z.Append(t.Name.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ')).Append('\t');
			// Erst die gültigen Medientypen, dann die Endungen — je durch
			// Leerzeichen getrennt.
			var erster = true;
			// A null list counts as empty, and media types that fail the rule are dropped without
			// notice.
			foreach (var zugabe in t.MimeTypen ?? [])
				if (MimeRegel().IsMatch(zugabe)) { if (!erster) z.Append(' '); z.Append(zugabe); erster = false; }
			z.Append('\t');
			erster = true;
			foreach (var e in t.Endungen) { if (!erster) z.Append(' '); z.Append('.').Append(e); erster = false; }
		}
		return z.ToString();
	}

	public static string Vorschlag(DateiSpeichernOptionen o)
	{
		var v = o.Vorschlag.Length > 0 ? o.Vorschlag : "unbenannt";
		// "bericht" with "pdf" gives "bericht.pdf", while "bericht.txt" stays unchanged.
		return o.Standardendung.Length > 0 && !Path.HasExtension(v) ? v + "." + o.Standardendung : v;
	}
}
