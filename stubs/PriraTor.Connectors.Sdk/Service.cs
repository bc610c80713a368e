// Stand-in for the host's connector SDK: what the Service connector implements and is handed.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Core.Model;
using PriraTor.Connectors.Sdk.Data;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Sdk.Service
{
    /// <summary>
    /// Ok, Success and AR_SUCCESS are one value; every other value is a failure.
    /// </summary>
    public enum StatusCodes
    {
        Ok,
        Success = Ok,
        AR_SUCCESS = Ok,
        Error,
        BadRequest,
        AR_USER_ERROR,
        Cancelled,
        NotAuthorised
    }

    /// <summary>
    /// A new ActionResult is a success with no errors.
    /// </summary>
    public class ActionResult
    {
        public ActionResult() : this(StatusCodes.Success)
        {
        }

        public ActionResult(StatusCodes status, IEnumerable<string> errors = null)
        {
            Status = status;
            Errors = (errors ?? Enumerable.Empty<string>()).ToList();
        }

        public ActionResult(StatusCodes status, string error) : this(status, new[] { error })
        {
        }

        public StatusCodes Status { get; set; }
        public List<string> Errors { get; }
    }

    public interface IConnector
    {
        void RegisterActions(IContext context, IConnectorActions actions);
        bool SettingDefinitions(IContext context, ISettings setting_definitions);
        ActionResult CheckUserAuth(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation);
        bool InteractiveAuthorisationParameters(IContext context, ISettings connection_settings, InteractiveAuthorisationParameters authorisation_parameters);
        bool Heartbeat(IContext context);
        bool Load(IContext context);
        bool Unload(IContext context);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Authorisation
{
    public enum InteractiveAuthorisationTypes
    {
        NotRequired
    }

    public class ClientAuthorisation
    {
        public InteractiveAuthorisationTypes Type { get; set; }
    }

    public class InteractiveAuthorisationParameters
    {
        public InteractiveAuthorisationTypes Type { get; set; }
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions
{
    public interface IDownload : IAction
    {
        Task<Download.GetContentStreamResult> GetContentStreamAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings download_settings, string node_id, CancellationToken cancellation_token);
    }

    public interface ILookup : IAction
    {
        Task<Lookup.LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings lookup_settings, CancellationToken cancellation_token);
    }

    public interface ISearch : IAction
    {
        Task<Search.GetSearchTypesResult> GetSearchTypesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, CancellationToken cancellation_token);
        Task<Search.SearchNodesResult> SearchNodesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, Search.SearchQuery search_query, string parent_id, CancellationToken cancellation_token);
    }

    public interface IUpload : IAction
    {
        Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, Upload.IFieldSetDefinition upload_field_set, CancellationToken cancellation_token);
        Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, Upload.IFieldSet current_field_set, Upload.ICustomFields custom_fields, CancellationToken cancellation_token);
        Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, Upload.IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, CancellationToken cancellation_token);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Download
{
    public class GetContentStreamResult : ActionResult
    {
        public GetContentStreamResult()
        {
        }

        public GetContentStreamResult(StatusCodes status, IEnumerable<string> errors) : base(status, errors)
        {
        }

        public GetContentStreamResult(StatusCodes status, string error) : base(status, error)
        {
        }

        public string FileName { get; set; }
        public long ContentLength { get; set; }
        public Stream ContentStream { get; set; }
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Lookup
{
    public class LookupValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class LookupValuesResult : ActionResult
    {
        public LookupValuesResult(StatusCodes status, IEnumerable<string> errors) : base(status, errors)
        {
        }

        public LookupValuesResult(StatusCodes status, string error) : base(status, error)
        {
        }

        public LookupValuesResult(StatusCodes status, IEnumerable<LookupValue> values) : base(status)
        {
            Values = values.ToList();
        }

        public List<LookupValue> Values { get; } = new List<LookupValue>();
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Search
{
    public enum FilterOperators
    {
        Contains, StartsWith, EndsWith, Equals
    }

    public class SearchField
    {
        public SearchField(string id, string name, FilterOperators[] operators)
        {
            Id = id;
            Name = name;
            Operators = operators;
        }

        public string Id { get; }
        public string Name { get; }
        public FilterOperators[] Operators { get; }
    }

    public class SearchType
    {
        public SearchType(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public List<SearchField> Fields { get; } = new List<SearchField>();
    }

    public class SearchFilter
    {
        public string FieldId { get; set; }
        public FilterOperators Operator { get; set; }
        public string Value { get; set; }
    }

    public class SearchQuery
    {
        public List<SearchFilter> Filters { get; } = new List<SearchFilter>();
    }

    public class GetSearchTypesResult : ActionResult
    {
        public GetSearchTypesResult(StatusCodes status, IEnumerable<SearchType> search_types) : base(status)
        {
            SearchTypes = search_types.ToList();
        }

        public List<SearchType> SearchTypes { get; }
    }

    public class SearchNodesResult : ActionResult
    {
        public SearchNodesResult(StatusCodes status, IEnumerable<string> errors) : base(status, errors)
        {
        }

        public SearchNodesResult(StatusCodes status, string error) : base(status, error)
        {
        }

        public SearchNodesResult(StatusCodes status, IEnumerable<NodeProperty> properties, IEnumerable<SearchNode> nodes) : base(status)
        {
            Properties = properties.ToList();
            Nodes = nodes.ToList();
        }

        public List<NodeProperty> Properties { get; } = new List<NodeProperty>();
        public List<SearchNode> Nodes { get; } = new List<SearchNode>();
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Upload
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
        void AddField(string name, string default_value, bool key_field, string[] available_types, string selected_type, int default_length, int max_length, ValueRequiredTypes value_required);
    }

    public interface IFieldSetDefinition
    {
        void AddField(string name, string default_value, bool key_field, string[] available_types, string selected_type, int default_length, int max_length, ValueRequiredTypes value_required);
        string[] AvailableFieldTypes { get; set; }
        bool AllowArbitraryFieldNameEntry { get; set; }
    }
}
