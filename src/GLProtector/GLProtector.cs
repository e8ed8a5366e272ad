/*
 * Hosts the protector as a Windows service and forwards start, stop and shutdown requests to
 * MainServiceController.Instance. The constructor sets the service name, disables pause and
 * continue, asks for shutdown notification and logs any unhandled exception in the process.
 */
using System.Runtime.Versioning;
using GLProtector;
using GLProtector.Controllers;
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Security.AccessControl;
using GoldLimiterShared.Helpers;

namespace GLProtector
{
    public class GLProtector : ServiceBase
    {
        private IContainer components = null;
        
        public GLProtector()
        {
            InitializeComponent();
            this.CanPauseAndContinue = false;
            // With CanShutdown true, the service control manager calls OnShutdown at system
            // shutdown, which stops the controller the same way OnStop does.
            this.CanShutdown = true;
            // Set up a handler for unhandled exceptions.
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // The handler only logs; it does not keep the process from terminating.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(this.OnUnhandledException);
        }
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.LogError(Strings.service_crash + e.ExceptionObject.ToString());
        }

        protected override void OnStart(string[] args)
        {
            MainServiceController.Instance.Start();
        }

        protected override void OnShutdown()
        {
            MainServiceController.Instance.Stop();
        }
        protected override void OnStop()
        {
            MainServiceController.Instance.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            // components is left null by InitializeComponent, so in the shown code only
            // base.Dispose does work.
            if (disposing && components != null)
            {
                components.Dispose();
            }


            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = Strings.GLProtector;
        }
    }
    }
