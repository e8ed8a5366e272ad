/*
 * Registers the service with Windows when the assembly is run through the installer tool, which
 * finds this class because of RunInstaller(true). The service is set to start automatically under
 * the LocalSystem account. Once the installation commits, the service is started immediately.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Configuration.Install;
using System.ServiceProcess;

namespace GoldMonitorService
{
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        /// <summary>
        /// ctor
        /// </summary>
        public Installer()
        {
            InitializeComponent();             // 初始化組件
        }

        #region 初始化

        private System.ComponentModel.IContainer components;
        private ServiceInstaller serviceInstaller;
        private ServiceProcessInstaller processInstaller;

        #endregion


        /// <summary>
        /// 初始化 Component
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            this.processInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = "實時遊戯分貨服務";
            this.serviceInstaller.DisplayName = "实时游戏分货";
            this.serviceInstaller.ServiceName = "GoldRedealInterface";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // processInstaller
            // 
            this.processInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.processInstaller.Password = null;
            this.processInstaller.Username = null;
            // 
            // Installer
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceInstaller, this.processInstaller });

            // 
            // Events
            //
            Committed += Installer_Committed;
        }


        private void Installer_Committed(object sender, InstallEventArgs e)
        {
            // This uses the installer's own service name, so it starts the service that was just
            // registered. The controller is disposed after the start request is sent.
            using (var controller = new ServiceController(this.serviceInstaller.ServiceName))
            {
                controller.Start();
            }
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
    }
}
