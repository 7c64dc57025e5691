/*
 * Pairs an exit code with the message shown to the user, as a returned result or as an exception.
 */
namespace Titanfall2VR.Core;

internal sealed class RunResult(int code, string message)
{
    public int Code = code;
    public string Message = message;
}

internal sealed class ApplyError(int code, string message, Exception? inner = null) : Exception(message, inner)
{
    public int Code = code;
}
