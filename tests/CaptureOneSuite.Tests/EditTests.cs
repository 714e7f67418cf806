/*
 * Edits real files in a temporary directory that Dispose removes. Each test builds a plug-in whose
 * menu was asked for a count of jpg files. Edit then builds the action, takes the single task from
 * GetTasks, sets the batch option if one is given, and starts editing. The tests check output
 * names and contents, empty results on failure, and the lines the bridge prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CaptureOneSuite;
using PhaseOne.Plugin;
using Xunit;

public class EditTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("edit-tests").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string Photo(string name)
    {
        var path = Path.Combine(dir, name);
        // Unique content lets a test check that a copy carries the source's bytes.
        File.WriteAllText(path, "pixels of " + name);
        return path;
    }

    static PluginActionImageResult Edit(ONCaptureOnePlugin plugin, string pluginId, string[] files, string batchOption = null)
    {
        var action = new PluginAction("tool", pluginId);
        // Single fails the test if the plug-in splits the selection into several tasks.
        var task = plugin.GetTasks(action, files).Single();
        if (batchOption != null)
            task.Settings["com.ixdazo.batch_action"] = batchOption;
        return plugin.StartEditingTask(task, p => { });
    }

    static ONCaptureOnePlugin PluginWithMenu(int fileCount)
    {
        var plugin = new ONCaptureOnePlugin();
        // The actions are dropped. The call is needed because, as FailedStepsGiveAnEmptyResult
        // shows, editing without it yields no files.
        plugin.GetEditingActions(new Dictionary<string, int> { ["jpg"] = fileCount });
        return plugin;
    }

    [Fact]
    public void EditReturnsTheEditedCopiesOfThePhotos()
    {
        var photos = new[] { Photo("a.jpg"), Photo("b.tif") };

        var result = Edit(PluginWithMenu(2), "com.dortalin.vcb.resize", photos);

        // Each copy keeps its own extension, even though the menu only counted jpg files.
        Assert.Equal(new[] { Path.Combine(dir, "a-resize.jpg"), Path.Combine(dir, "b-resize.tif") }, result.Files);
        Assert.Equal("pixels of b.tif", File.ReadAllText(result.Files[1]));
    }

    [Fact]
    public void FailedStepsGiveAnEmptyResult()
    {
        var photo = Photo("a.jpg");

        // One missing file empties the whole result, not just its own entry.
        Assert.Empty(Edit(PluginWithMenu(2), "com.dortalin.vcb.resize", new[] { photo, Path.Combine(dir, "missing.jpg") }).Files);
        Assert.Empty(Edit(new ONCaptureOnePlugin(), "com.dortalin.vcb.resize", new[] { photo }).Files);
    }

    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int fd2);

    [Fact]
    public void TheChosenBatchOptionReachesTheBridge()
    {
        var photos = new[] { Photo("a.jpg"), Photo("b.jpg") };
        var log = Path.Combine(dir, "stdout.txt");
        // The bridge prints to the process's native standard output: send it to a file for this call.
        var saved = dup(1);
        using (var file = File.Create(log))
        {
            dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
            try { Edit(PluginWithMenu(2), "com.dortalin.vcb.perfectportraitplugin", photos, "PauseOnAllPhotos"); }
            finally { dup2(saved, 1); }
        }

        var lines = File.ReadAllLines(log).Where(l => l.StartsWith("capture_one: com.dortalin.vcb.perfectportraitplugin")).ToList();
        // Two lines are expected, one per photo, each with PauseOnAllPhotos shown as batch action
        // 2.
        Assert.Equal(2, lines.Count);
        Assert.All(lines, l => Assert.EndsWith("(product IXDAZO Photo RAW, batch action 2)", l));
    }
}
