// Stand-in for adb.exe: `devices` prints the lines of devices.txt beside it ("serial<TAB>device",
// "serial<TAB>unauthorized" or "serial<TAB>offline"; # starts a comment), `reverse` succeeds.
using System;
using System.IO;

static class Adb
{
    static int Main(string[] args)
    {
        string cmd = args.Length > 0 ? args[0] : "";
        if (cmd == "devices")
        {
            Console.WriteLine("List of devices attached");
            string list = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt");
            if (File.Exists(list))
                foreach (string line in File.ReadAllLines(list))
                    if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine(line.Trim());
            Console.WriteLine();
            return 0;
        }
        if (cmd == "reverse") return 0;
        Console.Error.WriteLine("adb: unknown command " + cmd);
        return 1;
    }
}
