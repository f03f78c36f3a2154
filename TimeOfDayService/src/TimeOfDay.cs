using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Ipc;


namespace TimeOfDayService
{
	/// <summary>
	/// Service class that implements a time of day service
	/// </summary>
	public class TimeOfDay : System.ServiceProcess.ServiceBase
	{
		/// <summary>
		/// Kept as a field so OnStop unregisters the same channel instance that OnStart registered.
		/// </summary>
		private HttpChannel chan=null;

		private System.ComponentModel.Container components = null; // Required designer variable.
		/// <summary>
		/// Designer ctor for the class,
		/// this just invokes service initialization method
		/// </summary>
		public TimeOfDay()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Static entry point to the service.
		/// </summary>
		static void Main()
		{
			ServiceBase[] ServicesToRun;
	
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new TimeOfDay() };

			// Run blocks until the service control manager has stopped every service in the array.
			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <summary>
		/// The service control manager addresses this service by this name.
		/// </summary>
		private void InitializeComponent()
		{
			this.ServiceName = "TimeOfDay";
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose, not from a finalizer.
			if (disposing && components != null) 
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// method called when the service is started.
		/// Here we will startup the remoting service
		/// </summary>
		/// <param name="args">Any args passed by system</param>
		protected override void OnStart(string[] args)
		{
			EventLog.WriteEntry("TimeOfDayService: OnStart -- Entering");

			// Create the channel
			chan = new HttpChannel(8085);
			EventLog.WriteEntry("TimeOfDayService: OnStart -- Created Channel");

			// Now register the channel with the channel services
			ChannelServices.RegisterChannel(chan);
			EventLog.WriteEntry("TimeOfDayService: OnStart -- Registered Channel");

			// Expose an object for remote calls
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(LabServer.LabEquipmentInterface),
				"LabEquipmentInterface", WellKnownObjectMode.Singleton);

			EventLog.WriteEntry("TimeOfDayService: OnStart -- RegisterWellKnownType Done");
			EventLog.WriteEntry("TimeOfDayService: OnStart -- Leaving");
		}

		/// <summary>
		/// Unregistering frees the HTTP listener on port 8085, so a later start can register a
		/// channel on that port again.
		/// </summary>
		protected override void OnStop()
		{
			//unregister the channel
			ChannelServices.UnregisterChannel(chan);
			EventLog.WriteEntry("TimeOfDayService: OnStop -- Unregistered the Channel");


			EventLog.WriteEntry("TimeOfDayService: OnStop -- Leaving");
		}
	}
}
