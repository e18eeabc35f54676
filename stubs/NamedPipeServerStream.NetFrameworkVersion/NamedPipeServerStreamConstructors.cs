// Stands in for the NuGet package NamedPipeServerStream.NetFrameworkVersion (not on this project's feed):
// its NamedPipeServerStreamConstructors.New(...), which on .NET 5+ hands the same arguments to the in-box
// NamedPipeServerStreamAcl.Create. Off Windows pipe ACLs do not exist, so there the stream is made without one.
using System.IO.Pipes;

namespace System.IO.Pipes
{
    public static class NamedPipeServerStreamConstructors
    {
        public static NamedPipeServerStream New(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity pipeSecurity, HandleInheritability inheritability)
        {
            if (OperatingSystem.IsWindows())
            {
                return NamedPipeServerStreamAcl.Create(pipeName, direction, maxNumberOfServerInstances, transmissionMode,
                    options, inBufferSize, outBufferSize, pipeSecurity, inheritability);
            }

            return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options,
                inBufferSize, outBufferSize);
        }
    }
}
