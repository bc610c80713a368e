// Stand-in for the host's connector SDK: its plain .NET helpers, written from their callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Common
{
    public static class ExtensionMethods
    {
        public static string NonNull(this string value) => value ?? "";

        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> values) => (values ?? Enumerable.Empty<T>()).Where(value => value != null);
    }

    /// <summary>
    /// Numbers and dates are read with the invariant culture.
    /// </summary>
    public static class StringConverter
    {
        private static readonly string[] TRUE_VALUES = { "true", "yes", "y", "1", "on" };

        public static bool ConvertToBoolean(this string value) => TRUE_VALUES.Contains(value.NonNull().Trim(), StringComparer.OrdinalIgnoreCase);

        public static decimal ConvertToCurrency(string value) => decimal.Parse(value, NumberStyles.Currency, CultureInfo.InvariantCulture);

        public static DateTime ConvertToDate(string value) => DateTime.Parse(value, CultureInfo.InvariantCulture);

        public static int ConvertToInteger(string value) => int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);

        public static int ForceConvertToInteger(string value, int default_value)
            => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : default_value;
    }

    public static class FileSystemUtil
    {
        /// <summary>
        /// A relative path is taken from base_folder; a rooted one is kept.
        /// </summary>
        public static string GetFullPath(string path, string base_folder) => Path.GetFullPath(Path.Combine(base_folder, path));

        /// <summary>
        /// Returns the path itself while no file has it, else the first free "name (n).ext".
        /// </summary>
        public static string GenerateVersionedFilePath(string path)
        {
            var versioned_path = path;
            for (var version = 1; File.Exists(versioned_path); version++)
            {
                versioned_path = Path.Combine(Path.GetDirectoryName(path), $"{Path.GetFileNameWithoutExtension(path)} ({version}){Path.GetExtension(path)}");
            }
            return versioned_path;
        }
    }
}
