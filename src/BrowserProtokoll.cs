/*
 * Fixes the layout of the event records exchanged with the browser: each record is ten int slots
 * addressed by the offsets below, and its first slot holds a BrowserArt number.
 */
namespace Wellavik.UI.Hosts.Browser;

/// <summary>Gesichtsunabhängige Form einer JS-Art, eingefroren mit der Protokollfassung.</summary>
internal enum BrowserArt
{
	/// <summary>Jede Art außerhalb von 1 bis 30.</summary>
	Unbekannt = 0,
	ZeigerRunter = 1,
	ZeigerBewegt,
	ZeigerHoch,
	ZeigerAbbruch,
	ZeigerVerlassen,
	Rad,
	TasteRunter,
	TasteHoch,
	Text,
	KompositionBeginn,
	KompositionAenderung,
	KompositionEnde,
	Einfuegen,
	Groesse,
	Fokus,
	Unfokus,
	Darstellung,
	Barriere,
	BarriereAktion,
	BarriereFokus,
	Einzuege,
	Sichtbarkeit,
	Datei,
	DateienEnde,
	Gedruckt,
	Farbe,
	AblageDarueber,
	AblageVerlassen,
	AblageAbgelegt,
	/// <summary>
	/// The values run consecutively from 1, so Vollbild is 30.
	/// </summary>
	Vollbild,
}

internal static class BrowserProtokoll
{
	public const int Satzlaenge = 10;
	/// <summary>
	/// At Satzlaenge ten, a full batch of 512 records spans 5120 slots.
	/// </summary>
	public const int MaxSaetze = 512;
	public const int Art = 0, Zeit = 1, FirstValue = 2, SecondValue = 3, XPosition = 4, YPosition = 5, ThirdValue = 6, FourthValue = 7, Mod = 8, Druck = 9;
	/// <summary>
	/// The flags are distinct bits and combine by OR; for example, Umschalt with Strg gives 3.
	/// </summary>
	public const int Umschalt = 1, Strg = 2, Alt = 4, Meta = 8, Wiederholung = 16;
	public const int TypDateien = 1, TypText = 2, TypAdressen = 4;
}
