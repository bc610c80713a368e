/*
 * Checks how upload target fields become category values. A plain name becomes a row-0 value
 * outside any table, and a "table:row:column" name becomes a table cell. Configured table rows are
 * renumbered in order once "Skip Line" rows are dropped, and when a CSV reader is given, its data
 * rows are laid out after the row-1 template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Core.DataTypes;
using PriraTor.Connectors.Sdk.Data;
using PriraTor.Connectors.Therefore.Common;
using PriraTor.Connectors.Therefore.Library.Models;
using Xunit;
using CSF = PriraTor.Connectors.Sdk.Service.Actions.Upload;

namespace PriraTor.Connectors.Therefore.Tests
{
    public class CategoryUploadFieldReaderTests : TestHost
    {
        /// <summary>
        /// Every field is sent as a String target. The factory keeps only the table, row, column
        /// and value, so each result reads "table/row/column=value", with an empty table for plain
        /// fields.
        /// </summary>
        private List<string> Read(CsvReader csv_reader, params (string name, string value)[] fields)
        {
            var targets = fields.Select(field => (CSF.ITargetField)new TargetField { Name = field.name, SelectedType = "String", Value = field.value });
            return CategoryUploadFieldReader.ReadValues(Context, targets, (logger, table, row, column, value, type) => new CategoryFieldValue { TableCaption = table, RowNumber = row, ColumnName = column, FieldValue = value }, csv_reader)
                .Select(value => $"{value.TableCaption}/{value.RowNumber}/{value.ColumnName}={value.FieldValue}").ToList();
        }

        [Fact]
        public void ConfiguredRowsAreRenumberedAndSkipLineRowsLeftOut()
        {
            // Row 3 is marked "yes" and is left out. Row 5 ("no") moves up to row 2, and the "Skip
            // Line" columns themselves never appear as values.
            var values = Read(null, ("InvoiceNo", "INV-1"), ("Items:1:Desc", "Bolts"), ("Items:3:Desc", "Nuts"), ("Items:3:Skip Line", "yes"), ("Items:5:Desc", "Washers"), ("Items:5:Skip Line", "no"));

            Assert.Equal(new[] { "/0/InvoiceNo=INV-1", "Items/1/Desc=Bolts", "Items/2/Desc=Washers" }, values);
        }

        [Fact]
        public void CsvRowsFollowTheTemplateRow()
        {
            // The header "Desc , Skip" is trimmed to the column names Desc and Skip, which the
            // row-1 template refers to by name. Nuts has Skip 1 and is dropped, so Washers becomes
            // row 2, and the configured row 2 ("ignored") gives no value.
            var csv = CsvReader.Open(WorkFile("lines.csv", "Desc , Skip\nBolts,0\nNuts,1\nWashers,0\n"), hasHeader: true, ignoreQuotations: true, trimColumnNames: true, Context);

            var values = Read(csv, ("Items:1:Desc", "Desc"), ("Items:1:Skip Line", "Skip"), ("Items:2:Desc", "ignored"));

            Assert.Equal(new[] { "Items/1/Desc=Bolts", "Items/2/Desc=Washers" }, values);
        }

        [Fact]
        public void BadlyFormedTableFieldNameFails()
        {
            // A row part that is not a number, here "first", is expected to fail with a message
            // that quotes the whole field name.
            var error = Assert.Throws<Exception>(() => Read(null, ("Items:first:Desc", "Bolts")));

            Assert.Contains("'Items:first:Desc' is formatted incorrectly", error.Message);
        }
    }
}
