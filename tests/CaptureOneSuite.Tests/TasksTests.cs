/*
 * Checks that GetTasks, even without a prior menu request, returns one task holding the very same
 * action object and every file in the given order.
 */
using System.Linq;
using CaptureOneSuite;
using PhaseOne.Plugin;
using Xunit;

public class TasksTests
{
    [Fact]
    public void GetTasksPutsTheWholeSelectionIntoOneTask()
    {
        var plugin = new ONCaptureOnePlugin();
        var action = new PluginAction("Resize 2026", "com.dortalin.vcb.resize");

        var tasks = plugin.GetTasks(action, new[] { "a.jpg", "b.jpg", "c.tif" }).ToList();

        var task = Assert.Single(tasks);
        Assert.Same(action, task.PluginAction);
        Assert.Equal(new[] { "a.jpg", "b.jpg", "c.tif" }, task.Files);
    }
}
