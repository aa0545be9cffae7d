// Stand-in for the ViGEmBus driver installer (no driver is installed): it records the ViGEmBus
// driver service key that a real install leaves and that the launcher checks.
using Microsoft.Win32;

static class ViGEmBusSetup
{
    static int Main()
    {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\ViGEmBus")) k.SetValue("Start", 3, RegistryValueKind.DWord);
        return 0;
    }
}
