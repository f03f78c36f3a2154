namespace LabServer {
	using System;
	using System.ComponentModel;
	using System.Collections;
	using System.Web;
	using System.Web.SessionState;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Http;
	using iLabs.Architecture.ServiceBrokerAPI;

	/// <summary>
	/// Summary description for Global.
	/// </summary>
	public class Global : System.Web.HttpApplication {

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		// instance attributes
		private LabEquipmentInterface labEquipmentInterface;
		private System.Collections.Queue jobQueue;
		private RunningExperiment runningExp;
		private System.Collections.Hashtable expResult;

		public Global() {
			InitializeComponent();
		}

		// Fires when the application is started
		protected void Application_Start(Object sender, EventArgs e) {
			// Initializes the application-level state
			// Don't use RemotingConfiguration, since there is only one
			// lab server's app domain in the process. RemotingConfiguration
			// is for configuring CLIENT object's channel reference

			// Create HTTP channel on the client side
			HttpChannel clientChannel = new HttpChannel();
			ChannelServices.RegisterChannel(clientChannel);

			// Gets a LabEquipmentInterface object
			this.labEquipmentInterface = (LabEquipmentInterface) Activator.GetObject(
												typeof(LabEquipmentInterface), 
												"http://localhost:8085/LabEquipmentInterface");

			Application.Add("LabEquipmentInterfaceProxy", this.labEquipmentInterface);

			// Creates a synchronized job queue
			this.jobQueue = Queue.Synchronized(new Queue());
			Application.Add("JobQueue", this.jobQueue);
			
			// Create an empty running experiment object
			this.runningExp = new RunningExperiment(null, false);
			Application.Add("RunningExp", this.runningExp);

			// Create an empty experiment result hashtable
			this.expResult = new Hashtable();
			Application.Add("ExpResult", this.expResult);
		}
 
		protected void Session_Start(Object sender, EventArgs e) {}

		protected void Application_BeginRequest(Object sender, EventArgs e) {}

		protected void Application_EndRequest(Object sender, EventArgs e) {}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e) {}

		protected void Application_Error(Object sender, EventArgs e) {}

		protected void Session_End(Object sender, EventArgs e) {}

		protected void Application_End(Object sender, EventArgs e) {}

		#region Web Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {    
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
