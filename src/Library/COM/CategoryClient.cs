/*
 * Wraps a Therefore category behind ICategoryClient, giving its name, number and full-text flag,
 * field lookups by number, column name or index, and the active keywords of a field. Field results
 * are converted with MakeCategoryField and carry this client as their parent, so a CategoryField
 * can call back into GetKeywords. Static helpers work on a raw category and server: one finds a
 * table field by caption, one lists keywords, and one adds a keyword to a field's dictionary,
 * saves it and reads it back to learn the ID the server assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Therefore.Library.COM.Extensions;
using PriraTor.Connectors.Therefore.Library.Models;

namespace PriraTor.Connectors.Therefore.Library.COM
{
    public class CategoryClient : ICategoryClient
    {
        private readonly IThereforeClient _client;
        private readonly global::Therefore.API.TheServer _server;
        private readonly global::Therefore.API.TheCategory _category;

        internal CategoryClient(IThereforeClient client, global::Therefore.API.TheServer server, global::Therefore.API.TheCategory category)
        {
            _client = client;
            _server = server;
            _category = category;
        }

        public string Name
        {
            get
            {
                return _category.Name;
            }
        }

        public int Id
        {
            get
            {
                return _category.CtgryNo;
            }
        }


        public bool FullTextEnabled
        {
            get
            {
                return _category.IsFulltextEnabled;
            }
        }

        
        /// <summary>
        /// Each lookup here and below logs the request before querying the category.
        /// </summary>
        public CategoryField GetFieldByFieldNumber(int field_number)
        {
            _client.LogMessage(LogLevel.Info, string.Format("Getting field by number '{0}'", field_number));

            return _category.GetFieldByFieldNo(field_number).MakeCategoryField(this);
        }

        public CategoryField GetFieldByColumnName(string column_name)
        {
            _client.LogMessage(LogLevel.Info, "Getting field by column name '" + column_name + "'");

            return _category.GetFieldByColName(column_name).MakeCategoryField(this);
        }

        public CategoryField GetFieldByIndex(int field_index)
        {
            _client.LogMessage(LogLevel.Info, string.Format("Getting field by index '{0}'", field_index));

            return _category.GetFieldByIndex(field_index).MakeCategoryField(this);
        }


        /// <summary>
        /// Gets the raw fields in index order, then converts each one with this client as its
        /// parent.
        /// </summary>
        public List<CategoryField> GetFields()
        {
            return GetFields(_category).Select( field => field.MakeCategoryField(this)).ToList();
        }

        /// <summary>
        /// Returns the first field whose type is TableField and whose caption matches, ignoring
        /// case under the current culture. When nothing matches, FirstOrDefault yields null rather
        /// than an exception. Any exception raised while reading the fields is replaced by one that
        /// names the caption.
        /// </summary>
        public static global::Therefore.API.TheCategoryField GetTableField(global::Therefore.API.TheCategory category, string caption)
        {
            try
            {
                return GetFields(category).FirstOrDefault(field => field.FieldType == global::Therefore.API.TheCategoryFieldType.TableField && string.Equals(field.Caption, caption, StringComparison.CurrentCultureIgnoreCase));
            }
            catch
            {
                throw new Exception(string.Format("Unable to find table field '{0}'", caption));
            }
        }

        /// <summary>
        /// Collects the fields at indices 0 through FieldCount-1 in order, and a count of 0 gives
        /// an empty list.
        /// </summary>
        internal static List<global::Therefore.API.TheCategoryField> GetFields(global::Therefore.API.TheCategory category)
        {
            var fields = new List<global::Therefore.API.TheCategoryField>();

            for (var i = 0; i < category.FieldCount; i++)
            {
                fields.Add(category.GetFieldByIndex(i));
            }

            return fields;
        }


        /// <summary>
        /// Casts the field's Source back to the API field type, so a Source of another type throws
        /// InvalidCastException.
        /// </summary>
        public List<Keyword> GetKeywords(CategoryField field)
        {
            return GetKeywords(_client, _server, _category, (global::Therefore.API.TheCategoryField)field.Source);
        }
   
       /// <summary>
       /// Loads the keyword dictionary for the field's type number from the server. Only keywords
       /// that are not deactivated are returned, each as a name and ID pair.
       /// </summary>
       internal static List<Keyword> GetKeywords(IThereforeClient client, global::Therefore.API.TheServer server, global::Therefore.API.TheCategory category, global::Therefore.API.TheCategoryField field)
       {
           client.LogMessage(LogLevel.Info, string.Format("Getting keywords for field no '{0}', type no = '{1}'", field.FieldNo, field.TypeNo));

           var dictionary = new global::Therefore.API.TheKeywordDictionary();

            dictionary.LoadByTypeNo(field.TypeNo, server);

            var keywords = new List<Keyword>();

            foreach (global::Therefore.API.TheKeyword keyword in dictionary)
            {
                if (!keyword.Deactivated)
                {
                    keywords.Add(new Keyword(keyword.Name, keyword.ID));
                }
            }

            return keywords;
        }


        /// <summary>
        /// Adds a keyword named keyword_name to the dictionary for the field's type number and
        /// returns it with its ID. The new keyword is created with only a name, so after
        /// SaveChanges its ID is read from a freshly loaded dictionary rather than from the added
        /// object.
        /// </summary>
        internal static Keyword CreateKeyword(IThereforeClient client, global::Therefore.API.TheServer server, global::Therefore.API.TheCategory category, global::Therefore.API.TheCategoryField field, string keyword_name)
        {
            client.LogMessage(LogLevel.Info, string.Format("Getting keywords for field no '{0}', type no = '{1}'", field.FieldNo, field.TypeNo));

            var dictionary = new global::Therefore.API.TheKeywordDictionary();

            dictionary.LoadByTypeNo(field.TypeNo, server);
            client.LogMessage(LogLevel.Info, "Adding keyword '" + keyword_name + "' to dictionary");


            // Only Name is set here, and the ID in the result comes from the reload below.
            dictionary.Add(new global::Therefore.API.TheKeyword() { Name = keyword_name });

            client.LogMessage(LogLevel.Info, "Saving changes to keyword dictionary");

            dictionary.SaveChanges(server);

            // A new dictionary object is loaded so that the search sees what is stored on the
            // server after the save.
            var reloaded_dictionary = new global::Therefore.API.TheKeywordDictionary();

            reloaded_dictionary.LoadByTypeNo(field.TypeNo, server);

            foreach (global::Therefore.API.TheKeyword keyword in reloaded_dictionary)
            {
                // Deactivated keywords are skipped: one of the same name may already exist, and the
                // caller only creates a keyword when no active one matches.
                if (!keyword.Deactivated && string.Equals(keyword.Name, keyword_name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return new Keyword(keyword.Name, keyword.ID);
                }
            }

            // Reached when, after saving, no active keyword matches the name case-insensitively.
            throw new Exception("Could not find keyword '" + keyword_name + "' after save");
        }
    }

}
