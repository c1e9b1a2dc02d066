// The host of the IL2CPP plug-in: builds the settlement, loads the plug-in, then reads typed lines.
using System;
using AskaHost;

var host = Host.Build(Console.Out);
Console.WriteLine("Type 'help' for the commands.");
string line;
while ((line = Console.ReadLine()) != null)
{
    if (!host.Execute(line)) break;
}
