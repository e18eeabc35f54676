// Stand-in for the PipeMethodCalls and PipeMethodCalls.NetJson packages (method calls over a .NET named pipe), which the
// package feed does not serve. Only what 014 PipeHandler calls (PipeClient<T>, ConnectAsync, InvokeAsync of an
// expression, Dispose, NetJsonPipeSerializer) and the server side the Identity Agent stand-in needs (PipeServer<T>).
// Frame: 4-byte little-endian length, then the message. Request: callId, method name, argument count, each argument
// as serialized bytes. Reply: callId, success flag, then the serialized result or the error text.
// On Mono/Linux a named pipe is a Unix domain socket; the framing is the same.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PipeMethodCalls
{
    /// <summary>
    /// Each call is one length-prefixed frame each way. PipeClient.InvokeAsync evaluates the
    /// argument expressions locally, serializes them, sends them with a new call id and rejects a
    /// reply carrying another id. PipeServer answers frames in order on a single-instance pipe: it
    /// picks the handler method by name and argument count and invokes it on a fresh handler from
    /// the factory for each call. An exception's message, unwrapped from the reflection wrapper,
    /// goes back as a failed reply, which the client throws as PipeInvokeFailedException. Both
    /// sides race their reads and connection waits against the token, so cancelling ends a stalled
    /// wait.
    /// </summary>
    public interface IPipeSerializer
    {
        byte[] Serialize(object o);
        object Deserialize(byte[] data, Type type);
    }

    public class PipeInvokeFailedException : Exception
    {
        public PipeInvokeFailedException(string message) : base(message) { }
    }

    internal static class PipeFrames
    {
        internal static async Task WriteAsync(Stream stream, Action<BinaryWriter> body, CancellationToken token)
        {
            var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true)) { body(writer); }
            var message = buffer.ToArray();
            var frame = BitConverter.GetBytes(message.Length).Concat(message).ToArray();
            await stream.WriteAsync(frame, 0, frame.Length, token);
            await stream.FlushAsync(token);
        }

        // null when the other end closed the pipe.
        internal static async Task<BinaryReader> ReadAsync(Stream stream, CancellationToken token)
        {
            var length = await ReadExactlyAsync(stream, 4, token);
            if (length == null) return null;
            var message = await ReadExactlyAsync(stream, BitConverter.ToInt32(length, 0), token);
            if (message == null) throw new IOException("The pipe closed in the middle of a message.");
            return new BinaryReader(new MemoryStream(message), Encoding.UTF8);
        }

        static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken token)
        {
            var data = new byte[count];
            for (int read = 0; read < count;)
            {
                // Unix pipe streams do not always honour the token once a read started: race it.
                var readTask = stream.ReadAsync(data, read, count - read, token);
                var finished = await Task.WhenAny(readTask, Task.Delay(Timeout.Infinite, token));
                if (finished != readTask) throw new OperationCanceledException(token);
                int n = await readTask;
                if (n == 0) return null;
                read += n;
            }
            return data;
        }
    }

    public class PipeClient<TRequesting> : IDisposable where TRequesting : class
    {
        private readonly IPipeSerializer _serializer;
        private readonly string _pipeName;
        private NamedPipeClientStream _pipe;
        private int _lastCallId;

        public PipeClient(IPipeSerializer serializer, string pipeName)
        {
            _serializer = serializer;
            _pipeName = pipeName;
        }

        public async Task ConnectAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            _pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await _pipe.ConnectAsync(cancellationToken);
        }

        public async Task<TResult> InvokeAsync<TResult>(Expression<Func<TRequesting, TResult>> expression, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (_pipe == null || !_pipe.IsConnected) throw new IOException("The pipe is not connected.");
            var call = expression.Body as MethodCallExpression ?? throw new ArgumentException("Only a method call can be invoked.", nameof(expression));
            var arguments = call.Arguments.Select(a => _serializer.Serialize(Expression.Lambda(a).Compile().DynamicInvoke())).ToList();
            int callId = Interlocked.Increment(ref _lastCallId);

            await PipeFrames.WriteAsync(_pipe, w =>
            {
                w.Write(callId);
                w.Write(call.Method.Name);
                w.Write(arguments.Count);
                foreach (var argument in arguments) { w.Write(argument.Length); w.Write(argument); }
            }, cancellationToken);

            var reply = await PipeFrames.ReadAsync(_pipe, cancellationToken) ?? throw new IOException("The pipe server closed the pipe.");
            if (reply.ReadInt32() != callId) throw new IOException("Reply to another call.");
            if (!reply.ReadBoolean()) throw new PipeInvokeFailedException(reply.ReadString());
            return (TResult)_serializer.Deserialize(reply.ReadBytes(reply.ReadInt32()), typeof(TResult));
        }

        public void Dispose()
        {
            _pipe?.Dispose();
        }
    }

    public class PipeServer<THandling> : IDisposable where THandling : class
    {
        private readonly IPipeSerializer _serializer;
        private readonly Func<THandling> _handlerFactory;
        private readonly NamedPipeServerStream _pipe;

        public PipeServer(IPipeSerializer serializer, string pipeName, Func<THandling> handlerFactory)
        {
            _serializer = serializer;
            _handlerFactory = handlerFactory;
            _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        public async Task WaitForConnectionAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var connecting = _pipe.WaitForConnectionAsync(cancellationToken);
            var finished = await Task.WhenAny(connecting, Task.Delay(Timeout.Infinite, cancellationToken));
            if (finished != connecting) throw new OperationCanceledException(cancellationToken);
            await connecting;
        }

        // Answers the client's calls until it closes the pipe.
        public async Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            BinaryReader request;
            while ((request = await PipeFrames.ReadAsync(_pipe, cancellationToken)) != null)
            {
                int callId = request.ReadInt32();
                string methodName = request.ReadString();
                var arguments = Enumerable.Range(0, request.ReadInt32()).Select(_ => request.ReadBytes(request.ReadInt32())).ToList();
                byte[] result = null;
                string error = null;
                try
                {
                    var method = typeof(THandling).GetMethods().First(m => m.Name == methodName && m.GetParameters().Length == arguments.Count);
                    var values = method.GetParameters().Select((p, i) => _serializer.Deserialize(arguments[i], p.ParameterType)).ToArray();
                    result = _serializer.Serialize(method.Invoke(_handlerFactory(), values));
                }
                catch (Exception e)
                {
                    error = (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message;
                }
                await PipeFrames.WriteAsync(_pipe, w =>
                {
                    w.Write(callId);
                    w.Write(error == null);
                    if (error == null) { w.Write(result.Length); w.Write(result); } else w.Write(error);
                }, cancellationToken);
            }
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}

namespace PipeMethodCalls.NetJson
{
    // Stand-in: the package serializes with System.Text.Json's defaults (declared property names); Newtonsoft.Json,
    // which the hub already has, writes the same declared names.
    public class NetJsonPipeSerializer : IPipeSerializer
    {
        public byte[] Serialize(object o) => Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(o));

        public object Deserialize(byte[] data, Type type) => Newtonsoft.Json.JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), type);
    }
}
