/*
 * Registers the service with the Windows installer. It runs under the NetworkService account,
 * starts automatically, and is installed as MasterService, the name the service class also sets.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Zalrivex.Skyline.Converter.MasterService
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private IContainer components;
		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller NeeviaMaster;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			serviceProcessInstaller1 = new ServiceProcessInstaller();
			NeeviaMaster = new ServiceInstaller();
			serviceProcessInstaller1.Account = ServiceAccount.NetworkService;
			serviceProcessInstaller1.Password = null;
			serviceProcessInstaller1.Username = null;
			NeeviaMaster.Description = "Neevia Service";
			NeeviaMaster.DisplayName = "Skyline Converter Master Service";
			NeeviaMaster.ServiceName = "MasterService";
			NeeviaMaster.StartType = ServiceStartMode.Automatic;
			Installers.AddRange(new Installer[] { serviceProcessInstaller1, NeeviaMaster });
		}
	}
}
