/*
 * Holds one field value together with the table caption, row number and column name that locate
 * it, and its field type.
 */
namespace PriraTor.Connectors.Therefore.Library.Models
{
    public class CategoryFieldValue
    {
        public string TableCaption { get; set; }
        public int RowNumber { get; set; }
        public string ColumnName { get; set; }
        public CategoryFieldTypes FieldType { get; set; }
        public object FieldValue { get; set; }
    }
}
