// Stand-in for the document server's API (TheAPI): categories, case definitions, their fields and
// the keyword dictionaries, as kept in the store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Therefore.API
{
    public class TheCategoryField
    {
        [XmlAttribute] public int FieldNo { get; set; }
        [XmlAttribute] public TheCategoryFieldType FieldType { get; set; }
        [XmlAttribute] public string Caption { get; set; }
        [XmlAttribute] public string ColName { get; set; }
        [XmlAttribute] public int Length { get; set; }
        [XmlAttribute] public bool Mandatory { get; set; }
        [XmlAttribute] public int BelongsToTable { get; set; }
        [XmlAttribute] public int TypeNo { get; set; }
        [XmlAttribute] public TheKeywordKind Keyword { get; set; }

        public bool IsSingleKeyword => Keyword == TheKeywordKind.Single;
        public bool IsMultipleKeyword => Keyword == TheKeywordKind.Multiple;
        public string IndexDataFieldName => ColName;
    }

    /// <summary>
    /// What categories and case definitions share: a number, a name and the fields.
    /// </summary>
    public abstract class TheFieldContainer
    {
        [XmlAttribute] public int No { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public bool FullText { get; set; }
        [XmlElement("Field")] public List<TheCategoryField> Fields { get; set; } = new List<TheCategoryField>();

        public bool IsFulltextEnabled => FullText;
        public int FieldCount => Fields.Count;

        public TheCategoryField GetFieldByIndex(int index)
            => index >= 0 && index < Fields.Count ? Fields[index] : throw new Exception($"'{Name}' has no field at index {index}");

        public TheCategoryField GetFieldByFieldNo(int field_no)
            => Fields.FirstOrDefault(field => field.FieldNo == field_no) ?? throw new Exception($"'{Name}' has no field number {field_no}");

        public TheCategoryField GetFieldByColName(string col_name)
            => Fields.FirstOrDefault(field => string.Equals(field.ColName, col_name, StringComparison.OrdinalIgnoreCase)) ?? throw new Exception($"'{Name}' has no field with column name '{col_name}'");

        protected void LoadFrom(TheFieldContainer source, string what, object key)
        {
            if (source == null) throw new Exception($"{what} '{key}' not found");
            No = source.No;
            Name = source.Name;
            FullText = source.FullText;
            Fields = source.Fields;
        }
    }

    public class TheCategory : TheFieldContainer
    {
        [XmlAttribute] public TheAutoAppendMode AutoAppendMode { get; set; }

        public int CtgryNo => No;

        public void Load(string name, TheServer server)
            => Load(server.Data.Categories.FirstOrDefault(category => string.Equals(category.Name, name, StringComparison.OrdinalIgnoreCase)), name);

        public void Load(int no, TheServer server)
            => Load(server.Data.Categories.FirstOrDefault(category => category.No == no), no);

        private void Load(TheCategory source, object key)
        {
            LoadFrom(source, "Category", key);
            AutoAppendMode = source.AutoAppendMode;
        }
    }

    public class TheCaseDefinition : TheFieldContainer
    {
        public int CaseDefinitionNo => No;

        public void Load(int no, TheServer server)
            => LoadFrom(server.Data.CaseDefinitions.FirstOrDefault(case_definition => case_definition.No == no), "Case definition", no);
    }

    public class TheKeyword
    {
        [XmlAttribute] public int ID { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public bool Deactivated { get; set; }
    }

    /// <summary>
    /// Keywords added since the load get the next free ids when the changes are saved.
    /// </summary>
    public class TheKeywordDictionary : IEnumerable
    {
        private int _typeNo;
        private List<TheKeyword> _keywords = new List<TheKeyword>();

        public void LoadByTypeNo(int type_no, TheServer server)
        {
            var source = server.Data.KeywordDictionaries.FirstOrDefault(dictionary => dictionary.TypeNo == type_no) ?? throw new Exception($"Keyword dictionary type {type_no} not found");
            _typeNo = type_no;
            _keywords = source.Keywords;
        }

        public void Add(TheKeyword keyword) => _keywords.Add(keyword);

        public void SaveChanges(TheServer server)
        {
            var data = server.Data;
            var stored = data.KeywordDictionaries.First(dictionary => dictionary.TypeNo == _typeNo);
            foreach (var keyword in _keywords.Where(keyword => keyword.ID == 0))
            {
                keyword.ID = stored.Keywords.Concat(_keywords).Max(existing => existing.ID) + 1;
            }
            stored.Keywords = _keywords;
            data.Save();
        }

        public IEnumerator GetEnumerator() => _keywords.GetEnumerator();
    }
}
