/*
 * Either runs the service or, when started interactively, performs a setup action chosen by the
 * command line. Logging is initialised first. In interactive mode the arguments are joined and
 * compared with three looked-up strings to choose install, stop-then-run-installer, or
 * install-then-start. Otherwise the service object is handed to ServiceBase.Run.
 */
using System;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using GLProtector.Controllers;
using GoldLimiterShared.Helpers;
using HiddenStrings;

namespace ServiceHost
{
    internal static class Program
    {
        /// <summary>
        /// Starts the named service and waits up to timeoutInMs for it to reach Running. A start
        /// failure or timeout is logged rather than thrown, and the controller is closed either
        /// way.
        /// </summary>
        public static void StartServiceAndWait(string serviceName, int timeoutInMs)
        {
            var controller = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutInMs);
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                controller.Close();
            }
        }

        internal static void Main(string[] args)
        {
            try
            {
                Logger.Initialize(FileHelper.ServiceLogFileLocation, StringLookup.GetString(0));
                Logger.LogNotice(StringLookup.GetString(28));

                if (Environment.UserInteractive)
                {
                    // The arguments are joined with no separator, so {"a","b"} becomes "ab" and
                    // the whole command line must match one looked-up string exactly.
                    string parameter = string.Concat(args);

                    if (parameter == StringLookup.GetString(66))
                    {
                        Logger.LogNotice(StringLookup.GetString(142));
                        ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location });
                    }
                    else if (parameter == StringLookup.GetString(88))
                    {
                        Logger.LogNotice(StringLookup.GetString(198));
                        // The controller is stopped before the installer runs, and the installer
                        // receives an extra argument ahead of the assembly path.
                        MainServiceController.Instance.Stop();
                        ManagedInstallerClass.InstallHelper(new[] { StringLookup.GetString(258), Assembly.GetExecutingAssembly().Location });
                    }
                    else if (parameter == StringLookup.GetString(114))
                    {
                        Logger.LogNotice(StringLookup.GetString(266));
                        // An install failure is only logged, so the service start below is still
                        // attempted.
                        try
                        {
                            ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location });
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                        }

                        StartServiceAndWait(StringLookup.GetString(338), 5000);
                    }
                }
                else
                {
                    // A non-interactive launch runs the service, and ServiceBase.Run blocks until
                    // the service stops.
                    ServiceBase[] servicesToRun = new ServiceBase[] { new GLProtector.GLProtector() };
                    ServiceBase.Run(servicesToRun);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
    }
}
