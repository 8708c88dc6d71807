using System;
using System.IO;
using TrophyGuard.Example;

// The start: loads the plug-in as the game would, then sends each line of standard input to the
// game console, running frames between lines; at the end of the input the game closes.
string config = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
Host.Start(config, System.Console.WriteLine);
global::Console.instance.OnLine += line => System.Console.WriteLine("> " + line);
MessageHud.instance.m_shown.Clear();
string input;
while ((input = System.Console.ReadLine()) != null)
{
    global::Console.instance.TryRunCommand(input);
    Host.RunUntil(() => false, 10);
}
Host.Stop();
