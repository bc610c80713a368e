// Stand-in for the host's connector SDK: the core types that both connectors use.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PriraTor.Connectors.Sdk.Core
{
    public enum LogLevel
    {
        Trace, Debug, Debug1, Debug2, Info, Information, Text, Transaction, Warning, Error, Exception
    }

    public interface ILogger
    {
        void LogDebugMessage(LogLevel log_level, string message, params object[] args);
        void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);
    }

    public interface IContextBase : ILogger
    {
    }

    public interface IContext : IContextBase
    {
        void LogUserErrorMessage(string message);
        IList<IDocumentReference> PreviousDocumentReferences { get; }
        IFormTools FormTools { get; }
        IWin32Window OwnerWindow { get; }
    }

    public interface IFormTools
    {
        Client.ActionResult ShowChooseFromListForm(string title, string caption, string[] items, string default_item, out string selected_item, ISetting form_position, IWin32Window owner);
        Client.ActionResult ShowChooseFromListForm(string title, string caption, string[] items, IEnumerable<int> default_items, bool multi_select, out IEnumerable<int> selected_items, ISetting form_position, IWin32Window owner);
    }

    public enum TextBoxValidations
    {
        None
    }

    public interface ISetting
    {
        string Id { get; }
        string Value { get; set; }
        bool Checked { get; }
        bool Visible { get; set; }
    }

    public interface ISettings
    {
        ISetting this[string id] { get; }
        event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;
        ISetting AddTextSetting(string id, string name, string description, Client.ConnectorTextBoxValidations validation = Client.ConnectorTextBoxValidations.None, string default_value = "", string tool_tip = "", string mask = "");
        ISetting AddTextSetting(string id, string name, string description, TextBoxValidations validation, string default_value = "");
        ISetting AddPasswordSetting(string id, string name, string description, string default_value = "", string tool_tip = "", string mask = "");
        ISetting AddBrowseSetting(string id, string name, string description);
        ISetting AddCheckBoxSetting(string id, string name, string description, string checked_value, string unchecked_value, bool default_checked);
    }

    public class SettingBrowsingEventArgs : EventArgs
    {
        public IContext Context { get; set; }
        public ISettings ConnectionSettings { get; set; }
        public ISettings ActionSettings { get; set; }
        public ISetting CurrentSetting { get; set; }
        public string NewValue { get; set; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// What every action provider has: the host asks it to define its settings.
    /// </summary>
    public interface IAction
    {
        bool SettingDefinitions(IContext context, ISettings settings);
    }

    public interface IConnectorActions
    {
        void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : TInterface;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActionDescriptorAttribute : Attribute
    {
        public ActionDescriptorAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; set; }
    }

    public enum DocumentReferenceTypes
    {
        Text, Guid, Document, GenericTransactionID
    }

    public interface IDocumentReference
    {
        string InternalValue { get; }
    }

    public interface IDocumentReferenceCollection
    {
        void Add(string id, string name, string internal_value, string value, string display_value, DocumentReferenceTypes type);
    }
}

namespace PriraTor.Connectors.Sdk.Core.Model
{
    public class NodeProperty
    {
        public NodeProperty(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
    }

    public class SearchNode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsContainer { get; set; }
        public bool HasChildren { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }
}
