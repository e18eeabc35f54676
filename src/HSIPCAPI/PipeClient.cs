/*
 * Wraps a NamedPipeClientStream that connects to a named pipe on a given server and writes text or
 * bytes to it. Connect must succeed before any WritePacket overload, because each write first
 * checks that the stream exists and is connected and otherwise returns NOT_CONNECTED. Every public
 * method catches its own exceptions, logs a warning, and returns a PipeAPIResultCode: the code
 * carried by a PipeAPIException, or EXCEPTION for any other failure.
 */
using System;
using NLog;
using System.IO.Pipes;

namespace HSIPCAPI
{

    /// <summary>
    /// Description of PipeClient.
    /// </summary>
    public class PipeClient
    {
        private string _pipeName;
        private string _serverName;
        private NamedPipeClientStream _pipeClient;

        /// <summary>
        /// Sets the Pipe Name as the server pipe for the client pipe to connect to.
        /// </summary>
        /// <param name="pipeName">Full Pipe Name</param>
        public PipeClient(string pipeName)
        {
            // "." is the local machine for NamedPipeClientStream, so this overload only reaches
            // pipes on this computer.
            this._serverName = ".";
            this._pipeName = pipeName;
            // The stream is created only by Connect; while it is null every write reports
            // NOT_CONNECTED.
            this._pipeClient = null;
        }

        /// <summary>
        /// Create a client server at the designated pipeName
        /// </summary>
        public PipeClient(string serverName, string pipeName)
        {
            this._serverName = serverName;
            this._pipeName = pipeName;
            this._pipeClient = null;
        }

        /// <summary>
        /// Initiate a connection to the name pipe with the assigned pipe name. Default timeout is 5 seconds.
        /// </summary>
        /// <param name="timeout">Maximum time in (ms) to wait for a connection before attempting to cancel the connection attempt. Set to 
        /// 0 to unblocking return one way or the other.</param>
        public PipeAPIResultCode Connect(int timeout = 5000)
        {
            PipeAPIResultCode res = PipeAPIResultCode.SUCCESS;
            try
            {
                // A repeated Connect disposes the earlier stream first, so each call starts from a
                // new handle.
                _pipeClient?.Dispose();
                // The stream is bidirectional and opened for asynchronous I/O.
                this._pipeClient = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // NamedPipeClientStream.Connect throws TimeoutException when no server instance
                // accepts within the timeout. Timeout.Infinite (-1) waits without limit, and any
                // other negative value throws and is reported as EXCEPTION.
                _pipeClient.Connect(timeout);


            }

            catch (Exception ex)
            {
                // The type comparison is exact, so only a plain TimeoutException maps to TIMEOUT.
                if (ex.GetType() == typeof(System.TimeoutException))
                {
                    LogManager.GetCurrentClassLogger()?.Warn(string.Format ("Connection attempt timed out after {0}ms.", timeout));
                    res = PipeAPIResultCode.TIMEOUT;
                }
                else
                {
                    if (ex.GetType() == typeof (PipeAPIException))
                    {
                        res = ((PipeAPIException)ex).ReturnCode;
                    }
 
                    // res is still SUCCESS here unless a PipeAPIException carried a code, so every
                    // other exception becomes EXCEPTION.
                    if (res == PipeAPIResultCode.SUCCESS)
                    {
                        res = PipeAPIResultCode.EXCEPTION;
                    }

                    LogManager.GetCurrentClassLogger()?.Warn("Exception occurred: " + ex.Message);
                }
                // The failed stream is disposed on every error path, so a later write sees no
                // usable connection.
                _pipeClient?.Dispose();
            }
            return res;
        }

