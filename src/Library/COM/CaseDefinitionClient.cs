/*
 * Wraps a Therefore case definition behind ICategoryClient so callers can read its name, number
 * and full-text flag, look up fields by number, column name or index, and list the active keywords
 * for a field. Each lookup queries the wrapped case definition and converts the result with
 * MakeCategoryField, passing this client as the field's parent so the field can later call back
 * into GetKeywords. The server handle is kept only for loading keyword dictionaries.
 */
using System.Linq;
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Therefore.Library.COM.Extensions;
using PriraTor.Connectors.Therefore.Library.Models;

namespace PriraTor.Connectors.Therefore.Library.COM
{
    public class CaseDefinitionClient : ICategoryClient
    {
        private readonly IThereforeClient _client;
        private readonly global::Therefore.API.TheServer _server;
        private readonly global::Therefore.API.TheCaseDefinition _caseDefinition;

        internal CaseDefinitionClient(IThereforeClient client, global::Therefore.API.TheServer server, global::Therefore.API.TheCaseDefinition case_definition)
        {
            _client = client;
            _server = server;
            _caseDefinition = case_definition;
        }

        public string Name
        {
            get
            {
                return _caseDefinition.Name;
            }
        }

        public int Id
        {
            get
            {
                return _caseDefinition.CaseDefinitionNo;
            }
        }

        public bool FullTextEnabled
        {
            get
            {
                return _caseDefinition.IsFulltextEnabled;
            }
        }

        /// <summary>
        /// Each lookup here and below logs the request through the shared client before querying
        /// the case definition.
        /// </summary>
        public CategoryField GetFieldByFieldNumber(int field_number)
        {
            _client.LogMessage(LogLevel.Info, string.Format("Getting field by number '{0}'", field_number));

            return _caseDefinition.GetFieldByFieldNo(field_number).MakeCategoryField(this);
        }

        public CategoryField GetFieldByColumnName(string column_name)
        {
            _client.LogMessage(LogLevel.Info, "Getting field by column name '" + column_name + "'");

            return _caseDefinition.GetFieldByColName(column_name).MakeCategoryField(this);
        }

        public CategoryField GetFieldByIndex(int field_index)
        {
            _client.LogMessage(LogLevel.Info, string.Format("Getting field by index '{0}'", field_index));

            return _caseDefinition.GetFieldByIndex(field_index).MakeCategoryField(this);
        }


        /// <summary>
        /// Gets the raw fields in index order from the static helper, then converts each one with
        /// this client as its parent.
        /// </summary>
        public List<CategoryField> GetFields()
        {
            return GetFields(_caseDefinition).Select( field => field.MakeCategoryField(this)).ToList();
        }

        /// <summary>
        /// Collects the fields at indices 0 through FieldCount-1 in order, so a count of 3 gives
        /// indices 0, 1 and 2, and a count of 0 gives an empty list.
        /// </summary>
        internal static List<global::Therefore.API.TheCategoryField> GetFields(global::Therefore.API.TheCaseDefinition case_definition)
        {
            var fields = new List<global::Therefore.API.TheCategoryField>();

            for (var i = 0; i < case_definition.FieldCount; i++)
            {
                fields.Add(case_definition.GetFieldByIndex(i));
            }

            return fields;
        }

        /// <summary>
        /// Casts the field's Source back to the API field type, so a Source holding any other type
        /// throws InvalidCastException.
        /// </summary>
        public List<Keyword> GetKeywords(CategoryField field)
        {
            return GetKeywords(_server, _caseDefinition, (global::Therefore.API.TheCategoryField)field.Source);
        }

        /// <summary>
        /// Keywords come from the dictionary tied to the field's type number, loaded from the given
        /// server. Deactivated entries are left out, so the list holds only active keywords, each
        /// with its name and ID, in the dictionary's enumeration order.
        /// </summary>
        internal static List<Keyword> GetKeywords(global::Therefore.API.TheServer server, global::Therefore.API.TheCaseDefinition case_definition, global::Therefore.API.TheCategoryField field)
        {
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
    }
}
