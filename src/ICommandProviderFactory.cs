/*
 * Builds a command provider over a debuggee process, its memory data target and a console output.
 */
using Microsoft.Samples.Debugging.CorDebug.NativeApi;

namespace CommandProvider
{
    public interface ICommandProviderFactory
    {
        ICommandProvider CreateCommandProvider(ICorDebugProcess process, ICorDebugDataTarget dataTarget, IConsoleOutput consoleOutput);
    }
}
