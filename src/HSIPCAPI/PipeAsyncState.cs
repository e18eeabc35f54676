/*
 * Per-read state carried through an asynchronous pipe read: the buffer, how many bytes the read
 * filled, and combinable session flags.
 */
using System.IO.Pipes;

namespace HSIPCAPI
{
    /// <summary>
    /// Description of SessionState.
    /// </summary>
    public enum PipeSessionState
    {
        UNKNOWN =       0,
        /// <summary>
        /// Each value is its own bit, so states can be OR-ed together and tested with HasFlag.
        /// </summary>
        SESSION_CONTINUE= 1 << 0,
        SESSION_END =   1 << 1,
        SERVER_END =    1 << 2,
        READING =       1 << 3,
        SHUTDOWN =      1 << 4,
        ERROR =         1 << 5

    }

    /// <summary>
    /// Description of AsyncState.
    /// </summary>
    public class PipeAsyncState
    {
        public byte[] buffer;
        public int    bytesRead;
        public PipeSessionState flags;

        public PipeAsyncState()
        {

        }
    }
}
