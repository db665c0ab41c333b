/*
 * Runs a command by name; its arguments arrive as one unsplit string.
 */
namespace CommandProvider
{
    public interface ICommandProvider
    {
        void RunCommand(string command, string arguments);
    }
}
