using System.Threading;
using Broker;
using DatabaseGuard;
using SiteUpdate;
using TimeSyncService;

namespace GLProtector.Controllers
{
    /// <summary>
    /// Starts the service's workers, each on its own background thread, and stops them.
    /// </summary>
    public class MainServiceController
    {
        private static MainServiceController instance;

        public static MainServiceController Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MainServiceController();
                }
                return instance;
            }
        }

        public void Start()
        {
            // The guard starts before the updater, whose CheckForUpdate pauses the guard's watcher.
            StartWorker(DatabaseWatcher.GetInstance().RunGuard);
            StartWorker(LspBroker.GetInstance().RunBroker);
            StartWorker(SiteDatabaseUpdater.GetInstance().Run);
            StartWorker(TimeTracker.GetInstance().Start);
        }

        public void Stop()
        {
            LspBroker.GetInstance().Stop();
            DatabaseWatcher.GetInstance().StopMonitoring();
            SiteDatabaseUpdater.GetInstance().Stop();
            TimeTracker.GetInstance().Stop();
        }

        private static void StartWorker(ThreadStart worker)
        {
            new Thread(worker) { IsBackground = true }.Start();
        }
    }
}
