/*
 * Checks helper rules the GUI relies on, with no core calls: how archive paths map to tar format
 * codes and name stems, how archive extensions are swapped and format numbers named, and which
 * order links QuickOrderClient.Trusted accepts.
 */
using Obrenix.Gui;

namespace Obrenix.Tests;

/// <summary>The rules obrenix-gui's compress, extract and buying jobs rest on; nothing here calls the core.</summary>
public class GuiRulesTests
{
    /// <summary>
    /// Each row pairs a path with the code TarFormatFromName must return and the stem ArchiveStem
    /// must leave. The code is 0 for zip and plain gz. The uppercase row shows matching ignores
    /// case, and a.b.zip loses only its final suffix.
    /// </summary>
    [Theory]
    [InlineData("/b/Backup.TAR.GZ", Native.FormatTarGz, "Backup")]
    [InlineData("/b/a.tar.xz", Native.FormatTarXz, "a")]
    [InlineData("/b/a.tbz", Native.FormatTarBz2, "a")]
    [InlineData("/b/a.tar", Native.FormatTar, "a")]
    [InlineData("/b/a.b.zip", 0, "a.b")]
    [InlineData("/b/data.gz", 0, "data")]
    public void TarNamesAndStems(string path, int format, string stem)
    {
        Assert.Equal(format, Native.TarFormatFromName(path));
        Assert.Equal(stem, Native.ArchiveStem(path));
    }

    [Fact]
    public void ArchiveExtensionsAndForeignFormats()
    {
        // A compound suffix such as .tar.gz is dropped whole before the new extension goes on. A
        // folder in the path is kept.
        Assert.Equal(Path.Combine("/out", "a.zip"), Native.WithArchiveExtension("/out/a.tar.gz", Native.FormatExtension(Native.FormatZip)));
        Assert.Equal(Path.Combine("/out", "a.tar.xz"), Native.WithArchiveExtension("/out/a.obrenix", Native.FormatExtension(Native.FormatTarXz)));
        Assert.Equal("a.obrenix", Native.WithArchiveExtension("a.7z", Native.FormatExtension(Native.FormatObrenix)));
        // An unknown number such as 99 is named OBRENIX. IsForeign holds for tar kinds but not for
        // the native format or for 8.
        Assert.Equal("OBRENIX", Native.FormatName(99));
        Assert.True(Native.IsForeign(Native.FormatTarBz2));
        Assert.False(Native.IsForeign(Native.FormatObrenix));
        Assert.False(Native.IsForeign(8));
    }

    /// <summary>
    /// Only https to the exact host passes, and plain http or a subdomain fails. The card page
    /// passes only with allowCardPage, and non-URL text fails regardless.
    /// </summary>
    [Theory]
    [InlineData("https://obrenix.example/order/1", false, true)]
    [InlineData("http://obrenix.example/order/1", false, false)]
    [InlineData("https://shop.obrenix.example/order/1", false, false)]
    [InlineData("https://checkout.stripe.com/pay/1", false, false)]
    [InlineData("https://checkout.stripe.com/pay/1", true, true)]
    [InlineData("not a link", true, false)]
    public void OrderLinksMustBeTrusted(string url, bool allowCardPage, bool trusted) =>
        Assert.Equal(trusted, QuickOrderClient.Trusted(url, allowCardPage));
}
