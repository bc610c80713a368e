/*
 * Lists case definitions for a lookup action as name/value pairs sorted by name, where each value
 * is the definition's numeric id as text. It first gets a logged-on client from
 * Connector.CreateClient and then fetches the definitions. A failed logon, a failed fetch or any
 * exception becomes an error result instead of being thrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;

using PriraTor.Connectors.Therefore.Library;
using PriraTor.Connectors.Therefore.Library.Models;
using PriraTor.Connectors.Sdk.Common;

namespace PriraTor.Connectors.Therefore.Service.Actions
{
    // Defines the provider for the action
    [ActionDescriptor("Case Definition", "Lookup Case Definitions", Description = "Lookup Case Definitions.")]
    internal class LookupCaseDefinitionsProvider : ILookup 
    {
        readonly Connector _connector;

        public LookupCaseDefinitionsProvider(Connector connector)
        {
            _connector = connector;
        }

        // This action has no settings
        public bool SettingDefinitions(IContext context, ISettings lookup_settings) => false;

        public async Task<LookupValuesResult> LookupValuesAsync(
        IContext context, 
        ISettings connection_settings, 
        ClientAuthorisation client_authorisation, 
        ISettings lookup_settings, 
        CancellationToken cancellation_token)
        {
            IThereforeClient client = null;

            try
            {
                // On failure the connector's own status is kept, and "Error logging on" is placed
                // ahead of its error messages.
                var result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);
                if (result.Status != StatusCodes.Success)
                {
                    context.LogDebugMessage(LogLevel.Error, $"Error logging on");
                    return new LookupValuesResult(result.Status, new[] {"Error logging on"}.Concat<string>(result.Errors));
                }

                // Fetch failures arrive as an unsuccessful response rather than an exception; they
                // are logged and returned as BadRequest with the response message.
                var response = client.GetCaseDefinitions();
                if (!response.Success)
                {
                    context.LogDebugMessage(LogLevel.Error, response.ErrorMessage);
                    return new LookupValuesResult(StatusCodes.BadRequest, response.ErrorMessage);
                }

                // This is a deferred LINQ query that sorts by Name ascending and maps each
                // definition to a LookupValue. For example, a definition named "Claims" with Id 12
                // yields Name "Claims" and Value "12".
                var lookup_values =
                    from case_definition in response.Value.NonNull().OrderBy(case_definition => case_definition.Name)
                    select new LookupValue {
                        Name = case_definition.Name,
                        Value = $"{case_definition.Id}"
                    };

                return new LookupValuesResult(StatusCodes.Success, lookup_values);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Warning, ex);
                // Anything thrown above, including by the client, is logged at Warning level and
                // reported as BadRequest carrying the exception message.
                return new LookupValuesResult(StatusCodes.BadRequest, ex.Message);
            }
        }
    }
}
