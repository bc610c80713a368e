// Stand-in for the host's connector SDK: the host-side classes that it hands to the connectors
// (settings, context, list forms, field sets, document references, the action registry).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Data;
using ClientUpload = PriraTor.Connectors.Sdk.Client.Actions.Upload;
using ServiceUpload = PriraTor.Connectors.Sdk.Service.Actions.Upload;

namespace PriraTor.Connectors.Sdk.Core.DataTypes
{
    public class Setting : ISetting
    {
        public string Id { get; set; }
        public string Value { get; set; }
        public string CheckedValue { get; set; }
        public bool Checked => CheckedValue != null && Value == CheckedValue;
        public bool Visible { get; set; } = true;
    }

    public class Settings : ISettings
    {
        private readonly Dictionary<string, Setting> _settings = new Dictionary<string, Setting>();

        public event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

        public ISetting this[string id] => _settings.TryGetValue(id, out var setting) ? setting : throw new KeyNotFoundException($"Setting '{id}' is not defined");

        public IEnumerable<Setting> All => _settings.Values;

        private ISetting Add(string id, string value, string checked_value = null)
        {
            var setting = new Setting { Id = id, Value = value, CheckedValue = checked_value };
            _settings[id] = setting;
            return setting;
        }

        public ISetting AddTextSetting(string id, string name, string description, ConnectorTextBoxValidations validation = ConnectorTextBoxValidations.None, string default_value = "", string tool_tip = "", string mask = "")
            => Add(id, default_value);

        public ISetting AddTextSetting(string id, string name, string description, TextBoxValidations validation, string default_value = "")
            => Add(id, default_value);

        public ISetting AddPasswordSetting(string id, string name, string description, string default_value = "", string tool_tip = "", string mask = "")
            => Add(id, default_value);

        public ISetting AddBrowseSetting(string id, string name, string description)
            => Add(id, "");

        public ISetting AddCheckBoxSetting(string id, string name, string description, string checked_value, string unchecked_value, bool default_checked)
            => Add(id, default_checked ? checked_value : unchecked_value, checked_value);

        /// <summary>
        /// What the host does when a browse setting's button is used: raises SettingBrowsing and
        /// applies NewValue unless the handler cancelled or left it null. Returns whether it applied.
        /// </summary>
        public bool Browse(string id, IContext context, ISettings connection_settings)
        {
            var e = new SettingBrowsingEventArgs { Context = context, ConnectionSettings = connection_settings, ActionSettings = this, CurrentSetting = this[id] };
            SettingBrowsing?.Invoke(this, e);
            if (e.Cancel || e.NewValue == null) return false;
            e.CurrentSetting.Value = e.NewValue;
            return true;
        }
    }

    public class DocumentReference : IDocumentReference
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string InternalValue { get; set; }
        public string Value { get; set; }
        public string DisplayValue { get; set; }
        public DocumentReferenceTypes Type { get; set; }

