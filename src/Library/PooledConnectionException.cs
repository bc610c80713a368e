/*
 * Exception that also keeps its message in an ErrorMessage property, which defaults to an empty
 * string.
 */
using System;

namespace PriraTor.Connectors.Therefore.Library.Exceptions
{
    internal class PooledConnectionException : Exception
    {
        public string ErrorMessage { get; }
        public PooledConnectionException(string error_message = "") : base(error_message)
        {
            ErrorMessage = error_message;
        }
    }
}
