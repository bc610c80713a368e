/*
 * Wraps one Therefore COM server session for the connector. It connects, shows selection dialogs,
 * loads categories and case definitions, downloads and archives documents, adds versions and runs
 * full-text searches. Every server-facing operation except Disconnect catches exceptions, sends
 * them to the exception callback and returns a ClientResult marked Ok, Cancel or Error instead of
 * throwing. A single TheServer object is created per client and shared with each CategoryClient
 * and CaseDefinitionClient handed out, so they all run against whatever session Connect opened.
 * Each method that builds a TheDocument releases it in a finally block, whatever the outcome.
 */
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Therefore.Library.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using TMT = PriraTor.Connectors.Therefore.Library.Models;

namespace PriraTor.Connectors.Therefore.Library.COM
{
    /// <summary>
    /// Implements IThereforeClient over the COM API, reporting through two optional delegates
    /// rather than straight to a logger.
    /// </summary>
    public class ThereforeClient : IThereforeClient
    {
        /// <summary>
        /// Created once in each constructor and never replaced; the same instance is passed to
        /// every category and case-definition client this class creates.
        /// </summary>
        private readonly global::Therefore.API.TheServer _server;
        /// <summary>
        /// Set only by a Connect call that supplies a username; a current-user connection leaves
        /// any earlier value in place.
        /// </summary>
        private string _username;
        private string _password;
        private ILogger _logger;
        /// <summary>
        /// May be null when built through the delegate constructor, in which case LogMessage does
        /// nothing.
        /// </summary>
        private ClientLogger _loggerCallback;
        /// <summary>
        /// May be null as well; LogException then drops the exception silently.
        /// </summary>
        private ClientExceptionLogger _exceptionLoggerCallback;

        public ClientLogger LoggerCallback { get => _loggerCallback; set => _loggerCallback = value; }
        public ClientExceptionLogger ExceptionLoggerCallback { get => _exceptionLoggerCallback; set => _exceptionLoggerCallback = value; }
        public string Username => _username;
        public string Password => _password;

        /// <summary>
        /// Read live from the server object each time, so it reflects the session's current state
        /// rather than a cached flag.
        /// </summary>
        public bool IsConnected => _server.Connected;

        /// <summary>
        /// Binds both callbacks to the logger's debug and exception methods, so every message from
        /// this class reaches that logger.
        /// </summary>
        public ThereforeClient(ILogger logger)
        {
            _logger = logger;
            _loggerCallback = new ClientLogger(logger.LogDebugMessage);
            _exceptionLoggerCallback = new ClientExceptionLogger(logger.LogException);
            _server = new global::Therefore.API.TheServer();
        }

        /// <summary>
        /// Both callbacks are optional; with neither supplied the client runs with no logging at
        /// all.
        /// </summary>
        public ThereforeClient(ClientLogger logger_callback = null, ClientExceptionLogger exception_logger_callback = null)
        {
            _loggerCallback = logger_callback;
            _exceptionLoggerCallback = exception_logger_callback;

            _server = new global::Therefore.API.TheServer();
        }

        public void LogMessage(LogLevel log_level, string message)
        {
            // The null-conditional call makes logging a no-op when no callback is set.
            _loggerCallback?.Invoke(log_level, message);
        }

        public void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false)
        {
            // Forwards the flag that asks the callback to include inner exceptions as well.
            _exceptionLoggerCallback?.Invoke(log_level, ex, log_inner_exceptions);
        }

