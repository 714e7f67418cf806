/*
 * Tests how ONCaptureOnePlugin builds its menu and settings. One group checks which actions
 * GetEditingActions names and offers for given file counts per key. Another checks which batch
 * list GetSettings returns for a tool and file count. A third checks how the config file beside
 * the test assembly changes the menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaptureOneSuite;
using PhaseOne.Plugin;
using Xunit;

// Some tests rewrite the config beside the assembly, which every other test reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MenuAndSettingsTests
{
    const string Portrait = "com.dortalin.vcb.perfectportraitplugin", HDR = "com.dortalin.vcb.hdrplugin",
        Resize = "com.dortalin.vcb.resize", Layers = "com.dortalin.vcb.perfectlayersplugin";

    /// <summary>
    /// Counts (2, 1) become {"ext0": 2, "ext1": 1}, with keys numbered in argument order.
    /// </summary>
    static List<PluginAction> Menu(ONCaptureOnePlugin plugin, params int[] counts) =>
        plugin.GetEditingActions(counts.Select((n, i) => (n, i)).ToDictionary(c => "ext" + c.i, c => c.n)).ToList();

    /// <summary>
    /// Uses a fresh plug-in, and Single fails if the tool is not offered for that count. The result
    /// is null when GetSettings returns null. Otherwise it requires exactly one group holding
    /// exactly one element, and casts that element to ListItem.
    /// </summary>
    static ListItem BatchList(int fileCount, string pluginId)
    {
        var plugin = new ONCaptureOnePlugin();
        var action = Menu(plugin, fileCount).Single(a => a.Identifier == pluginId);
        var groups = plugin.GetSettings(action, new Dictionary<string, object>());
        return groups == null ? null : (ListItem)Assert.Single(Assert.Single(groups).Elements);
    }

    /// <summary>
    /// The shipped text is written back in finally, so a failing assertion still leaves the next
    /// tests the real config. Plug-ins must be created inside the action to see the replacement.
    /// </summary>
    static void WithConfig(string json, Action test)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "CaptureOneconfig.json");
        var shipped = File.ReadAllText(path);
        File.WriteAllText(path, json);
        try { test(); }
        finally { File.WriteAllText(path, shipped); }
    }

    [Fact]
    public void MenuOffersEveryShippedToolWithTheVersionYear()
    {
        // Three files fall inside HDR's range, so all four tools appear.
        var actions = Menu(new ONCaptureOnePlugin(), 3);

        Assert.Equal(new[] { "Portrait 2026", "HDR 2026", "Resize 2026", "Layers 2026" }, actions.Select(a => a.Name));
        Assert.Equal(new[] { Portrait, HDR, Resize, Layers }, actions.Select(a => a.Identifier));
    }

    [Fact]
    public void BatchSettingsOfferOptionsPausingOnTheFirstPhotoByDefault()
    {
        var plugin = new ONCaptureOnePlugin();
        var action = Menu(plugin, 2, 1).Single(a => a.Identifier == Resize);
        var settings = new Dictionary<string, object>();

        var group = Assert.Single(plugin.GetSettings(action, settings));
        var list = Assert.IsType<ListItem>(Assert.Single(group.Elements));

        Assert.Equal("IXDAZO Batch", group.Name);
        Assert.Equal(("com.ixdazo.batch_action", "Options"), (list.Key, list.Label));
        Assert.Equal(new[] { "PauseOnFirstPhoto", "PauseOnAllPhotos" }, list.Options.Select(o => o.Id));
        Assert.Equal("PauseOnFirstPhoto", list.Value.Id);
        // These calls are checked for fixed answers: a non-null validation, false from
        // UpdateSettings and Show visibility.
        Assert.NotNull(plugin.ValidateSettings(action, settings));
        Assert.False(plugin.UpdateSettings(action, settings, list.Key, "PauseOnAllPhotos"));
        Assert.Equal(ProcessingSettingsVisibility.Show, plugin.GetProcessingSettingsVisibilityForAction(action));
    }

    /// <summary>
    /// Only the first key's count matters: {1, 5} drops HDR although 5 is in range. The other three
    /// tools are offered in every case.
    /// </summary>
    [Theory]
    [InlineData(new[] { 1 }, false)]
    [InlineData(new[] { 2 }, true)]
    [InlineData(new[] { 13 }, true)]
    [InlineData(new[] { 14 }, false)]
    [InlineData(new[] { 1, 5 }, false)]
    public void HdrIsOfferedOnlyForTwoToThirteenFilesInTheFirstKey(int[] counts, bool offered)
    {
        var ids = Menu(new ONCaptureOnePlugin(), counts).Select(a => a.Identifier).ToList();

        Assert.Equal(offered, ids.Contains(HDR));
        Assert.Equal(3, ids.Count(id => id != HDR));
    }

    [Fact]
    public void EntriesNotNamingTheProductAreLeftOutAndDebugIsMarked()
    {
        // Only entries listing the config's product stay. The name gets version_year appended, and
        // a debug deployment adds " (Debug)".
        WithConfig("""
            { "product": "Other", "version_year": "V2", "deployment": "debug", "entry_points": [
              { "display_name": "Resize", "plugin_id": "com.dortalin.vcb.resize", "products": [ "Other" ] },
              { "display_name": "Layers", "plugin_id": "com.dortalin.vcb.perfectlayersplugin", "products": [ "IXDAZO Photo RAW" ] } ] }
            """, () =>
            Assert.Equal(new[] { "Resize V2 (Debug)" }, Menu(new ONCaptureOnePlugin(), 2).Select(a => a.Name)));
    }

    [Fact]
    public void SettingsDependOnTheToolAndTheFileCount()
    {
        var portrait = BatchList(2, Portrait);
        Assert.Equal(new[] { "UseAIAutoForAllFoundFaces", "PauseOnFirstPhoto", "PauseOnAllPhotos" }, portrait.Options.Select(o => o.Id));
        Assert.Equal("UseAIAutoForAllFoundFaces", portrait.Value.Id);

        // Resize with one file gets no settings, although with two it gets the batch list.
        Assert.Null(BatchList(5, HDR));
        Assert.Null(BatchList(5, Layers));
        Assert.Null(BatchList(1, Resize));
    }
}
