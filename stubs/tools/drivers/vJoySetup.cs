// Stand-in for the vJoy driver installer (no driver is installed): it records the registry entries
// a real install leaves, the uninstall entry and the driver service key, and removes them again
// when started with the /uninstall it records as the uninstall string.
using System;
using System.Reflection;
using Microsoft.Win32;

static class VJoySetup
{
    const string Uninst = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\vJoy";
    const string Service = @"SYSTEM\CurrentControlSet\Services\vjoy";

    static int Main(string[] args)
    {
        foreach (string a in args)
        {
            if (!a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) continue;
            Registry.LocalMachine.DeleteSubKeyTree(Uninst, false);
            Registry.LocalMachine.DeleteSubKeyTree(Service, false);
            return 0;
        }
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Uninst))
        {
            k.SetValue("DisplayName", "vJoy Device Driver");
            k.SetValue("DisplayVersion", "2.2.1.1");
            k.SetValue("UninstallString", "\"" + Assembly.GetExecutingAssembly().Location + "\" /uninstall");
        }
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Service)) k.SetValue("Start", 3, RegistryValueKind.DWord);
        return 0;
    }
}
