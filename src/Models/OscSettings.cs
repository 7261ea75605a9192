namespace ScreenLock.Models;

public class OscSettings
{
    public bool Enabled { get; set; }
    public int ListenPort { get; set; } = 9000;
    public string LockAddress { get; set; } = "/screenlock/lock";
    public string UnlockAddress { get; set; } = "/screenlock/unlock";
    // Off by default: anyone on the network could otherwise unlock without the PIN.
    public bool AllowRemoteUnlock { get; set; }
}
