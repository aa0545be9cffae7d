// Stand-in for the bundled python\python.exe: it becomes this machine's python3 with the same
// arguments (exec keeps the process id, so the launcher's Kill and exit code reach python itself).
using System;
using System.Runtime.InteropServices;

static class Python
{
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);

    static int Main(string[] args)
    {
        string[] argv = new string[args.Length + 2];
        argv[0] = "python3";
        Array.Copy(args, 0, argv, 1, args.Length);
        execvp("python3", argv);
        Console.Error.WriteLine("python3 not found (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
