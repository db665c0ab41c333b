/*
 * Creates a new CommandProvider on each request, passing the debuggee process, its data target and
 * the console output through unchanged.
 */
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorDebug.NativeApi;

namespace CommandProvider
{
    public class CommandProviderFactory : ICommandProviderFactory
    {
        CommandProviderFactory()
        {
        }

        public ICommandProvider CreateCommandProvider(ICorDebugProcess process, ICorDebugDataTarget dataTarget, IConsoleOutput consoleOutput)
        {
            return new CommandProvider(process, dataTarget, consoleOutput);
        }
    }
}
