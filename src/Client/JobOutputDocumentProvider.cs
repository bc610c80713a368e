/*
 * Implements an output action that lets the user store a document through a dialog, without any
 * upload field mapping. It loads the form settings from the output settings and creates a client
 * from the connection settings. It then shows the dialog with the document path and any previous
 * document ID. When the dialog returns OK, the settings are saved back and the returned document
 * ID is added as a reference. Any other dialog result gives Cancel, and any exception is logged
 * and reported as Error.
 */
using System;

using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Core.DataTypes;

using PriraTor.Connectors.Therefore.Library;
using PriraTor.Connectors.Therefore.Library.Models;
using PriraTor.Connectors.Therefore.UI.Forms;
using PriraTor.Connectors.Therefore.Common;

using static PriraTor.Connectors.Sdk.Common.ExtensionMethods;

namespace PriraTor.Connectors.Therefore.Client
{
    [ActionDescriptor("OutputDocument", "Output Document", Description = "Output a Document without Upload mapping.")]
    internal class JobOutputDocumentProvider : IJobOutputDocument
    {
        /// <summary>
        /// Used only to create the client for each OutputDocument call.
        /// </summary>
        private readonly Connector _connector;

        public JobOutputDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Delegates to the nested Settings class, so the setting keys are defined in one place.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings output_settings)
        {
            return Settings.SettingDefinitions(context, output_settings);
        }

        public ActionResult OutputDocument(
            IContext context, 
            ISettings connection_settings, 
            ISettings output_settings,
            string document_path,
            IDocumentReferenceCollection document_references,
            IDocumentInfo document_info)
        {
            try
            {
                // Stays 0 when there is no previous reference, and int.TryParse also sets it to 0
                // when parsing fails.
                int previous_document_id = 0;

                var document_settings = new Settings();
                document_settings.Load(output_settings);

                // If no client can be created, the action ends with Error before any dialog is
                // shown.
                if (!_connector.CreateClient(context, connection_settings, out IThereforeClient client))
                {
                    return ActionResult.Error;
                }

                // Only the first previous reference is used. A non-numeric value, for example
                // "abc", logs a warning and the dialog still opens with ID 0.
                if (context.PreviousDocumentReferences.Count > 0 &&
                    !int.TryParse(context.PreviousDocumentReferences[0].InternalValue, out previous_document_id))
                {
                    context.LogDebugMessage(LogLevel.Warning, $"Unable to parse previous document reference '{context.PreviousDocumentReferences[0].InternalValue}'");
                }

                // The using block disposes the form whether the dialog returns OK or not.
                using (var form = new OutputDocument_Form(client, document_settings))
                {
                    int document_id = 0;

                    if (form.ShowDialog(document_path, previous_document_id, out document_id) == System.Windows.Forms.DialogResult.OK)
                    {
                        // Settings are written back only on OK, so cancelling leaves the stored
                        // default category unchanged.
                        document_settings.Save(output_settings);

                        string id = $"{document_id}";
                        // The same ID string fills all three value arguments; for example, ID 42
                        // gives "42" for each.
                        document_references.Add("DOCID", "Document ID", id, id, id, DocumentReferenceTypes.Guid);
                        return ActionResult.Success;
                    }
                }
                // Reached for every dialog result other than OK.
                return ActionResult.Cancel;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and only its message is shown to the user.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("OutputDocument Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Maps the action's stored settings onto the properties the dialog works with.
        /// </summary>
        private class Settings : OutputFormSettings
        {
            public const string DEFAULT_CATEGORY = "DefaultCategory";
            public const string FORM_POSITION = "FormPosition";

            public ISetting FormPosition { get; set; }

            public void Load(ISettings action_settings)
            {
                DefaultCategory = action_settings[DEFAULT_CATEGORY].Value;
                // Keeps the setting object itself rather than its value, and Save does not write
                // it back.
                FormPosition = action_settings[FORM_POSITION];
            }

            public void Save(ISettings action_settings)
            {
                // Only the default category is persisted here.
                action_settings[DEFAULT_CATEGORY].Value = DefaultCategory;
            }

            public static bool SettingDefinitions(IContext context, ISettings output_settings)
            {
                output_settings.AddTextSetting(
                    DEFAULT_CATEGORY, "Default Category", "", 
                    ConnectorTextBoxValidations.None);

                output_settings.AddTextSetting(
                    FORM_POSITION, "Form Position", "",
                    ConnectorTextBoxValidations.None);

                // The form position is defined as a setting but hidden from the user.
                output_settings[FORM_POSITION].Visible = false;

                return true;
            }
        }
    }
}
