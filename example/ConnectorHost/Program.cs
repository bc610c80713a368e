/*
 * Runs one connector action from the command line and reports it on the console. It returns 0 when
 * the action succeeds, 1 when it does not, and 2 on a usage error. Main finds the first concrete
 * connector type of the chosen side in the connector assembly. It calls Load, SettingDefinitions
 * and RegisterActions, fills the settings, runs the action and then calls Unload. The NAME=VALUE
 * arguments live in _inputs, which Main fills first and the later steps read: Fill copies them
 * onto settings and upload fields, and Input returns single host inputs. RunClient and RunService
 * choose what to call by testing which action interface the created action implements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Core.DataTypes;
using ClientSdk = PriraTor.Connectors.Sdk.Client;
using ServiceSdk = PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace ConnectorHost
{
    /// <summary>
    /// Does the host's part for one action: ConnectorHost client|service ACTION [NAME=VALUE ...].
    /// NAME=VALUE fills a connection or action setting of that id; the host's own inputs are
    /// document=, target=, node=, search=, operator=, value=, previous=, field.NAME=, fields,
    /// browse= and browsefield=.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Keys compare case-insensitively, so field.category= and field.Category= are the same
        /// input, and a repeated name keeps its last value. Setting ids and host inputs share this
        /// one dictionary, so a setting whose id equals a host input name, such as document, is
        /// filled with that input too.
        /// </summary>
        private static readonly Dictionary<string, string> _inputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Windows Forms dialogs that the connector or its pickers open need the main thread to be
        /// a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: ConnectorHost client|service ACTION [NAME=VALUE ...]");
                // Exit code 2 keeps a usage error apart from 1, which means the action ran and did
                // not succeed.
                return 2;
            }
            foreach (var arg in args.Skip(2))
            {
                // This splits only at the first '=', so search=a=b gives the key search with the
                // value a=b. An argument without '=' is stored with an empty value, which is how
                // the flag fields is passed; the code tests for it with ContainsKey.
                var parts = arg.Split(new[] { '=' }, 2);
                _inputs[parts[0]] = parts.Length > 1 ? parts[1] : "";
            }

            // Only an exact, case-sensitive client selects the client side; any other first
            // argument runs the service side.
            var client_side = args[0] == "client";
            var connector_interface = client_side ? typeof(ClientSdk.IConnector) : typeof(ServiceSdk.IConnector);
            // Both connector kinds are looked up in the assembly that holds the client Connector.
            // First throws InvalidOperationException when no concrete type implements the
            // interface, and it takes the earliest in GetTypes order when several do.
            var connector_type = typeof(PriraTor.Connectors.Therefore.Client.Connector).Assembly.GetTypes().First(type => connector_interface.IsAssignableFrom(type) && !type.IsAbstract);
            // Passing true lets a non-public parameterless constructor be used.
            var connector = Activator.CreateInstance(connector_type, true);

            var context = new Context();
            if (_inputs.TryGetValue("previous", out var previous))
            {
                // With previous=, PreviousDocumentReferences gets one entry with the id DOCID and
                // the given internal value, so an action that reads that list finds it.
                context.PreviousDocumentReferences.Add(new DocumentReference { Id = "DOCID", InternalValue = previous });
            }
            var connection_settings = new Settings();
            var actions = new ConnectorActions();
            bool ok;
            if (connector is ClientSdk.IConnector client_connector)
            {
                client_connector.Load(context);
                client_connector.SettingDefinitions(context, connection_settings);
                client_connector.RegisterActions(context, actions);
                // Filling comes after SettingDefinitions because only defined settings exist to
                // receive values; inputs that name no defined setting are ignored here.
                Fill(connection_settings);
                ok = RunClient(args[1], context, connection_settings, actions);
                client_connector.Unload(context);
            }
            else
            {
                var service_connector = (ServiceSdk.IConnector)connector;
                service_connector.Load(context);
                service_connector.SettingDefinitions(context, connection_settings);
                service_connector.RegisterActions(context, actions);
                Fill(connection_settings);
                // Only the authorisation Type that the connector reports is copied into the
                // ClientAuthorisation; no interactive sign-in happens in this host.
                var authorisation_parameters = new InteractiveAuthorisationParameters();
                service_connector.InteractiveAuthorisationParameters(context, connection_settings, authorisation_parameters);
                var authorisation = new ClientAuthorisation { Type = authorisation_parameters.Type };
                // The action name auth checks the user's authorisation with CheckUserAuth instead
                // of creating an action.
                ok = args[1] == "auth"
                    ? Print(service_connector.CheckUserAuth(context, connection_settings, authorisation))
                    : RunService(args[1], context, connection_settings, authorisation, actions);
                service_connector.Unload(context);
            }
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Custom upload fields (and so their types) come from the category, when one is given.
        /// </summary>
        private static bool ListsCustomFields => _inputs.ContainsKey("fields") || Input("field.Category") != null;

        /// <summary>
        /// This returns null for an absent input but an empty string for one given as NAME or
        /// NAME=. Callers that test for null therefore treat an empty value as given.
        /// </summary>
        private static string Input(string name) => _inputs.TryGetValue(name, out var value) ? value : null;

        /// <summary>
        /// Settings without a matching input keep the default their definition gave them.
        /// </summary>
        private static void Fill(Settings settings)
        {
            foreach (var setting in settings.All.Where(setting => _inputs.ContainsKey(setting.Id)))
            {
                setting.Value = _inputs[setting.Id];
            }
        }

        private static void Fill(FieldSet field_set)
        {
            // field.Category=Invoices sets the field Category to Invoices. The prefix test ignores
            // case, and the rest of the key is passed on as typed.
            foreach (var input in _inputs.Where(input => input.Key.StartsWith("field.", StringComparison.OrdinalIgnoreCase)))
            {
                field_set.Set(input.Key.Substring("field.".Length), input.Value);
            }
        }

        /// <summary>
        /// Builds a fresh settings set for one action; the return value of SettingDefinitions is
        /// not checked.
        /// </summary>
        private static Settings ActionSettings(IAction action, Context context)
        {
            var settings = new Settings();
            action.SettingDefinitions(context, settings);
            Fill(settings);
            return settings;
        }

        /// <summary>
        /// Runs a setting's picker (browse=ID) and prints the setting's value after it.
        /// </summary>
        private static bool Browse(Settings action_settings, Context context, Settings connection_settings)
        {
            // Browse reports whether the picker applied a value, and that becomes the exit status:
            // 0 when applied, 1 when unchanged.
            var applied = action_settings.Browse(Input("browse"), context, connection_settings);
            Console.WriteLine($"{Input("browse")} = {action_settings[Input("browse")].Value} ({(applied ? "set" : "unchanged")})");
            return applied;
        }

        private static bool RunClient(string action_id, Context context, Settings connection_settings, ConnectorActions actions)
        {
            var action = actions.Create(action_id);
            var action_settings = ActionSettings(action, context);
            // With browse= the host runs only that setting's picker and returns, and no action
            // method is called.
            if (Input("browse") != null) return Browse(action_settings, context, connection_settings);

            var references = new DocumentReferenceCollection();
            ClientSdk.ActionResult result;
            switch (action)
            {
                case IJobImportDocument import:
                    // Import gets empty lists of files to import and delete, and lands in target=
                    // or the current directory; the returned document path is printed.
                    result = import.ImportDocument(context, connection_settings, action_settings, new string[0], new string[0], Input("target") ?? Directory.GetCurrentDirectory(), out var document_path, references);
                    Console.WriteLine($"Document path: {document_path}");
                    break;
                case IJobOutputDocument output:
                    // document= is the path of the file to output; no document info is passed.
                    result = output.OutputDocument(context, connection_settings, action_settings, Input("document"), references, null);
                    break;
                case IKfiBrowse browse:
                    // The field type decides the call: Droplist lists values with GetFieldValues,
                    // and any other type opens the browse dialog. The result of GetKfiFieldType
                    // itself is not checked.
                    browse.GetKfiFieldType(context, connection_settings, action_settings, out var field_type);
                    var display_values = new List<string>();
                    // value= seeds display_values as the current value. The list is printed after
                    // the call, so it shows what the callee left there.
                    if (Input("value") != null) display_values.Add(Input("value"));
                    result = field_type == KfiFieldTypes.Droplist
                        ? browse.GetFieldValues(context, connection_settings, action_settings, display_values, new List<string>())
                        : browse.ShowBrowseDialog(context, connection_settings, action_settings, display_values, new List<string>());
                    Console.WriteLine($"Field type: {field_type}");
                    display_values.ForEach(value => Console.WriteLine($"Value: {value}"));
                    break;
                case IUploadDocument upload:
                    var field_set = new FieldSet();
                    // Built-in fields are defined first, then field.NAME inputs fill them, and
                    // only then are custom fields asked for, so that step sees the filled values
                    // such as the category.
                    upload.GetBuiltinUploadFields(context, connection_settings, action_settings, field_set);
                    Fill(field_set);
                    // The same FieldSet is both the current set that is read and the sink that
                    // custom fields are added to. Without fields or field.Category the custom step
                    // is skipped and result starts as Success.
                    result = ListsCustomFields ? upload.GetCustomUploadFields(context, connection_settings, action_settings, field_set, field_set) : ClientSdk.ActionResult.Success;
                    // One of three modes runs: fields prints the field set, browsefield= opens one
                    // field's value picker, and otherwise the document is uploaded. With fields,
                    // the printed result is that of the custom-field step.
                    if (_inputs.ContainsKey("fields"))
                    {
                        PrintFields(field_set);
                    }
                    else if (Input("browsefield") != null)
                    {
                        // The picker starts from that field's field.NAME input, or from an empty
                        // string, and writes the chosen value back through ref.
                        var field_value = Input("field." + Input("browsefield")) ?? "";
                        result = upload.BrowseStaticFieldValue(context, connection_settings, action_settings, field_set, Input("browsefield"), ref field_value);
                        Console.WriteLine($"{Input("browsefield")} = {field_value}");
                    }
                    else
                    {
                        result = upload.UploadDocument(context, connection_settings, action_settings, field_set, Input("document"), null, references, null);
                    }
                    break;
                default:
                    throw new NotSupportedException($"Action '{action_id}' has no interface this host knows");
            }

            // Any value that is neither Success nor Failed prints as Cancelled.
            Console.WriteLine($"Result: {(result == ClientSdk.ActionResult.Success ? "Success" : result == ClientSdk.ActionResult.Failed ? "Failed" : "Cancelled")}");
            references.ForEach(reference => Console.WriteLine($"Reference: {reference}"));
            // Action settings are printed after the run, so values the action changed are visible.
            foreach (var setting in action_settings.All)
            {
                Console.WriteLine($"Setting {setting.Id} = {setting.Value}");
            }
            return result == ClientSdk.ActionResult.Success;
        }

        private static bool RunService(string action_id, Context context, Settings connection_settings, ClientAuthorisation authorisation, ConnectorActions actions)
        {
            var action = actions.Create(action_id);
            var action_settings = ActionSettings(action, context);
            // This token cannot be cancelled. Every async call below is waited on with Result or
            // Wait, so the host blocks until each completes, and a faulted task surfaces as
            // AggregateException.
            var cancellation_token = CancellationToken.None;

            switch (action)
            {
                case ILookup lookup:
                    var lookup_result = lookup.LookupValuesAsync(context, connection_settings, authorisation, action_settings, cancellation_token).Result;
                    lookup_result.Values.ForEach(value => Console.WriteLine($"{value.Name} = {value.Value}"));
                    return Print(lookup_result);
                case IDownload download:
                    // node= is the id of the node whose content is downloaded.
                    var download_result = download.GetContentStreamAsync(context, connection_settings, authorisation, action_settings, Input("node"), cancellation_token).Result;
                    // With no content stream nothing is written and only the status is printed.
                    if (download_result.ContentStream != null)
                    {
                        // Path.GetFileName drops any folders in the returned file name, so the
                        // file lands directly in target= or the current directory. File.Create
                        // replaces a file that already has that name.
                        var path = Path.Combine(Input("target") ?? Directory.GetCurrentDirectory(), Path.GetFileName(download_result.FileName));
                        // The two using blocks dispose the file and the returned content stream
                        // even when copying throws.
                        using (var file = File.Create(path))
                        using (download_result.ContentStream)
                        {
                            download_result.ContentStream.CopyTo(file);
                        }
                        Console.WriteLine($"Downloaded {download_result.ContentLength} bytes to {path}");
                    }
                    return Print(download_result);
                case ISearch search:
                    var types_result = search.GetSearchTypesAsync(context, connection_settings, authorisation, action_settings, cancellation_token).Result;
                    types_result.SearchTypes.ForEach(type => Console.WriteLine($"Search type {type.Name}: {string.Join(", ", type.Fields.Select(field => field.Id))}"));
                    // Without value= the search stops after listing the search types.
                    if (Input("value") == null) return Print(types_result);
                    var query = new SearchQuery();
                    // search= picks the filter field and defaults to Index. operator= defaults to
                    // Contains and otherwise must name a FilterOperators member exactly, because
                    // Enum.Parse is case-sensitive here and throws ArgumentException for any other
                    // name.
                    query.Filters.Add(new SearchFilter
                    {
                        FieldId = Input("search") ?? "Index",
                        Operator = (FilterOperators)Enum.Parse(typeof(FilterOperators), Input("operator") ?? "Contains"),
                        Value = Input("value")
                    });
                    var nodes_result = search.SearchNodesAsync(context, connection_settings, authorisation, action_settings, query, null, cancellation_token).Result;
                    nodes_result.Nodes.ForEach(node => Console.WriteLine($"Node {node.Id}: {node.Name}"));
                    return Print(nodes_result);
                case IUpload upload:
                    var field_set = new FieldSet();
                    // Upload follows the client order: built-in fields first, then field.NAME
                    // inputs, then custom fields only when fields or field.Category is given.
                    upload.GetBuiltinUploadFieldsAsync(context, connection_settings, authorisation, action_settings, field_set, cancellation_token).Wait();
                    Fill(field_set);
                    // When the custom step is skipped, fields mode prints a new ActionResult with
                    // its default values.
                    var fields_result = !ListsCustomFields ? new ServiceSdk.ActionResult() : upload.GetCustomUploadFieldsAsync(context, connection_settings, authorisation, action_settings, field_set, field_set, cancellation_token).Result;
                    if (_inputs.ContainsKey("fields"))
                    {
                        PrintFields(field_set);
                        return Print(fields_result);
                    }
                    var references = new DocumentReferenceCollection();
                    // Uploads document= with no index file, then prints each reference the call
                    // added.
                    var upload_result = upload.UploadDocumentAsync(context, connection_settings, authorisation, action_settings, field_set, Input("document"), null, references, cancellation_token).Result;
                    references.ForEach(reference => Console.WriteLine($"Reference: {reference}"));
                    return Print(upload_result);
                default:
                    throw new NotSupportedException($"Action '{action_id}' has no interface this host knows");
            }
        }

        private static void PrintFields(FieldSet field_set)
        {
            // Each field is marked Built-in or Custom and printed through its own string form.
            foreach (var field in field_set.All)
            {
                Console.WriteLine($"{(field.BuiltIn ? "Built-in" : "Custom")} field: {field}");
            }
        }

        /// <summary>
        /// Prints the status and each error; only StatusCodes.Success counts as success for the
        /// exit code.
        /// </summary>
        private static bool Print(ServiceSdk.ActionResult result)
        {
            Console.WriteLine($"Status: {result.Status}");
            result.Errors.ForEach(error => Console.WriteLine($"Error: {error}"));
            return result.Status == ServiceSdk.StatusCodes.Success;
        }
    }
}
