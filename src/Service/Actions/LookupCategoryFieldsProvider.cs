/*
 * Offers a lookup that lists the column names of the fields of one category or case definition.
 * LookupValuesAsync reads the category text and case definition number through the nested Settings
 * class. It then opens a client through the shared Connector, resolves one ICategoryClient and
 * turns its fields into name/value entries. SettingDefinitions declares the same two settings that
 * Load reads back under the same constants. Failures met during the call are returned as a result
 * with a status and messages instead of being thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Core.Model;
using PriraTor.Connectors.Sdk.Service;
using System.Linq;
using PriraTor.Connectors.Therefore.Library;
using PriraTor.Connectors.Therefore.Library.Models;
using PriraTor.Connectors.Therefore.Common;
using PriraTor.Connectors.Sdk.Common;

namespace PriraTor.Connectors.Therefore.Service.Actions
{
    [ActionDescriptor("Category Fields", "Lookup Category Fields", Description = "Lookup Category Fields.")]
    class LookupCategoryFieldsProvider : ILookup
    {
        /// <summary>
        /// Shared connector, used on each call to build a client from the connection settings and
        /// authorisation.
        /// </summary>
        private readonly Connector _connector;

        public LookupCategoryFieldsProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings lookup_settings)
        {
            return Settings.SettingDefinitions(context, lookup_settings);
        }

        public async Task<LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings lookup_settings, CancellationToken cancellation_token)
        {
            IThereforeClient thereforeClient = null;
            try
            {
                var settings = new Settings();
                settings.Load(lookup_settings);
                // CreateClient reports through the returned status and hands the client back by
                // out parameter. The client is used only after that status is checked. The log-on
                // message is placed in front of the connector's own errors.
                var actionResult = _connector.CreateClient(context, connection_settings, client_authorisation, out thereforeClient);
                if (actionResult.Status != StatusCodes.AR_SUCCESS)
                {
                    context.LogDebugMessage(LogLevel.Error, "Error logging on");
                    return new LookupValuesResult(actionResult.Status, new[] { "Error logging on" }.Concat(actionResult.Errors));
                }

                ICategoryClient category = null;
                // A non-empty category wins, so when both are set the case definition number is
                // ignored.
                if (!string.IsNullOrEmpty(settings.Category))
                {
                    var categoryNameOrId = settings.Category;
                    // A category in object-reference form is cut to its first part before the
                    // lookup. Plain names or ids pass through unchanged.
                    if (ObjectReferenceUtil.IsReference(categoryNameOrId))
                    {
                        ObjectReferenceUtil.Split(settings.Category, out categoryNameOrId, out _);
                    }
                    var clientResult = thereforeClient.GetCategory(categoryNameOrId);
                    if (!clientResult.Success)
                    {
                        return new LookupValuesResult(StatusCodes.AR_USER_ERROR, clientResult.ErrorMessage);
                    }

                    category = clientResult.Value;
                }
                else if (settings.CaseDefinitionNo.HasValue)
                {
                    // The case definition comes back as the same ICategoryClient type, so the
                    // field listing below works the same for either source.
                    var clientResult = thereforeClient.GetCaseDefinition(settings.CaseDefinitionNo.Value);
                    if (!clientResult.Success)
                    {
                        return new LookupValuesResult(StatusCodes.AR_USER_ERROR, clientResult.ErrorMessage);
                    }

                    category = clientResult.Value;
                }
                else
                {
                    context.LogDebugMessage(LogLevel.Error, "Category or Case Definition No is required");
                    return new LookupValuesResult(StatusCodes.AR_USER_ERROR, "Category or Case Definition No is required");
                }

                // Null fields are dropped, the rest are sorted by column name, and blank column
                // names are removed. Each remaining column name becomes both the display name and
                // the value. For example, columns Date and Amount give Amount/Amount then
                // Date/Date.
                var values = category
                    .GetFields()
                    .NonNull()
                    .OrderBy(field => field.ColumnName)
                    .Where(field => !string.IsNullOrEmpty(field.ColumnName))
                    .Select(field => new LookupValue() { Name = field.ColumnName, Value = field.ColumnName ?? "" });
                return new LookupValuesResult(StatusCodes.AR_SUCCESS, values);
            }
            catch (Exception ex)
            {
                // An exception is logged and turned into a user error carrying only its message.
                context.LogException(LogLevel.Information, ex);
                return new LookupValuesResult(StatusCodes.AR_USER_ERROR, ex.Message);
            }
        }

       
        class Settings
        {
            /// <summary>
            /// Load reads through these same keys, so changing a key string changes which stored
            /// setting is read.
            /// </summary>
            public const string CATEGORY_PARAM_ID = "Category";
            public const string CASE_DEFINITION_NO_PARAM_ID = "CaseDefintionNo";

            public string Category { get; set; }

            public int? CaseDefinitionNo { get; set; }

            /// <summary>
            /// The case definition number is kept only when the text parses as an int. "12" gives
            /// 12, while a null, empty or non-numeric value such as "abc" gives null.
            /// </summary>
            public void Load(ISettings action_settings)
            {                
                Category = action_settings[CATEGORY_PARAM_ID].Value;
                if (!int.TryParse(action_settings[CASE_DEFINITION_NO_PARAM_ID].Value, out var caseDefinitionNo))
                {
                    CaseDefinitionNo = null;
                }
                else
                {
                    CaseDefinitionNo = caseDefinitionNo;
                }
                                
            }

            /// <summary>
            /// Both settings are free text with no validation and always return true, so checking
            /// happens only in LookupValuesAsync.
            /// </summary>
            public static bool SettingDefinitions(IContext context, ISettings fields_settings)
            {
                fields_settings.AddTextSetting(CATEGORY_PARAM_ID, CATEGORY_PARAM_ID, "Select the category of the field to retrieve keywords from", TextBoxValidations.None, "");
                fields_settings.AddTextSetting(CASE_DEFINITION_NO_PARAM_ID, "Case Definition No", "Select the case definition of the field to retrieve keywords from", TextBoxValidations.None, "");
                return true;
            }
        }
    }
}
