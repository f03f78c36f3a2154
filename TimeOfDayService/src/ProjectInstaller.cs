using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TimeOfDayService
{
	[RunInstallerAttribute (true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private System.ComponentModel.Container components;

		public ProjectInstaller()
		{
			components = null;
			InitializeComponent ();
			serviceInstaller = new ServiceInstaller ();
			serviceProcessInstaller = new ServiceProcessInstaller ();

			// set up properties of each
			serviceInstaller.DisplayName = "Time Of Day Service";
			serviceInstaller.ServiceName = "TimeOfDay"; // This must match name in SC.EXE and TimeOfDay.ServiceName
			serviceInstaller.StartType = ServiceStartMode.Automatic;

			serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
			serviceProcessInstaller.Username = null;
			serviceProcessInstaller.Password = null;

			// add the installers
			Installers.AddRange (new Installer[] {serviceProcessInstaller, serviceInstaller});
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private ServiceInstaller serviceInstaller;
		private ServiceProcessInstaller serviceProcessInstaller;

		#region Component Designer generated code
		
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