        public override string ToString() => $"{Id} ({Name}) = {Value} [{Type}]";
    }

    public class DocumentReferenceCollection : List<DocumentReference>, IDocumentReferenceCollection
    {
        public void Add(string id, string name, string internal_value, string value, string display_value, DocumentReferenceTypes type)
            => Add(new DocumentReference { Id = id, Name = name, InternalValue = internal_value, Value = value, DisplayValue = display_value, Type = type });
    }

    /// <summary>
    /// Logs to standard output; user error messages are kept and printed.
    /// </summary>
    public class Context : IContext
    {
        public List<string> UserErrorMessages { get; } = new List<string>();
        public IList<IDocumentReference> PreviousDocumentReferences { get; } = new List<IDocumentReference>();
        public IFormTools FormTools { get; } = new FormTools();
        public IWin32Window OwnerWindow => null;

        public void LogDebugMessage(LogLevel log_level, string message, params object[] args)
            => Console.WriteLine($"[{log_level}] {(args.Length > 0 ? string.Format(message, args) : message)}");

        public void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false)
        {
            for (var e = ex; e != null; e = log_inner_exceptions ? e.InnerException : null)
            {
                Console.WriteLine($"[{log_level}] {e.GetType().Name}: {e.Message}");
            }
        }

        public void LogUserErrorMessage(string message)
        {
            UserErrorMessages.Add(message);
            Console.WriteLine($"User error: {message}");
        }
    }

    public class FormTools : IFormTools
    {
        public ActionResult ShowChooseFromListForm(string title, string caption, string[] items, string default_item, out string selected_item, ISetting form_position, IWin32Window owner)
        {
            var result = ShowChooseFromListForm(title, caption, items, new[] { Array.IndexOf(items, default_item) }, false, out var selected_items, form_position, owner);
            selected_item = result == ActionResult.Success ? items[selected_items.First()] : null;
            return result;
        }

        public ActionResult ShowChooseFromListForm(string title, string caption, string[] items, IEnumerable<int> default_items, bool multi_select, out IEnumerable<int> selected_items, ISetting form_position, IWin32Window owner)
        {
            selected_items = Stubs.ListDialog.Choose(title, caption, items, default_items, multi_select);
            return selected_items != null && selected_items.Any() ? ActionResult.Success : ActionResult.Cancelled;
        }
    }

    public class TargetField : ClientUpload.ITargetField, ServiceUpload.ITargetField
    {
        public string Name { get; set; }
        public string SelectedType { get; set; }
        public string Value { get; set; }
        public bool BuiltIn { get; set; }
        public bool Browsable { get; set; }
        public ValueRequiredTypes ValueRequired { get; set; }

        public override string ToString() => $"{Name} [{SelectedType}{(ValueRequired == ValueRequiredTypes.Yes ? ", required" : "")}{(Browsable ? ", browsable" : "")}] = {Value}";
    }

    /// <summary>
    /// One upload field set for either side: built-in fields come through the definition, custom
    /// ones through the custom field list, and Set adds a field of any other name as a String; a
    /// field listed after its value was set keeps the value and takes the listed type.
    /// </summary>
    public class FieldSet : ClientUpload.IFieldSet, ClientUpload.IFieldSetDefinition, ClientUpload.ICustomFields,
        ServiceUpload.IFieldSet, ServiceUpload.IFieldSetDefinition, ServiceUpload.ICustomFields
    {
        private readonly Dictionary<string, TargetField> _fields = new Dictionary<string, TargetField>();

        public string[] AvailableFieldTypes { get; set; }
        public bool AllowArbitraryFieldNameEntry { get; set; }
        public IEnumerable<TargetField> All => _fields.Values;

        public void Set(string name, string value)
        {
            if (!_fields.TryGetValue(name, out var field)) field = Add(name, "String", false, false, ValueRequiredTypes.No);
            field.Value = value;
        }

        private TargetField Add(string name, string selected_type, bool built_in, bool browsable, ValueRequiredTypes value_required)
        {
            var field = _fields.TryGetValue(name, out var existing) ? existing : new TargetField { Name = name };
            field.SelectedType = selected_type;
            field.BuiltIn = built_in;
            field.Browsable = browsable;
            field.ValueRequired = value_required;
            return _fields[name] = field;
        }

        void ClientUpload.IFieldSetDefinition.AddField(string name, string default_value, bool key_field, string[] available_types, string selected_type, int default_length, int max_length, ValueRequiredTypes value_required, bool browsable)
            => Add(name, selected_type, true, browsable, value_required);

        void ClientUpload.ICustomFields.AddField(string name, string default_value, bool key_field, string[] available_types, string selected_type, int default_length, int max_length, ValueRequiredTypes value_required, bool browsable)
            => Add(name, selected_type, false, browsable, value_required);

        void ServiceUpload.IFieldSetDefinition.AddField(string name, string default_value, bool key_field, string[] available_types, string selected_type, int default_length, int max_length, ValueRequiredTypes value_required)
            => Add(name, selected_type, true, false, value_required);

        void ServiceUpload.ICustomFields.AddField(string name, string default_value, bool key_field, string[] available_types, string selected_type, int default_length, int max_length, ValueRequiredTypes value_required)
            => Add(name, selected_type, false, false, value_required);

        IReadOnlyDictionary<string, ClientUpload.ITargetField> ClientUpload.IFieldSet.Fields => _fields.ToDictionary(pair => pair.Key, pair => (ClientUpload.ITargetField)pair.Value);
        IEnumerable<ClientUpload.ITargetField> ClientUpload.IFieldSet.CustomFields => _fields.Values.Where(target => !target.BuiltIn);
        IReadOnlyDictionary<string, ServiceUpload.ITargetField> ServiceUpload.IFieldSet.Fields => _fields.ToDictionary(pair => pair.Key, pair => (ServiceUpload.ITargetField)pair.Value);
        IEnumerable<ServiceUpload.ITargetField> ServiceUpload.IFieldSet.CustomFields => _fields.Values.Where(target => !target.BuiltIn);
    }

    /// <summary>
    /// The registry behind RegsiterType: each factory is kept under its provider's ActionDescriptor id.
    /// </summary>
    public class ConnectorActions : IConnectorActions
    {
        private readonly Dictionary<string, Func<IAction>> _factories = new Dictionary<string, Func<IAction>>();

        public IEnumerable<string> Ids => _factories.Keys;

        public void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : TInterface
        {
            var descriptor = typeof(TImplementation).GetCustomAttribute<ActionDescriptorAttribute>();
            _factories[descriptor.Id] = () => (IAction)factory();
        }

        public IAction Create(string id) => _factories.TryGetValue(id, out var factory) ? factory() : throw new KeyNotFoundException($"No action '{id}' is registered");
    }
}
