// Stand-in for the host's connector SDK: what the Client connector implements and is handed.
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Data;

namespace PriraTor.Connectors.Sdk.Client
{
    /// <summary>
    /// Fail and Error mean Failed, Cancel means Cancelled, DisplayedCompleted means Success. The
    /// default value is Cancelled.
    /// </summary>
    public enum ActionResult
    {
        Cancelled,
        Success,
        Failed,
        Fail = Failed,
        Error = Failed,
        Cancel = Cancelled,
        DisplayedCompleted = Success
    }

    public enum ConnectorTextBoxValidations
    {
        None
    }

    public interface IDocumentInfo
    {
    }

    public interface IConnector
    {
        void RegisterActions(IContext context, IConnectorActions actions);
        bool SettingDefinitions(IContext context, ISettings setting_definitions);
        ActionResult Heartbeat(IContext context);
        ActionResult Load(IContext context);
        ActionResult Unload(IContext context);
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions
{
    public enum KfiFieldTypes
    {
        Text, Droplist, SecondaryBrowse
    }

    public interface IJobImportDocument : IAction
    {
        ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IJobOutputDocument : IAction
    {
        ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }

    public interface IKfiBrowse : IAction
    {
        ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data);
        ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);
        ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type);
        ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);
    }

    public interface IUploadDocument : IAction
    {
        ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSetDefinition upload_field_set);
        ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSet current_field_set, Upload.ICustomFields custom_fields);
        ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSet current_field_set, string field_name, ref string field_value);
        ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions.Upload
{
    public interface ITargetField
    {
        string Name { get; }
        string SelectedType { get; }
        string Value { get; }
    }

    public interface IFieldSet
    {
        IReadOnlyDictionary<string, ITargetField> Fields { get; }
        IEnumerable<ITargetField> CustomFields { get; }
    }

    public interface ICustomFields
    {
        void AddField(string name, string default_value, bool key_field, string[] available_types, string selected_type, int default_length, int max_length, ValueRequiredTypes value_required, bool browsable = false);
    }

    public interface IFieldSetDefinition
    {
        void AddField(string name, string default_value, bool key_field, string[] available_types, string selected_type, int default_length, int max_length, ValueRequiredTypes value_required, bool browsable = false);
        string[] AvailableFieldTypes { get; set; }
        bool AllowArbitraryFieldNameEntry { get; set; }
    }
}
