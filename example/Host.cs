// The host's part: loads a target file into the stand-in debuggee, creates the command provider as
// a debugger host does, and runs each line of the input, "[!]command arguments", as a command.
using System;
using System.IO;
using CommandProvider;
using StandIn;

namespace Example
{
    public static class Host
    {
        class WriterOutput : IConsoleOutput
        {
            TextWriter m_writer;

            public WriterOutput(TextWriter writer)
            {
                m_writer = writer;
            }

            public void Write(string text)
            {
                m_writer.Write(text);
            }
        }

        public static void Main(string[] args)
        {
            Run(args[0], Console.In, Console.Out);
        }

        public static void Run(string targetFile, TextReader input, TextWriter output)
        {
            var target = new TargetProcess(targetFile);
            var factory = (ICommandProviderFactory)Activator.CreateInstance(typeof(CommandProviderFactory), true);
            var provider = factory.CreateCommandProvider(target, target, new WriterOutput(output));

            string line;
            while ((line = input.ReadLine()) != null)
            {
                var parts = line.TrimStart().TrimStart('!').Split(' ', 2);
                provider.RunCommand(parts[0], parts.Length > 1 ? parts[1] : "");
            }
        }
    }
}
