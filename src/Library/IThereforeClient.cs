/*
 * Declares one server connection: logging callbacks, connecting, choosing and downloading
 * documents, reading categories and case definitions, filing new documents or versions, and
 * searching. Apart from LogMessage and Disconnect, its operations return ClientResult values.
 * Callers such as the output form read these through Success, Value, ErrorMessage and Cancelled.
 */
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Therefore.Library.Models;

namespace PriraTor.Connectors.Therefore.Library
{
    /// <summary>
    /// One connection to the server, as the connectors, the pool and the category clients use it.
    /// </summary>
    public interface IThereforeClient
    {
        ClientLogger LoggerCallback { get; set; }
        ClientExceptionLogger ExceptionLoggerCallback { get; set; }
        string Username { get; }
        bool IsConnected { get; }

        void LogMessage(LogLevel log_level, string message);
        ClientResult<bool> Connect(ConnectionParams connection_info);
        void Disconnect();

        ClientResult<(int id, int stream_no)> SelectDocument();
        ClientResult<string> DownloadDocument(int document_id, int stream_no, string output_folder);
        ClientResult<List<string>> GetCategoryNames();
        ClientResult<(string name, int id)> SelectCategory();
        ClientResult<ICategoryClient> GetCategory(string category_name);
        ClientResult<ICategoryClient> GetCategory(int category_id);
        ClientResult<List<ICategoryClient>> GetCategories();
        ClientResult<int> SelectCaseDefinition();
        ClientResult<List<ICategoryClient>> GetCaseDefinitions();
        ClientResult<ICategoryClient> GetCaseDefinition(int case_definition_no);
        /// <summary>
        /// The output form passes only a category name, with id 0 and null field values, and sets
        /// show_profile_form so the index form asks for the values.
        /// </summary>
        ClientResult<int> CreateDocument(string file_path, string category_name, int category_id, string comments, List<CategoryFieldValue> field_values, bool show_profile_form = false);
        ClientResult<int> AddVersion(string file_path, int document_id, string comments);
        ClientResult<List<(int id, string file_name)>> SearchDocuments(string query, List<int> category_ids = null, bool search_index = true, bool search_content = false);
    }
}
