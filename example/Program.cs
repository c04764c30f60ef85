// The example: the stand-in game on GameData, then the player's commands from a file or standard input.
//   dotnet run --project example -- [--mods BDArmory,FinalFrontier,...] [script.txt]
using System;
using System.Collections.Generic;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        var mods = new List<string>();
        string script = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--mods" && i + 1 < args.Length) mods.AddRange(args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries));
            else script = args[i];
        }
        Player.Start(mods.ToArray());
        TextReader input = script != null ? new StreamReader(script) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine("> " + line.Trim());
            Player.Run(line);
        }
        return 0;
    }
}
