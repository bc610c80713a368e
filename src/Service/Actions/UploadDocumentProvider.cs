/*
 * Upload action that first describes the fields a user can fill in and then creates a document, or
 * a new version of one, from a file and its field values. GetBuiltinUploadFieldsAsync publishes
 * four fixed fields and the allowed field types. GetCustomUploadFieldsAsync logs on, finds the
 * chosen category and adds one upload field for each usable category field. UploadDocumentAsync
 * reads the fixed fields through the nested Fields class and logs on. It hands the non-empty
 * custom fields, the converter CreateCategoryFieldValue and an optional line items CSV to
 * CategoryUploadFieldReader, then adds a version or creates a document and records the new id as a
 * document reference. Failures inside the try blocks, exceptions included, come back as an
 * ActionResult instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Data;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Therefore.Common;
using PriraTor.Connectors.Therefore.Library;
using PriraTor.Connectors.Therefore.Library.Models;

namespace PriraTor.Connectors.Therefore.Service.Actions
{
    /// <summary>
    /// Registers the action under the id "UploadDocument" with its display name and description.
    /// </summary>
    [ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a New Document or Revised Document.")]
    internal class UploadDocumentProvider : IUpload
    {
        #region Action Properties

        /// <summary>
        /// Used only to create a logged-on client for each call; every method keeps its client in a
        /// local variable, so none is held between calls.
        /// </summary>
        private readonly Connector _connector;

        #endregion Action Properties

        #region Constructor

        public UploadDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        #endregion Constructor

        /// <summary>
        /// Always returns false and adds no setting definitions.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            return false;
        }

        // Get built-in upload fields
        public async Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token)
        {
            // The method contains no await, so it runs synchronously and returns the built-in
            // field result inside an already completed task.
            return Fields.GetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);
        }

        // Get custom fields from Therefore
        public async Task<ActionResult> GetCustomUploadFieldsAsync(
            IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token)
        {
            try
            {
                var fields = new Fields();
                // Only CategoryName from the parsed fixed fields is used in this method; the other
                // values Load reads are ignored here.
                fields.Load(current_field_set);
                IThereforeClient client;
                // CreateClient reports a failed logon through the returned status, not an
                // exception; its errors are passed on after a leading "Error logging on" message.
                var result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);
                if (result.Status != StatusCodes.Ok)
                {
                    context.LogDebugMessage(LogLevel.Error, "Error logging on");
                    return new ActionResult(result.Status, new List<string> { "Error logging on" }.Concat(result.Errors));
                }
                if (!string.IsNullOrEmpty(fields.CategoryName))
                {
                    // The category text may be an object reference, which selects by id, or a
                    // plain name.
                    var category_result = GetCategoryByReferenceOrName(client, fields.CategoryName);
                    if (!category_result.Success)
                    {
                        return new ActionResult(StatusCodes.Error, category_result.ErrorMessage);
                    }
                    var category = category_result.Value;
                    context.LogDebugMessage(LogLevel.Debug, $"Getting custom fields for category '{category.Name}'");
                    // Each category field is checked in turn, and only the ones that can carry a
                    // value are added.
                    foreach (CategoryField cf in category.GetFields())
                    {
                        context.LogDebugMessage(LogLevel.Debug, $"Processing category field: Caption='{cf.Caption}'; ColumnName='{cf.ColumnName}'; FieldType='{cf.FieldType}'");
                        // A field is skipped when its type is custom, label, table or a counter,
                        // or when it has no column name, because the column name becomes the
                        // upload field name.
                        var omit_field = IsOmittedFieldType(cf.FieldType);
                        var ftype = GetUploadFieldType(cf.FieldType);
                        // Only string fields carry a maximum length; a Date field, for example, is
                        // added with length 0 whatever its MaxLength is.
                        var length = ftype == Fields.STRING_FIELD_TYPE ? cf.MaxLength : 0;
                        if (string.IsNullOrEmpty(cf.ColumnName)) { omit_field = true; }
                        if (!omit_field) 
                        {
                            var field_name = cf.ColumnName;
                            var valreqd = cf.Mandatory ? ValueRequiredTypes.Yes : ValueRequiredTypes.No;
                            // A positive parent table number marks a column inside a table field,
                            // and the name is built as caption, row 1 and column. For example,
                            // caption "Items" and column "Qty" give "Items:1:Qty", so only the
                            // first table row is offered.
                            if (cf.ParentTableFieldNumber > 0)
                            {
                                // This is a field on a custom table
                                var parent_table = category.GetFieldByFieldNumber(cf.ParentTableFieldNumber);
                                field_name = $"{parent_table.Caption}:1:{cf.ColumnName}";
                            }
                            // The field is offered with every type in FIELD_TYPES as a choice and
                            // the mapped type preselected, uses the string length computed above,
                            // and is marked required when the category field is mandatory.
                            custom_fields.AddField(
                                field_name,
                                "",
                                false,
                                Fields.FIELD_TYPES,
                                ftype,
                                0,
                                length,
                                valreqd);
                            context.LogDebugMessage(LogLevel.Debug, $"Added custom field: {cf.ColumnName}");
                        }
                    }
                }
                else
                {
                    // Without a category there are no fields to read, so the call fails instead of
                    // returning an empty list.
                    context.LogDebugMessage(LogLevel.Error, "Category is required to get custom fields");
                    return new ActionResult(StatusCodes.Error, "Category is required to get custom fields");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while logging on or looking up the category,
                // is logged and returned as Error with a prefix naming this method.
                context.LogException(LogLevel.Exception, ex);
                return new ActionResult(StatusCodes.Error, $"GetCustomUploadFieldsAsync Ex: {ex.Message}");
            }
            // Reached only after the category fields were processed; the empty ActionResult is the
            // success result.
            return new ActionResult();
        }

        /// <summary>
        /// Connect to Therefore, upload document and set field values.
        /// </summary>
        /// <param name="context">PriraTor connector context parameter. Provides access to the ILogger interface</param>
        /// <param name="connection_settings">PriraTor connection settings interface</param>
        /// <param name="client_authorisation">PriraTor client authorisation interface</param>
        /// <param name="upload_settings">PriraTor upload expression settings interface</param>
        /// <param name="upload_field_set">PriraTor upload field set interface</param>
        /// <param name="document_path">Path to the document file</param>
        /// <param name="index_file_path">Path to the index file</param>
        /// <param name="document_references">Collection where document references can be added</param>
        /// <param name="cancellation_token">CancellationToken to allow for clean shutdown of the connector while processing</param>
        /// <returns>A Task to return an ActionResult: StatusCodes.Ok for success, StatusCodes.Error for failure</returns>
        public async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, CancellationToken cancellation_token)
        {
            try
            {
                var fields = new Fields();
                // Load splits Category into a name and an id, reads Parent Document with -1 as the
                // default, and reads Comment and Line Items Index Path.
                fields.Load(upload_field_set);

                IThereforeClient client;
                var result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);
                if (result.Status != StatusCodes.Ok)
                {
                    context.LogDebugMessage(LogLevel.Error, "Error logging on");
                    return new ActionResult(result.Status, new List<string> { "Error logging on" }.Concat(result.Errors));
                }

                int document_id = 0;
                CsvReader line_items = null;

                // Line items are optional; when no path is given, line_items stays null and the
                // reader gets no CSV.
                if (!string.IsNullOrEmpty(fields.LineItemsIndexPath))
                {
                    // The line items path is resolved by FileSystemUtil.GetFullPath, with the
                    // folder of the uploaded document as the base directory.
                    var full_path = FileSystemUtil.GetFullPath(fields.LineItemsIndexPath, System.IO.Path.GetDirectoryName(document_path));
                    context.LogDebugMessage(LogLevel.Debug, $"Line items file path = '{full_path}'");
                    // The CSV is read with a header row, quotation handling turned off and trimmed
                    // column names.
                    line_items = CsvReader.Open(full_path, hasHeader: true, ignoreQuotations: true, trimColumnNames: true, context);
                }

                // convert CustomFields into Therefore format
                var upload_fields = upload_field_set.CustomFields.Where(field => !string.IsNullOrEmpty(field.Value));
                // Fields with an empty value were filtered out above, so they never reach the
                // converter. The reader combines the field values with any CSV rows into the
                // category values sent with a new document.
                var category_values = CategoryUploadFieldReader.ReadValues(context, upload_fields, CreateCategoryFieldValue, line_items);

                // A parent document number of 0 or more means a revision; an empty value was
                // defaulted to -1 in Load and selects a new document instead.
                var revising_document = fields.ParentDocument > -1; // The Document is a revision
                if (revising_document)
                {
                    // Create a new version of the document
                    var add_result = client.AddVersion(document_path, fields.ParentDocument, fields.Comment);
                    // A new version takes only the file, the parent id and the comment;
                    // category_values are not passed on this path.
                    document_id = add_result.Value;
                    if (!add_result.Success)
                    {
                        return new ActionResult(StatusCodes.Error, add_result.ErrorMessage);
                    }
                }
                else
                {
                    // Create a new document
                    if (!string.IsNullOrEmpty(fields.CategoryName))
                    {
                        // CategoryId is 0 when Category was given as a plain name; the client
                        // receives both the name and the id.
                        var add_result = client.CreateDocument(document_path, fields.CategoryName, fields.CategoryId, fields.Comment, category_values);
                        document_id = add_result.Value;
                        if (!add_result.Success)
                        {
                            return new ActionResult(StatusCodes.Error, add_result.ErrorMessage);
                        }
                    }
                    else
                    {
                        context.LogDebugMessage(LogLevel.Error, "Category is required to create new document");
                        // A new document needs a category even when field values were supplied, so
                        // the upload fails here before anything is created.
                        return new ActionResult(StatusCodes.Error, "Category is required to create new document");
                    }

                }

                // The numeric id becomes the reference text, for example 1234 gives "1234", and
                // that text is used for all three value arguments under the key DOCID.
                var refval = string.Format("{0}", document_id);
                context.LogDebugMessage(LogLevel.Transaction, $"Document ID = {refval}");
                document_references.Add("DOCID", "Document ID", refval, refval, refval, DocumentReferenceTypes.GenericTransactionID);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Exception, ex);
                // Any exception, from the CSV, a value conversion or the client, is logged and
                // returned as Error with the bare exception message.
                return new ActionResult(StatusCodes.Error, ex.Message);
            }
            return new ActionResult();
        }

        /// <summary>
        /// Callback used by CategoryUploadFieldReader that builds one field value for a table cell
        /// or a plain field. The category type is chosen from the upload type string, and unknown
        /// types fall to String.
        /// </summary>
        private static CategoryFieldValue CreateCategoryFieldValue(ILogger context, string table_caption, int row_number, string column_name, string field_value, string field_type)
        {
            var fv = new CategoryFieldValue();
            fv.TableCaption = table_caption;
            fv.RowNumber = row_number;
            fv.ColumnName = column_name;

            switch (field_type)
            {
                case Fields.BOOLEAN_FIELD_TYPE:
                    fv.FieldType = CategoryFieldTypes.Boolean;
                    // Boolean converts even an empty value, unlike currency, date and integer,
                    // which leave FieldValue unset when the text is empty.
                    fv.FieldValue = StringConverter.ConvertToBoolean(field_value);
                    break;
                case Fields.CURRENCY_FIELD_TYPE:
                    fv.FieldType = CategoryFieldTypes.Currency;
                    if (!string.IsNullOrEmpty(field_value))
                    {
                        fv.FieldValue = StringConverter.ConvertToCurrency(field_value);
                    }
                    break;
                case Fields.DATE_FIELD_TYPE:
                    fv.FieldType = CategoryFieldTypes.Date;
                    if (!string.IsNullOrEmpty(field_value))
                    {
                        fv.FieldValue = StringConverter.ConvertToDate(field_value);
                    }
                    break;
                case Fields.INTEGER_FIELD_TYPE:
                    fv.FieldType = CategoryFieldTypes.Integer;
                    if (!string.IsNullOrEmpty(field_value))
                    {
                        fv.FieldValue = StringConverter.ConvertToInteger(field_value);
                    }
                    break;
                case Fields.KEYWORD_FIELD_TYPE:
                    fv.FieldType = CategoryFieldTypes.SingleKeyword;
                    // Keyword text is read in three ways. All digits is a keyword id, so "42"
                    // gives id 42 with no text. A "FindOrCreate:" prefix in any letter case gives
                    // the text after the first colon with the create flag set, so
                    // "findorcreate:Red" gives "Red". Anything else is matched as text, without
                    // creating.
                    if (Regex.IsMatch(field_value, @"^\d+$"))
                    {
                        context.LogDebugMessage(LogLevel.Transaction, $"Converting keyword value '{field_value}' to integer");
                        var keyword_ref = StringConverter.ConvertToInteger(field_value);
                        fv.FieldValue = new KeywordValue(keyword_ref, null, false);
                    }
                    else if (Regex.IsMatch(field_value, "^FindOrCreate:", RegexOptions.IgnoreCase))
                    {
                        // Splitting into at most two parts keeps later colons in the keyword text,
                        // so "FindOrCreate:A:B" gives "A:B".
                        var keyword_text = field_value.Split(new[] { ':' }, 2).ElementAtOrDefault(1);
                        fv.FieldValue = new KeywordValue(0, keyword_text, true);
                    }
                    else
                    {
                        fv.FieldValue = new KeywordValue(0, field_value, false);
                    }
                    break;
                case Fields.KEYWORD_MULTI_FIELD_TYPE:
                    // Multiple keywords are separated by "||" with any spaces around it, so "12 ||
                    // FindOrCreate:Blue||Green" gives "12", "FindOrCreate:Blue" and "Green". Each
                    // part is then read with the same three rules as a single keyword.
                    var input_values = Regex.Split(field_value, @" *\|\| *");
                    fv.FieldType = CategoryFieldTypes.MultipleKeyword;
                    fv.FieldValue = input_values.Select(keyword_value =>
                    {
                        if (Regex.IsMatch(keyword_value, @"^\d+$"))
                        {
                            context.LogDebugMessage(LogLevel.Transaction, $"Converting keyword value '{keyword_value}' to integer");
                            var keyword_ref = StringConverter.ConvertToInteger(keyword_value);
                            return new KeywordValue(keyword_ref, null, false);
                        }
                        if (Regex.IsMatch(keyword_value, "^FindOrCreate:", RegexOptions.IgnoreCase))
                        {
                            var keyword_text = keyword_value.Split(new[] { ':' }, 2).ElementAtOrDefault(1);
                            return new KeywordValue(0, keyword_text, true);
                        }
                        return new KeywordValue(0, keyword_value, false);
                    }).ToArray();
                    break;
                default: // string
                    // Any type string not matched above, including "String" itself, passes the
                    // text through unchanged.
                    fv.FieldType = CategoryFieldTypes.String;
                    fv.FieldValue = field_value;
                    break;
            }
            return fv;
        }

        /// <summary>
        /// An object reference selects the category by its id and ignores the name part; any other
        /// text selects by name.
        /// </summary>
        private ClientResult<ICategoryClient> GetCategoryByReferenceOrName(IThereforeClient client, string input_text)
        {
            if (ObjectReferenceUtil.IsReference(input_text))
            {
                string ref_name;
                int ref_id;
                ObjectReferenceUtil.Split(input_text, out ref_name, out ref_id);
                return client.GetCategory(ref_id);
            }
            else
            {
                return client.GetCategory(input_text);
            }
        }

        /// <summary>
        /// These types are never offered as upload fields. Every other type is kept and mapped by
        /// GetUploadFieldType, where types without their own case become String.
        /// </summary>
        internal static bool IsOmittedFieldType(CategoryFieldTypes field_type)
        {
            switch (field_type)
            {
                case CategoryFieldTypes.Custom:
                    return true;
                case CategoryFieldTypes.Label:
                    return true;
                case CategoryFieldTypes.NumericCounter:
                    return true;
                case CategoryFieldTypes.Table:
                    return true;
                case CategoryFieldTypes.TextCounter:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps category field types to the type names in Fields; any type without its own case
        /// becomes String.
        /// </summary>
        internal static string GetUploadFieldType(CategoryFieldTypes field_type)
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
                default:
                    return Fields.STRING_FIELD_TYPE;
            }
        }

        /// <summary>
        /// Defines the fixed field names and allowed type names, and holds the fixed values parsed
        /// from a field set; the instance properties are only filled after Load has been called.
        /// </summary>
        private class Fields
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
            /// Custom fields may use any type in FIELD_TYPES, while the fixed fields are limited to
            /// String. The switch in CreateCategoryFieldValue matches these same constants.
            /// </summary>
            public static readonly string[] FIELD_TYPES = new[] { STRING_FIELD_TYPE, BOOLEAN_FIELD_TYPE, CURRENCY_FIELD_TYPE, DATE_FIELD_TYPE, INTEGER_FIELD_TYPE, KEYWORD_FIELD_TYPE, KEYWORD_MULTI_FIELD_TYPE };
            public static readonly string[] STRING_FIELD_TYPES = new[] { STRING_FIELD_TYPE };

            public IFieldSet ActionFieldSet { get; set; }

            public int CategoryId { get; set; }
            public string CategoryName { get; set; }
            public int ParentDocument { get; set; }
            public string Comment { get; set; }
            public string LineItemsIndexPath { get; set; }

            public string GetFieldValue(string field_name, string default_value = "")
            {
                // Fields are looked up by exact name through the field set indexer, and a null or
                // empty value is replaced by the default.
                var value = ActionFieldSet.Fields[field_name].Value;
                if (string.IsNullOrEmpty(value)) value = default_value;
                return value;
            }

            public void Load(IFieldSet action_field_set)
            {
                ActionFieldSet = action_field_set;

                // Parse "Category" field to extract Reference or Name
                var category_value = GetFieldValue(CATEGORY_FIELD_NAME, "");
                // A reference yields both a name and an id; plain text keeps the whole value as
                // the name, with id 0.
                if (ObjectReferenceUtil.IsReference(category_value))
                {
                    string name;
                    int id;
                    ObjectReferenceUtil.Split(category_value, out name, out id);
                    CategoryName = name;
                    CategoryId = id;
                }
                else
                {
                    CategoryName = category_value;
                    CategoryId = 0;
                }
                // An empty value becomes "-1" before conversion, and -1 is also passed as the
                // conversion fallback.
                ParentDocument = StringConverter.ForceConvertToInteger(GetFieldValue(PARENT_DOCUMENT_FIELD_NAME, "-1"), -1);
                Comment = GetFieldValue(COMMENT_FIELD_NAME, "");

                // An empty value leaves the path empty, which tells UploadDocumentAsync to skip
                // line items.
                LineItemsIndexPath = GetFieldValue(LINE_ITEMS_INDEX_PATH_FIELD_NAME, "");
            }

            public static ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
            {
                // Arbitrary names are allowed so that custom fields can carry any category column
                // name or table column form such as "Items:1:Qty".
                upload_field_set.AvailableFieldTypes = FIELD_TYPES;
                upload_field_set.AllowArbitraryFieldNameEntry = true; // Dynamic field list
                // Category is the only required fixed field; all four fixed fields accept only the
                // String type.
                upload_field_set.AddField(CATEGORY_FIELD_NAME, "", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 255, 255, ValueRequiredTypes.Yes);
                upload_field_set.AddField(PARENT_DOCUMENT_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 255, 255, ValueRequiredTypes.No);
                upload_field_set.AddField(COMMENT_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 255, 255, ValueRequiredTypes.No);
                upload_field_set.AddField(LINE_ITEMS_INDEX_PATH_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 255, ValueRequiredTypes.No);
                return new ActionResult();
            }
        }
    }
}
