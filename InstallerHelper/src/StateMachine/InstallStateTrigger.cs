/*
 * Names the three events that can move an install between states.
 */
namespace Evritra.VantageService.InstallerHelper.StateMachine
{
    public enum InstallStateTrigger
    {
        InstallCommand = 0,
        SvcExited = 1,
        ActionDone = 2,
    }
}
