/*
 * Provides a browse field that lets the user pick a category through a dialog and stores the
 * choice as one display value. ShowBrowseDialog is the only member that talks to the server, and
 * it opens a fresh client from the shared connector each time it runs. The other members return
 * fixed answers: no hidden data, the SecondaryBrowse field type, and a NotSupportedException for
 * direct value listing. Because hidden_values is never written, the false hidden-data answer
 * holds.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Therefore.Common;
using PriraTor.Connectors.Therefore.Library;
using System;
using System.Collections.Generic;

namespace PriraTor.Connectors.Therefore.Client.Actions
{
    /// <summary>
    /// Browse field that stores the chosen category as an object reference built from its name and
    /// id.
    /// </summary>
    [ActionDescriptor("BrowseCategories", "Browse for a Category", Description = "Browse for a Category.")]
    internal class KfiBrowseCategoriesProvider : IKfiBrowse
    {
        /// <summary>
        /// This is the source of the per-call client; the same connector instance is handed to
        /// every provider it registers.
        /// </summary>
        internal readonly Connector _connector;

        public KfiBrowseCategoriesProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Declares no field settings; returning true accepts the empty set. It is virtual, so a
        /// derived provider can add settings.
        /// </summary>
        public virtual bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            return true;
        }

        /// <summary>
        /// Matches the behaviour of ShowBrowseDialog, which fills only display_values and leaves
        /// hidden_values untouched.
        /// </summary>
        public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
        {
            returns_hidden_data = false;
            return ActionResult.Success;
        }

        public ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            // Listing values is not offered for this field; callers get an exception rather than
            // an empty list.
            throw new NotSupportedException();
        }

        public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
        {
            // Always SecondaryBrowse, the same type that the document browse provider reports.
            field_type = KfiFieldTypes.SecondaryBrowse;
            return ActionResult.Success;
        }

        public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            try
            {
                // A false result from CreateClient has already been logged for the user, so the
                // method just fails here.
                if (!_connector.CreateClient(context, connection_settings, out var client))
                    return ActionResult.Failed;

                var result = client.SelectCategory();

                if (!result.Success)
                {
                    // A dialog cancel maps to Cancelled without logging an error.
                    if (result.Cancelled)
                        return ActionResult.Cancelled;

                    context.LogUserErrorMessage("ShowBrowseDialog Select Failed: " + result.ErrorMessage);
                    return ActionResult.Failed;
                }

                // The name is shown to the user and logged; the id is what identifies the category
                // on the server.
                var (category_name, category_id) = result.Value;

                context.LogDebugMessage(LogLevel.Info, "User selected category '" + category_name + "'");

                // Clearing first leaves exactly one value in the field, so a new pick replaces any
                // earlier one instead of appending to it.
                display_values.Clear();
                // The stored string is whatever ObjectReferenceUtil.Create builds from the name
                // and id pair.
                display_values.Add(ObjectReferenceUtil.Create(category_name, category_id));
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                // Any exception from connecting, selecting or building the reference ends as
                // Failed, with both a log entry and a user message.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"ShowBrowseDialog Ex: {ex.Message}");
                return ActionResult.Failed;
            }
        }
    }
}
