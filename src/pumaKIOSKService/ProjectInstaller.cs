using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace pumaKIOSKService
{
	/// <summary>
	/// Summary description for ProjectInstaller.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// The service runs as LocalSystem and starts automatically. This ServiceName must match
		/// the one set in pumaKIOSKService.InitializeComponent.
		/// </summary>
		private System.ServiceProcess.ServiceProcessInstaller pumaKIOSKServiceProcessInstaller;
		private System.ServiceProcess.ServiceInstaller pumaKIOSKServiceInstaller;

		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() 
		{
			this.pumaKIOSKServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.pumaKIOSKServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// pumaKIOSKServiceProcessInstaller
			// 
			this.pumaKIOSKServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.pumaKIOSKServiceProcessInstaller.Password = null;
			this.pumaKIOSKServiceProcessInstaller.Username = null;
			// 
			// pumaKIOSKServiceInstaller
			// 
			this.pumaKIOSKServiceInstaller.Description = "pumaKIOSK MS SQL Database API Service";
			this.pumaKIOSKServiceInstaller.DisplayName = "pumaKIOSK MS SQL Database API Service";
			this.pumaKIOSKServiceInstaller.ServiceName = "pumaKIOSK MS SQL Database API Service";
			this.pumaKIOSKServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					  this.pumaKIOSKServiceProcessInstaller,
																					  this.pumaKIOSKServiceInstaller});

		}
		#endregion
	}
}
