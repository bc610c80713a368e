/*
 * Uploads a document to a repository, either as a new document in a category or as a new version
 * of an existing document. Each public entry point loads the nested Fields helper from the current
 * field set and gets a client from the connector before it does anything else. The helper parses
 * the built-in Category, Parent Document, Comment and Line Items Index Path values. Custom fields
 * come from the chosen category's field list. Browse requests open a category, document or keyword
 * picker. An upload turns each non-empty custom field value into a typed category value through
 * CreateCategoryFieldValue.
 */
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Data;
using PriraTor.Connectors.Therefore.Common;
using PriraTor.Connectors.Therefore.Library.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace PriraTor.Connectors.Therefore.Client.Actions
{
    /// <summary>
    /// Registers the action under the identifier UploadDocument, with the display name and
    /// description shown to users.
    /// </summary>
    [ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a New Document or Revised Document.")]
    class UploadDocumentProvider : IUploadDocument
    {
        /// <summary>
        /// Creates the client used by every action method; when CreateClient returns false, the
        /// method returns Fail at once.
        /// </summary>
        private readonly Connector _connector;

        public UploadDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Adds one text setting for the form position, hidden from the user, and always reports
        /// success.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            return Settings.SettingDefinitions(context, upload_settings);
        }

        /// <summary>
        /// Declares the four built-in fields and lets users enter field names of their own.
        /// </summary>
        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            return Fields.GetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);
        }

        /// <summary>
        /// Fills custom_fields from the fields of the category named in the current field set. It
        /// fails with a user message when no category is entered, when the client can't be created
        /// or when the category isn't found. Any exception is logged and also ends in Fail.
        /// </summary>
        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
        {
            try
            {
                var fields = new Fields();
                // Load splits a category reference into name and id, so CategoryName is empty only
                // when nothing was entered.
                fields.Load(current_field_set);

                if (!_connector.CreateClient(context, connection_settings, out Library.IThereforeClient client))
                    return ActionResult.Fail;

                if (!String.IsNullOrEmpty(fields.CategoryName))
                {
                    // A reference is looked up by its id, and plain text is looked up by name.
                    var client_result = GetCategoryByReferenceOrName(client, fields.CategoryName);
                    if (!client_result.Success)
                    {
                        context.LogUserErrorMessage(client_result.ErrorMessage);
                        return ActionResult.Fail;
                    }

                    var category = client_result.Value;

                    context.LogDebugMessage(LogLevel.Debug, $"Getting custom fields for category '{category.Name}'");
                    foreach (var category_field in category.GetFields())
                    {
                        context.LogDebugMessage(LogLevel.Debug, $"Processing category field: Caption='{category_field.Caption}'; ColumnName='{category_field.ColumnName}'; FieldType='{category_field.FieldType}'");
                        // The three checks run for every field, even one that is skipped later.
                        // Only String fields pass on the category's maximum length: a String field
                        // with MaxLength 50 gives length 50, while an Integer field gives 0.
                        bool ignored = IgnoredCheck(category_field.FieldType);
                        string desired_field_type = GetFieldType(category_field.FieldType);
                        bool custom = CustomCheck(category_field.FieldType);
                        int desired_field_length = (desired_field_type == Fields.STRING_FIELD_TYPE) ? category_field.MaxLength : 0;


                        // A field without a column name has nothing to name the upload field by,
                        // so it is skipped whatever its type.
                        if (String.IsNullOrEmpty(category_field.ColumnName))
                            ignored = true;

                        if (!ignored)
                        {
                            string field_name = category_field.ColumnName;
                            ValueRequiredTypes value_required = category_field.Mandatory ? ValueRequiredTypes.Yes : ValueRequiredTypes.No;
                            // A field inside a table is named Caption:1:Column with a literal 1.
                            // For example, column Amount in table Lines becomes Lines:1:Amount.
                            // BrowseStaticFieldValue takes the part after the last colon to find
                            // the column again.
                            if (category_field.ParentTableFieldNumber > 0)
                            {
                                var parent_field = category.GetFieldByFieldNumber(category_field.ParentTableFieldNumber);
                                field_name = $"{parent_field.Caption}:1:{category_field.ColumnName}";
                            }

                            // Every upload type is offered and the mapped type is preselected. A
                            // mandatory category field becomes a required upload field.
                            custom_fields.AddField(field_name, "", false, Fields.FIELD_TYPES, desired_field_type, 0, desired_field_length, value_required, custom);
                            context.LogDebugMessage(LogLevel.Debug, "Added custom field: " + category_field.ColumnName);
                        }
                    }

                }
                else
                {
                    // Without a category there is no field list to read, so the call fails instead
                    // of returning an empty set.
                    context.LogDebugMessage(LogLevel.Warning, "Category is required to get custom fields");
                    context.LogUserErrorMessage("Category is required to get custom fields");
                    return ActionResult.Fail;
                }

                // Returns true for the five listed types, which are left out of the list. Every
                // other type returns false.
                bool IgnoredCheck(CategoryFieldTypes field_type)
                {
                    switch (field_type)
                    {
                        case CategoryFieldTypes.Custom:
                        case CategoryFieldTypes.Label:
                        case CategoryFieldTypes.NumericCounter:
                        case CategoryFieldTypes.Table:
                        case CategoryFieldTypes.TextCounter:
                            return true;
                    }
                    return false;
                }

                // Maps a category field type to the upload type name that CreateCategoryFieldValue
                // switches on. Any type not listed falls back to String.
                string GetFieldType(CategoryFieldTypes field_type)
                {
                    switch (field_type)
                    {
                        case CategoryFieldTypes.Date:
                            return Fields.DATE_FIELD_TYPE;

                        case CategoryFieldTypes.Integer:
                            return Fields.INTEGER_FIELD_TYPE;

                        case CategoryFieldTypes.Boolean:
                            return Fields.BOOLEAN_FIELD_TYPE;

                        case CategoryFieldTypes.Currency:
                            return Fields.CURRENCY_FIELD_TYPE;

                        case CategoryFieldTypes.String:
                            return Fields.STRING_FIELD_TYPE;

                        case CategoryFieldTypes.SingleKeyword:
                            return Fields.KEYWORD_FIELD_TYPE;

                        case CategoryFieldTypes.MultipleKeyword:
                            return Fields.KEYWORD_MULTI_FIELD_TYPE;
                    }
                    return Fields.STRING_FIELD_TYPE;
                }

                // Only single and multiple keyword fields are flagged custom; the flag is the last
                // AddField argument.
                bool CustomCheck(CategoryFieldTypes field_type)
                {
                    switch (field_type)
                    {
                        case CategoryFieldTypes.SingleKeyword:
                        case CategoryFieldTypes.MultipleKeyword:
                            return true;
                    }
                    return false;

                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a lookup inside the loop, is logged in full
                // and shown to the user as Fail.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("GetCustomUploadFields Ex: " + ex.Message);
                return ActionResult.Fail;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Handles a browse request for one field. Category and Parent Document open pickers from
        /// the client. A custom field typed Keyword or Keyword Multi shows the keywords of its
        /// category field. Cancelling any picker leaves field_value unchanged.
        /// </summary>
        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
        {
            try
            {
                var settings = new Settings();
                settings.Load(upload_settings);

                var fields = new Fields();
                fields.Load(current_field_set);

                if (!_connector.CreateClient(context, connection_settings, out Library.IThereforeClient client))
                    return ActionResult.Fail;

                switch (field_name)
                {
                    case Fields.CATEGORY_FIELD_NAME:
                        // On success, Item1 is the category name and Item2 is its id.
                        var select_category_result = client.SelectCategory();
                        if (select_category_result.Success)
                        {
                            var category_name = select_category_result.Value.Item1;
                            var category_id = select_category_result.Value.Item2;
                            context.LogDebugMessage(LogLevel.Debug, $"User selected category '{category_name}' Id={category_id}");
                            // Stored as a reference, so Fields.Load and
                            // GetCategoryByReferenceOrName can later recover both the name and the
                            // id.
                            field_value = ObjectReferenceUtil.Create(category_name, category_id);
                            return ActionResult.DisplayedCompleted;
                        }
                        else if (!select_category_result.Cancelled)
                        {
                            context.LogUserErrorMessage(select_category_result.ErrorMessage);
                            return ActionResult.Fail;

                        }
                        // Reached only when the picker was cancelled; the method then returns
                        // default(ActionResult).
                        break;

                    case Fields.PARENT_DOCUMENT_FIELD_NAME:
                        var select_document_result = client.SelectDocument();
                        if (select_document_result.Success)
                        {
                            var document_id = select_document_result.Value.Item1;
                            // The stream number is only logged. The field keeps the document id as
                            // text, which Fields.Load later parses into ParentDocument.
                            var stream_no = select_document_result.Value.Item2;
                            context.LogDebugMessage(LogLevel.Debug, $"User selected document '{document_id}' (Stream no. '{stream_no}')");
                            field_value = document_id.ToString();
                            // Unlike the category branch, this returns Success rather than
                            // DisplayedCompleted.
                            return ActionResult.Success;
                        }
                        else if (select_document_result.Cancelled)
                        {
                            // A cancelled document picker is not an error, so field_value stays as
                            // it was.
                            break;
                        }
                        else
                        {
                            context.LogUserErrorMessage(select_document_result.ErrorMessage);
                            return ActionResult.Fail;
                        }

                    default:
                        // Any other field is looked up by name in the current set. Only keyword
                        // types get a picker; other fields break out with the default result.
                        var action_field = current_field_set.Fields[field_name];
                        if (action_field.SelectedType == Fields.KEYWORD_FIELD_TYPE || action_field.SelectedType == Fields.KEYWORD_MULTI_FIELD_TYPE)
                        {
                            if (!String.IsNullOrEmpty(fields.CategoryName))
                            {
                                var client_result = GetCategoryByReferenceOrName(client, fields.CategoryName);
                                if (!client_result.Success)
                                {
                                    context.LogUserErrorMessage(client_result.ErrorMessage);
                                    return ActionResult.Fail;
                                }

                                var category = client_result.Value;
                                // Keyword choices come from the category field whose column name
                                // matches this upload field, or its last part for a table column.
                                string[] list_values = category.GetFieldByColumnName(field_name.Split(':').Last()).GetKeywords().Select(i => i.Name).ToArray();
                                // The current value is preselected. If the form is not completed,
                                // field_value is kept and the default result is returned.
                                if (context.FormTools.ShowChooseFromListForm("Select a keyword", "Category field", list_values, field_value, out string selected_keyword, null, context.OwnerWindow) == ActionResult.DisplayedCompleted)
                                {
                                    field_value = selected_keyword;
                                    return ActionResult.DisplayedCompleted;
                                }
                            }
                            else
                            {
                                // Keywords belong to a category field, so they can't be listed
                                // before a category is chosen.
                                context.LogDebugMessage(LogLevel.Warning, "Category name is required");
                                context.LogUserErrorMessage("Category name is required");
                                return ActionResult.Fail;
                            }
                        }
                        break;
                }
                // Returned for cancelled pickers, an uncompleted keyword form and fields that have
                // no picker.
                return default(ActionResult);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
                return ActionResult.Fail;
            }
        }

        /// <summary>
        /// Files document_path as a new version when a parent document is set, and otherwise as a
        /// new document in the category. It then adds a DOCID reference holding the resulting id.
        /// When neither value is set, it fails with a user message.
        /// </summary>
        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                var settings = new Settings();
                settings.Load(upload_settings);

                var fields = new Fields();
                fields.Load(upload_field_set);

                if (!_connector.CreateClient(context, connection_settings, out Library.IThereforeClient client))
                    return ActionResult.Fail;

                // Every path that doesn't return Fail assigns this from the client result before
                // it is used.
                int document_id = 0;

                // LineItems

                CsvReader line_items_csv = null;
                if (!string.IsNullOrEmpty(fields.LineItemsIndexPath))
                {
                    // The document's folder is passed as the base directory for resolving the
                    // line-items path.
                    var line_items_path = FileSystemUtil.GetFullPath(fields.LineItemsIndexPath, System.IO.Path.GetDirectoryName(document_path));
                    context.LogDebugMessage(LogLevel.Debug, $"Line items file path = '{line_items_path}'");

                    // When no path is given, the reader stays null and ReadValues gets null for
                    // the line items.
                    line_items_csv = CsvReader.Open(line_items_path, true, true, true, context);
                }
                // Only custom fields with a non-empty value are converted, so unfilled mappings
                // never reach the typed conversions.
                var custom_fields = upload_field_set.CustomFields.Where(field => !string.IsNullOrEmpty(field.Value));
                // CreateCategoryFieldValue is passed as the converter that turns each value into a
                // typed CategoryFieldValue.
                var document_fields = CategoryUploadFieldReader.ReadValues(context, custom_fields, CreateCategoryFieldValue, line_items_csv);

                // Fields.Load gives -1 when Parent Document is empty. A parent value of -1 or less
                // creates a new document, and any other value adds a version to that document.
                if (fields.ParentDocument > -1)
                {
                    // A new version takes only the file, the parent id and the comment; no
                    // category or field values are passed to it.
                    var add_version_result = client.AddVersion(document_path, fields.ParentDocument, fields.Comment);
                    document_id = add_version_result.Value;
                    if (!add_version_result.Success)
                    {
                        context.LogUserErrorMessage(add_version_result.ErrorMessage);
                        return ActionResult.Fail;
                    }
                }
                else if (!string.IsNullOrEmpty(fields.CategoryName))
                {
                    // The category id is 0 when the Category value was a plain name rather than a
                    // reference.
                    var create_document_result = client.CreateDocument(document_path, fields.CategoryName, fields.CategoryId, fields.Comment, document_fields);

                    document_id = create_document_result.Value;

                    if (!create_document_result.Success)
                    {
                        context.LogUserErrorMessage(create_document_result.ErrorMessage);
                        return ActionResult.Fail;
                    }

                }
                else
                {
                    // The document id is still 0 here, so the call fails before any reference is
                    // added.
                    context.LogDebugMessage(LogLevel.Warning, "Category is required to create new document");
                    context.LogUserErrorMessage("Category is required to create new document");
                    return ActionResult.Fail;
                }


                // Process Document IDs
                string doc_id = string.Format("{0}", document_id);

                // The document id is written to the log as text.
                context.LogDebugMessage(LogLevel.Text, "Document ID = " + doc_id);

                // The id string fills all three value arguments of the DOCID document reference.
                document_references.Add("DOCID", "Document ID", doc_id, doc_id, doc_id, DocumentReferenceTypes.Document);

                return ActionResult.Success;

            }
            catch (Exception ex)
            {
                // An exception from the client, the CSV reader or a value conversion ends the
                // upload as Fail.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("UploadDocument Ex: " + ex.Message);
                return ActionResult.Fail;
            }
        }


        /// <summary>
        /// Converts one raw string into a CategoryFieldValue, with the FieldType chosen by the
        /// upload type name. The table caption and row number identify the cell when the value
        /// belongs to a table. An empty currency, date or integer value leaves FieldValue unset,
        /// while Boolean and String values are always converted or copied.
        /// </summary>
        private static CategoryFieldValue CreateCategoryFieldValue(ILogger context, string table_caption, int row_number, string column_name, string field_value, string field_type)
        {
            var field = new CategoryFieldValue
            {
                TableCaption = table_caption,
                RowNumber = row_number,
                ColumnName = column_name
            };

            switch (field_type)
            {
                case Fields.BOOLEAN_FIELD_TYPE:
                    field.FieldType = CategoryFieldTypes.Boolean;
                    field.FieldValue = StringConverter.ConvertToBoolean(field_value);
                    break;

                case Fields.CURRENCY_FIELD_TYPE:
                    field.FieldType = CategoryFieldTypes.Currency;
                    if (!string.IsNullOrEmpty(field_value))
                        field.FieldValue = StringConverter.ConvertToCurrency(field_value);
                    break;

                case Fields.DATE_FIELD_TYPE:
                    field.FieldType = CategoryFieldTypes.Date;
                    if (!string.IsNullOrEmpty(field_value))
                        field.FieldValue = StringConverter.ConvertToDate(field_value);
                    break;

                case Fields.INTEGER_FIELD_TYPE:
                    field.FieldType = CategoryFieldTypes.Integer;
                    if (!string.IsNullOrEmpty(field_value))
                        field.FieldValue = StringConverter.ConvertToInteger(field_value);
                    break;

                case Fields.KEYWORD_FIELD_TYPE:
                    field.FieldType = CategoryFieldTypes.SingleKeyword;
                    // A purely numeric value is a keyword id: '42' gives KeywordValue(42, null,
                    // false). 'FindOrCreate:Red', in any letter case, gives KeywordValue(0, "Red",
                    // true). Any other text is a keyword name, with the last flag set to false.
                    if (Regex.IsMatch(field_value, @"^\d+$"))
                    {
                        context.LogDebugMessage(LogLevel.Text, $"Converting keyword value '{field_value}' to integer");
                        var keyword_id = StringConverter.ConvertToInteger(field_value);
                        field.FieldValue = new KeywordValue(keyword_id, null, false);
                    }
                    else if (Regex.IsMatch(field_value, "^FindOrCreate:", RegexOptions.IgnoreCase))
                    {
                        // Splitting at the first colon only keeps later colons in the keyword:
                        // FindOrCreate:a:b gives a:b.
                        var keyword = field_value.Split(new char[] { ':' }, 2).ElementAtOrDefault(1);
                        field.FieldValue = new KeywordValue(0, keyword, true);
                    }
                    else
                    {
                        field.FieldValue = new KeywordValue(0, field_value, false);
                    }
                    break;

                case Fields.KEYWORD_MULTI_FIELD_TYPE:
                    // Values are separated by || with any spaces around it. For example, '7 ||
                    // FindOrCreate:Blue || Green' gives id 7, a find-or-create Blue and the name
                    // Green.
                    var keyword_values = Regex.Split(field_value, @" *\|\| *");
                    field.FieldType = CategoryFieldTypes.MultipleKeyword;
                    // Each part follows the same three rules as a single keyword, and the result
                    // is stored as a KeywordValue array.
                    field.FieldValue = keyword_values.Select(keyword_value =>
                    {
                        if (Regex.IsMatch(keyword_value, @"^\d+$"))
                        {
                            context.LogDebugMessage(LogLevel.Text, $"Converting keyword value '{keyword_value}' to integer");
                            var keyword_id = StringConverter.ConvertToInteger(keyword_value);
                            return new KeywordValue(keyword_id, null, false);
                        }
                        else if (Regex.IsMatch(keyword_value, "^FindOrCreate:", RegexOptions.IgnoreCase))
                        {
                            var keyword = keyword_value.Split(new char[] { ':' }, 2).ElementAtOrDefault(1);
                            return new KeywordValue(0, keyword, true);
                        }

                        return new KeywordValue(0, keyword_value, false);
                    }).ToArray();
                    break;

                case Fields.STRING_FIELD_TYPE:
                // Unknown type names are sent as plain strings.
                default:
                    field.FieldType = CategoryFieldTypes.String;
                    field.FieldValue = field_value;
                    break;
            }

            return field;
        }

        /// <summary>
        /// A reference is looked up by its id and its name part is ignored; any other text is
        /// looked up as a category name.
        /// </summary>
        private Library.ClientResult<ICategoryClient> GetCategoryByReferenceOrName(Library.IThereforeClient client, string input_text)
        {
            if (ObjectReferenceUtil.IsReference(input_text))
            {
                ObjectReferenceUtil.Split(input_text, out string category_name, out int category_id);
                return client.GetCategory(category_id);
            }
            else
                return client.GetCategory(input_text);
        }

        /// <summary>
        /// Holds the built-in field names and the upload type names, plus the values Load parses
        /// from a field set. GetFieldType and CreateCategoryFieldValue use the same type strings,
        /// so renaming one must be matched in both.
        /// </summary>
        class Fields
        {
            public const string CATEGORY_FIELD_NAME = "Category";
            public const string PARENT_DOCUMENT_FIELD_NAME = "Parent Document";
            public const string COMMENT_FIELD_NAME = "Comment";
            public const string LINE_ITEMS_INDEX_PATH_FIELD_NAME = "Line Items Index Path";

            public const string BOOLEAN_FIELD_TYPE = "Boolean";
            public const string CURRENCY_FIELD_TYPE = "Currency";
            public const string DATE_FIELD_TYPE = "Date";
            public const string INTEGER_FIELD_TYPE = "Integer";
            public const string KEYWORD_FIELD_TYPE = "Keyword";
            public const string KEYWORD_MULTI_FIELD_TYPE = "Keyword Multi";
            public const string STRING_FIELD_TYPE = "String";

            /// <summary>
            /// These types are offered for custom fields and set as the field set's available
            /// types; built-in fields use STRING_FIELD_TYPES instead.
            /// </summary>
            public static readonly string[] FIELD_TYPES = new string[] { STRING_FIELD_TYPE, BOOLEAN_FIELD_TYPE, CURRENCY_FIELD_TYPE, DATE_FIELD_TYPE, INTEGER_FIELD_TYPE, KEYWORD_FIELD_TYPE, KEYWORD_MULTI_FIELD_TYPE };
            public static readonly string[] STRING_FIELD_TYPES = new string[] { STRING_FIELD_TYPE };

            public IFieldSet ActionFieldSet { get; set; }
            public int CategoryId { get; set; }
            public string CategoryName { get; set; }
            public int ParentDocument { get; set; }
            public string Comment { get; set; }
            public string LineItemsIndexPath { get; set; }

            /// <summary>
            /// Indexes ActionFieldSet by name, so Load must set it first. A null or empty value
            /// returns default_value.
            /// </summary>
            public string GetFieldValue(string field_name, string default_value = "")
            {
                var value = ActionFieldSet.Fields[field_name].Value;
                if (string.IsNullOrEmpty(value))
                    value = default_value;
                return value;
            }

            /// <summary>
            /// A plain value such as Invoices gives CategoryName Invoices and CategoryId 0; a
            /// reference gives both its name and its id.
            /// </summary>
            public void Load(IFieldSet action_field_set)
            {
                ActionFieldSet = action_field_set;

                var category_name = GetFieldValue(CATEGORY_FIELD_NAME, "");
                if (ObjectReferenceUtil.IsReference(category_name))
                {

                    ObjectReferenceUtil.Split(category_name, out string name, out int id);
                    CategoryName = name;
                    CategoryId = id;

                }
                else
                {
                    CategoryName = category_name;
                    CategoryId = 0;
                }
                // An empty Parent Document becomes -1, which UploadDocument reads as "no parent".
                ParentDocument = StringConverter.ForceConvertToInteger(GetFieldValue(PARENT_DOCUMENT_FIELD_NAME, "-1"), -1);
                Comment = GetFieldValue(COMMENT_FIELD_NAME, "");
                LineItemsIndexPath = GetFieldValue(LINE_ITEMS_INDEX_PATH_FIELD_NAME, "");
            }

            /// <summary>
            /// Category is the only built-in field marked as required. All four built-in fields
            /// allow only the String type.
            /// </summary>
            public static ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
            {
                upload_field_set.AvailableFieldTypes = FIELD_TYPES;
                upload_field_set.AllowArbitraryFieldNameEntry = true;
                upload_field_set.AddField(CATEGORY_FIELD_NAME, "", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 255, 255, ValueRequiredTypes.Yes, true);
                upload_field_set.AddField(PARENT_DOCUMENT_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 255, 255, ValueRequiredTypes.No, true);
                upload_field_set.AddField(COMMENT_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 255, 255, ValueRequiredTypes.No, false);
                upload_field_set.AddField(LINE_ITEMS_INDEX_PATH_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 255, ValueRequiredTypes.No, false);

                return ActionResult.Success;
            }
        }

        /// <summary>
        /// Holds one text setting for the form position.
        /// </summary>
        class Settings
        {
            const string FORM_POSITION = "FormPosition";

            public ISetting FormPosition { get; set; }

            public void Load(ISettings action_settings)
            {
                FormPosition = action_settings[FORM_POSITION];
            }

            public static bool SettingDefinitions(IContext context, ISettings upload_settings)
            {
                upload_settings.AddTextSetting(FORM_POSITION, "Form Position", "");

                // The setting is kept, but it isn't shown in the settings editor.
                upload_settings[FORM_POSITION].Visible = false;

                return true;
            }
        }
    }
}
