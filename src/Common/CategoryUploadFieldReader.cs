/*
 * Turns a flat list of upload target fields into category field values. Names without a colon are
 * plain category fields; names with a colon are parsed as Table:Row:Column and grouped by table
 * and row. ReadValues builds a private reader from the fields, converts the plain fields first,
 * and then converts each table. Without a CSV reader, a table comes from its configured rows; with
 * one, its first configured row is applied as a column template to every CSV line. Every value
 * passes through the caller's converter delegate, and names of fields, tables and columns are
 * matched ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Data;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Therefore.Library.Models;
using CSF = PriraTor.Connectors.Sdk.Service.Actions.Upload;

namespace PriraTor.Connectors.Therefore.Common
{
    public class CategoryUploadFieldReader
    {
        /// <summary>
        /// A column with this name decides whether a row is skipped, and it is never emitted as a
        /// value itself.
        /// </summary>
        private const string SKIP_LINE_COLUMN = "Skip Line";
        private const string TABLE_GROUP = "table";
        private const string ROW_GROUP = "rowno";
        private const string COLUMN_GROUP = "column";

        /// <summary>
        /// For plain category fields the reader passes a null table caption and row number 0; table
        /// values get the table caption and a row number counted from 1.
        /// </summary>
        public delegate CategoryFieldValue ValueConverterDelegate(ILogger logger, string table_caption, int row_number, string column_name, string field_value, string field_type);

        private class FieldValue
        {
            public string Name { get; }
            public string Type { get; }
            public string TextValue { get; }

            public FieldValue(string name, string type, string text_value)
            {
                Name = name;
                Type = type;
                TextValue = text_value;
            }
        }

        /// <summary>
        /// Groups the columns of one row number within a table; column names match ignoring case.
        /// </summary>
        private class TableRow
        {
            public int RowNumber { get; }

            public Dictionary<string, FieldValue> Columns { get; }

            public TableRow(int row_number)
            {
                RowNumber = row_number;
                Columns = new Dictionary<string, FieldValue>(StringComparer.CurrentCultureIgnoreCase);
            }
        }

        private class Table
        {
            public string Name { get; }

            /// <summary>
            /// Keyed by the row number parsed from the field names. Emitted rows are renumbered
            /// from 1, so these numbers serve only for grouping.
            /// </summary>
            public Dictionary<int, TableRow> Rows { get; }

            public Table(string name)
            {
                Name = name;
                Rows = new Dictionary<int, TableRow>();
            }
        }

        private ILogger _logger;

        private Dictionary<string, FieldValue> Fields { get; }
        private Dictionary<string, Table> Tables { get; }

        /// <summary>
        /// Expects exactly three colon-separated parts with a numeric middle part; for example,
        /// "Items:2:Qty" gives table "Items", row 2, column "Qty", while "Items:x:Qty" does not
        /// match.
        /// </summary>
        private readonly Regex _tableFieldNameRegex = new Regex(@"^(?<table>[^:]+):(?<rowno>\d+):(?<column>[^:]+)$");

        /// <summary>
        /// Private, so instances exist only inside the static ReadValues methods.
        /// </summary>
        private CategoryUploadFieldReader(ILogger logger)
        {
            _logger = logger;
            Fields = new Dictionary<string, FieldValue>(StringComparer.CurrentCultureIgnoreCase);
            Tables = new Dictionary<string, Table>(StringComparer.CurrentCultureIgnoreCase);
        }

        private void AppendCategoryField(ITargetField field)
        {
            AppendCategoryField(field.Name, field.SelectedType, field.Value);
        }

        private void AppendCategoryField(CSF.ITargetField field)
        {
            AppendCategoryField(field.Name, field.SelectedType, field.Value);
        }

        private void AppendCategoryField(string name, string selected_type, string value)
        {
            // Dictionary.Add throws if two fields have the same name ignoring case.
            Fields.Add(name, new FieldValue(name, selected_type, value));
        }

        private void AppendTableRowField(ITargetField field)
        {
            AppendTableRowField(field.Name, field.SelectedType, field.Value);
        }

        private void AppendTableRowField(CSF.ITargetField field)
        {
            AppendTableRowField(field.Name, field.SelectedType, field.Value);
        }

        private void AppendTableRowField(string name, string selected_type, string value)
        {
            Match match = _tableFieldNameRegex.Match(name);

            // Any name routed here because it contains a colon but does not fit the pattern stops
            // the whole read with an exception.
            if (!match.Success)
            {
                throw new Exception($"Table column field name '{name}' is formatted incorrectly, it should be {{TableCaption}}:{{RowNumber}}:{{ColumnName}}");
            }

            string table_name = match.Groups[TABLE_GROUP].Value;
            int row_number = StringConverter.ForceConvertToInteger(match.Groups[ROW_GROUP].Value, 1);
            string column_name = match.Groups[COLUMN_GROUP].Value;

            // Tables and rows are created on their first field, so every stored table has at least
            // one row.
            if (!Tables.TryGetValue(table_name, out Table table))
            {
                table = new Table(table_name);
                Tables.Add(table_name, table);
            }

            if (!table.Rows.TryGetValue(row_number, out TableRow row))
            {
                row = new TableRow(row_number);
                table.Rows.Add(row_number, row);
            }

            // A duplicate column within the same table row throws from Dictionary.Add.
            row.Columns.Add(column_name, new FieldValue(column_name, selected_type, value));
        }

        private IEnumerable<CategoryFieldValue> ReadCategoryFields(ValueConverterDelegate value_converter)
        {
            var values = new List<CategoryFieldValue>();

            foreach (FieldValue field in Fields.Values)
            {
                _logger.LogDebugMessage(LogLevel.Debug2, $"Reading field '{field.Name}'; Type='{field.Type}'; Value='{field.TextValue}'");

                // Null caption and row 0 tell the converter this is not a table value.
                values.Add(value_converter(_logger, null, 0, field.Name, field.TextValue, field.Type));
            }

            return values;
        }

        private IEnumerable<CategoryFieldValue> ReadTableFields(Table table, ValueConverterDelegate value_converter)
        {
            List<CategoryFieldValue> values = new List<CategoryFieldValue>();

            // Counts only emitted rows. For example, with configured rows 1, 2 and 3 where row 2
            // is skipped, rows 1 and 3 are emitted as rows 1 and 2.
            int row_number = 1;

            foreach (TableRow row in table.Rows.Values)
            {
                _logger.LogDebugMessage(LogLevel.Debug1, $"Reading row number {row.RowNumber}");

                // Rows without a "Skip Line" column are never skipped; otherwise its text is
                // converted to a boolean.
                if (row.Columns.TryGetValue(SKIP_LINE_COLUMN, out FieldValue field) &&
                    field.TextValue.ConvertToBoolean())
                {
                    _logger.LogDebugMessage(LogLevel.Debug1, "Skipping row");
                    continue;
                }

                foreach (FieldValue row_field in row.Columns.Values)
                {
                    if (row_field.Name.Equals(SKIP_LINE_COLUMN, StringComparison.CurrentCultureIgnoreCase)) continue;

                    _logger.LogDebugMessage(LogLevel.Debug2, $"Reading field '{row_field.Name}'; Type='{row_field.Type}'; Value='{row_field.TextValue}'");

                    values.Add(value_converter(_logger, table.Name, row_number, row_field.Name, row_field.TextValue, row_field.Type));
                }

                row_number++;
            }

            return values;
        }

        /// <summary>
        /// Here each template column's text holds the CSV column name to read rather than a value.
        /// </summary>
        private IEnumerable<CategoryFieldValue> ReadTableFieldsFromCsv(Table table, ValueConverterDelegate value_converter, CsvReader csv_reader)
        {
            List<CategoryFieldValue> fields = new List<CategoryFieldValue>();

            // Cannot be empty, because a table is only created together with its first row.
            // Columns of any later configured rows are ignored.
            TableRow template_row = table.Rows.Values.First(); // Use the first configured row as a template for all other rows
            int row_number = 1;

            for (int csv_row_number = 1; csv_row_number < csv_reader.LineCount; csv_row_number++)
            {
                _logger.LogDebugMessage(LogLevel.Debug1, $"Reading CSV line {csv_row_number}");

                // The skip column's text names the CSV column whose value, converted to a boolean,
                // decides whether the line is skipped.
                if (template_row.Columns.TryGetValue(SKIP_LINE_COLUMN, out FieldValue skip_line_field) &&
                    csv_reader[csv_row_number].GetColumnValue(skip_line_field.TextValue).ConvertToBoolean())
                {
                    _logger.LogDebugMessage(LogLevel.Debug1, "Skipping row");
                    continue;
                }

                foreach (FieldValue field in template_row.Columns.Values)
                {
                    if (field.Name.Equals(SKIP_LINE_COLUMN, StringComparison.CurrentCultureIgnoreCase)) continue;

                    // Looks up this line's value in the CSV column named by the template field.
                    string value = csv_reader[csv_row_number].GetColumnValue(field.TextValue);

                    _logger.LogDebugMessage(LogLevel.Debug2, $"Reading field '{field.Name}'; Type='{field.Type}'; Value='{value}'");

                    fields.Add(value_converter(_logger, table.Name, row_number, field.Name, value, field.Type));
                }

                // As in ReadTableFields, skipped lines do not advance the emitted row number.
                row_number++;
            }

            return fields;
        }

        public static List<CategoryFieldValue> ReadValues(
            ILogger logger, 
            IEnumerable<ITargetField> custom_fields, 
            ValueConverterDelegate value_converter, 
            CsvReader csv_reader)
        {
            CategoryUploadFieldReader reader = new CategoryUploadFieldReader(logger);

            foreach (ITargetField field in custom_fields)
            {
                // Any colon sends the field to table parsing, which throws if the name is not
                // Table:Row:Column.
                if (field.Name.Contains(":"))
                {
                    reader.AppendTableRowField(field);
                }
                else
                {
                    reader.AppendCategoryField(field);
                }
            }

            return ReadValues(logger, reader, value_converter, csv_reader);
        }

        /// <summary>
        /// Same routing as the overload above, for the service-side target field type.
        /// </summary>
        public static List<CategoryFieldValue> ReadValues(
            ILogger logger,
            IEnumerable<CSF.ITargetField> custom_fields,
            ValueConverterDelegate value_converter,
            CsvReader csv_reader)
        {
            CategoryUploadFieldReader reader = new CategoryUploadFieldReader(logger);

            foreach (CSF.ITargetField field in custom_fields)
            {
                if (field.Name.Contains(":"))
                {
                    reader.AppendTableRowField(field);
                }
                else
                {
                    reader.AppendCategoryField(field);
                }
            }

            return ReadValues(logger, reader, value_converter, csv_reader);
        }

        /// <summary>
        /// Emits all plain category fields first, then each table's values in turn.
        /// </summary>
        public static List<CategoryFieldValue> ReadValues(
            ILogger logger,
            CategoryUploadFieldReader reader,
            ValueConverterDelegate value_converter, 
            CsvReader csv_reader)
        {
            List<CategoryFieldValue> all_fields = new List<CategoryFieldValue>();

            IEnumerable<CategoryFieldValue> category_fields = reader.ReadCategoryFields(value_converter);

            all_fields.AddRange(category_fields);

            foreach (Table table in reader.Tables.Values)
            {
                logger.LogDebugMessage(LogLevel.Debug1, $"Reading table '{table.Name}'");

                // The CSV choice applies to every table: with a CSV reader, no table uses its
                // configured row values.
                if (csv_reader == null)
                {
                    IEnumerable<CategoryFieldValue> table_fields = reader.ReadTableFields(table, value_converter);
                    all_fields.AddRange(table_fields);
                }
                else
                {
                    IEnumerable<CategoryFieldValue> table_fields = reader.ReadTableFieldsFromCsv(table, value_converter, csv_reader);
                    all_fields.AddRange(table_fields);
                }
            }

            return all_fields;
        }
    }
}
