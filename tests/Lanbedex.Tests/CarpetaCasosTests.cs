/*
 * Checks two CarpetaCasos rules: the ordinal text for a month number, and the cleanup that turns a
 * case subject into a folder name.
 */
using Lanbedex.Desktop.Services;
using Xunit;

namespace Lanbedex.Tests;

/// <summary>Las reglas con que se nombra la carpeta de cada caso.</summary>
public class CarpetaCasosTests
{
    [Fact]
    public void Ordinal_TextoFijoPorMesYNumeroFueraDeRango()
    {
        Assert.Equal("1ER", CarpetaCasos.Ordinal(1));
        Assert.Equal("2DO", CarpetaCasos.Ordinal(2));
        Assert.Equal("9NO", CarpetaCasos.Ordinal(9));
        Assert.Equal("12VO", CarpetaCasos.Ordinal(12));
        // Ordinals appear to be defined only for 1 through 12, because 13 comes back as the plain
        // number.
        Assert.Equal("13", CarpetaCasos.Ordinal(13));
    }

    [Fact]
    public void Sanear_QuitaInvalidosRecortaYLimitaA120()
    {
        var invalido = Path.GetInvalidFileNameChars()[0];
        Assert.Equal("Falla en login", CarpetaCasos.Sanear($"  Falla{invalido} en login/ "));
        // 119 x's, a space and "yz" make 122 characters. The result is exactly 120 and ends in
        // that space, so the cut comes after trimming and is not trimmed again.
        var largo = CarpetaCasos.Sanear(new string('x', 119) + " yz");
        Assert.Equal(120, largo.Length);
        Assert.EndsWith(" ", largo);
    }
}
