// Example host: does the host program's part, in the host's order, and no more.
// Usage: EditWith <plug-in id> [batch option id] <photo>...
// The second argument is the batch option when it has no file extension.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaptureOneSuite;
using PhaseOne.Plugin;

// Carries out one edit from the host's side, in a fixed order. It first asks for the menu with a
// count of photos per extension, and picks the action whose identifier matches. It then fills each
// list setting with the batch option, or else the list's default, and copies those values into
// every task before editing. GetEditingActions has to come first: the tests show that a plug-in
// never asked for its menu returns no files.
if (args.Length < 2)
    return Fail("usage: EditWith <plug-in id> [batch option id] <photo>...");
var pluginId = args[0];
// "PauseOnAllPhotos" becomes the option and photos start at args[2]. "a.jpg" gives null and photos
// start at args[1], so a photo path without an extension in second place is read as an option.
var option = Path.HasExtension(args[1]) ? null : args[1];
var photos = args.Skip(option == null ? 1 : 2).Select(Path.GetFullPath).ToList();
if (photos.Count == 0)
    return Fail("no photos given");

var argInfo = new Dictionary<string, int>();
foreach (var photo in photos)
{
    // "A.JPG" and "b.jpg" both count under "jpg", giving {"jpg": 2}. GetValueOrDefault supplies 0
    // for a new key.
    var extension = Path.GetExtension(photo).TrimStart('.').ToLowerInvariant();
    argInfo[extension] = argInfo.GetValueOrDefault(extension) + 1;
}

var plugin = new ONCaptureOnePlugin();
var actions = plugin.GetEditingActions(argInfo).ToList();
Console.WriteLine("Menu: " + string.Join(", ", actions.Select(a => a.Name)));
// Matching is exact and case-sensitive.
var action = actions.FirstOrDefault(a => a.Identifier == pluginId);
if (action == null)
    return Fail($"'{pluginId}' is not offered for these photos");
Console.WriteLine("Action: " + action.Name);

var settings = new Dictionary<string, object>();
var groups = plugin.GetSettings(action, settings);
foreach (var group in groups ?? Enumerable.Empty<ElementsGroup>())
{
    foreach (var list in group.Elements.OfType<ListItem>())
    {
        Console.WriteLine($"Settings: {group.Name} / {list.Label}: " + string.Join(", ",
            list.Options.Select(o => o == list.Value ? o.Id + " (default)" : o.Id)));
        // With no option and no default, chosen is null, which only matches an option whose Id is
        // null.
        var chosen = option ?? list.Value?.Id;
        if (!list.Options.Any(o => o.Id == chosen))
            return Fail($"batch option '{chosen}' is not offered for {action.Name}");
        settings[list.Key] = chosen;
        Console.WriteLine("Batch option: " + chosen);
    }
}
// An option with nothing to apply to is an error. If the groups hold no ListItem, though, the
// option is dropped without notice.
if (groups == null)
{
    Console.WriteLine("Settings: none");
    if (option != null)
        return Fail($"batch option '{option}' is not offered for {action.Name}");
}

var edited = new List<string>();
foreach (var task in plugin.GetTasks(action, photos))
{
    foreach (var setting in settings)
        task.Settings[setting.Key] = setting.Value;
    // Progress reports are ignored.
    edited.AddRange(plugin.StartEditingTask(task, progress => { }).Files);
}
// The plug-in reports a failed edit as an empty file list rather than an exception.
if (edited.Count == 0)
    return Fail("editing failed: no edited files came back");
edited.ForEach(file => Console.WriteLine("Result: " + file));
return 0;

// Its return value becomes the process exit code.
static int Fail(string message)
{
    Console.Error.WriteLine("EditWith: " + message);
    return 1;
}