        /// <summary>
        /// Send Data through the established pipe connection. String data will be converted into a byte
        /// array, thus not include a terminating byte.
        /// </summary>
        /// <param name="data">String of text.</param>
        /// <returns>Result code.</returns>
        public PipeAPIResultCode WritePacket(string data)
        {
            PipeAPIResultCode res = PipeAPIResultCode.SUCCESS;
            try
            {
                // Null, empty and whitespace-only strings are all rejected before the connection
                // is checked.
                if (string.IsNullOrWhiteSpace(data))
                {
                    throw new PipeAPIException("The string data argument is invalid", PipeAPIResultCode.INVALID_ARGUMENT);
                }

                // Comparing with true treats a null stream and a disconnected stream the same way.
                if (_pipeClient?.IsConnected != true)
                {
                    throw new PipeAPIException("There is no active connection to the pipe " + _pipeName, PipeAPIResultCode.NOT_CONNECTED);
                }

                // ASCII gives one byte per character, and characters outside ASCII become '?', so
                // the byte count always equals data.Length. For example, "ping" writes exactly 4
                // bytes and no terminator.
                _pipeClient.Write(System.Text.Encoding.ASCII.GetBytes(data), 0, data.Length);

            }

            catch (Exception ex)
            {
                if (ex.GetType() == typeof(PipeAPIException))
                {
                    res = ((PipeAPIException)ex).ReturnCode;
                }
                    
                if (res == PipeAPIResultCode.SUCCESS)
                {
                    res = PipeAPIResultCode.EXCEPTION;
                }
                
                LogManager.GetCurrentClassLogger()?.Warn("Exception occurred: " + ex.Message);
            }

            return res;
        }

        /// <summary>
        /// Writes the first dataLen bytes of data. Only a zero length is rejected here; a negative
        /// length or one beyond the array is left to Stream.Write, whose exception is reported as
        /// EXCEPTION.
        /// </summary>
        public PipeAPIResultCode WritePacket(byte[] data, int dataLen)
        {
            PipeAPIResultCode res = PipeAPIResultCode.SUCCESS;
            try
            {
                if (data == null || data.Length == 0)
                {
                    throw new PipeAPIException("The byte data argument is invalid", PipeAPIResultCode.INVALID_ARGUMENT);
                }

                if (dataLen == 0)
                {
                    throw new PipeAPIException("The data length is invalid", PipeAPIResultCode.INVALID_ARGUMENT);
                }

                if (_pipeClient?.IsConnected != true)
                {
                    throw new PipeAPIException("There is no active connection to the pipe " + _pipeName, PipeAPIResultCode.NOT_CONNECTED);
                }

                _pipeClient.Write(data, 0, dataLen);

            }

            catch (Exception ex)
            {
                if (ex.GetType() == typeof(PipeAPIException))
                {
                    res = ((PipeAPIException)ex).ReturnCode;
                }

                if (res == PipeAPIResultCode.SUCCESS)
                {
                    res = PipeAPIResultCode.EXCEPTION;
                }

                LogManager.GetCurrentClassLogger()?.Warn("Exception occurred: " + ex.Message);
            }

            return res;
        }

        /// <summary>
        /// Writes dataLen bytes starting at offset, after checking that the range stays inside the
        /// array.
        /// </summary>
        public PipeAPIResultCode WritePacket(byte[] data, int offset, int dataLen)
        {
            PipeAPIResultCode res = PipeAPIResultCode.SUCCESS;
            try
            {
                if (data == null || data.Length == 0)
                {
                    throw new PipeAPIException("The byte data argument is invalid", PipeAPIResultCode.INVALID_ARGUMENT);
                }

                if (dataLen == 0)
                {
                    throw new PipeAPIException("The data length is invalid", PipeAPIResultCode.INVALID_ARGUMENT);
                }

                // For a 10-byte array, offset 5 with length 5 ends at 10 and passes, while offset
                // 6 with length 5 reaches 11 and returns INVALID_ARGUMENT.
                if (offset + dataLen > data.Length)
                {
                    throw new PipeAPIException("The supplied offset and length go past the end of the data", PipeAPIResultCode.INVALID_ARGUMENT);
                }
 
                if (_pipeClient?.IsConnected != true)
                {
                    throw new PipeAPIException("There is no active connection to the pipe " + _pipeName, PipeAPIResultCode.NOT_CONNECTED);
                }

                _pipeClient.Write(data, offset, dataLen);

            }

            catch (Exception ex)
            {
                if (ex.GetType() == typeof(PipeAPIException))
                {
                    res = ((PipeAPIException)ex).ReturnCode;
                }

                if (res == PipeAPIResultCode.SUCCESS)
                {
                    res = PipeAPIResultCode.EXCEPTION;
                }

                LogManager.GetCurrentClassLogger()?.Warn("Exception occurred: " + ex.Message);
            }

            return res;
        }

    }
}
