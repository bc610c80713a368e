/*
 * Lists the kinds of field a category can hold, from plain values to keywords, tables and
 * counters.
 */
namespace PriraTor.Connectors.Therefore.Library.Models
{
    public enum CategoryFieldTypes
    {
        Custom,
        String,
        Date,
        Integer,
        Currency,
        Boolean,
        SingleKeyword,
        MultipleKeyword,
        Table,
        Label,
        NumericCounter,
        TextCounter
    }
}
