/*
 * Builds and parses reference strings that join a document ID and a stream ID around "##". For
 * example, Create(12, 3) gives "12 ## 3", and Split turns that back into (12, 3).
 */
using static PriraTor.Connectors.Sdk.Common.ExtensionMethods;

namespace PriraTor.Connectors.Therefore.Common
{
    internal static class DocumentReferenceUtil
    {
        private const string DOCUMENT_ID_DELIMITER = "##";

        internal static string Create(int document_id, int stream_id)
        {
            return $"{document_id} {DOCUMENT_ID_DELIMITER} {stream_id}";
        }

        internal static bool IsReference(string input_text)
        {
            // Only checks whether the delimiter appears anywhere; it does not check that both
            // sides are numbers.
            return input_text.NonNull().IndexOf(DOCUMENT_ID_DELIMITER, System.StringComparison.CurrentCultureIgnoreCase) > -1;
        }

        internal static (int document_id, int stream_id) Split(string object_reference)
        {
            // Without the delimiter, data has one element, so reading data[1] throws.
            string[] data = object_reference.Split(new[] { DOCUMENT_ID_DELIMITER }, System.StringSplitOptions.None);
            // int.Parse throws if either side is not a whole number after trimming.
            int document_id = int.Parse(data[0].Trim());
            int stream_id = int.Parse(data[1].Trim());

            return (document_id, stream_id);
        }
    }
}
