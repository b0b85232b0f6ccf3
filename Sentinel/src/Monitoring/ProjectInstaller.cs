/*
 * Registers a Windows service with the install tool. The constructor builds a process installer
 * and a service installer, adds both to this installer's Installers collection and hooks a logging
 * handler onto the before and after install and uninstall events of each. The logger field is set
 * by its initializer before the constructor body runs, so InitializeComponent can already log
 * through it. Every message text and the service's names come from EncodedStrings entries selected
 * by number.
 */
using System.ServiceProcess;
using System.Configuration.Install;

namespace Monitoring
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {

        private const string InstallStartingMessage = "Service installation starting";
        private const string InstallCompletedMessage = "Service installation completed.";
        private const string UninstallStartingMessage = "Service uninstallation starting";
        private const string UninstallCompletedMessage = "Service uninstallation completed.";
        private const string ProcessInstallStartingMessage = "Service process installation starting";
        private const string ProcessInstallCompletedMessage = "Service process installation completed";
        private const string ProcessUninstallStartingMessage = "Service process uninstallation starting";
        private const string ProcessUninstallCompletedMessage = "Service process uninstallation completed";

        private readonly System.ComponentModel.IContainer components;

        /// <summary>
        /// Set up in InitializeComponent to run the service under LocalSystem, so it needs no
        /// username or password.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;

        /// <summary>
        /// Set up in InitializeComponent with an automatic, non-delayed start, so the service
        /// starts at boot.
        /// </summary>
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        /// <summary>
        /// The event source name is read from the same resource entry as the service name, so log
        /// entries carry the service's own name.
        /// </summary>
        private readonly ILogger logger = new EventLogger(EncodedStrings.GetEncodedString(24), null, null);

        /// <summary>
        /// Runs when the install tool loads this assembly, because the RunInstaller attribute marks
        /// this class for discovery.
        /// </summary>
        public ProjectInstaller()
        {
            // Must run here because the install tool reads the Installers collection after
            // construction; without this call neither child installer would be registered and
            // nothing would be installed.
            this.InitializeComponent();

        }

        /// <summary>
        /// Builds the process and service installers, sets how the service runs and attaches a log
        /// message to each install and uninstall step.
        /// </summary>
        private void InitializeComponent()
        {
            this.logger.Log(EncodedStrings.GetEncodedString(2349), false, true);
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceInstaller.DelayedAutoStart = false;
            this.serviceInstaller.Description = EncodedStrings.GetEncodedString(2408);
            this.serviceInstaller.DisplayName = EncodedStrings.GetEncodedString(2473);
            this.serviceInstaller.ServiceName = EncodedStrings.GetEncodedString(24);
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceProcessInstaller.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.OnProcessBeforeInstall);
            this.serviceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.OnProcessAfterInstall);
            this.serviceProcessInstaller.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.OnProcessBeforeUninstall);
            this.serviceProcessInstaller.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.OnProcessAfterUninstall);
            this.serviceInstaller.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.OnServiceBeforeInstall);
            this.serviceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.OnServiceAfterInstall);
            this.serviceInstaller.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.OnServiceBeforeUninstall);
            this.serviceInstaller.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.OnServiceAfterUninstall);
            this.Installers.AddRange(new System.Configuration.Install.Installer[]
            {
                this.serviceProcessInstaller,
                this.serviceInstaller
            });
        }

        /// <summary>
        /// Disposes the component container only on an explicit dispose; a finalizer call goes
        /// straight to the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Reads the field into a local so that the null check and the Dispose call use the
                // same reference.
                System.ComponentModel.IContainer container = this.components;
                // The null check keeps Dispose from throwing when no container was created.
                if (container != null)
                {
                    container.Dispose();
                }
            }
            // Runs on both paths, so the Installer base class always releases its own resources,
            // whether disposing is true or false.
            base.Dispose(disposing);
        }

        /// <summary>
        /// The process and service handlers below only log, so a logging failure is the only way
        /// they can affect the install step.
        /// </summary>
        private void OnProcessBeforeInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            this.logger.Log(EncodedStrings.GetEncodedString(2508), false, true);
        }

        /// <summary>
        /// Raised by the process installer once its install step has finished.
        /// </summary>
        private void OnProcessAfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            this.logger.Log(EncodedStrings.GetEncodedString(2583), false, true);
        }

        /// <summary>
        /// Raised before the process installer removes its part of the installation.
        /// </summary>
        private void OnProcessBeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            this.logger.Log(EncodedStrings.GetEncodedString(2660), false, true);
        }

        private void OnProcessAfterUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            this.logger.Log(EncodedStrings.GetEncodedString(2739), false, true);
        }

        /// <summary>
        /// Logs the same resource entry, 2349, as the first message in InitializeComponent, so that
        /// text is logged twice during one install.
        /// </summary>
        private void OnServiceBeforeInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            this.logger.Log(EncodedStrings.GetEncodedString(2349), false, true);
        }

        private void OnServiceAfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            this.logger.Log(EncodedStrings.GetEncodedString(2820), false, true);
        }

        /// <summary>
        /// Raised before the service installer removes the service registration.
        /// </summary>
        private void OnServiceBeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            this.logger.Log(EncodedStrings.GetEncodedString(2883), false, true);
        }

        /// <summary>
        /// Raised by the service installer once its uninstall step has finished.
        /// </summary>
        private void OnServiceAfterUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            this.logger.Log(EncodedStrings.GetEncodedString(2946), false, true);
        }
    }
}
