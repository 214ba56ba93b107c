// STAND-IN for the Navisworks .NET API: the plug-in attributes and base class a host (Roamer/) reads,
// and the Controls part a host program opens its document with.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StringsAttribute : Attribute
    {
        public StringsAttribute(string file) { File = file; }
        public string File { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonLayoutAttribute : Attribute
    {
        public RibbonLayoutAttribute(string file) { File = file; }
        public string File { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id) { Id = id; }
        public string Id { get; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string id) { Id = id; }
        public string Id { get; }
        public string DisplayName { get; set; }
        public string Icon { get; set; }
        public string LargeIcon { get; set; }
        public string ToolTip { get; set; }
    }

    /// <summary>
    /// This stub keeps only IsEnabled and sets it once in the constructor; Navisworks' CommandState
    /// also says whether the command is visible and checked.
    /// </summary>
    public sealed class CommandState
    {
        public CommandState(bool isEnabled) { IsEnabled = isEnabled; }
        public bool IsEnabled { get; }
    }

    public abstract class CommandHandlerPlugin
    {
        public abstract CommandState CanExecuteCommand(string name);
        public abstract int ExecuteCommand(string name, params string[] parameters);
    }
}

namespace Autodesk.Navisworks.Api.Controls
{
    /// <summary>A document a host program owns; SetAsMainDocument makes it Application.ActiveDocument.</summary>
    public sealed class DocumentControl
    {
        public Document Document { get; } = new Document();

        public void SetAsMainDocument() => Application.ActiveDocument = Document;
    }
}
