namespace CommandProvider
{
    /// <summary>
    /// The console that the debugger host hands in; every command writes its output through it.
    /// </summary>
    public interface IConsoleOutput
    {
        void Write(string text);
    }
}
