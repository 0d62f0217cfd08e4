namespace Firmware_Updater
{
    /// <summary>
    /// How the program runs: UI waits for the user, Silent shows the window and updates by itself,
    /// TotalSilent does the same hidden, UPDATE skips parts already at the package's version.
    /// </summary>
    public enum Modes
    {
        UI,
        Silent,
        TotalSilent,
        UPDATE
    }
}
