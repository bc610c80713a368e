/*
 * Lists categories for a lookup action, sorted by name, using each category's name as both label
 * and value. Like the other providers, it first obtains a logged-on client from
 * Connector.CreateClient and then fetches the categories. A failed logon, a failed fetch or a
 * thrown exception is reported as an error result rather than thrown.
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
    [ActionDescriptor("Categories", "Lookup Categories", Description = "Lookup Categories.")]
    internal class LookupCategoriesProvider : ILookup 
    {
        readonly Connector _connector;

        public LookupCategoriesProvider(Connector connector)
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
                // A failed logon keeps the connector's status, with "Error logging on" placed
                // ahead of its errors.
                var result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);
                if (result.Status != StatusCodes.Success)
                {
                    context.LogDebugMessage(LogLevel.Error, $"Error logging on");
                    return new LookupValuesResult(result.Status, new[] {"Error logging on"}.Concat<string>(result.Errors));
                }

                // Fetch failures come back as an unsuccessful response rather than an exception,
                // and are logged and returned as BadRequest.
                var response = client.GetCategories();
                if (!response.Success)
                {
                    context.LogDebugMessage(LogLevel.Error, response.ErrorMessage);
                    return new LookupValuesResult(StatusCodes.BadRequest, response.ErrorMessage);
                }

                // Unlike the case definition lookup, the value here is the category name rather
                // than an id, so consumers of this lookup receive names. OrderBy uses the default
                // string comparer, which sorts a null Name first.
                var lookup_values =
                    from category in response.Value.NonNull().OrderBy(category =>category.Name)
                    select new LookupValue {
                        Name = category.Name,
                        Value = category.Name ?? ""
                    };

                return new LookupValuesResult(StatusCodes.Success, lookup_values);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Warning, ex);
                // Exceptions are logged at Warning level and turned into BadRequest with the
                // exception message.
                return new LookupValuesResult(StatusCodes.BadRequest, ex.Message);
            }
        }
    }
}
