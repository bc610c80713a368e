/*
 * Builds and parses reference strings that join an object name and a numeric ID around "-obj$ID".
 * For example, Create("Invoices", 7) gives "Invoices -obj$ID 7", and Split returns "Invoices" and
 * 7.
 */
using static PriraTor.Connectors.Sdk.Common.ExtensionMethods;

namespace PriraTor.Connectors.Therefore.Common
{
    internal static class ObjectReferenceUtil
    {
        private const string OBJECT_ID_DELIMITER = "-obj$ID";

        internal static string Create(string object_name, int object_id)
        {
            return $"{object_name} {OBJECT_ID_DELIMITER} {object_id}";
        }

        internal static bool IsReference(string input_text)
        {
            // Only tests whether the delimiter appears, ignoring case.
            return input_text.NonNull().IndexOf(OBJECT_ID_DELIMITER, System.StringComparison.CurrentCultureIgnoreCase) > -1;
        }

        internal static void Split(string object_reference, out string object_name, out int object_id)
        {
            // If the name itself contains the delimiter, the split yields more than two parts and
            // the ID is read from the second part.
            string[] data = object_reference.Split(new[] { OBJECT_ID_DELIMITER }, System.StringSplitOptions.None);
            object_name = data[0].Trim();
            // Throws if the text after the delimiter is not a whole number.
            object_id = int.Parse(data[1].Trim());
        }
    }
}
