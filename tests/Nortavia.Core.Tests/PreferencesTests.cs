/*
 * Round-trips ClientPreferences through LocalStorage's preferences.json. It checks how stored
 * Reconnect values of several JSON kinds reduce to the three kept modes, and that an unreadable
 * file falls back to the defaults.
 */
using System.Text.Json;
using Nortavia.Core;

namespace Nortavia.Core.Tests;

public sealed class PreferencesTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("nortavia-prefs-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void SavedPreferencesReadBackWithTheirReconnectMode()
    {
        var storage = new LocalStorage(directory);
        // Starts from the defaults read from an empty directory and changes three fields with a
        // record `with`.
        var saved = storage.Preferences() with { Mode = RoutingMode.Global, Reconnect = ReconnectMode.LowestLatency, RefreshMinutes = 15 };
        storage.Save(saved);

        // A new LocalStorage reads the file again, so nothing comes back from the first instance.
        var read = new LocalStorage(directory).Preferences();

        Assert.Equal(RoutingMode.Global, read.Mode);
        Assert.Equal(ReconnectMode.LowestLatency, read.Reconnect);
        Assert.Equal(15, read.RefreshMinutes);
        // Reconnect is written as its number, 3 for LowestLatency.
        Assert.Contains("\"Reconnect\":3", File.ReadAllText(Path.Combine(directory, "preferences.json")));
    }

    [Theory]
    [InlineData("2", ReconnectMode.SameGroup)]          // SameRegion folds into SameGroup
    [InlineData("4", ReconnectMode.Off)]                // OriginalLine is not kept
    [InlineData("false", ReconnectMode.Off)]
    [InlineData("true", ReconnectMode.SameGroup)]
    [InlineData("\"lowest_latency\"", ReconnectMode.LowestLatency)]
    [InlineData("\"disabled\"", ReconnectMode.Off)]
    [InlineData("\"anything\"", ReconnectMode.SameGroup)]
    [InlineData("null", ReconnectMode.SameGroup)]
    public void StoredReconnectValuesAreReducedToThreeModes(string stored, ReconnectMode expected)
    {
        // Only Reconnect is present, so the converter alone must handle numbers, booleans, strings
        // and null.
        var read = JsonSerializer.Deserialize<ClientPreferences>("{\"Reconnect\":" + stored + "}")!;
        Assert.Equal(expected, read.Reconnect);
    }

    [Fact]
    public void DamagedPreferencesFileGivesDefaults()
    {
        // Invalid JSON gives the defaults, Rule mode and SameGroup, instead of an exception.
        File.WriteAllText(Path.Combine(directory, "preferences.json"), "{not json");
        var read = new LocalStorage(directory).Preferences();
        Assert.Equal(RoutingMode.Rule, read.Mode);
        Assert.Equal(ReconnectMode.SameGroup, read.Reconnect);
    }
}
