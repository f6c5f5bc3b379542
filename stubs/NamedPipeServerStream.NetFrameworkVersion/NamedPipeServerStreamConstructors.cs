// Stand-in for the unserved package NamedPipeServerStream.NetFrameworkVersion: hands on to NamedPipeServerStreamAcl.Create.
using System.Security.AccessControl;

namespace System.IO.Pipes;

public static class NamedPipeServerStreamConstructors
{
    /// <summary>
    /// With no ACL, no extra rights and no inheritance there is nothing for the ACL variant to apply,
    /// so the plain constructor builds the same pipe (and does so off Windows too).
    /// </summary>
    public static NamedPipeServerStream New(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
        PipeSecurity? pipeSecurity, HandleInheritability inheritability = HandleInheritability.None,
        PipeAccessRights additionalAccessRights = 0)
    {
        if (pipeSecurity is null && inheritability == HandleInheritability.None && additionalAccessRights == 0)
        {
            return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
        }
        return NamedPipeServerStreamAcl.Create(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options,
            inBufferSize, outBufferSize, pipeSecurity, inheritability, additionalAccessRights);
    }
}
