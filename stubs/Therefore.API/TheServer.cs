// Stand-in for the document server's API (TheAPI): the server connection, its object lists and
// selection dialogs, and the full-text query, all over the store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Therefore.API
{
    public class TheFolderItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    public class TheFolderItemList : List<TheFolderItem>
    {
    }

    public class TheFolderList : List<TheFolderItem>
    {
    }

    public class TheIntArray : List<int>
    {
    }

    public class TheServer
    {
        public bool Connected { get; private set; }
        internal string UserName { get; private set; }

        /// <summary>
        /// The store as it is now; a call made before Connect fails.
        /// </summary>
        internal StoreData Data => Connected ? StoreData.Load() : throw new Exception("Not connected to the server");

        /// <summary>
        /// Connects as the current login.
        /// </summary>
        public void Connect(TheClientType client_type)
        {
            StoreData.Load();
            UserName = Environment.UserName;
            Connected = true;
        }

        public void Connect(TheClientType client_type, string user_name, string password)
        {
            if (!StoreData.Load().Users.Any(user => string.Equals(user.Name, user_name, StringComparison.OrdinalIgnoreCase) && user.Password == password))
            {
                throw new Exception($"Login failed for user '{user_name}': wrong user name or password");
            }
            UserName = user_name;
            Connected = true;
        }

        public void Disconnect(bool close_session)
        {
            Connected = false;
        }

        public TheFolderItemList GetCategories(ThePermissionType permission)
            => Items(Data.Categories);

        public void GetObjects(TheObjectType object_type, ThePermissionType permission, TheGetObjectFlags flags, out TheFolderItemList items, out TheFolderList folders)
        {
            var data = Data;
            items = object_type == TheObjectType.CaseDefinition ? Items(data.CaseDefinitions) : Items(data.Categories);
            folders = new TheFolderList();
        }

        /// <summary>
        /// Returns the chosen category's number and name, or 0 when cancelled.
        /// </summary>
        public int ShowCategorySelectionDialog(ThePermissionType permission, int default_category, out string category_name)
        {
            var chosen = Choose("Select a category", Data.Categories, default_category);
            category_name = chosen?.Name ?? "";
            return chosen?.No ?? 0;
        }

        public int ShowCaseDefinitionSelectionDialog()
            => Choose("Select a case definition", Data.CaseDefinitions, 0)?.No ?? 0;

        private static T Choose<T>(string title, List<T> objects, int default_no) where T : TheFieldContainer
        {
            var chosen = Stubs.ListDialog.Choose(title, title, objects.Select(o => o.Name), new[] { objects.FindIndex(o => o.No == default_no) });
            return chosen == null || !chosen.Any() ? null : objects[chosen[0]];
        }

        private static TheFolderItemList Items(IEnumerable<TheFieldContainer> objects)
        {
            var items = new TheFolderItemList();
            items.AddRange(objects.Select(o => new TheFolderItem { ID = o.No, Name = o.Name }));
            return items;
        }
    }

    public class TheFullTextQueryResultRow
    {
        public int DocNo { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// Matches the Search pattern (* for any text, case-insensitive) against whole index values
    /// and/or the text of the document's streams, in the given categories.
    /// </summary>
    public class TheFullTextQuery
    {
        private bool _searchIndex = true;
        private bool _searchContent;

        public TheFullTextContext ContextMode { get; set; }
        public int ContextMaxSizeKB { get; set; }
        public string Search { get; set; }
        public TheIntArray Categories { get; set; } = new TheIntArray();

        public void SetSearchScope(bool search_index, bool search_content)
        {
            _searchIndex = search_index;
            _searchContent = search_content;
        }

        public List<TheFullTextQueryResultRow> Execute(TheServer server)
        {
            var pattern = new Regex("^" + Regex.Escape(Search ?? "").Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            bool Matches(StoreDocument document)
                => (_searchIndex && document.Values.Any(value => pattern.IsMatch(value.Text ?? "")))
                || (_searchContent && document.Streams.Any(stream => pattern.IsMatch(File.ReadAllText(Path.Combine(StoreData.Folder, stream.File)))));

            return server.Data.Documents
                .Where(document => Categories.Contains(document.Category) && Matches(document))
                .Select(document => new TheFullTextQueryResultRow { DocNo = document.No, Title = document.Title })
                .ToList();
        }
    }
}
