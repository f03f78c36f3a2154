/*
 * Starts the lab's hosts as child processes and checks that the remoted LabEquipmentInterface
 * answers on port 8085: ServerMonitor is run until a blank line reaches its input, the TimeOfDay
 * service is started with mono-service and stopped by signalling the process ID kept in its lock
 * file, and its installer is run both ways. The static helpers (Root, Run, Until, PortOpen,
 * StartService, StopService) are also used by WebTests. StartService must come before StopService,
 * which reads the lock file it leaves.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Threading;
using LabServer;
using Xunit;

// every host and the web server use port 8085: no two tests at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LabServer.Tests
{
	public class HostTests
	{
		/// <summary>
		/// The solution directory; relative paths such as ServiceExe and the lock file resolve
		/// against it.
		/// </summary>
		public static readonly string Root = FindRoot();
		public static readonly string ServiceExe = "TimeOfDayService/bin/Debug/net48/TimeOfDayService.exe";
		public static readonly string ServiceLock = Path.Combine(Root, ".run/TimeOfDay.lock");

		/// <summary>
		/// Runs once per AppDomain before HostTests is first used, so the client channel is
		/// registered just once, though WebTests uses these helpers as well.
		/// </summary>
		static HostTests()
		{
			// a client channel, as Global.Application_Start registers it
			ChannelServices.RegisterChannel(new HttpChannel(), false);
		}

		static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up one directory at a time; trimming the trailing '/' makes GetDirectoryName
			// drop a whole segment, e.g. "/x/bin/Debug/net48/" becomes "/x/bin/Debug". With no
			// marker file above, dir ends as null and Path.Combine throws.
			while (!File.Exists(Path.Combine(dir, "LabServer.slnx")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return dir;
		}

		public static Process Start(string file, string args, bool input = false)
		{
			ProcessStartInfo info = new ProcessStartInfo(file, args);
			info.WorkingDirectory = Root;
			// Must be false for RedirectStandardInput to be allowed.
			info.UseShellExecute = false;
			info.RedirectStandardInput = input;
			return Process.Start(info);
		}

		public static int Run(string file, string args)
		{
			Process process = Start(file, args);
			// Two minutes, after which the test fails instead of hanging.
			Assert.True(process.WaitForExit(120000), file + " " + args + " did not end");
			return process.ExitCode;
		}

		public static void Until(Func<bool> condition, string what)
		{
			// Polls every 100 ms for at most 60 s; the condition is checked at least once, and the
			// test fails once it is still false after the deadline.
			DateTime end = DateTime.Now.AddSeconds(60);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "timed out waiting: " + what);
				Thread.Sleep(100);
			}
		}

		public static bool PortOpen()
		{
			try
			{
				// A completed connection means something is listening; the client is closed at
				// once.
				using (new TcpClient("127.0.0.1", 8085)) return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		// the README's commands for the TimeOfDay service
		public static void StartService()
		{
			// Ensures the directory for the lock file exists before mono-service writes the
			// process ID into it.
			Directory.CreateDirectory(Path.GetDirectoryName(ServiceLock));
			Assert.Equal(0, Run("mono-service", "-l:" + ServiceLock + " " + ServiceExe));
		}

		public static void StopService()
		{
			// Trim drops the newline after the process ID; waiting for the port to close lets the
			// next host bind 8085.
			Assert.Equal(0, Run("kill", "-TERM " + File.ReadAllText(ServiceLock).Trim()));
			Until(() => !PortOpen(), "port 8085 freed");
		}

		static void Read(LabEquipmentInterface equipment, string specification, string format)
		{
			ExpResult result = equipment.LabRun(new Experiment(7, specification));
			Assert.Equal(7, result.experimentID);
			Assert.Equal(3, result.rReport.statusCode);
			DateTime time = DateTime.ParseExact(result.rReport.experimentResults[0], format, CultureInfo.InvariantCulture);
			// The parsed time takes today's date, so the difference is only the lag between
			// reading the clock and checking, allowed up to 5 s either way.
			Assert.InRange((DateTime.Now - time).TotalSeconds, -5, 5);
		}

		static void AssertEquipmentAnswers()
		{
			LabEquipmentInterface equipment = (LabEquipmentInterface) Activator.GetObject(
				typeof(LabEquipmentInterface), "http://localhost:8085/LabEquipmentInterface");
			// The proxy does not contact the host until called, so each failed Ping means the host
			// is not listening yet and is retried.
			Until(() => { try { return equipment.Ping(); } catch (Exception) { return false; } }, "the equipment");
			Read(equipment, "24-hour", "HH:mm:ss");
			Read(equipment, "12-hour", "h:mm:ss tt");
			// "13-hour" matches neither format, so status 4 is expected with the specification
			// named in the message.
			ExpResult unknown = equipment.LabRun(new Experiment(8, "13-hour"));
			Assert.Equal(4, unknown.rReport.statusCode);
			Assert.Contains("13-hour", unknown.rReport.errorMessage);
		}

		[Fact]
		public void ServerMonitorServesTheEquipmentUntilEnter()
		{
			// Input is redirected so the test can send the blank line that ends the monitor.
			Process monitor = Start("mono", "ServerMonitor/bin/Debug/net48/ServerMonitor.exe", true);
			try
			{
				AssertEquipmentAnswers();
				monitor.StandardInput.WriteLine();
				Assert.True(monitor.WaitForExit(10000));
				Until(() => !PortOpen(), "port 8085 freed");
			}
			finally
			{
				// Kills a monitor left running by a failed assertion so port 8085 is free for the
				// next test.
				if (!monitor.HasExited) monitor.Kill();
			}
		}

		[Fact]
		public void TimeOfDayServiceServesTheEquipmentUntilStopped()
		{
			StartService();
			try
			{
				AssertEquipmentAnswers();
			}
			finally
			{
				// Runs even when an assertion fails, so the service never outlives the test.
				StopService();
			}
		}

		[Fact]
		public void InstallerInstallsAndUninstallsTheService()
		{
			// Installs and then uninstalls, each expected to exit with 0.
			Assert.Equal(0, Run("mono", "/usr/lib/mono/4.5/installutil.exe " + ServiceExe));
			Assert.Equal(0, Run("mono", "/usr/lib/mono/4.5/installutil.exe /u " + ServiceExe));
		}
	}
}
