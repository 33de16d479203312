/*
 * Checks how Leinwandplan turns dirty rectangles into the rectangle list and packed pixel buffer
 * used for drawing, and how InRgba converts premultiplied pixels.
 */
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Browser.Tests;

public class LeinwandplanTests
{
    [Fact]
    public void Rechtecke_werden_auf_die_Flaeche_beschnitten()
    {
        var plan = new Leinwandplan();
        // On a 4 by 4 surface, (-1,-1,2,2) clips to (0,0,1,1) and (3,3,5,5) clips to (3,3,1,1),
        // while (10,10,2,2) lies outside and is dropped, leaving 2.
        Assert.Equal(2, plan.Plane([new(-1, -1, 2, 2), new(3, 3, 5, 5), new(10, 10, 2, 2)], new PixelFlaeche(4, 4)));
        Assert.Equal([0, 0, 1, 1, 3, 3, 1, 1], plan.Rechtecke.ToArray());
        // Two one-pixel rectangles at 4 bytes each give 8 bytes, so pixels are packed per
        // rectangle.
        Assert.Equal(8, plan.Pixel.Length);
    }

    [Fact]
    public void Mehr_als_32_Rechtecke_oder_mehr_Pixel_als_die_Flaeche_verschmelzen_zum_Umriss()
    {
        var plan = new Leinwandplan();
        var flaeche = new PixelFlaeche(10, 8);
        flaeche.Pixel[2 * 10 + 3] = 0xFF010203;
        // 33 single pixels laid out in rows of 8, with the last one alone in row 4.
        var punkte = Enumerable.Range(0, 33).Select(i => new PixelRechteck(i % 8, i / 8, 1, 1)).ToArray();
        Assert.Equal(32, plan.Plane(punkte[..32], flaeche));
        // The 33rd pixel forces one bounding box 8 wide and 5 high, and pixel (3, 2) is then found
        // at row 2, column 3 of that box as RGBA 1, 2, 3, 255.
        Assert.Equal(1, plan.Plane(punkte, flaeche));
        Assert.Equal([0, 0, 8, 5], plan.Rechtecke.ToArray());
        Assert.Equal([1, 2, 3, 255], plan.Pixel.Slice((2 * 8 + 3) * 4, 4).ToArray());
        // Two 3 by 3 rectangles cover 18 pixels, more than the 16 of the surface, so they merge
        // into the whole 4 by 4.
        Assert.Equal(1, plan.Plane([new(0, 0, 3, 3), new(1, 1, 3, 3)], new PixelFlaeche(4, 4)));
        Assert.Equal([0, 0, 4, 4], plan.Rechtecke.ToArray());
    }

    [Fact]
    public void Vormultipliziertes_wird_gerundet_zu_geradem_RGBA_Durchsichtiges_zu_null()
    {
        var ziel = Enumerable.Repeat((byte)9, 16).ToArray();
        Leinwandplan.InRgba([0xFF112233, 0x02010000, 0x00FFFFFF, 0x10FF0000], ziel);
        // Alpha 2 with red 1 divides back to 127.5 and rounds to 128, and alpha 0 zeroes all four
        // bytes. Red 255 at alpha 16 is held at 255, and every byte of the 9-filled target is
        // overwritten.
        Assert.Equal([0x11, 0x22, 0x33, 255, 128, 0, 0, 2, 0, 0, 0, 0, 255, 0, 0, 16], ziel);
    }
}
