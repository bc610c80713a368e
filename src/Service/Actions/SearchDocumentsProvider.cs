/*
 * Exposes a document search with one search type, Documents. Its three fields choose the index and
 * content flags passed to SearchDocuments. SearchNodesAsync loads the category ids from the search
 * settings and opens a client through the shared Connector. It turns the first query filter into a
 * wildcard expression with ApplyOperators, maps the filter's field id to flags with GetSearchType,
 * and runs the search. The returned id/title pairs become leaf nodes sorted by title. Failures met
 * during the call come back as a result with a status and messages.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Core.Model;
using PriraTor.Connectors.Sdk.Service;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Therefore.Library;
using PriraTor.Connectors.Sdk.Common;

namespace PriraTor.Connectors.Therefore.Service.Actions
{
    [ActionDescriptor("SearchDocuments", "Search Documents", Description = "Search for documents.")]
    class SearchDocumentsProvider : ISearch
    {
        /// <summary>
        /// Shared connector, used on each search to build a client from the connection settings and
        /// authorisation.
        /// </summary>
        private readonly Connector _connector;

        /// <summary>
        /// These strings are both the field ids offered by GetSearchTypesAsync and the cases
        /// matched in GetSearchType, so the two must stay in step.
        /// </summary>
        public const string SEARCH_TYPE_INDEX = "Index";
        public const string SEARCH_TYPE_CONTENT = "Content";
        public const string SEARCH_TYPE_BOTH = "Both";

        public SearchDocumentsProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings search_settings)
        {
            return Settings.SettingDefinitions(context, search_settings);
        }

        /// <summary>
        /// Builds the same fixed search type on every call without using the connection or
        /// settings. Each field lists only Contains as its operator.
        /// </summary>
        public async Task<GetSearchTypesResult> GetSearchTypesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, CancellationToken cancellation_token)
        {
            var searchDocumentsSearchType = new SearchType("Documents", "Documents");

            searchDocumentsSearchType.Fields.Add(new SearchField(SEARCH_TYPE_INDEX, SEARCH_TYPE_INDEX, new[] { FilterOperators.Contains }));
            searchDocumentsSearchType.Fields.Add(new SearchField(SEARCH_TYPE_CONTENT, SEARCH_TYPE_CONTENT, new[] { FilterOperators.Contains }));
            searchDocumentsSearchType.Fields.Add(new SearchField(SEARCH_TYPE_BOTH, SEARCH_TYPE_BOTH, new[] { FilterOperators.Contains }));

            return new GetSearchTypesResult(StatusCodes.AR_SUCCESS, new[] { searchDocumentsSearchType });
        }

        public async Task<SearchNodesResult> SearchNodesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, SearchQuery search_query, string parent_id, CancellationToken cancellation_token)
        {
            IThereforeClient thereforeClient = null;
            try
            {
                var settings = new Settings();
                settings.Load(search_settings);

                // The client comes back through the out parameter and is used only after the
                // status is checked. The log-on message is placed in front of the connector's
                // errors.
                var actionResult = _connector.CreateClient(context, connection_settings, client_authorisation, out thereforeClient);
                if (actionResult.Status != StatusCodes.AR_SUCCESS)
                {
                    context.LogDebugMessage(LogLevel.Error, "Error logging on");
                    return new SearchNodesResult(actionResult.Status, new[] { "Error logging on" }.Concat(actionResult.Errors));
                }

                // Only the first filter is used. A query with no filters makes First throw, which
                // the catch below turns into a user error.
                var filter = search_query.Filters.First();

                var exp = ApplyOperators(filter.Operator, filter.Value);
                var (useIndexes, useContent) = GetSearchType(filter.FieldId);

                // The category ids are passed on exactly as Load produced them, including an empty
                // list when the setting was blank.
                var clientResult = thereforeClient.SearchDocuments(exp, settings.SearchCategories, useIndexes, useContent);
                if (!clientResult.Success)
                {
                    return new SearchNodesResult(StatusCodes.AR_USER_ERROR, clientResult.ErrorMessage);
                }

                var properties = new List<NodeProperty>();

                properties.Add(new NodeProperty("Id", "Id"));
                properties.Add(new NodeProperty("Title", "Title"));

                // Each result is read as a pair of document id and title. Nulls are dropped and
                // results are sorted by title. Each becomes a leaf node whose Id is the id as
                // text, with Id and Title properties matching the two columns above. For example,
                // (17, "Invoice") gives node "17" named Invoice.
                var dataItems = clientResult.Value
                    .NonNull()
                    .OrderBy(document => document.Item2)
                    .Select(document =>
                        new SearchNode()
                        {
                            Id = string.Format("{0}", document.Item1),
                            IsContainer = false,
                            Name = document.Item2,
                            HasChildren = false,
                            Properties = new Dictionary<string, string>()
                            {
                                ["Id"] = string.Format("{0}", document.Item1),
                                ["Title"] = document.Item2
                            }
                    });


                return new SearchNodesResult(StatusCodes.AR_SUCCESS, properties, dataItems);
            }
            catch (Exception ex)
            {
                // An exception is logged and turned into a user error carrying only its message.
                context.LogException(LogLevel.Information, ex);
                return new SearchNodesResult(StatusCodes.AR_USER_ERROR, ex.Message);
            }
        }

        /// <summary>
        /// Maps a field id to (useIndexes, useContent). Index gives (true, false), Content gives
        /// (false, true), and Both gives (true, true). A null or unknown id falls back to index
        /// only.
        /// </summary>
        public static (bool, bool) GetSearchType(string search_type)
        {
            switch (search_type)
            {
                case SEARCH_TYPE_INDEX:
                    return (true, false);
                case SEARCH_TYPE_CONTENT:
                    return (false, true);
                case SEARCH_TYPE_BOTH:
                    return (true, true);
            }
                
            return (true, false);
        }

        /// <summary>
        /// Wraps the term in '*' by operator. With the term inv, Contains gives *inv*, StartsWith
        /// gives inv*, and EndsWith gives *inv. Equals and every other operator leave the term
        /// unchanged.
        /// </summary>
        public static string ApplyOperators(FilterOperators filter, string exp)
        {
            switch (filter)
            {
                case FilterOperators.Contains:
                    return $"*{exp}*";
                case FilterOperators.StartsWith:
                    return $"{exp}*";
                case FilterOperators.EndsWith:
                    return $"*{exp}";
                case FilterOperators.Equals:
                default:
                    return exp;
            }
        }

        class Settings
        {
            public const string SEARCH_CATEGORIES_DELIMITER = "|";
            public const string SEARCH_CATEGORIES = "SearchCategories";

            public List<int> SearchCategories { get; private set; }

            /// <summary>
            /// Splits on '|' dropping empty pieces, trims each piece and parses it as an int, so "
            /// 3| 7||12" gives [3, 7, 12] and a blank value gives an empty list. A whitespace-only
            /// piece, as in "3| |7", is not dropped but trims to empty and makes int.Parse throw.
            /// Any non-numeric piece throws too, and SearchNodesAsync reports that as a user error.
            /// </summary>
            public void Load(ISettings action_settings)
            {
                var searchCategories = action_settings[SEARCH_CATEGORIES].Value.Split(new string[] { SEARCH_CATEGORIES_DELIMITER }, StringSplitOptions.RemoveEmptyEntries);
                this.SearchCategories = searchCategories.Select((x) => int.Parse(x.Trim())).ToList();
            }

            /// <summary>
            /// Declares the one free-text setting with no validation and always returns true.
            /// </summary>
            public static bool SettingDefinitions(IContext context, ISettings search_settings)
            {
                search_settings.AddTextSetting(SEARCH_CATEGORIES, "Categories to search under", "Enter the Categories to search under (separated by '|'), or leave blank for all", TextBoxValidations.None, "");
                return true;
            }
        }
    }
}
