/*
 * Runs the import-document job action. It builds a new client through the connector, lets the user
 * pick a document, downloads that document's stream into the target folder, and gives the host the
 * downloaded path plus a document-ID reference. A cancel in the picker returns Cancelled. Every
 * other failure, including any exception, is logged for the user and returns Failed, so nothing is
 * thrown to the host.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Therefore.Library;
using System;
using System.Collections.Generic;

namespace PriraTor.Connectors.Therefore.Client.Actions
{
    [ActionDescriptor("ImportDocument", "Import Document", Description = "Import a Document for processing.")]
    internal class JobImportDocumentProvider : IJobImportDocument
    {
        private readonly Connector _connector;

        /// <summary>
        /// The connector is kept only so each import can create its own client; no client or server
        /// state is held between calls.
        /// </summary>
        public JobImportDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// No import settings are declared; returning true accepts the empty definition set.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings import_document_settings)
        {
            return true;
        }

        public ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references)
        {
            // Assigned first so the out parameter is null on every early return and on the catch
            // path; it gets a value only after a successful download.
            returned_document_path = null;

            try
            {
                // CreateClient has already logged its own user message when it returns false, so
                // this branch logs nothing more.
                if (!_connector.CreateClient(context, connection_settings, out var client))
                    return ActionResult.Failed;

                var result = client.SelectDocument();

                if (!result.Success)
                {
                    // A user cancel is reported as Cancelled rather than Failed, and no error is
                    // logged for it.
                    if (result.Cancelled)
                        return ActionResult.Cancelled;

                    context.LogUserErrorMessage("ImportDocument Select Failed: " + result.ErrorMessage);
                    return ActionResult.Failed;
                }

                var (doc_id, stream_no) = result.Value;

                var download_result = client.DownloadDocument(doc_id, stream_no, target_folder);

                if (!download_result.Success)
                {
                    context.LogUserErrorMessage("ImportDocument Download Failed: " + download_result.ErrorMessage);
                    return ActionResult.Failed;
                }

                returned_document_path = download_result.Value;

                // The id is formatted once and passed as all three value arguments of the Text
                // reference; for example, id 42 gives "42" in each.
                string doc_id_str = $"{doc_id}";
                document_references.Add("DOCID", "Document ID", doc_id_str, doc_id_str, doc_id_str, DocumentReferenceTypes.Text);

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"ImportDocument Ex: {ex.Message}");
                return ActionResult.Failed;
            }
        }

    }
}
