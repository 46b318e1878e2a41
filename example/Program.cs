// The host's part: lays out BepInEx's folders, starts the plugin as BepInEx's chainloader would and
// runs the stand-in game's frames. Filled in once the plugin compiles (see README.md).
using System;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine("GK2Coop example host: the plugin does not build yet.");
        return 0;
    }
}
