/*
 * Defines fixed installer progress milestones, each pairing a log-style name with a percentage,
 * and hands them to the setup utility's progress helper. Two sets exist: service install steps
 * rise from 50 to 99 and add-in update steps from 66 to 99. In both sets the percentages grow in
 * declaration order, so reporting steps in that order keeps progress moving forward.
 */
namespace Evritra.VantageService.InstallerHelper.Install
{
    using System;

    public static class ProgressReport
    {
        /// <summary>
        /// A value type, so each ReportProgress call receives its own copy of the name and percent
        /// pair.
        /// </summary>
        public struct Step
        {
            public string StepName;

            /// <summary>
            /// Every value declared below lies between 50 and 99; none reaches 100.
            /// </summary>
            public int Percent;
        }

        /// <summary>
        /// Some neighbouring steps differ by a single point: InstallPlugin and InstallAddin are 65
        /// and 66, and CreateScheduleTask and CleanOldSvcFolder are 95 and 96.
        /// </summary>
        public static class SvcInstallSteps
        {
            public static ProgressReport.Step Start = new Step() { StepName = "[Svc install] Installer helper starts.", Percent = 50 };

            public static ProgressReport.Step InstallImc = new Step() { StepName = "[Svc install] Install imc.", Percent = 60 };

            public static ProgressReport.Step InstallPlugin = new Step() { StepName = "[Svc install] Install or upgrade plugin.", Percent = 65 };

            public static ProgressReport.Step InstallAddin = new Step() { StepName = "[Svc install] Install or addin.", Percent = 66 };

            public static ProgressReport.Step UnRegisterOldService = new Step() { StepName = "[Svc install] UnRegister old service.", Percent = 70 };

            public static ProgressReport.Step RegisterNewService = new Step() { StepName = "[Svc install] Register new service.", Percent = 75 };

            public static ProgressReport.Step UpdateSubscription = new Step() { StepName = "[Svc install] Update subscription.", Percent = 80 };

            public static ProgressReport.Step StartService = new Step() { StepName = "[Svc install] Start service.", Percent = 85 };

            public static ProgressReport.Step CreateUninstallEntry = new Step() { StepName = "[Svc install] Create uninstall entry.", Percent = 90 };

            public static ProgressReport.Step CreateScheduleTask = new Step() { StepName = "[Svc install] Create scheduler task.", Percent = 95 };
            
            public static ProgressReport.Step CleanOldSvcFolder = new Step() { StepName = "[Svc install] Clean up old svc folder.", Percent = 96 };

            public static ProgressReport.Step Finished = new Step() { StepName = "[Svc install] Install-helper finished.", Percent = 99 };
        }

        /// <summary>
        /// StartService jumps from 75 straight to 99, the highest percentage in this set.
        /// </summary>
        public static class UpdateAddinSteps
        {
            public static ProgressReport.Step StopService = new Step() { StepName = "[Addin install] Stop service", Percent = 66 };
            public static ProgressReport.Step UpdateSubscription = new Step() { StepName = "[Addin install] Update subscription", Percent = 70 };
            public static ProgressReport.Step UpdateManifest = new Step() { StepName = "[Addin install] Update manifest", Percent = 75 };
            public static ProgressReport.Step StartService = new Step() { StepName = "[Addin install] Start service", Percent = 99 };

        }

        public static void ReportProgress(Step step)
        {
            // Only the name and the percentage are passed on.
            Vantage.SetupUtility.Helpers.ProgressReportHelper.ReportProgress(step.StepName, step.Percent);
        }

        public static void ReportException(Exception exception)
        {
            // Passes the exception unchanged to the same helper class used for progress.
            Vantage.SetupUtility.Helpers.ProgressReportHelper.ReportException(exception);
        }
    }
}
