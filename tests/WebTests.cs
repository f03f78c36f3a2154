/*
 * Runs the whole lab server through its web service. The WebServer fixture starts it once for all
 * WebTests with the labserver script, waits until GetLabStatus reports online, and on disposal
 * stops it and writes back the ExpResult.xml content saved before the run. Call posts name-value
 * pairs to the .asmx endpoint on port 8080 and Field reads a named element of the answer. Burst
 * submits 30 experiments concurrently so that some must wait, and the tests poll with
 * HostTests.Until for the status codes they expect: 1 waiting, 3 completed, 4 failed, 6 refused or
 * unknown. IDs come from one shared counter.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace LabServer.Tests
{
	/// <summary>
	/// The whole lab server, started and stopped by the README's commands.
	/// </summary>
	public class WebServer : IDisposable
	{
		// the tests' results are not kept
		static readonly string results = HostTests.Root + "/LabServerWebService/src/App_Data/ExpResult.xml";
		/// <summary>
		/// Read when the fixture is built, before the server starts, so Dispose can restore the
		/// file as it was.
		/// </summary>
		readonly string saved = System.IO.File.ReadAllText(results);

		public WebServer()
		{
			// room for a burst of concurrent submissions
			ServicePointManager.DefaultConnectionLimit = 100;
			// Without 50 ready pool threads, the 30 Task.Run submissions in Burst would start
			// gradually as the pool grows, and the queue might not build up.
			System.Threading.ThreadPool.SetMinThreads(50, 50);
			Assert.Equal(0, HostTests.Run(HostTests.Root + "/labserver", "start"));
			try
			{
				// A WebException means the server is not accepting requests yet, and the call is
				// retried.
				HostTests.Until(() => { try { return WebTests.Field(WebTests.Call("GetLabStatus"), "online") == "true"; } catch (WebException) { return false; } }, "the web lab server");
			}
			catch
			{
				// A constructor that throws leaves no fixture for xUnit to dispose, so the server
				// is stopped and the file restored here before rethrowing.
				Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			HostTests.Run(HostTests.Root + "/labserver", "stop");
			// Restored after the stop, so the server no longer writes to the file.
			System.IO.File.WriteAllText(results, saved);
		}
	}

	public class WebTests : IClassFixture<WebServer>
	{
		/// <summary>
		/// Starts at a random value between 1,000,000 and 2,000,000,000 and is incremented for each
		/// new ID, so a freshly taken ID is one no test has submitted.
		/// </summary>
		static int nextID = new Random().Next(1000000, 2000000000);

		public static XmlDocument Call(string method, params string[] nameValues)
		{
			NameValueCollection form = new NameValueCollection();
			// Arguments come in name, value pairs, e.g. ("experimentID", "5") posts
			// experimentID=5; an odd count throws.
			for (int i = 0; i < nameValues.Length; i += 2)
				form.Add(nameValues[i], nameValues[i + 1]);
			XmlDocument answer = new XmlDocument();
			answer.LoadXml(Encoding.UTF8.GetString(new WebClient().UploadValues(
				"http://127.0.0.1:8080/LabServerWebService.asmx/" + method, form)));
			return answer;
		}

		public static string Field(XmlDocument answer, string name)
		{
			// Takes the first element with that local name in the service namespace; when there is
			// none, the null result makes InnerText throw.
			return answer.GetElementsByTagName(name, "http://experimentserver.example")[0].InnerText;
		}

		static XmlDocument Submit(int id, string specification, string userGroup = "GradStudent")
		{
			return Call("Submit", "experimentID", id.ToString(), "experimentSpecification", specification, "userGroup", userGroup, "priorityHint", "0");
		}

		static int Status(int id, string method = "GetExperimentStatus")
		{
			return int.Parse(Field(Call(method, "experimentID", id.ToString()), "statusCode"));
		}

		static XmlDocument Estimate()
		{
			return Call("GetEffectiveQueueLength", "userGroup", "GradStudent", "priorityHint", "0");
		}

		static int QueueLength()
		{
			return int.Parse(Field(Estimate(), "effectiveQueueLength"));
		}

		static void AwaitDone(int id, int status)
		{
			// Also requires an empty queue, so the next test starts with nothing waiting.
			HostTests.Until(() => QueueLength() == 0 && Status(id) == status, "experiment " + id + " done");
		}

		/// <summary>
		/// Submits a burst of experiments at once, so that the last ones wait; returns their IDs in order.
		/// </summary>
		static int[] Burst(out Task submitted)
		{
			// All 30 IDs are taken before any task starts, so they are consecutive and in
			// submission order.
			int[] ids = Enumerable.Range(0, 30).Select(i => nextID++).ToArray();
			// Not awaited here: callers can watch the queue while submissions are still arriving,
			// then wait on submitted.
			submitted = Task.WhenAll(ids.Select(id => Task.Run(() => Submit(id, "24-hour"))));
			return ids;
		}

		static int Waiting(int[] ids, string method = "GetExperimentStatus")
		{
			int found = 0;
			// Searches from the last ID back, as later submissions are the likeliest to be still
			// waiting; FirstOrDefault gives 0 when none has status 1, and the poll repeats.
			HostTests.Until(() => (found = ids.Reverse().FirstOrDefault(id => Status(id, method) == 1)) != 0, "a waiting experiment");
			return found;
		}

		[Fact]
		public void GetLabStatusIsOnlineAndOfflineWithoutTheEquipmentAndQueuedExperimentsFail()
		{
			Assert.Equal("true", Field(Call("GetLabStatus"), "online"));
			Task submitted;
			int[] ids = Burst(out submitted);
			submitted.Wait();
			// Stops the equipment host after the burst is queued, so some experiments run without
			// it.
			HostTests.StopService();
			try
			{
				XmlDocument offline = Call("GetLabStatus");
				Assert.Equal("false", Field(offline, "online"));
				Assert.Equal("LabEquipmentInterface is unreachable", Field(offline, "labStatusMessage"));
			}
			finally
			{
				// Restarted in finally so the remaining tests have the equipment.
				HostTests.StartService();
			}
			HostTests.Until(() => Field(Call("GetLabStatus"), "online") == "true", "the equipment back");
			HostTests.Until(() => QueueLength() == 0, "the queue run");
			// Experiments run while the equipment was down may have failed, so 3 and 4 are both
			// accepted.
			Assert.All(ids, id => Assert.Contains(Status(id), new[] { 3, 4 }));
		}

		[Fact]
		public void GetEffectiveQueueLengthCountsWaitingExperiments()
		{
			Task submitted;
			int[] ids = Burst(out submitted);
			XmlDocument estimate = null;
			// The answer that showed a queue is kept, so queue length and wait in the next
			// assertion come from one reply.
			HostTests.Until(() => Field(estimate = Estimate(), "effectiveQueueLength") != "0", "a queue");
			// The expected wait is 12 seconds per waiting experiment, e.g. a length of 5 gives 60.
			Assert.Equal(12.0 * int.Parse(Field(estimate, "effectiveQueueLength")), double.Parse(Field(estimate, "estWait")));
			submitted.Wait();
			AwaitDone(ids.Last(), 3);
			Assert.Equal("0", Field(Estimate(), "estWait"));
		}

		[Fact]
		public void GetLabConfigurationHoldsTheTimeServer()
		{
			XmlDocument configuration = new XmlDocument();
			// The configuration comes back as XML text inside a "string" element and is parsed
			// again.
			configuration.LoadXml(Field(Call("GetLabConfiguration", "userGroup", "GradStudent"), "string"));
			Assert.Equal(Environment.MachineName, configuration.SelectSingleNode("/root/timeServer").InnerText);
		}

		[Fact]
		public void GetLabInfoIsTheSetting()
		{
			XmlDocument settings = new XmlDocument();
			settings.Load(HostTests.Root + "/LabServerWebService/src/Web.config");
			Assert.Equal(settings.SelectSingleNode("//add[@key='LabInfoURL']/@value").Value, Field(Call("GetLabInfo"), "string"));
		}

		[Fact]
		public void ValidateRefusesUnderGradStudentsAllButTheTwelveHourFormat()
		{
			XmlDocument refused = Call("Validate", "experimentSpecification", "24-hour", "userGroup", "UnderGradStudent");
			Assert.Equal("false", Field(refused, "accepted"));
			Assert.StartsWith("User can only specify 12-hour format", Field(refused, "validationExplanation"));
			Assert.Equal("true", Field(Call("Validate", "experimentSpecification", "12-hour", "userGroup", "UnderGradStudent"), "accepted"));
			Assert.Equal("true", Field(Call("Validate", "experimentSpecification", "24-hour", "userGroup", "GradStudent"), "accepted"));
			int id = nextID++;
			// The refused submission is not stored, so its status is 6.
			Assert.Equal("false", Field(Submit(id, "24-hour", "UnderGradStudent"), "accepted"));
			Assert.Equal(6, Status(id));
		}

		[Fact]
		public void SubmittedExperimentsWaitThenComplete()
		{
			int done = nextID++;
			Submit(done, "24-hour");
			AwaitDone(done, 3);
			Task submitted;
			int[] ids = Burst(out submitted);
			// RetrieveResult is used here to find the waiting experiment, through its status code.
			int waiting = Waiting(ids, "RetrieveResult");
			// completed while others run
			Assert.Equal(3, Status(done));
			submitted.Wait();
			AwaitDone(waiting, 3);
			// A new, never submitted ID gives 6.
			Assert.Equal(6, Status(nextID++));
		}

		[Fact]
		public void CancelRemovesAWaitingExperiment()
		{
			Task submitted;
			int[] ids = Burst(out submitted);
			submitted.Wait();
			int waiting = Waiting(ids);
			Assert.Equal("true", Field(Call("Cancel", "experimentID", waiting.ToString()), "boolean"));
			// Cancelling an ID that was never submitted answers false.
			Assert.Equal("false", Field(Call("Cancel", "experimentID", (nextID++).ToString()), "boolean"));
			AwaitDone(ids.First(id => id != waiting), 3);
			Assert.Equal(6, Status(waiting));
		}

		[Fact]
		public void RetrieveResultGivesBackWhatTheEquipmentProduced()
		{
			int done = nextID++, failed = nextID++;
			Submit(done, "24-hour");
			Submit(failed, "13-hour");
			// Waits on the failed one as well as for an empty queue, so both results exist.
			AwaitDone(failed, 4);
			XmlDocument result = Call("RetrieveResult", "experimentID", done.ToString());
			Assert.Equal("3", Field(result, "statusCode"));
			Assert.Equal("", Field(result, "errorMessage"));
			DateTime time = DateTime.ParseExact(Field(result, "experimentResults"), "HH:mm:ss", null);
			// The result was read when the experiment ran, possibly a while before this check, so
			// up to 60 s of lag is allowed.
			Assert.InRange((DateTime.Now - time).TotalSeconds, -5, 60);
			result = Call("RetrieveResult", "experimentID", failed.ToString());
			Assert.Equal("4", Field(result, "statusCode"));
			Assert.Contains("13-hour", Field(result, "errorMessage"));
			// A never submitted ID gives status 6 and the not-found message.
			result = Call("RetrieveResult", "experimentID", (nextID++).ToString());
			Assert.Equal("6", Field(result, "statusCode"));
			Assert.Equal("Results could not be found", Field(result, "errorMessage"));
		}
	}
}
