/*
 * Offers a lookup of the keywords defined on one field of a category or case definition, giving
 * each keyword's name with its id as the value. LookupValuesAsync loads three settings through the
 * nested Settings class and opens a client through the shared Connector. It resolves the category
 * in the same order as the category-fields lookup, then picks the field by column name and lists
 * its keywords. SettingDefinitions declares the settings that Load reads back under the same
 * constants. Failures met during the call come back as a status with messages.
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
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Therefore.Common;

namespace PriraTor.Connectors.Therefore.Service.Actions
{
    [ActionDescriptor("Lookup Keywords", "Lookup Keywords", Description = "Lookup Keywords.")]
    class LookupKeywordsProvider : ILookup
    {
        /// <summary>
        /// Shared connector, used on each call to build a client from the connection settings and
        /// authorisation.
        /// </summary>
        private readonly Connector _connector;

        public LookupKeywordsProvider(Connector connector)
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
                // The client comes back through the out parameter and is used only after the
                // status is checked. The log-on message is placed in front of the connector's own
                // errors.
                var actionResult = _connector.CreateClient(context, connection_settings, client_authorisation, out thereforeClient);
                if (actionResult.Status != StatusCodes.AR_SUCCESS)
                {
                    context.LogDebugMessage(LogLevel.Error, "Error logging on");
                    return new LookupValuesResult(actionResult.Status, new[] { "Error logging on" }.Concat(actionResult.Errors));
                }

                ICategoryClient category = null;
                // A non-empty category takes precedence, and the case definition number is read
                // only when the category is null or empty.
                if (!string.IsNullOrEmpty(settings.Category))
                {
                    var categoryNameOrId = settings.Category;
                    // A category in object-reference form is reduced to its first part. Plain
                    // names or ids are passed as they are.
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
                    // The case definition is held as an ICategoryClient, so the field and keyword
                    // steps below are the same for both sources.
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


                // The field name is checked only after the client is created and the category
                // resolved. Errors from those steps are therefore reported before a missing field
                // name.
                if (!string.IsNullOrEmpty(settings.CategoryField))
                {
                    // The field is found by column name, the same values the category-fields
                    // lookup returns. Null keywords are dropped and the rest are sorted by name.
                    // Each keyword shows its name and carries its id as text, so keyword Paid with
                    // id 42 gives Paid/"42".
                    var values = category.GetFieldByColumnName(settings.CategoryField)
                    .GetKeywords()
                    .NonNull()
                    .OrderBy(keyword => keyword.Name)
                    .Select(keyword => new LookupValue()
                    {
                        Name = keyword.Name,
                        Value = string.Format("{0}", keyword.Id),
                    });
                    return new LookupValuesResult(StatusCodes.AR_SUCCESS, values);
                }

                context.LogDebugMessage(LogLevel.Error, "Category field name is required");
                return new LookupValuesResult(StatusCodes.AR_USER_ERROR, "Category field name is required");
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
            public const string CATEGORY_PARAM_ID = "Category";
            public const string CASE_DEFINITION_NO_PARAM_ID = "CaseDefintionNo";
            public const string CATEGORY_FIELD_PARAM_ID = "CategoryField";

            public string Category { get; set; }

            public int? CaseDefinitionNo { get; set; }

            public string CategoryField { get; set; }

            /// <summary>
            /// The case definition number becomes null unless the text parses as an int, for
            /// example "abc" gives null and "7" gives 7. The category field is kept as raw text.
            /// </summary>
            public void Load(ISettings action_settings)
            {
                Category = action_settings[CATEGORY_PARAM_ID].Value;
                if (!int.TryParse(action_settings[CASE_DEFINITION_NO_PARAM_ID].Value, out var caseDefinitionNo))
                {
                    CaseDefinitionNo = null;
                } else
                {
                    CaseDefinitionNo = caseDefinitionNo;
                }
                CategoryField = action_settings[CATEGORY_FIELD_PARAM_ID].Value;
            }

            /// <summary>
            /// All three settings are free text with no validation, and the method always returns
            /// true.
            /// </summary>
            public static bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
            {
                kfi_field_settings.AddTextSetting(CATEGORY_PARAM_ID, CATEGORY_PARAM_ID, "Select the category of the field to retrieve keywords from", TextBoxValidations.None, "");
                kfi_field_settings.AddTextSetting(CASE_DEFINITION_NO_PARAM_ID, "Case Definition No", "Select the case definition of the field to retrieve keywords from", TextBoxValidations.None, "");
                kfi_field_settings.AddTextSetting(CATEGORY_FIELD_PARAM_ID, "Category Field", "Select the category field (column name) to retrieve keywords from", TextBoxValidations.None, "");
                return true;
            }
        }
    }
}