        /// <summary>
        /// Chooses between an integrated current-user login and a named login, based only on
        /// whether Username is null or empty.
        /// </summary>
        public ClientResult<bool> Connect(ConnectionParams connection_info)
        {
            try
            {
                LogMessage(LogLevel.Debug, $"Initialising Therefore class");

                // A null or empty username means the Windows identity of the process is used and
                // the stored credentials are left untouched.
                if (String.IsNullOrEmpty(connection_info.Username))
                {
                    LogMessage(LogLevel.Debug, $"Connecting to server as current user");

                    _server.Connect(global::Therefore.API.TheClientType.CustomApplication);
                }
                else
                {
                    LogMessage(LogLevel.Debug, $"Connecting to server as user '{connection_info.Username}'");

                    _server.Connect(global::Therefore.API.TheClientType.CustomApplication, connection_info.Username, connection_info.Password);

                    // Credentials are stored only after Connect returns without throwing, so a
                    // failed login never overwrites them.
                    _username = connection_info.Username;
                    _password = connection_info.Password;
                }

                // The Ok value is the live IsConnected state, so a call that throws nothing can
                // still yield Ok(false).
                return ClientResult<bool>.Ok(IsConnected);
            }
            catch (Exception ex)
            {
                // Unlike the other methods, connection failures also log inner exceptions, which
                // often hold the underlying COM or network cause.
                LogException(LogLevel.Error, ex, true);
                
                return ClientResult<bool>.Error(ex.Message);
            }
        }

        public void Disconnect()
        {
            LogMessage(LogLevel.Debug, $"Disconnecting from server");

            // No try block here, so any exception from the server propagates to the caller.
            _server.Disconnect(true);
        }

        /// <summary>
        /// Reports only whether a type library registration key exists under HKEY_CLASSES_ROOT; it
        /// neither loads nor calls the COM API.
        /// </summary>
        public static bool IsClientInstalled()
        {
            using (var key = Registry.ClassesRoot.OpenSubKey(@"TypeLib\{37687F89-8603-4E42-A5F4-4FBAB011D5F3}\3.0\0"))
            {
                // The using block disposes the key when it was found; a missing key gives null and
                // therefore false.
                return key != null;
            }
        }

        /// <summary>
        /// Opens the API's document picker and returns the chosen document id with its stream
        /// number.
        /// </summary>
        public ClientResult<(int id, int stream_no)> SelectDocument()
        {
            var document = new global::Therefore.API.TheDocument();

            try
            {
                var id = 0;
                // Starts at -1 so that an untouched value can be told apart from stream 0;
                // DownloadDocument maps negatives to 0.
                var stream_no = -1;

                LogMessage(LogLevel.Debug, $"Showing SelectDocument dialog");

                document.SelectDocument(0, this._server, out id, out stream_no);

                // Any id of 0 or below is reported as Cancel rather than Error.
                return id > 0 ? ClientResult<(int id, int stream_no)>.Ok((id, stream_no)) : ClientResult<(int id, int stream_no)>.Cancel();
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<(int id, int stream_no)>.Error(ex.Message);
            }
            finally
            {
                // Runs on every path, including cancel and exceptions.
                document.Close();
            }
        }

        /// <summary>
        /// Retrieves one document and writes a single stream of it into output_folder, returning
        /// the file path the API produced.
        /// </summary>
        public ClientResult<string> DownloadDocument(int document_id, int stream_no, string output_folder)
        {
            var document = new global::Therefore.API.TheDocument();

            try
            {
                LogMessage(LogLevel.Debug, $"Retrieving document by id '{document_id}'");

                document.Retrieve(document_id, "", this._server);

                // A negative stream number, such as the -1 default from SelectDocument, falls back
                // to the first stream.
                if (stream_no < 0)
                    stream_no = 0;

                LogMessage(LogLevel.Debug, $"Extracting file stream {stream_no}");

                // The returned path comes from the API, so the file name is chosen by the server
                // rather than by the caller.
                var file_path = document.ExtractStream(stream_no, output_folder);

                LogMessage(LogLevel.Debug, $"File extracted to '{file_path}'");

                return ClientResult<string>.Ok(file_path);
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<string>.Error(ex.Message);
            }
            finally
            {
                document.Dispose();
            }
        }

        public ClientResult<List<string>> GetCategoryNames()
        {
            try
            {
                LogMessage(LogLevel.Debug, $"Getting category names with archive permission");

                // Only categories the user may archive into are listed; each item is cast to
                // TheFolderItem and reduced to its name.
                var categories = this._server.GetCategories(global::Therefore.API.ThePermissionType.CategoryArchivePermission).Cast<global::Therefore.API.TheFolderItem>().Select(x => x.Name).ToList();

                return ClientResult<List<string>>.Ok(categories);
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<List<string>>.Error(ex.Message);
            }
        }

