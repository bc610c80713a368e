/*
 * Declares logging delegates that take a log level, and a disposable pooled connection that
 * exposes its client instance and its connection parameters.
 */
using PriraTor.Connectors.Sdk.Core;
using System;

namespace PriraTor.Connectors.Therefore.Library
{
    public delegate void ClientLogger(LogLevel log_level, string message, params object[] args);
    public delegate void ClientExceptionLogger(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);

    interface IPooledConnection : IDisposable
    {
        IThereforeClient Instance { get; }
        ConnectionParams Parameters { get; }
    }
}
