/*
 * Provides a browse field that lets the user pick a document through a dialog and stores its id as
 * the field's single display value. Each dialog opens a new client from the shared connector, and
 * cancel, failure and exception paths return Cancelled or Failed. The other members return fixed
 * answers: no hidden data, the SecondaryBrowse type, and NotSupportedException for direct value
 * listing.
 */
using System;
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Therefore.Library;

namespace PriraTor.Connectors.Therefore.Client.Actions
{
    [ActionDescriptor("BrowseDocuments", "Browse for a Document", Description = "Browse for a Document.")]
    internal class KfiBrowseDocumentsProvider : IKfiBrowse
    {
        /// <summary>
        /// The same connector instance that registered this provider, used only to create a client
        /// per dialog.
        /// </summary>
        internal readonly Connector _connector;

        public KfiBrowseDocumentsProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// No field settings are declared. The method is virtual so a subclass can supply settings.
        /// </summary>
        public virtual bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            return true;
        }

        /// <summary>
        /// Consistent with ShowBrowseDialog, which never writes hidden_values.
        /// </summary>
        public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
        {
            returns_hidden_data = false;
            return ActionResult.Success;
        }

        public ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            // Values come only from the dialog; a direct listing request throws instead of
            // returning an empty list.
            throw new NotSupportedException();
        }

        public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
        {
            field_type = KfiFieldTypes.SecondaryBrowse;
            return ActionResult.Success;
        }

        public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            try
            {
                // Connection failures are already logged inside CreateClient.
                if (!_connector.CreateClient(context, connection_settings, out var client))
                    return ActionResult.Failed;

                var result = client.SelectDocument();

                if (!result.Success)
                {
                    // Cancelling the picker is not treated as an error.
                    if (result.Cancelled)
                        return ActionResult.Cancelled;

                    context.LogUserErrorMessage("ShowBrowseDialog Select Failed: " + result.ErrorMessage);
                    return ActionResult.Failed;
                }

                var (doc_id, stream_no) = result.Value;

                // The stream number is only logged; the field keeps just the document id, so doc
                // 42 with stream 1 is stored as "42".
                context.LogDebugMessage(LogLevel.Info, $"User selected document '{doc_id}' (Stream no. '{stream_no}')");

                // Clearing first means the field holds exactly one id after each successful pick.
                display_values.Clear();
                display_values.Add($"{doc_id}");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                // Exceptions become Failed with a log entry and a short user message, matching the
                // other providers.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"ShowBrowseDialog Ex: {ex.Message}");
                return ActionResult.Failed;
            }
        }
    }
}
