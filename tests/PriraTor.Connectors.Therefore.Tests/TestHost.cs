/*
 * Base for the connector tests. Each instance copies the sample-store files into its own temp
 * folder, points THEREFORE_STORE at it, creates a key under HKEY_CLASSES_ROOT, registers both
 * connectors' actions and fills the clerk login. Tests create actions by id through ClientAction
 * or ServiceAction, write inputs with WorkFile, and read results with Store and Values. Answer,
 * Pick and Ok drive Windows Forms dialogs. Test parallelisation is off for the assembly because
 * the environment variable and registry key are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Core.DataTypes;
using Therefore.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriraTor.Connectors.Therefore.Tests
{
    /// <summary>
    /// Does the host's part for a test: a fresh copy of the sample store, the stand-in API
    /// registered, the connectors joined through RegisterActions, and dialogs answered by a timer.
    /// </summary>
    public abstract class TestHost : IDisposable
    {
        /// <summary>
        /// Registry path created under HKEY_CLASSES_ROOT in the constructor.
        /// </summary>
        internal const string API_KEY = @"TypeLib\{37687F89-8603-4E42-A5F4-4FBAB011D5F3}\3.0\0";

        /// <summary>
        /// Timers started by Answer, kept so that Dispose can stop them.
        /// </summary>
        private readonly List<Timer> _timers = new List<Timer>();
        /// <summary>
        /// A new GUID per instance keeps each test's folders apart.
        /// </summary>
        protected readonly string StoreFolder = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
        protected readonly string WorkFolder = Path.Combine(Path.GetTempPath(), "work-" + Guid.NewGuid().ToString("N"));
        protected readonly Context Context = new Context();
        protected readonly Settings ConnectionSettings = new Settings();
        internal readonly Service.Connector ServiceConnector = new Service.Connector();
        private readonly ConnectorActions _clientActions = new ConnectorActions();
        private readonly ConnectorActions _serviceActions = new ConnectorActions();

        protected TestHost()
        {
            Directory.CreateDirectory(StoreFolder);
            Directory.CreateDirectory(WorkFolder);
            // Copies only the top-level files; subfolders of sample-store are not copied.
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-store")))
            {
                File.Copy(file, Path.Combine(StoreFolder, Path.GetFileName(file)));
            }
            // Set after the copy, so the folder is complete before anything reads the variable.
            Environment.SetEnvironmentVariable("THEREFORE_STORE", StoreFolder);
            // CreateSubKey opens the key if it already exists; Close releases the handle at once.
            Registry.ClassesRoot.CreateSubKey(API_KEY).Close();

            new Client.Connector().RegisterActions(Context, _clientActions);
            ServiceConnector.RegisterActions(Context, _serviceActions);
            // Adds the connector's setting definitions, which must exist before the Username and
            // Password indexers below are used.
            ServiceConnector.SettingDefinitions(Context, ConnectionSettings);
            ConnectionSettings["Username"].Value = "clerk";
            ConnectionSettings["Password"].Value = "Passw0rd";
        }

        public void Dispose()
        {
            _timers.ForEach(timer => timer.Dispose());
            // The connector is unloaded before the folders it used are deleted.
            ServiceConnector.Unload(Context);
            Directory.Delete(StoreFolder, true);
            Directory.Delete(WorkFolder, true);
        }

        protected T ClientAction<T>(string id, out Settings settings) where T : IAction => Action<T>(_clientActions, id, out settings);

        protected T ServiceAction<T>(string id, out Settings settings) where T : IAction => Action<T>(_serviceActions, id, out settings);

        private T Action<T>(ConnectorActions actions, string id, out Settings settings) where T : IAction
        {
            // The cast throws InvalidCastException if the id maps to an action of another type.
            // Each call gets fresh Settings filled with that action's own definitions.
            var action = (T)actions.Create(id);
            settings = new Settings();
            action.SettingDefinitions(Context, settings);
            return action;
        }

        /// <summary>
        /// Loads the store on each call, so callers see the state after the latest action.
        /// </summary>
        protected static StoreData Store() => StoreData.Load();

        protected static string[] Values(StoreDocument document, string column)
            => document.Values.Where(value => value.Col == column).OrderBy(value => value.Row).Select(value => value.Text).ToArray();

        protected string WorkFile(string name, string text)
        {
            var path = Path.Combine(WorkFolder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Answers the dialogs that the next call opens, in order, from a timer on this thread; a
        /// dialog beyond the given steps is closed.
        /// </summary>
        protected void Answer(params Action<Form>[] steps)
        {
            // Answered forms are remembered so that a dialog still visible on the next tick isn't
            // answered twice.
            var handled = new HashSet<Form>();
            var queue = new Queue<Action<Form>>(steps);
            // A Windows Forms timer ticks through this thread's message loop, so it fires only
            // while the thread pumps messages, e.g. while a modal dialog is open.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // Picks the last visible form not yet answered, which is the most recently opened
                // one.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(open => open.Visible && !handled.Contains(open));
                if (form == null) return;
                handled.Add(form);
                var step = queue.Count > 0 ? queue.Dequeue() : open => open.Close();
                // BeginInvoke queues the step on the form's thread, so this tick returns before
                // the step runs.
                form.BeginInvoke(step, form);
            };
            _timers.Add(timer);
            timer.Start();
        }

        protected static IEnumerable<T> Find<T>(Control parent) where T : Control
            => parent.Controls.Cast<Control>().SelectMany(child => (child is T found ? new[] { found } : new T[0]).Concat(Find<T>(child)));

        /// <summary>
        /// Assumes the AcceptButton is a Button; the cast throws otherwise.
        /// </summary>
        protected static void Ok(Form form) => ((Button)form.AcceptButton).PerformClick();

        /// <summary>
        /// Picks the first list item that starts with the text, then OK.
        /// </summary>
        protected static Action<Form> Pick(string item) => form =>
        {
            var list = Find<ListBox>(form).First();
            // FindString matches by prefix ignoring case and returns -1 when nothing matches,
            // which clears the selection.
            list.SelectedIndex = list.FindString(item);
            Ok(form);
        };
    }
}
