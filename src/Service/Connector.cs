/*
 * Implements the connector entry point. It registers the action providers, declares the username
 * and password settings, and hands each provider a logged-on client through CreateClient.
 * CreateClient reads the connection settings, checks that the native client library is installed,
 * lazily builds one shared connection pool and takes a client from it; CheckUserAuth reuses
 * CreateClient to verify a logon. The pool is the only shared state and lives until Unload or
 * Dispose, after which the disposed flag stops it from being rebuilt.
 */
using System;

using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Therefore.Library;
using COM = PriraTor.Connectors.Therefore.Library.COM;

namespace PriraTor.Connectors.Therefore.Service
{
    internal class Connector : IConnector
    {
        /// <summary>
        /// Created on the first CreateClient call and shared by every provider, since each provider
        /// is constructed with this connector instance.
        /// </summary>
        private ConnectionPool _connectionPool;
        /// <summary>
        /// Set by Dispose; it guards against both repeated disposal and later re-creation of the
        /// pool.
        /// </summary>
        private bool _isDisposed;

        public string Id { get; } = "Therefore";
        public string DisplayName { get; } = "Therefore";
        public string Description { get; } = "Therefore Connector";

        // Action registration
        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            // Each factory passes this connector, so every registered provider draws its clients
            // from the same pool.
            actions.RegsiterType<Sdk.Service.Actions.IDownload, Actions.DocumentDownloadProvider>(() => new Actions.DocumentDownloadProvider(this));
            actions.RegsiterType<Sdk.Service.Actions.ILookup, Actions.LookupCaseDefinitionsProvider>(() => new Actions.LookupCaseDefinitionsProvider(this));
            actions.RegsiterType<Sdk.Service.Actions.ILookup, Actions.LookupCategoriesProvider>(() => new Actions.LookupCategoriesProvider(this));
            actions.RegsiterType<Sdk.Service.Actions.ILookup, Actions.LookupCategoryFieldsProvider>(() => new Actions.LookupCategoryFieldsProvider(this));
            actions.RegsiterType<Sdk.Service.Actions.ILookup, Actions.LookupKeywordsProvider>(() => new Actions.LookupKeywordsProvider(this));
            actions.RegsiterType<Sdk.Service.Actions.ISearch, Actions.SearchDocumentsProvider>(() => new Actions.SearchDocumentsProvider(this));
            actions.RegsiterType<Sdk.Service.Actions.IUpload, Actions.UploadDocumentProvider>(() => new Actions.UploadDocumentProvider(this));
        }

        // Defines the connector settings
        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
            => Settings.SettingDefinitions(context, setting_definitions);

        // Create Therefore client
        internal ActionResult CreateClient(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, out IThereforeClient client)
        {
            client = null;
            try
            {
                // Settings are parsed on every call, so each acquisition uses the credentials
                // currently held in connection_settings.
                var settings = new Settings();
                settings.Load(connection_settings);
                var connection_params = settings.LoadConnectionParams();

                // Verify that Therefore client is installed
                if (!COM.ThereforeClient.IsClientInstalled())
                {
                    // This check runs before the pool is touched, so a missing native client
                    // returns BadRequest without creating a pool.
                    context.LogDebugMessage(LogLevel.Error, "Unable to connect. Please ensure Therefore client is installed and API (TheAPI.dll) is registered");
                    return new ActionResult(StatusCodes.BadRequest, "Unable to connect. Please ensure Therefore client is installed and API (TheAPI.dll) is registered on EIS");
                }

                // The pool is created once, with 50 passed as its size, and only while the
                // connector is not disposed. After Dispose no pool is created, and the call ends
                // in the catch below with BadRequest.
                if (_connectionPool is null && !_isDisposed)
                {
                    context.LogDebugMessage(LogLevel.Debug, "Creating connection pool: MaxSize=50");
                    _connectionPool = new ConnectionPool(50);
                }

                // The pool supplies a connection for these credentials; its Instance is the client
                // returned to the caller through the out parameter.
                var connection = _connectionPool.Acquire(context, connection_params);
                client = connection.Instance;
                // Handing the connection back lets the pool reuse it for the same login.
                connection.Dispose();

                context.LogDebugMessage(LogLevel.Debug, "Connection successful");
                return new ActionResult(StatusCodes.Success);
            }
            catch (Exception ex)
            {
                // Exceptions are logged twice, once as an exception and once as a message, and
                // returned as BadRequest. A failure before the client is obtained leaves client
                // null.
                context.LogException(LogLevel.Warning, ex);
                context.LogDebugMessage(LogLevel.Warning, "CreateClient Ex: " + ex.Message);
                return new ActionResult(StatusCodes.BadRequest, ex.Message);
            }
        }

