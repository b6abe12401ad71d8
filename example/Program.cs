using System;
using BriraRex.Example;

// Reads one command a line from standard input (see README), runs it against the plug-in and
// prints the screen after it.
Host.NewLevel();
Console.WriteLine("level ready: items 1-3 in the truck, 4 outside, 5 a shop item; you stand in the truck");
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() == "quit") break;
    if (line.TrimStart().StartsWith("#")) continue;
    Console.WriteLine("> " + line);
    foreach (string output in Host.Run(line)) Console.WriteLine("  " + output);
}
