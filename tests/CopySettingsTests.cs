using Obrenix.Copy;

namespace Obrenix.Tests;

[Collection("servers")]
public class CopySettingsTests
{
    [Fact]
    public void PinsAndAddressesSurviveSaveAndLoad()
    {
        var file = Path.Combine(Built.TempDir(), "sub", "copy.json");
        Environment.SetEnvironmentVariable("OBRENIX_COPY_SETTINGS", file);
        try
        {
            Assert.Empty(CopySettings.Load().Pins);
            var settings = new CopySettings { LocalFolder = "/data" };
            settings.Pins["OFFICE"] = "1234";
            settings.Addresses["OFFICE"] = "127.0.0.1";
            settings.Save();

            var loaded = CopySettings.Load();
            Assert.Equal("/data", loaded.LocalFolder);
            Assert.Equal("1234", loaded.Pins["office"]);
            Assert.Equal("127.0.0.1", loaded.Addresses["OFFICE"]);

            File.WriteAllText(file, "{ not json");
            var corrupt = CopySettings.Load();
            Assert.Empty(corrupt.Pins);
            Assert.Empty(corrupt.Addresses);
        }
        finally { Environment.SetEnvironmentVariable("OBRENIX_COPY_SETTINGS", null); }
    }
}
