/*
 * Stand-in for the host program's plug-in SDK (namespace PhaseOne.Plugin), which can't be had here.
 * It holds only the types and members that ONCaptureOnePlugin calls, plus what the example host
 * reads to do the host's part; it has no behaviour of the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PhaseOne.Plugin
{
    /// <summary>
    /// Declares the SDK interfaces and simple classes that ONCaptureOnePlugin and the example host
    /// use. The classes store their constructor arguments and nothing more. FileHandlingPluginTask
    /// and ElementsGroup keep nothing of their id argument, and ValidationResult has no members.
    /// </summary>
    public interface IEditingPlugin
    {
        IEnumerable<PluginAction> GetEditingActions(IDictionary<string, int> argInfo);
        PluginActionImageResult StartEditingTask(FileHandlingPluginTask argPluginTask, ReportProgress argProgress);
    }

    public interface IFileHandlingPlugin
    {
        IEnumerable<FileHandlingPluginTask> GetTasks(PluginAction argPluginAction, IEnumerable<string> argFiles);
    }

    public interface IActionSettings
    {
        IEnumerable<ElementsGroup> GetSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues);
        bool UpdateSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues, string argUpdatedKey, object argUpdatedValue);
        ValidationResult ValidateSettings(PluginAction argAction, IDictionary<string, object> argSettings);
    }

    public interface IVariantProcessing
    {
        ProcessingSettingsVisibility GetProcessingSettingsVisibilityForAction(PluginAction argAction);
    }

    public class PluginAction
    {
        public PluginAction(string argName, string argIdentifier)
        {
            Name = argName;
            Identifier = argIdentifier;
        }

        public string Name { get; }
        public string Identifier { get; }
    }

    public class FileHandlingPluginTask
    {
        public FileHandlingPluginTask(Guid argId, PluginAction argPluginAction, IEnumerable<string> argFiles)
        {
            PluginAction = argPluginAction;
            Files = argFiles.ToList();
        }

        public PluginAction PluginAction { get; }
        public IReadOnlyList<string> Files { get; }
        /// <summary>The host fills this with the values chosen for the action's settings.</summary>
        public IDictionary<string, object> Settings { get; } = new Dictionary<string, object>();
    }

    public delegate void ReportProgress(double argProgress);

    public class PluginActionImageResult
    {
        public PluginActionImageResult(string[] argFiles)
        {
            Files = argFiles;
        }

        public IReadOnlyList<string> Files { get; }
    }

    public class ElementsGroup
    {
        public ElementsGroup(string argId, string argName, Element[] argElements)
        {
            Name = argName;
            Elements = argElements;
        }

        public string Name { get; }
        public IReadOnlyList<Element> Elements { get; }
    }

    public abstract class Element
    {
        protected Element(string argKey, string argLabel)
        {
            Key = argKey;
            Label = argLabel;
        }

        public string Key { get; }
        public string Label { get; }
    }

    public class ListItem : Element
    {
        public ListItem(string argKey, string argLabel, IEnumerable<ListOption> argOptions) : base(argKey, argLabel)
        {
            Options = argOptions.ToList();
        }

        public IReadOnlyList<ListOption> Options { get; }
        /// <summary>The option chosen by default.</summary>
        public ListOption Value { get; set; }
    }

    public class ListOption
    {
        public ListOption(string argId, string argLabel)
        {
            Id = argId;
            Label = argLabel;
        }

        public string Id { get; }
        public string Label { get; }
    }

    public class ValidationResult
    {
    }

    public enum ProcessingSettingsVisibility
    {
        Show,
    }
}
