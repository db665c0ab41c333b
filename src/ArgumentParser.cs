/*
 * Splits a command line into arguments, using whitespace as the separator. A double-quoted
 * argument keeps its spaces, drops its outer quote marks and turns each doubled quote into one
 * literal quote. For example, copy "my ""x"" file" out yields copy, my "x" file and out.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CommandProvider
{
    public static class ArgumentParser
    {
        static public string[] Parse(string commandLine)
        {
            var args = new List<string>();

            int pos = 0;
            while (pos < commandLine.Length)
            {
                char current = commandLine[pos];
                if (Char.IsWhiteSpace(current))
                {
                    pos++;
                    continue;
                }

                // A quote only opens a quoted argument at the start of a token. A quote inside an
                // unquoted token goes to the else branch and is kept literally, so a"b stays the
                // single argument a"b.
                if (current == '"')
                {
                    // +1 to skip the opening quote mark
                    int argStart = ++pos;
                    StringBuilder buffer = new StringBuilder();

                    // consume until the closing quote mark, allow doubling quotes for escaping
                    for (; ; )
                    {
                        // An unclosed quote takes the rest of the line as the argument, so "abc
                        // yields abc.
                        if (pos >= commandLine.Length)
                        {
                            buffer.Append(commandLine, argStart, pos - argStart);
                            break;
                        }

                        char ch = commandLine[pos];
                        if (ch == '"')
                        {
                            if (pos + 1 < commandLine.Length && commandLine[pos + 1] == '"')
                            {
                                // "" is really just an escape for "
                                buffer.Append(commandLine, argStart, pos - argStart);
                                // argStart now points at the second quote of the pair, so the next
                                // Append copies that quote as text while the first one is dropped.
                                argStart = pos + 1;
                                pos += 2;
                                continue;
                            }

                            buffer.Append(commandLine, argStart, pos - argStart);

                            // skip the closing quote mark
                            pos++;
                            break;
                        }

                        pos++;
                    }

                    // An empty pair of quotes adds an empty string argument rather than nothing.
                    args.Add(buffer.ToString());
                }
                else
                {
                    int argStart = pos;
                    while (pos < commandLine.Length && !Char.IsWhiteSpace(commandLine[pos]))
                    {
                        pos++;
                    }

                    args.Add(commandLine.Substring(argStart, pos - argStart));
                }
            }

            return args.ToArray();
        }
    }
}
