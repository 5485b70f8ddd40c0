// Placeholder game client: records that the launcher started it, and where.
using System;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        string line = "Client started in " + Environment.CurrentDirectory;
        Console.WriteLine(line);
        File.AppendAllText("client_started.txt", line + Environment.NewLine);
    }
}
