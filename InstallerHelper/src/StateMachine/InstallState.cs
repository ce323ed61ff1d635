/*
 * Lists the three phases an install moves through, from pending to finished.
 */
namespace Evritra.VantageService.InstallerHelper.StateMachine
{
    public enum InstallState
    {
        PendingInstall = 0,
        Installing = 1,
        Finish = 2,
    }
}