        // Check the log on attempt
        public ActionResult CheckUserAuth(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation)
        {
            try
            {
                // Only the non-interactive type, the one InteractiveAuthorisationParameters sets,
                // is accepted. A successful status alone is not enough: the client must also
                // report IsConnected, and on failure the errors from CreateClient are passed on.
                if (client_authorisation.Type == InteractiveAuthorisationTypes.NotRequired)
                {
                    // Connection created successfully, is logged in
                    var result = CreateClient(context, connection_settings, client_authorisation, out var client);
                    return client != null && client.IsConnected
                        ? new ActionResult(StatusCodes.Success)
                        : new ActionResult(StatusCodes.BadRequest, result.Errors);
                }

                context.LogDebugMessage(LogLevel.Error, "Interactive authorisation is not supported");
                return new ActionResult(StatusCodes.BadRequest, "Not supported");                
            }
            catch(Exception ex)
            {
                return new ActionResult(StatusCodes.BadRequest, ex.Message);
            }
        }

        // Interactive authorisation is not required by this connector
        public bool InteractiveAuthorisationParameters(
            IContext context, 
            ISettings connection_settings,
            Sdk.Service.Authorisation.InteractiveAuthorisationParameters authorisation_parameters)
        {
            // Declares that no interactive step is needed, matching the single type CheckUserAuth
            // accepts.
            authorisation_parameters.Type = InteractiveAuthorisationTypes.NotRequired;
            return true; 
        }

        /// <summary>
        /// Heartbeat and Load return true without doing any work; the pool is set up later, on the
        /// first CreateClient call.
        /// </summary>
        public bool Heartbeat(IContext context) => true;

        public bool Load(IContext context) => true;

        public bool Unload(IContext context)
        {
            // Unload disposes the pool, and the disposed flag then keeps CreateClient from
            // building a new one.
            Dispose();
            return true;
        }

        /// <summary>
        /// The pool is released only when disposing is true, which the public Dispose always
        /// passes. Once the flag is set, further calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _connectionPool?.Dispose();
                    _connectionPool = null;
                }
                _isDisposed = true;
            }
        }

        public void Dispose() => Dispose(true);

        /// <summary>
        /// Holds the credentials read from connection_settings. The same constants serve both as
        /// setting keys and as display labels.
        /// </summary>
        private class Settings
        {
            public string Username { get; private set; }
            public string Password { get; private set; }

            public const string USER_NAME = "Username";
            public const string PASSWORD = "Password";

            public void Load(ISettings action_settings)
            {
                // Values are read by the same keys that SettingDefinitions declares, so the two
                // must stay in step.
                Username = action_settings[USER_NAME].Value;
                Password = action_settings[PASSWORD].Value;
            }

            public ConnectionParams LoadConnectionParams()
                => new ConnectionParams
                {
                    Username = Username,
                    Password = Password
                };

            // Define settings for application
            // The user will be prompted for setting values when the connector is created
            public static bool SettingDefinitions(IContext context, ISettings setting_definitions)
            {
                // Neither setting is validated, so empty values are accepted. The descriptions
                // tell users that leaving both blank means the current login is used.
                setting_definitions.AddTextSetting(USER_NAME, USER_NAME, "Enter the name of the user to connect, or leave blank to use the current login", TextBoxValidations.None);
                setting_definitions.AddPasswordSetting(PASSWORD, PASSWORD, "Enter the user password, or leave username and password blank to use the current login");
                return true;
            }
        }
    }
}
