using System.Collections.Generic;

namespace PriraTor.Connectors.Therefore.Library.Models
{
    /// <summary>
    /// A category or a case definition: its fields and the keywords behind them.
    /// </summary>
    public interface ICategoryClient
    {
        string Name { get; }
        int Id { get; }
        bool FullTextEnabled { get; }

        CategoryField GetFieldByFieldNumber(int field_number);
        CategoryField GetFieldByColumnName(string column_name);
        CategoryField GetFieldByIndex(int field_index);
        List<CategoryField> GetFields();
        List<Keyword> GetKeywords(CategoryField field);
    }
}
