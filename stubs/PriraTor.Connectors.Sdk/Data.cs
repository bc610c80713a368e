// Stand-in for the host's connector SDK: upload data types and the CSV reader, which hands its
// parsing to the CsvHelper package.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Data
{
    public enum ValueRequiredTypes
    {
        No, Yes
    }

    /// <summary>
    /// Line 0 is the header, and LineCount counts it.
    /// </summary>
    public class CsvReader
    {
        private readonly List<string[]> _lines;
        private readonly string[] _columnNames;

        private CsvReader(List<string[]> lines, bool has_header, bool trim_column_names)
        {
            _lines = lines;
            var header = has_header && lines.Any() ? lines[0] : Enumerable.Range(0, lines.Max(line => (int?)line.Length) ?? 0).Select(i => $"{i}").ToArray();
            _columnNames = header.Select(name => trim_column_names ? name.Trim() : name).ToArray();
        }

        public static CsvReader Open(string path, bool hasHeader, bool ignoreQuotations, bool trimColumnNames, ILogger logger)
        {
            logger.LogDebugMessage(LogLevel.Debug, $"Reading CSV file '{path}'");
            var configuration = new CsvConfiguration(CultureInfo.InvariantCulture) { Mode = ignoreQuotations ? CsvMode.NoEscape : CsvMode.RFC4180 };
            var lines = new List<string[]>();
            using (var reader = new StreamReader(path))
            using (var parser = new CsvParser(reader, configuration))
            {
                while (parser.Read())
                {
                    lines.Add(parser.Record);
                }
            }
            return new CsvReader(lines, hasHeader, trimColumnNames);
        }

        public int LineCount => _lines.Count;

        public CsvLine this[int line_number] => new CsvLine(this, _lines[line_number]);

        public class CsvLine
        {
            private readonly CsvReader _reader;
            private readonly string[] _values;

            internal CsvLine(CsvReader reader, string[] values)
            {
                _reader = reader;
                _values = values;
            }

            public string GetColumnValue(string column_name)
            {
                var index = Array.FindIndex(_reader._columnNames, name => string.Equals(name, column_name, StringComparison.OrdinalIgnoreCase));
                if (index < 0) throw new Exception($"CSV column '{column_name}' not found");
                return index < _values.Length ? _values[index] : "";
            }
        }
    }
}