        public ClientResult<(string name, int id)> SelectCategory()
        {
            try
            {
                LogMessage(LogLevel.Debug, $"Showing SelectCategory dialog");

                // The return value is the category id and the name comes back through the out
                // parameter; tuple order is (name, id).
                var result = this._server.ShowCategorySelectionDialog(global::Therefore.API.ThePermissionType.CategoryArchivePermission, 0, out var category);

                // An id of 0 or below is reported as Cancel.
                return result > 0 ? ClientResult<(string name, int id)>.Ok((category, result)) : ClientResult<(string name, int id)>.Cancel();
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<(string name, int id)>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Loads a category by name and wraps it in a CategoryClient that shares this client and
        /// its server.
        /// </summary>
        public ClientResult<TMT.ICategoryClient> GetCategory(string category_name)
        {
            try
            {
                LogMessage(LogLevel.Debug, $"Getting category by name '{category_name}'");

                var category = new global::Therefore.API.TheCategory();

                category.Load(category_name, this._server);

                return ClientResult<TMT.ICategoryClient>.Ok(new CategoryClient(this, this._server, category));
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<TMT.ICategoryClient>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Same as the name overload, but loads by numeric id.
        /// </summary>
        public ClientResult<TMT.ICategoryClient> GetCategory(int category_id)
        {
            try
            {
                LogMessage(LogLevel.Debug, $"Getting category by id '{category_id}'");

                var category = new global::Therefore.API.TheCategory();

                category.Load(category_id, this._server);

                return ClientResult<TMT.ICategoryClient>.Ok(new CategoryClient(this, this._server, category));
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<TMT.ICategoryClient>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Gets the archive-permitted names, then loads each one in full, so the cost grows with
        /// the number of categories.
        /// </summary>
        public ClientResult<List<TMT.ICategoryClient>> GetCategories()
        {
            try
            {
                var category_names = GetCategoryNames();
                var categories = new List<TMT.ICategoryClient>();

                if (!category_names.Success)
                {
                    // Passes the failed names result through, keeping its error.
                    return ClientResult<List<TMT.ICategoryClient>>.Error(category_names);
                }

                foreach (var category_name in category_names.Value)
                {
                    var category = GetCategory(category_name);

                    if (category.Success)
                    {
                        categories.Add(category.Value);
                    }
                    else
                    {
                        // The first category that fails to load aborts the whole list, so a
                        // partial list is never returned.
                        return ClientResult<List<TMT.ICategoryClient>>.Error(category);
                    }
                }

                return ClientResult<List<TMT.ICategoryClient>>.Ok(categories);
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<List<TMT.ICategoryClient>>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Shows the case definition picker; a positive return is the chosen id and anything else
        /// is Cancel.
        /// </summary>
        public ClientResult<int> SelectCaseDefinition()
        {
            try
            {
                LogMessage(LogLevel.Debug, $"Showing SelectCategory dialog");

                var result = this._server.ShowCaseDefinitionSelectionDialog();

                return result > 0 ? ClientResult<int>.Ok( result) : ClientResult<int>.Cancel();
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<int>.Error(ex.Message);
            }
        }

        public ClientResult<List<TMT.ICategoryClient>> GetCaseDefinitions()
        {
            try
            {
                // Lists case definitions the user can access without folder entries; the folder
                // list output is not used.
                this._server.GetObjects(global::Therefore.API.TheObjectType.CaseDefinition, global::Therefore.API.ThePermissionType.AccessPermission, global::Therefore.API.TheGetObjectFlags.GetNoFolders, out global::Therefore.API.TheFolderItemList the_folder_item_list, out global::Therefore.API.TheFolderList the_folder_list);

                var cds = the_folder_item_list.Cast<global::Therefore.API.TheFolderItem>();
                var case_definitions = new List<TMT.ICategoryClient>();

                foreach (var cd in cds)
                {
                    // Each definition is loaded by ID, and the first failure ends the loop with
                    // that error.
                    var case_definition = GetCaseDefinition(cd.ID);

                    if (case_definition.Success)
                    {
                        case_definitions.Add(case_definition.Value);
                    }
                    else
                    {
                        return ClientResult<List<TMT.ICategoryClient>>.Error(case_definition);
                    }
                }

                return ClientResult<List<TMT.ICategoryClient>>.Ok(case_definitions);
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<List<TMT.ICategoryClient>>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Case definitions are returned through the same ICategoryClient interface as categories,
        /// wrapped in a CaseDefinitionClient.
        /// </summary>
        public ClientResult<TMT.ICategoryClient> GetCaseDefinition(int case_definition_no)
        {
            try
            {
                LogMessage(LogLevel.Debug, $"Getting case definition by no '{case_definition_no}'");

                var case_definition = new global::Therefore.API.TheCaseDefinition();

                case_definition.Load(case_definition_no, this._server);

                return ClientResult<TMT.ICategoryClient>.Ok(new CaseDefinitionClient(this, this._server, case_definition));
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<TMT.ICategoryClient>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Runs in a fixed order: create an empty document, set its category, attach the file, fill
        /// index fields, optionally show the profile form, apply auto-append data, then archive.
        /// The Ok value is whatever Archive returns.
        /// </summary>
        public ClientResult<int> CreateDocument(string file_path, string category_name, int category_id, string comments, List<CategoryFieldValue> field_values, bool show_profile_form)
        {
            var document = new global::Therefore.API.TheDocument();

            try
            {
                var document_path = "";

                LogMessage(LogLevel.Debug, $"Creating new document");

                // The path is passed by reference and starts empty.
                document.Create(ref document_path);

                // A positive id takes priority; otherwise the category is resolved by name.
                if (category_id > 0)
                {
                    LogMessage(LogLevel.Debug, $"Setting category '{category_name}' Id={category_id}");

                    document.IndexData.SetCategory(category_id, this._server);
                }
                else
                {
                    LogMessage(LogLevel.Debug, $"Setting category '{category_name}'");

                    document.IndexData.SetCategory(category_name, this._server);
                }

                LogMessage(LogLevel.Debug, $"Adding stream for file '{file_path}'");

                // The file becomes the document's only stream.
                document.AddStream(file_path, "", 0);

                // With null field values the whole index fill, including FillDependentFields, is
                // skipped.
                if (field_values != null)
                {
                    LogMessage(LogLevel.Debug, $"Loading category");

                    // The category is read once here for keyword lookups and table field
                    // resolution.
                    var category = document.IndexData.Category;

                    LogMessage(LogLevel.Debug, $"Grouping category fields");

                    //The documentation says field values need to be set in order. My solution is to group by the page number/table caption, then order by row number, then by column name.
                    //Setting row fields out of order, or having fields with hhigher row numbers in low row number tables (without the table being filled in) caused exceptions. Grouping and sorting seems to solve this.
                    foreach (var page_fields in field_values.GroupBy(x => x.TableCaption))
                    {
                        // For example, fields (row 2, "B"), (row 1, "B"), (row 1, "A") are set as
                        // row 1 "A", row 1 "B", then row 2 "B".
                        var row_fields = page_fields.OrderBy(x => x.RowNumber).ThenBy(x => x.ColumnName).ToList();

                        //Fill table
                        global::Therefore.API.TheTableDataType table_data = null;
                        global::Therefore.API.TheCategoryField the_field = null;

                        // A null or empty caption marks plain header fields, which are set
                        // directly on the index data; any other caption names a table field.
                        if (!String.IsNullOrEmpty(page_fields.Key))
                        {
                            LogMessage(LogLevel.Debug, $"Initialising table '{page_fields.Key}'");

                            the_field = CategoryClient.GetTableField(category, page_fields.Key);
                            // The table's current value is fetched, filled row by row below, then
                            // written back as a whole once the group is done.
                            table_data = document.IndexData.GetTableValue(the_field.FieldNo);
                        }

                        foreach (var row_field in row_fields)
                        {
                            LogMessage(LogLevel.Trace, $"Getting field by column name '{row_field.ColumnName}'");

                            // The field is looked up by column name on each row and provides the
                            // ColName used for both plain and table setters.
                            var category_field = document.IndexData.Category.GetFieldByColName(row_field.ColumnName);

                            // Null values skip conversion but are still written below, which
                            // clears the field.
                            if (row_field.FieldValue != null)
                            {
                                switch (row_field.FieldType)
                                {
                                    case CategoryFieldTypes.Boolean:
                                        // Boolean values are stored as integers: true becomes 1
                                        // and false becomes 0.
                                        var d = (bool)row_field.FieldValue;

                                        LogMessage(LogLevel.Trace, $"Converting boolean value '{d}' to integer");

                                        row_field.FieldValue = d ? 1 : 0;
                                        break;
                                    case CategoryFieldTypes.Currency:
                                        // Currency arrives as decimal and is narrowed to double
                                        // before being handed to the API.
                                        var dc = (decimal)row_field.FieldValue;

                                        LogMessage(LogLevel.Trace, $"Converting currency value '{dc}' to double");

                                        row_field.FieldValue = (double)dc;
                                        break;
                                    case CategoryFieldTypes.SingleKeyword:
                                        // A keyword with a positive Id is used as is; otherwise
                                        // its Name is resolved, and auto-created if allowed.
                                        var sk = row_field.FieldValue as KeywordValue;

                                        if (sk.Id > 0)
                                        {
                                            row_field.FieldValue = sk.Id;
                                        }
                                        else
                                        {
                                            LogMessage(LogLevel.Debug, $"Resolving keyword by name '{sk.Name}'");

                                            var keyword = GetKeywordByName(category, category_field, sk.Name, sk.AutoCreate);

                                            row_field.FieldValue = keyword.Id;
                                        }
                                        break;
                                    case CategoryFieldTypes.MultipleKeyword:
                                        // Each keyword in the array is turned into an id the same
                                        // way as a single keyword, giving an int array in input
                                        // order.
                                        var keyword_ids = new List<int>();
                                        foreach (var mk in row_field.FieldValue as KeywordValue[])
                                        {
                                            if (mk.Id > 0)
                                            {
                                                keyword_ids.Add(mk.Id);
                                            }
                                            else
                                            {
                                                LogMessage(LogLevel.Debug, $"Resolving keyword by name '{mk.Name}'");

                                                var keyword = GetKeywordByName(category, category_field, mk.Name, mk.AutoCreate);

                                                keyword_ids.Add(keyword.Id);
                                            }
                                        }
                                        row_field.FieldValue = keyword_ids.ToArray();
                                        break;
                                }
                            }

                            // A null table_data means this group had no table caption, so the
                            // value goes to a plain field.
                            if (table_data == null)
                            {
                                LogMessage(LogLevel.Debug, $"Setting column '{row_field.ColumnName}' value '{(row_field.FieldValue ?? "")}'");

                                document.IndexData.SetValueByColName(category_field.ColName, row_field.FieldValue);
                            }
                            else
                            {
                                LogMessage(LogLevel.Debug, $"Setting row {row_field.RowNumber} column '{row_field.ColumnName}' value '{(row_field.FieldValue ?? "")}'");

                                // Model row numbers start at 1 and API rows at 0, so row 1 is
                                // written to index 0.
                                table_data.SetValue(category_field.ColName, row_field.RowNumber - 1, row_field.FieldValue);
                            }
                        }

                        if (table_data != null)
                        {
                            LogMessage(LogLevel.Debug, $"Setting table field '{page_fields.Key}' value");

                            // Written once per table after all its rows are set; skipping this
                            // would leave the table unchanged.
                            document.IndexData.SetTableValue(the_field.IndexDataFieldName, table_data);
                        }
                    }

                    LogMessage(LogLevel.Debug, $"Filling dependency fields");

                    // Runs once, after every group, so dependent fields are computed from the
                    // final values.
                    document.IndexData.FillDependentFields(this._server);
                }

                //Showing profile form mimics the 'Therefore' GUI behaviour, with categories having dependency fields that reference index data of other categories, such as national ids.
                //When the profile form is displayed this updates the field associated with the dependency (ReferenceColumnName). Web access does not serve this function, so reference fields are left null.
                if (show_profile_form)
                {
                    LogMessage(LogLevel.Debug, $"Displaying edit index data form");

                    // Any return other than 1 counts as cancel; the document is then disposed in
                    // finally without being archived.
                    if (document.IndexData.EditIxData(this._server, "", "", System.IO.Path.GetFileName(file_path)) != 1)
                    {
                        LogMessage(LogLevel.Debug, $"User cancelled");

                        //User cancelled
                        return ClientResult<int>.Cancel();
                    }
                }

                //Auto append will set field values from another document in Therefore.
                if (document.IndexData.Category.AutoAppendMode != global::Therefore.API.TheAutoAppendMode.Disabled)
                {
                    // This check runs whether or not field values or the profile form were used.
                    LogMessage(LogLevel.Debug, $"Getting auto append index data");

                    var auto_append_index_data = document.IndexData.GetAutoAppendIxData(this._server);

                    // Index data is copied in only when the auto-append result carries a document
                    // number above zero.
                    if (auto_append_index_data.DocNo > 0)
                    {
                        LogMessage(LogLevel.Debug, $"Applying auto append index data: {auto_append_index_data}");

                        document.IndexData.CopyFrom(auto_append_index_data);
                    }
                }

                LogMessage(LogLevel.Debug, $"Archiving document");

                // The comments are passed to Archive as the archive comment.
                return ClientResult<int>.Ok(document.Archive(this._server, 0, comments, false));
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<int>.Error(ex.Message);
            }
            finally
            {
                document.Dispose();
            }
        }

        /// <summary>
        /// Checks out an existing document, overwrites stream 0 with the new file's bytes and
        /// checks it in as a new version.
        /// </summary>
        public ClientResult<int> AddVersion(string file_path, int document_id, string comments)
        {
            var document = new global::Therefore.API.TheDocument();
            // Records a successful check-out so the catch block undoes only a check-out this call
            // actually made.
            var checked_out = false;

            try
            {
                LogMessage(LogLevel.Debug, $"Opening document {document_id}");

                document.Retrieve(document_id, 0, "", this._server, false);

                LogMessage(LogLevel.Debug, $"Checking out document");

                // A result of 1 means the check-out succeeded; any other value falls through to
                // the error naming current_user.
                if (document.CheckOut(this._server, 0, out var current_user, out var checked_out_no) == 1)
                {
                    checked_out = true;

                    LogMessage(LogLevel.Debug, $"Checking stream file type");

                    // Only stream 0 is examined and replaced; any other streams are left as they
                    // are.
                    document.GetStreamInfo(0, out var stream_file_path);

                    var stream_file_extension = System.IO.Path.GetExtension(stream_file_path);
                    var new_file_extension = System.IO.Path.GetExtension(file_path);

                    // The new version must keep the same file extension as stream 0, compared
                    // case-insensitively. A mismatch undoes the check-out and returns an error
                    // before any bytes are written.
                    if (!String.Equals(stream_file_extension, new_file_extension, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The check-out is undone before returning, so the document is not left
                        // locked by this call.
                        document.UndoCheckOut(this._server);
                        return ClientResult<int>.Error($"File type '{new_file_extension}' is incompatible with stream type '{stream_file_extension}'");
                    }

                    using (var fs = System.IO.File.OpenRead(file_path))
                    {
                        //https://stackoverflow.com/questions/1415305/saving-a-stream-to-create-an-object-istream-in-c
                        LogMessage(LogLevel.Debug, $"Getting stream 0");

                        var stream = (IStream)document.GetStream(0);

                        LogMessage(LogLevel.Debug, $"Setting stream size = {fs.Length}");

                        // Sizing the stream to the file length first means a shorter new file
                        // leaves no stale bytes from the old content.
                        stream.SetSize(fs.Length);

                        // Bytes are copied in 204800-byte chunks.
                        byte[] buffer = new byte[204800];
                        long remaining_length = fs.Length;
                        int bytes_read = 0;

                        LogMessage(LogLevel.Debug, $"Writing bytes to stream");

                        // For example, a 500000-byte file is read as 204800, 204800 and 90400
                        // bytes before remaining_length reaches 0.
                        while (remaining_length > 0)
                        {
                            bytes_read = fs.Read(buffer, 0, buffer.Length);
                            remaining_length -= bytes_read;
                            // Only bytes_read bytes are written, so the last partial chunk carries
                            // no leftover buffer data; IntPtr.Zero skips reporting the written
                            // count.
                            stream.Write(buffer, bytes_read, IntPtr.Zero);
                        }
                    }

                    LogMessage(LogLevel.Debug, $"Checking in document");

                    // The Ok value is whatever CheckIn returns.
                    return ClientResult<int>.Ok(document.CheckIn(this._server, comments));
                }

                // Reached only when CheckOut did not return 1.
                return ClientResult<int>.Error($"Document is checked out to user '{current_user}'");
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                if (checked_out)
                {
                    // Releases the lock after a failure partway through writing or check-in.
                    document.UndoCheckOut(this._server);
                }

                return ClientResult<int>.Error(ex.Message);
            }
            finally
            {
                document.Dispose();
            }
        }

        /// <summary>
        /// Resolves a keyword name to a keyword of the given field, creating it only when
        /// auto_create is set.
        /// </summary>
        private TMT.Keyword GetKeywordByName(global::Therefore.API.TheCategory category, global::Therefore.API.TheCategoryField the_field, string keyword_name, bool auto_create)
        {
            // The first keyword whose name matches, ignoring case under the current culture, wins.
            var keyword = CategoryClient.GetKeywords(this, this._server, category, the_field).FirstOrDefault(item => String.Equals(item.Name, keyword_name, StringComparison.CurrentCultureIgnoreCase));

            if (keyword == null)
            {
                //When importing files we may not know the index information so we let keywords be auto-created on the fly.
                if (auto_create)
                {
                    // The created keyword is returned in place of the missing match, so the caller
                    // still gets an Id.
                    keyword = CategoryClient.CreateKeyword(this, this._server, category, the_field, keyword_name);
                }
                else
                {
                    //If we are taking live index data and we don't find a matching keyword we throw an exception because we don't want to automatically add the name of the associated value
                    throw new Exception($"Could not find keyword by name '{keyword_name}");
                }
            }

            return keyword;
        }

        /// <summary>
        /// Search documents by the suppied query.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="category_ids"></param>
        /// <param name="search_index"></param>
        /// <param name="search_content"></param>
        /// <returns></returns>
        public ClientResult<List<(int id, string file_name)>> SearchDocuments(string query, List<int> category_ids = null, bool search_index = true, bool search_content = false)
        {
            // Builds a full-text query over index data and/or content, limited to a set of
            // category ids.
            try
            {
                var fulltext_query = new global::Therefore.API.TheFullTextQuery();
                fulltext_query.ContextMode = global::Therefore.API.TheFullTextContext.FTContextOn;
                fulltext_query.ContextMaxSizeKB = 0;
                // The two flags choose whether index data, file content or both are searched.
                fulltext_query.SetSearchScope(search_index, search_content);
                fulltext_query.Search = query;

                //If we are using indexes we need to define which categories to search. By default we search catgories that have fulltext indexes enabled.
                if (category_ids == null || !category_ids.Any())
                {
                    // With no ids given, every archive-permitted category is loaded and only those
                    // with full text enabled are kept.
                    var categories_client_result = GetCategories();

                    if (categories_client_result.Success)
                    {
                        category_ids = categories_client_result.Value.Where(x => x.FullTextEnabled).Select(x => x.Id).ToList();
                    }
                    else
                    {
                        // Only the error message is passed on here, unlike GetCategories, which
                        // passes the whole result.
                        return ClientResult<List<(int id, string file_name)>>.Error(categories_client_result.ErrorMessage);
                    }
                }

                // Ids are copied into the API's own integer array type, which the query's
                // Categories property takes.
                var categories = new global::Therefore.API.TheIntArray();

                foreach (var category_id in category_ids)
                {
                    categories.Add(category_id);
                }

                fulltext_query.Categories = categories;

                //Run query
                var fulltext_results = fulltext_query.Execute(this._server);

                var results = new List<(int, string)>();

                // Each result row contributes its document number and title; the title is returned
                // as file_name.
                foreach (global::Therefore.API.TheFullTextQueryResultRow result in fulltext_results)
                {
                    results.Add((result.DocNo, result.Title));
                }

                return ClientResult<List<(int id, string file_name)>>.Ok(results);
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return ClientResult<List<(int id, string file_name)>>.Error(ex.Message);
            }
        }
    }
}
