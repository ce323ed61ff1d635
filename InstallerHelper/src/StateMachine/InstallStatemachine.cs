/*
 * Holds the single install state machine, built on the Stateless library. PendingInstall moves to
 * Installing on either an install command or the service exiting, and Installing moves to Finish
 * once the install action reports it is done. Entering Installing or Finish raises
 * InstallTriggered or Finished on a thread-pool task. Handlers therefore run on other threads, and
 * a handler that calls Fire waits for the write lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.UpgradeHelper;
using Stateless;

namespace Evritra.VantageService.InstallerHelper.StateMachine
{
    internal class InstallStatemachine : IDisposable
    {
        private static readonly Lazy<InstallStatemachine> InstanceLazy =
            new Lazy<InstallStatemachine>(() => new InstallStatemachine());

        private readonly StateMachine<InstallState, InstallStateTrigger> _installStateMachine;

        private readonly ReaderWriterLockSlim _readerWriterLockSlim =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        private InstallStatemachine()
        {
            // Fire refuses any trigger the current state does not permit, such as SvcExited during
            // Installing or any trigger in Finish, by returning false instead of throwing.
            _installStateMachine = new StateMachine<InstallState, InstallStateTrigger>(InstallState.PendingInstall);
            _installStateMachine.Configure(InstallState.PendingInstall)
                .Permit(InstallStateTrigger.InstallCommand, InstallState.Installing)
                .Permit(InstallStateTrigger.SvcExited, InstallState.Installing);
            _installStateMachine.Configure(InstallState.Installing)
                .Permit(InstallStateTrigger.ActionDone, InstallState.Finish)
                .OnEntry(OnInstallTriggered);
            _installStateMachine.Configure(InstallState.Finish)
                .OnEntry(OnFinished);
        }

        public static InstallStatemachine Instance => InstanceLazy.Value;
        public InstallState State
        {
            get
            {
                _readerWriterLockSlim.EnterReadLock();

                using (new DisposeAction(() => _readerWriterLockSlim.ExitReadLock()))
                {
                    return _installStateMachine.State;
                }
            }
        }

        public event EventHandler Finished;

        public event EventHandler InstallTriggered;

        /// <summary>
        /// The write lock makes CanFire and Fire act as one step. If InstallCommand and SvcExited
        /// race, only one transition happens and the other caller gets false.
        /// </summary>
        public bool Fire(InstallStateTrigger trigger)
        {
            _readerWriterLockSlim.EnterWriteLock();

            using (new DisposeAction(() => _readerWriterLockSlim.ExitWriteLock()))
            {
                Logger.Info($"Recieved trigger {trigger}");

                if (!_installStateMachine.CanFire(trigger))
                {
                    return false;
                }

                _installStateMachine.Fire(trigger);

                return true;
            }
        }

        public void Dispose()
        {
            _readerWriterLockSlim.Dispose();
        }

        protected virtual void OnFinished()
        {
            // Task.Run keeps subscribers off the thread calling Fire; with no subscribers the task
            // does nothing.
            Task.Run(() => Finished?.Invoke(this, EventArgs.Empty));
        }

        protected virtual void OnInstallTriggered()
        {
            Task.Run(() => InstallTriggered?.Invoke(this, EventArgs.Empty));
        }
    }
}
