/*
 * Checks how BrowserBarriere turns a BarriereStand into text records for the page: one record per
 * line, fields split by tabs, each led by a letter such as W for the root and K for a node. The
 * helpers K and S build button nodes and dialog-rooted states, so a test can feed successive
 * states to Satz and assert which records come back, or null when nothing is to send. Nimm queues
 * announcement and focus events that Satz appends, and Grenze caps how many node records one call
 * returns. The last three tests check the static mappings Rolle, Bits and Klick from a node's
 * role, patterns and states.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Hosts.Barriere;
using M = Wellavik.UI.Hosts.Barriere.BarriereMuster;
using R = Wellavik.UI.Automation.AutomationRolle;

namespace Wellavik.UI.Hosts.Browser.Tests;

public class BrowserBarriereTests
{
    /// <summary>
    /// Builds a button node from an id, an optional name and the ids of its children.
    /// </summary>
    private static BarriereKnoten K(int id, string name = "", params int[] kinder) => new() { Id = id, Name = name, Kinder = kinder, Rolle = R.Button };

    /// <summary>
    /// Wraps the nodes in a state with the given version whose root is a dialog named D with the
    /// child ids in wurzel.
    /// </summary>
    private static BarriereStand S(long version, int[] wurzel, params BarriereKnoten[] knoten)
        => new(version, new() { Rolle = R.Dialog, Name = "D", Kinder = wurzel }, knoten);

    [Fact]
    public void Erster_Satz_traegt_Wurzel_und_Knoten_gleiche_Version_sendet_nichts()
    {
        var b = new BrowserBarriere();
        var satz = b.Satz(S(1, [1, 2], K(1, "OK"), K(2, "", 3), K(3)))!;
        // The root record carries the role name and the name of the root, here dialog and D.
        Assert.StartsWith("W\tdialog\tD\t\n", satz);
        // A K record holds the id, then the parent id (0 for a child of the root), a 0 field, the
        // role name and the name.
        Assert.Contains("K\t1\t0\t0\tbutton\tOK\t", satz);
        // Node 3 is listed as a child of node 2, so its parent field is 2.
        Assert.Contains("K\t3\t2\t0\t", satz);
        // A second call with the same version and identical nodes returns null.
        Assert.Null(b.Satz(S(1, [1, 2], K(1, "OK"), K(2, "", 3), K(3))));
    }

    [Fact]
    public void Gesendet_wird_nur_Geaendertes_Verschwundenes_entfernt_neue_Eltern_mit_Teilbaum()
    {
        var b = new BrowserBarriere();
        b.Satz(S(1, [1, 2], K(1), K(2, "", 3), K(3)));
        // Node 1 keeps its own fields and gains a child, yet sends no record; node 2 moves under
        // node 1, so it is resent along with its child node 3.
        var satz = b.Satz(S(2, [1], K(1, "", 2), K(2, "", 3), K(3)))!;
        Assert.DoesNotContain("K\t1\t", satz);
        Assert.Contains("K\t2\t1\t0\t", satz);
        Assert.Contains("K\t3\t2\t0\t", satz);
        // Node 3 is gone and node 1 is renamed, so the set opens with an E record and then the new
        // K record for node 1; the unchanged root sends no W record.
        satz = b.Satz(S(3, [1], K(1, "neu", 2), K(2)))!;
        Assert.StartsWith("E\t3\nK\t1\t0\t0\tbutton\tneu\t", satz);
        Assert.DoesNotContain("K\t2\t", satz);
        Assert.DoesNotContain("W\t", satz);
    }

    [Fact]
    public void Grenze_laesst_Rest_fuer_den_naechsten_Satz_Ansagen_folgen_den_ganzen_Knoten()
    {
        var b = new BrowserBarriere { Grenze = 1 };
        var stand = S(1, [1, 2, 3, 4], K(1), K(2), K(3), K(4));
        // With Grenze 1, each call returns a single node record, so the four nodes take four
        // calls.
        var teile = new[] { b.Satz(stand)!, b.Satz(stand)!, "", "" };
        b.Nimm([new(BarriereEreignisArt.Angesagt, 0, "Hi\tdu", AutomationLiveSetting.Assertive), new(BarriereEreignisArt.FokusVerlor, 7, null, 0)]);
        (teile[2], teile[3]) = (b.Satz(stand)!, b.Satz(stand)!);
        // Each part holds exactly one K line; [2..3] takes the single-digit id after "K\t", which
        // runs 1 to 4 in order.
        Assert.Equal(["1", "2", "3", "4"], teile.Select(t => Assert.Single(t.Split('\n'), z => z.StartsWith("K\t"))[2..3]));
        Assert.DoesNotContain("A\t", teile[2]);
        // The queued events wait until the last node has been sent: Assertive gives level 2 and
        // the focus event gives F with id 7.
        Assert.EndsWith("\nA\t2\tHi du\nF\t7\n", teile[3]);
        Assert.False(b.Rest);
        Assert.Null(b.Satz(stand));
        b.Nimm([new(BarriereEreignisArt.Angesagt, 0, "Da", AutomationLiveSetting.Polite)]);
        // With nothing left to send, only the new announcement comes back, with level 1 for
        // Polite.
        Assert.Equal("A\t1\tDa\n", b.Satz(stand));
    }

    [Fact]
    public void Vergiss_meldet_ob_die_Seite_etwas_hielt()
    {
        var b = new BrowserBarriere();
        // A fresh instance has sent nothing, so Vergiss returns false.
        Assert.False(b.Vergiss());
        b.Satz(S(1, []));
        Assert.True(b.Vergiss());
        Assert.False(b.Vergiss());
        // After Vergiss, the same state is sent in full again, starting with the root record.
        Assert.StartsWith("W\t", b.Satz(S(1, [])));
        b.Vergiss();
        // A root with default fields and one child still leaves something on the page.
        b.Satz(new BarriereStand(1, new() { Kinder = [1] }, [K(1)]));
        Assert.True(b.Vergiss());
    }

    [Fact]
    public void Rolle_unterscheidet_Umschalter_Meldung_Klappe_und_Dringlichkeit()
    {
        // A toggleable MenuItem, a Dialog with Meldung, a Klappbar DropDown and an Assertive
        // InfoToolTip each get a different role name from the same role without these.
        Assert.Equal(["menuitemcheckbox", "menuitem", "alertdialog", "dialog", "combobox", "group", "alert", "status", "toolbar", "menubar"], new BarriereKnoten[]
        {
            new() { Rolle = R.MenuItem, Muster = M.Umschaltbar }, new() { Rolle = R.MenuItem }, new() { Rolle = R.Dialog, Meldung = true },
            new() { Rolle = R.Dialog }, new() { Rolle = R.DropDown, Muster = M.Klappbar }, new() { Rolle = R.DropDown },
            new() { Rolle = R.InfoToolTip, Live = AutomationLiveSetting.Assertive }, new() { Rolle = R.InfoToolTip },
            new() { Rolle = R.Toolbar }, new() { Rolle = R.MenuBar },
        }.Select(BrowserBarriere.Rolle));
    }

    [Fact]
    public void Bits_folgen_Umschaltung_Klappe_und_Nurlesen()
    {
        const int U = BrowserBarriere.Umschalter, Kl = BrowserBarriere.Klappbar;
        // The checked state comes from Umschaltzustand when the node is toggleable and from
        // Zustand when it is not; NurLesen counts only with the Wert pattern.
        Assert.Equal([U | BrowserBarriere.Angekreuzt, U | BrowserBarriere.Gemischt, U, BrowserBarriere.Angekreuzt,
            Kl | BrowserBarriere.Aufgeklappt, 0, 0, BrowserBarriere.NurLesen, 0, Kl | BrowserBarriere.Dialogklappe], new BarriereKnoten[]
        {
            new() { Muster = M.Umschaltbar, Umschaltzustand = ToggleState.On },
            new() { Muster = M.Umschaltbar, Umschaltzustand = ToggleState.Indeterminate },
            new() { Muster = M.Umschaltbar, Zustand = AutomationZustand.Angekreuzt }, new() { Zustand = AutomationZustand.Angekreuzt },
            new() { Muster = M.Klappbar, Klappzustand = ExpandCollapseState.Expanded },
            new() { Muster = M.Klappbar, Klappzustand = ExpandCollapseState.LeafNode },
            new() { Rolle = R.Ribbon, Muster = M.Klappbar, Zustand = AutomationZustand.Aufpoppend },
            new() { Muster = M.Wert, WertNurLesen = true }, new() { WertNurLesen = true }, new() { Rolle = R.DropDown, Muster = M.Klappbar },
        }.Select(BrowserBarriere.Bits));
    }

    [Fact]
    public void Klick_waehlt_Aufrufen_vor_Umschalten_vor_Waehlen_vor_Klappen()
    {
        // Aufrufbar wins over every other pattern; Klappbar gives Klappen when expanded and
        // Ausklappen otherwise, but nothing for LeafNode or for a node with no pattern.
        Assert.Equal(new BarriereAktion?[] { BarriereAktion.Aufrufen, BarriereAktion.Umschalten, BarriereAktion.Wahlen,
            BarriereAktion.Klappen, BarriereAktion.Ausklappen, null, null }, new BarriereKnoten[]
        {
            new() { Muster = M.Aufrufbar | M.Umschaltbar | M.Gewaehlt | M.Klappbar }, new() { Muster = M.Umschaltbar | M.Gewaehlt },
            new() { Muster = M.Gewaehlt | M.Klappbar }, new() { Muster = M.Klappbar, Klappzustand = ExpandCollapseState.Expanded },
            new() { Muster = M.Klappbar }, new() { Muster = M.Klappbar, Klappzustand = ExpandCollapseState.LeafNode }, new(),
        }.Select(BrowserBarriere.Klick));
    }
}
