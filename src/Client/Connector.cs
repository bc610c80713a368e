/*
 * Serves as the connector's entry point. It exposes fixed identity strings, registers six action
 * providers that each receive this connector, and declares the username and password connection
 * settings. Load, Unload and Heartbeat do nothing and report success. Every provider calls
 * CreateClient at the start of its action: it reads credentials through the nested Settings class,
 * checks that the client API is installed, then connects. A false return means the reason has
 * already been logged for the user.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Therefore.Client.Actions;
using PriraTor.Connectors.Therefore.Library;
using PriraTor.Connectors.Therefore.Library.COM;
using System;

namespace PriraTor.Connectors.Therefore.Client
{
    public class Connector : IConnector
    {
        public string Id { get; } = "Therefore";
        public string DisplayName { get; } = "Therefore";
        public string Description { get; } = "Therefore Connector";
        public string DocumentationPath { get; } = "PriraTor_Therefore_User_Guide.pdf";

        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            // Each factory passes this connector to its provider, and that is the providers' only
            // route to a client.
            actions.RegsiterType<IJobImportDocument, JobImportDocumentProvider>(() => { return new JobImportDocumentProvider(this); });
            actions.RegsiterType<IJobOutputDocument, JobOutputDocumentProvider>(() => { return new JobOutputDocumentProvider(this); });
            actions.RegsiterType<IKfiBrowse, KfiBrowseCategoriesProvider>(() => { return new KfiBrowseCategoriesProvider(this); });
            actions.RegsiterType<IKfiBrowse, KfiBrowseDocumentsProvider>(() => { return new KfiBrowseDocumentsProvider(this); });
            actions.RegsiterType<IKfiBrowse, KfiBrowseKeywordsProvider>(() => { return new KfiBrowseKeywordsProvider(this); });
            actions.RegsiterType<IUploadDocument, UploadDocumentProvider>(() => { return new UploadDocumentProvider(this); });
        }

        /// <summary>
        /// Delegates to the nested Settings class so the setting keys used for definitions and for
        /// Load stay in one place.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            return Settings.SettingDefinitions(context, setting_definitions);
        }

        ActionResult IConnector.Heartbeat(IContext context)
        {
            return ActionResult.Success;
        }

        ActionResult IConnector.Load(IContext context)
        {
            return ActionResult.Success;
        }

        ActionResult IConnector.Unload(IContext context)
        {
            return ActionResult.Success;
        }

        // New client created for every action performed, to allow for user impersonation
        internal bool CreateClient(IContext context, ISettings connection_settings, out IThereforeClient client)
        {
            // Assigned first so the out parameter has a value if loading the settings throws
            // before the client is constructed.
            client = null;

            try
            {
                // Credentials are re-read from the supplied settings on every call, because each
                // action builds its own client.
                var settings = new Settings();
                settings.Load(connection_settings);

                var connection_params = settings.LoadConnectionParams();

                // The client is constructed before the install check, so a non-null client can
                // come back alongside false; callers test only the return value.
                client = new ThereforeClient(context);

                // The install check comes before Connect, and its message goes both to the debug
                // log and to the user.
                if (!ThereforeClient.IsClientInstalled())
                {
                    context.LogDebugMessage(LogLevel.Warning, "Unable to connect. Please ensure Therefore client is installed and API (TheAPI.dll) is registered");
                    context.LogUserErrorMessage("Unable to connect. Please ensure Therefore client is installed and API (TheAPI.dll) is registered");
                    return false;
                }

                var result = client.Connect(connection_params);

                if (result.Success)
                {
                    context.LogDebugMessage(LogLevel.Info, "Connection successful");
                    return true;
                }

                // A failed connect is reported with the same "CreateClient Ex:" prefix that thrown
                // exceptions use.
                context.LogDebugMessage(LogLevel.Warning, "Unable to connect to server");
                context.LogUserErrorMessage("CreateClient Ex: " + result.ErrorMessage);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"{nameof(CreateClient)} Ex: {ex.Message}");
            }

            // Reached after a failed connect or a caught exception; the install-check failure
            // returns earlier.
            return false;
        }

        /// <summary>
        /// Maps the host's connection settings to ConnectionParams; each key string also serves as
        /// the setting's label.
        /// </summary>
        private class Settings
        {
            private const string USERNAME = "Username";
            private const string PASSWORD = "Password";

            public string Username { get; private set; }
            public string Password { get; private set; }

            public void Load(ISettings action_settings)
            {
                // Load must run before LoadConnectionParams, otherwise both credentials stay null.
                Username = action_settings[USERNAME].Value;
                Password = action_settings[PASSWORD].Value;
            }

            public ConnectionParams LoadConnectionParams()
            {
                var connection_params = new ConnectionParams()
                {
                    Username = Username,
                    Password = Password
                };

                return connection_params;
            }

            public static bool SettingDefinitions(IContext context, ISettings setting_definitions)
            {
                // Both settings default to empty, and the help text ties blank credentials to
                // using the current login.
                setting_definitions.AddTextSetting(USERNAME, USERNAME, "Enter the name of the user to connect, or leave blank to use the current login", ConnectorTextBoxValidations.None, "", "", "");
                setting_definitions.AddPasswordSetting(PASSWORD, PASSWORD, "Enter the user password, or leave username and password blank to use the current login", "", "", "");
                return true;
            }

        }
    }
}
