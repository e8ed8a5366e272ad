/*
 * Runs as a Windows service whose lifecycle callbacks hand off to the shared MainServiceController
 * singleton. OnStart starts the controller, and both an explicit stop and a system shutdown lead
 * to the same Stop call.
 */
using GLProtector.Controllers;
using GoldLimiterShared.Helpers;
using System.ComponentModel;
using System.ServiceProcess;

namespace GoldMonitorService
{
    public class GMService : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        public GMService()
        {
            InitializeComponent();                  // 初始化組件
            // With pausing off, the service control manager never sends pause or continue
            // requests, so no OnPause or OnContinue overrides are needed.
            this.CanPauseAndContinue = false;       // 不能被暫停或恢復        
            // This makes OnShutdown run, so the controller is stopped when the machine shuts down
            // as well as on an explicit stop.
            this.CanShutdown = true;
        }

        /// <summary>
        /// 主服務啟動
        /// </summary>
        protected override void OnStart(string[] args)
        {            
            MainServiceController.Instance.Start();            
        }

        /// <summary>
        /// 關機時中止服務
        /// </summary>
        protected override void OnShutdown()
        {
            MainServiceController.Instance.Stop();
        }

        /// <summary>
        /// 停止主服務
        /// </summary>
        protected override void OnStop()
        {
            MainServiceController.Instance.Stop();
        }

        /// <summary>
        /// 清理任何正在使用的資源。
        /// </summary>
        /// <param name="disposing">如果應該處置受控資源，則為 true；否則為 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 初始化

        private void InitializeComponent()
        {
            this.ServiceName = "GMService";
        }

        #endregion
    }
}
