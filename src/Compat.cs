namespace VelteTix.Server;

using System.Diagnostics;
using System.Reflection;

/// <summary>Members that the forms call and net48 lacks.</summary>
internal static class Compat
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(Environment)
    {
        // The entry assembly is the program itself; under Mono the process is mono, not the program.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Process process)
    {
        public Task WaitForExitAsync() => Task.Run(process.WaitForExit);
    }

    extension(string text)
    {
        public string[] Split(char separator, int count, StringSplitOptions options) => text.Split([separator], count, options);
    }
}
