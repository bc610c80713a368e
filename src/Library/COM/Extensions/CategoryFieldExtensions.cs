/*
 * Converts a Therefore API category field into the library's CategoryField model. It maps the API
 * field type and copies the caption, column name, field number, mandatory flag, length and owning
 * table number. The optional parent client is stored on the model as given.
 */
using Therefore.API;
using PriraTor.Connectors.Therefore.Library.Models;

namespace PriraTor.Connectors.Therefore.Library.COM.Extensions
{
    public static class CategoryFieldExtensions
    {
        public static CategoryField MakeCategoryField(this TheCategoryField field, ICategoryClient parent = null)
        {
            // Custom fields are checked for single keyword before multiple keyword, and any custom
            // field that is neither stays Custom. Any API type not listed also falls back to
            // Custom.
            CategoryFieldTypes GetFieldType()
            {
                switch (field.FieldType)
                {
                    case TheCategoryFieldType.CustomField:
                        if (field.IsSingleKeyword) return CategoryFieldTypes.SingleKeyword;
                        if (field.IsMultipleKeyword) return CategoryFieldTypes.MultipleKeyword;                       
                        return CategoryFieldTypes.Custom;

                    case TheCategoryFieldType.DateField: return CategoryFieldTypes.Date;
                    case TheCategoryFieldType.IntField: return CategoryFieldTypes.Integer;
                    case TheCategoryFieldType.LabelField: return CategoryFieldTypes.Label;
                    case TheCategoryFieldType.LogicalField: return CategoryFieldTypes.Boolean;
                    case TheCategoryFieldType.MoneyField: return CategoryFieldTypes.Currency;
                    case TheCategoryFieldType.NumericCounter: return CategoryFieldTypes.NumericCounter;
                    case TheCategoryFieldType.StringField: return CategoryFieldTypes.String;
                    case TheCategoryFieldType.TableField: return CategoryFieldTypes.Table;
                    case TheCategoryFieldType.TextCounter: return CategoryFieldTypes.TextCounter;
                    default: return CategoryFieldTypes.Custom;
                }
            }

            // Source keeps the original API object, so callers can still reach it after
            // conversion; Parent is null when no client is passed.
            return new CategoryField
            {
                Source = field,

                Parent = parent,

                FieldType = GetFieldType(),
                Caption = field.Caption,
                ColumnName = field.ColName,
                FieldNo = field.FieldNo,
                Mandatory = field.Mandatory,
                MaxLength = field.Length,
                ParentTableFieldNumber = field.BelongsToTable
            };
        }
    }
}
