/*
 * Describes one field of a category or case definition, with Source holding the underlying API
 * field and Parent being the client that looks up its keywords.
 */
using System.Collections.Generic;

namespace PriraTor.Connectors.Therefore.Library.Models
{
    public class CategoryField
    {
        public object Source { get; set; }
        public ICategoryClient Parent { get; set; }
        public int ParentTableFieldNumber { get; set; }
        public string Caption { get; set; }
        public int FieldNo { get; set; }
        public string ColumnName { get; set; }
        public CategoryFieldTypes FieldType { get; set; }
        public bool Mandatory { get; set; }
        public int MaxLength { get; set; }


        /// <summary>
        /// Returns null when Parent is not set, because of the null-conditional call.
        /// </summary>
        public List<Keyword> GetKeywords()
        {
            return Parent?.GetKeywords(this);
        }
    }
}
