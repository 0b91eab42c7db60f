using System;
using System.IO;
using Xunit;

namespace Cyvivio.Tests;

public class RulesTests
{
    [Fact]
    public void FixedPasswordNeedsSixLettersSurvivesRotationAndEmptyRestoresRandom()
    {
        var credentials = new AccessCredentials("ABCDEF");
        var error = Assert.Throws<ArgumentException>(() => credentials.SetFixedPassword("abc"));
        Assert.Equal("La password deve contenere esattamente 6 lettere.", error.Message);

        credentials.SetFixedPassword("ab-cd ef");
        credentials.Rotate();
        AccessCredentials.RotateStoredPassword();
        Assert.Equal("ABCDEF", new AccessCredentials("ABCDEF").Password);

        credentials.SetFixedPassword("");
        var random = credentials.Password;
        Assert.False(credentials.IsFixed);
        Assert.NotEqual("ABCDEF", random);
        AccessCredentials.RotateStoredPassword();
        Assert.NotEqual(random, new AccessCredentials("ABCDEF").Password);
    }

    [Fact]
    public void RelayUrlComesFromArgumentThenEnvironmentThenConfig()
    {
        var config = Path.Combine(Launched.NewFolder(), "config.json");
        Assert.Equal("Relay non configurato: usare --relay URL, CYVIVIO_RELAY_URL o RelayUrl in config.json.",
            Assert.Throws<InvalidOperationException>(() => CyvivioSettings.Load(["--config", config])).Message);
        File.WriteAllText(config, "{ \"RelayUrl\": \"https://config.example/\", \"AllowRemoteControl\": true }");
        var settings = CyvivioSettings.Load(["--config", config]);
        Assert.Equal(("https://config.example", "config.json", true), (settings.RelayUrl, settings.RelayUrlSource, settings.AllowRemoteControl));
        Environment.SetEnvironmentVariable("CYVIVIO_RELAY_URL", "https://env.example");
        try
        {
            Assert.Equal("https://env.example", CyvivioSettings.Load(["--config", config]).RelayUrl);
            Assert.Equal("https://arg.example", CyvivioSettings.Load(["--relay", "https://arg.example", "--config", config]).RelayUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CYVIVIO_RELAY_URL", null);
        }
    }
}
