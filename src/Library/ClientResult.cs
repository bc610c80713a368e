/*
 * Result objects that carry a status code, an optional error message and, in the generic form, a
 * value. Callers build them through the static factory methods, since the setters are protected or
 * private. Success and Cancelled are worked out from StatusCode rather than stored, so an Error or
 * NotAuthorised result reports both as false. The generic class hides each base factory with new,
 * so callers get a typed result whose Value keeps its default unless Ok(value) was used.
 */
using PriraTor.Connectors.Sdk.Service;

namespace PriraTor.Connectors.Therefore.Library
{
    public class ClientResult
    {
        public StatusCodes StatusCode { get; protected set; }
        public bool Success { get { return StatusCode == StatusCodes.Ok; } }
        public bool Cancelled { get { return StatusCode == StatusCodes.Cancelled; } }
        public string ErrorMessage { get; protected set; }

        public static ClientResult Ok()
        {
            return new ClientResult { StatusCode = StatusCodes.Ok };
        }

        public static ClientResult Cancel()
        {
            return new ClientResult { StatusCode = StatusCodes.Cancelled };
        }

        public static ClientResult Error(string error_message)
        {
            return new ClientResult { StatusCode = StatusCodes.Error, ErrorMessage = error_message };
        }
        /// <summary>
        /// Copies only the message of the given result and always sets Error, so a Cancelled or
        /// NotAuthorised result passed in becomes Error.
        /// </summary>
        public static ClientResult Error(ClientResult result)
        {
            return new ClientResult { StatusCode = StatusCodes.Error, ErrorMessage = result.ErrorMessage };
        }
        public static ClientResult Unauthorised(string error_message)
        {
            return new ClientResult { StatusCode = StatusCodes.NotAuthorised, ErrorMessage = error_message };
        }
    }

    public class ClientResult<T> : ClientResult
    {
        public T Value { get; private set; }

        public static ClientResult<T> Ok(T value)
        {
            return new ClientResult<T> { StatusCode = StatusCodes.Ok, Value = value };
        }

        /// <summary>
        /// Because this hides rather than overrides, ClientResult&lt;T&gt;.Cancel() returns the
        /// typed result, while a call through the base type still yields a plain ClientResult.
        /// </summary>
        public static new ClientResult<T> Cancel()
        {
            return new ClientResult<T> { StatusCode = StatusCodes.Cancelled };
        }

        public static new ClientResult<T> Error(string error_message)
        {
            return new ClientResult<T> { StatusCode = StatusCodes.Error, ErrorMessage = error_message };
        }
        public static new ClientResult<T> Error(ClientResult result)
        {
            return new ClientResult<T> { StatusCode = StatusCodes.Error, ErrorMessage = result.ErrorMessage };
        }
        public static new ClientResult<T> Unauthorised(string error_message)
        {
            return new ClientResult<T> { StatusCode = StatusCodes.NotAuthorised, ErrorMessage = error_message };
        }
    }
}
