/*
 * Serves a download action by turning a node id into a document id and an optional stream number.
 * It has the connector's client save that document into the system temp folder, then returns an
 * open stream over the saved file. The client comes from Connector.CreateClient. If the logon
 * fails, its status is returned with "Error logging on" placed ahead of its errors. Download
 * failures and thrown exceptions, including a non-numeric id, come back to the caller as
 * BadRequest results rather than as exceptions.
 */
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sdk.Service.Actions.Download;

using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Therefore.Common;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Therefore.Library;
using System;
using System.IO;
using System.Linq;

namespace PriraTor.Connectors.Therefore.Service.Actions
{
    // Defines the provider for the action
    [ActionDescriptor("Document", "Download a Document", Description = "Download a document.")]
    class DocumentDownloadProvider : IDownload
    {
        /// <summary>
        /// The owning connector, used here only to obtain a logged-on client for each call.
        /// </summary>
        readonly Connector _connector;

        public DocumentDownloadProvider(Connector connector)
        {
            _connector = connector;
        }

        // This action has no settings
        public bool SettingDefinitions(IContext context, ISettings download_settings) => false;

        public async Task<GetContentStreamResult> GetContentStreamAsync(
        IContext context, 
        ISettings connection_settings, 
        ClientAuthorisation client_authorisation, 
        ISettings download_settings, 
        string node_id, 
        CancellationToken cancellation_token)
            {
                // Declared outside the try so CreateClient can assign it through its out
                // parameter; it is only used after the status check passes.
                IThereforeClient client = null;

                try
                {
                    var result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);
                    if (result.Status != StatusCodes.Success)
                    {
                        context.LogDebugMessage(LogLevel.Error, $"Error logging on");
                        return new GetContentStreamResult(result.Status, new[] {"Error logging on"}.Concat<string>(result.Errors));
                    }

                    var doc_id = 0;
                    // A stream number of -1 is passed when the node id carries no stream; a
                    // reference supplies both id and stream number.
                    var stream_no = -1;
                    if (DocumentReferenceUtil.IsReference(node_id))
                    {
                        var parts = DocumentReferenceUtil.Split(node_id);
                        doc_id = parts.Item1;
                        stream_no = parts.Item2;
                    }
                    else
                    {
                        // For node_id "123" this gives doc_id 123 with stream_no left at -1. A
                        // non-numeric id makes int.Parse throw, and the catch below reports that
                        // as BadRequest.
                        doc_id = int.Parse(node_id);
                    }

                
                    context.LogDebugMessage(LogLevel.Debug, $"Getting document by id '{node_id}'");

                    FileStream file_stream = null;

                    var save_path = Path.GetTempPath();
                    // The client writes the file into the temp folder and returns the file name it
                    // used in Value; the full path is rebuilt from that name below.
                    var download_result = client.DownloadDocument(doc_id, stream_no, save_path);
                    if (!download_result.Success)
                    {
                        return new GetContentStreamResult(StatusCodes.BadRequest, download_result.ErrorMessage);
                    }

                    var path = Path.Combine(save_path, download_result.Value);

                    context.LogDebugMessage(LogLevel.Debug, $"Downloaded file from Therefore: {node_id}");
                    context.LogDebugMessage(LogLevel.Debug, $"Opening file stream with DeleteOnClose option '{path}'");

                    // DeleteOnClose removes the temp file once whoever receives ContentStream
                    // closes it, so the stream is handed over open rather than disposed here.
                    // FileShare.Read lets other readers open the file meanwhile.
                    file_stream = 
                        new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);

                    // ContentLength is taken from the opened stream. FileName comes from the
                    // downloaded name passed through GenerateVersionedFilePath, not from the temp
                    // path.
                    return new GetContentStreamResult
                    {
                        Status = StatusCodes.Success,
                        FileName = FileSystemUtil.GenerateVersionedFilePath(download_result.Value),
                        ContentLength = file_stream.Length,
                        ContentStream = file_stream
                    };
                }
                catch (Exception ex)
                {
                    // Exceptions are logged at Warning level and returned as BadRequest, with the
                    // method name prefixed to the message.
                    context.LogException(LogLevel.Warning, ex);
                
                    return new GetContentStreamResult(StatusCodes.BadRequest, $"GetContentStreamAsync Ex: {ex.Message}");
                }
        }
    }
}
