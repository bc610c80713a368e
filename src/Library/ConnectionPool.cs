/*
 * Keeps a bounded set of connected Therefore clients that callers with matching connection
 * parameters can reuse. A Semaphore sized to the pool limits how many connections are held out at
 * once, and a lock guards the connection list. Acquire waits for a slot, drops idle connections
 * that are disposed, expired or disconnected, then reuses an idle match or creates a new
 * connection, evicting one idle connection if the list is full. Disposing a PooledConnection hands
 * it back through Release, which frees the slot, unless the pool itself is disposed, in which case
 * the connection is closed instead.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Therefore.Library.Exceptions;
using PriraTor.Connectors.Therefore.Library.Models;

namespace PriraTor.Connectors.Therefore.Library
{
	/// <summary>
	/// Pairs one connected client with the parameters it was opened with, its lifetime and an
	/// in-use flag. Disposing it returns it to the pool rather than disconnecting it.
	/// </summary>
	class PooledConnection : IPooledConnection, IDisposable
	{
		private readonly ConnectionPool _pool;
		private readonly IThereforeClient _connection;
		private readonly ConnectionParams _parameters;
		private readonly DateTime _createdAt;
		private readonly DateTime _expiresAt;
		private IContextBase _context;
		private bool _isDisposed;

        
		public PooledConnection(IContextBase context, ConnectionPool pool, IThereforeClient connection, ConnectionParams parameters)
		{
			if (pool == null) throw new ArgumentNullException("pool");
			if (connection == null) throw new ArgumentNullException("connection");
			if (parameters == null) throw new ArgumentNullException("parameters");
            
			this._pool = pool;
			this._connection = connection;
			this._parameters = parameters;

			this._createdAt = DateTime.Now;
			// Connections expire 15 minutes after creation, so one created at minute 0 is removed
			// at the first cleanup after minute 15 while it is idle.
			this._expiresAt = _createdAt.AddMinutes(15);

		    // Set through the property so the client's log callbacks point at this context. A null
		    // context throws here because the setter dereferences it.
		    Context = context;
		}

        /// <summary>
        /// Connects a new client and wraps it only when the result reports both success and a true
        /// value. Otherwise the client is disconnected and a PooledConnectionException carries the
        /// result's error message.
        /// </summary>
        public static PooledConnection Create(IContextBase context, ConnectionPool pool, ConnectionParams parameters)
        {
            if (pool == null) throw new ArgumentNullException("pool");
            if (parameters == null) throw new ArgumentNullException("parameters");

            var connection = new COM.ThereforeClient(context);

            var result = connection.Connect(parameters);

            if (result.Success && result.Value)
            {
                return new PooledConnection(context, pool, connection, parameters);
            }

            connection.Disconnect();

            throw new PooledConnectionException(result.ErrorMessage);
        }

        public IContextBase Context
	    {
		    get { return _context; }
		    // Each assignment repoints the callbacks, so log output from a reused connection goes
		    // to the context of its current user.
		    set
		    {
		        _context = value;
		        this._connection.LoggerCallback = value.LogDebugMessage;
		        this._connection.ExceptionLoggerCallback = value.LogException;
		    }
	    }

		public IThereforeClient Instance
		{
			get
			{
				if (_isDisposed)
				{
					throw new ObjectDisposedException("PooledConnection");
				}

				return _connection;
			}
		}

        public ConnectionParams Parameters
        {
            get
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException("PooledConnection");
                }

                return _parameters;
            }
        }

        public bool IsInUse { get; set; }

        /// <summary>
        /// Errors from Disconnect are swallowed so the connection is still marked disposed, and a
        /// second call does nothing.
        /// </summary>
        public void Close()
		{
            if (!_isDisposed)
			{
				try
				{
					_connection.Disconnect();
				}
				catch
				{}

				_isDisposed = true;
			}
		}

		public DateTime CreatedAt
		{
			get
			{
                return _createdAt;
			}
		}

		public DateTime ExpiresAt
		{
			get
			{
                return _expiresAt;
			}
		}

		public bool IsDisposed
		{
			get
			{
				return _isDisposed;
			}
            
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Closes only when the pool is already disposed. Otherwise the connection stays open and
		/// goes back to the pool.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			
			if (disposing)
			{
				if (_pool.IsDisposed)
				{
					Close();
				}
				else
				{
					_pool.Release(this);
				}
			}
		}


	}


internal class ConnectionPool : IDisposable
{
	private readonly IList<PooledConnection> _connections;
	private readonly int _size;
	private readonly object _locker;
	private readonly Semaphore _sync;
	private bool _isDisposed;

		public ConnectionPool(int size)
		{
			_connections = new List<PooledConnection>();
			_size = size;
			_locker = new object();
			// Initial and maximum counts both equal size, so up to size callers can hold a
			// connection before Acquire blocks.
			_sync = new Semaphore(_size, _size);
			
		}

	    public IPooledConnection Acquire(IContextBase context, ConnectionParams parameters)
		{
			if (this.IsDisposed) throw new ObjectDisposedException("Connection pool is disposed");
            
			// Blocks until a slot is free. The catch below gives the slot back if any later step
			// fails, because no connection is handed out in that case.
			_sync.WaitOne();

			try
			{
				// CleanupConnections takes the same lock again. Monitor locks are reentrant, so
				// the nested lock on this thread does not block.
				lock (_locker)
				{
					CleanupConnections(context);

					PooledConnection conn;
			        
					if (SelectAvailableConnection(parameters, out conn))
					{
					    conn.IsInUse = true;
					    conn.Context = context;
                        context.LogDebugMessage(LogLevel.Info, "Using existing connection: UserID=" + conn.Instance.Username);
				        return conn;
					}
			        
					// Example: with size 2 and two idle connections opened with other parameters,
					// no match is found. The count of 2 reaches the limit, so the first idle
					// connection is closed and removed, and the new connection brings the count
					// back to 2.
					if (_connections.Count >= _size)
					{
						if (!DropNextInactiveConnection())
						{
							throw new Exception("Connection Pool has no available connections");
						}
					}

				    conn = PooledConnection.Create(context, this, parameters);
                    conn.IsInUse = true;
					_connections.Add(conn);
			        context.LogDebugMessage(LogLevel.Info, string.Format("Added new connection. Count={0}", _connections.Count));

					return conn;
				}
			}
			catch
			{
				_sync.Release();
				throw;
			}
		}

	    /// <summary>
	    /// Disposed connections leave the list, and others stay for reuse. Every call returns one
	    /// semaphore slot.
	    /// </summary>
	    public void Release(PooledConnection connection)
		{
			if (connection.IsDisposed)
			{
				lock (_locker)
				{
					_connections.Remove(connection);
				}
			}

			connection.IsInUse = false;
			_sync.Release();
		}

        /// <summary>
        /// Returns the first idle connection in list order whose parameters compare equal, and
        /// marks it in use.
        /// </summary>
        private bool SelectAvailableConnection(ConnectionParams connection_parameters, out PooledConnection connection)
		{
            foreach (var conn in _connections)
			{
				if (!conn.IsInUse && connection_parameters.EqualTo(conn.Parameters))
				{
					connection = conn;
					connection.IsInUse = true;
					return true;
				}
			}

			connection = null;
			return false;
		}

		private bool DropNextInactiveConnection()
		{
			// Iterates over a copy because removing from the list being enumerated would throw.
			foreach (var conn in new List<PooledConnection>(_connections))
			{
				if (!conn.IsInUse)
				{
					conn.Close();
					_connections.Remove(conn);

					return true;
				}
			}

			return false;
		}

        public void CleanupConnections(IContextBase context)
		{
			lock (_locker)
			{
				// Iterates over a copy so connections can be removed from _connections inside the
				// loop.
				foreach (var conn in new List<PooledConnection>(_connections))
				{
					if (!conn.IsInUse)
					{
						// If any check throws, the exception is logged and active stays true, so
						// the connection is kept.
						var active = true;
						
						try
						{
						    // Assigned before the checks so the connection logs to the current
						    // caller's context.
						    conn.Context = context;
							if (conn.IsDisposed || DateTime.Now > conn.ExpiresAt)
							{
								active = false;
							}
							else
							{
								if (!conn.Instance.IsConnected)
								{
									active = false;
								}
							}
						}
                        catch(Exception ex)
						{
                            context.LogException(LogLevel.Error, ex);
						}

						if (!active)
						{
							try
							{
								_connections.Remove(conn);
						        context.LogDebugMessage(LogLevel.Info, string.Format("Removed connection. Count={0}", _connections.Count));
								conn.Close();
							}
                            catch (Exception ex)
							{
								context.LogException(LogLevel.Error, ex);
							}
						}
					}
				}
			}
			
		}


		public bool IsDisposed
		{
			get
			{
				return _isDisposed;
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_isDisposed)
			{
				// Set before the connections are disposed, so each PooledConnection.Dispose sees
				// the pool as disposed and closes itself instead of calling Release.
				_isDisposed = true;

				if (disposing)
				{
					foreach (var conn in _connections)
					{
						try
						{
							conn.Dispose();
						}
						catch
						{}
					}

					_sync.Dispose();
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);

		}
	}
}
