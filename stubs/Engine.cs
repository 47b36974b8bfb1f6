// Stand-in for the game engine (Engine.exe in the game package): prints its arguments and
// working folder, then waits until it is ended.
using System;
using System.IO;
using System.Threading;

static class Engine
{
    static void Main(string[] args)
    {
        Console.WriteLine("Engine.exe " + string.Join(" ", args));
        Console.WriteLine("Klasör: " + Directory.GetCurrentDirectory());
        Thread.Sleep(Timeout.Infinite);
    }
}
