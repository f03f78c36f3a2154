namespace LabServer {
	using System;
	using System.ComponentModel;
	using System.Collections;
	using System.Runtime.Remoting;
	using System.Threading;
	using System.Web;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Configuration;
	using System.Xml;
	using System.IO;
	using System.Security;
	using iLabs.Architecture.ServiceBrokerAPI;

	/// <summary>
	/// Summary description for LabServerWebService.
	/// </summary>
	[WebService(Namespace="http://experimentserver.example")]
	public class LabServerWebService : System.Web.Services.WebService {

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;


		// Attributes
		private LabEquipmentInterface labEquipmentInterface;
		string expResultFile = System.Configuration.ConfigurationSettings.AppSettings["FileSavePath"] + "ExpResult.xml";
		string serviceBrokerURL = System.Configuration.ConfigurationSettings.AppSettings["ServiceBrokerURL"];
		string labInfoURL = System.Configuration.ConfigurationSettings.AppSettings["LabInfoURL"];


		// Properties
		public AuthHeader AuthHeaderValue;
		public class AuthHeader: SoapHeader
		{
			public string identifier;
			public string passKey;
		}


		/// <summary>
		/// Create a labServer web service and initializes labEquipmentInterface object
		/// </summary>
		public LabServerWebService() {
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();

			// Initialize labEquipmentInterface
			this.labEquipmentInterface = (LabEquipmentInterface) Application.Get("LabEquipmentInterfaceProxy");
		}

		#region Component Designer generated code
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		#endregion

		#region WebMethods
		/// <summary>
		/// This method returns the status of lab server
		/// </summary>
		[WebMethod(Description = "Checks on the status of the lab server")]
		public LabStatus GetLabStatus() {

			// get online status
			bool onLine;
			string labStatusMessage;
			try {
				labEquipmentInterface.Ping();
				onLine = labEquipmentInterface.OnLine;
				labStatusMessage = labEquipmentInterface.LabStatusMessage;
			} catch {
				onLine = false;
				labStatusMessage = "LabEquipmentInterface is unreachable";
			}
			return new LabStatus(onLine, labStatusMessage);
		}

		/// <summary>
		/// This method returns the number of jobs waiting in the job queue, as well as
		/// deriving the approximate wait time for the next experiment
		/// </summary>
		[WebMethod(Description = "checks on the effective queue length of the lab server")]
		public WaitEstimate GetEffectiveQueueLength(string userGroup, int priorityHint) {
			int numberOfJobs = ((Queue) Application["JobQueue"]).Count;
			return new WaitEstimate(numberOfJobs, 12.0 * numberOfJobs);
		}

		/// <summary>
		/// The method returns the lab configuration of the lab server.
		/// This version will return current time server information togther with the static configuration.
		/// </summary>
		[WebMethod(Description = "Gets the lab configuration of a lab server")]
		public string GetLabConfiguration(string userGroup) {

			// Dynamic component
			string labConfigurationTimeServer = this.labEquipmentInterface.TimeServer;
			
			// Create an xml doc to human display
			XmlDocument labConfigurationXML = new XmlDocument();
			labConfigurationXML.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
				"<root/>");
				
			// display Lab info
			XmlDocumentFragment docFrag = labConfigurationXML.CreateDocumentFragment();
			docFrag.InnerXml =
				"<labConfiguration lab=\"Time of Day Lab\" specversion=\"6.1\"/>" +
				"<timeServer>" + labConfigurationTimeServer + "</timeServer>";
			labConfigurationXML.DocumentElement.AppendChild(docFrag);
			
			// Write and save labconfiguration XML doc
			StringWriter strWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(strWriter);
			xmlWriter.Formatting = Formatting.Indented;
			labConfigurationXML.WriteTo(xmlWriter);
			xmlWriter.Flush();
			
			return strWriter.ToString();
		}

		/// <summary>
		/// The method return the lab information link of a lab
		/// </summary>
		[WebMethod(Description = "Gets general information about a lab server")]
		public string GetLabInfo() {
			return ConfigurationSettings.AppSettings["LabInfoURL"];
		}

		/// <summary>
		/// The method validates an experiment specification to the lab server
		/// </summary>
		[WebMethod(Description = "Checks whether an experiment sepc would be accepted if submitted for execution")]
		public ValidationReport Validate(string experimentSpecification, string userGroup) {

			// Accepted attributes
			bool accepted = true;
			string[] validationErrors = null;
			string validationExplanation = null;
			double setupTimeEstimate = 12.0;

			// Get more info from remote access control service
			string labConfiguration = this.GetLabConfiguration(userGroup);
			char[] delim = {' '};
			string[] tokens = labConfiguration.Split(delim, 2);
			string onlyGradUsers = tokens[0];

			// if user is not graduate student
			if ((userGroup == "UnderGradStudent") && 
				(experimentSpecification != "12-hour" || onlyGradUsers == "OnlyGradUsers")) {

				accepted = false;
				
				if (experimentSpecification != "12-hour")
					validationExplanation = "User can only specify 12-hour format\n"; 
				if (onlyGradUsers == "OnlyGradUsers")
					validationExplanation = validationExplanation + 
						"User can only access the lab from 8:00am to 8:00pm";
			}

			// return the validation report
			return new ValidationReport(accepted, validationErrors, validationExplanation, setupTimeEstimate);
		}

		/// <summary>
		/// This method runs the given experiment on the given lab
		/// </summary>
		public ExpResult LabRun(Experiment exp) {
			return this.labEquipmentInterface.LabRun(exp);
		}

		/// <summary>
		/// This method executes the experiment method on the lab and save results to experiment result file
		/// </summary>
		private void Execution() {
			// reget labEquipmentInterface in a new thread
			LabEquipmentInterface equipmentInterface = (LabEquipmentInterface) Application.Get("LabEquipmentInterfaceProxy");
			Experiment currentExp = ((RunningExperiment) Application.Get("RunningExp")).exp;

			// execute experiment; if the equipment can't run it, the experiment failed
			ExpResult result;
			try {
				result = equipmentInterface.LabRun(currentExp);
			} catch (Exception e) {
				result = new ExpResult();
				result.experimentID = currentExp.experimentID;
				result.rReport = new ResultReport(4, e.Message, null, null, new string[0], null);
			}
			
			// Need lock on the save operation, only one save operation at a time.
			lock(Application.Get("ExpResult")) {
				SaveExpResult(result);
			}

			// Need lock on the remove operation, only one remove operation at a time.
			lock(Application.Get("JobQueue")) {
				// after each run before continue next run, do clean up
				if (((Queue) Application["JobQueue"]).Count > 0) {
					// retrieving the first job in the queue
					Experiment nextExp = (Experiment) ((Queue) Application["JobQueue"]).Dequeue();

					// new thread
					ExecuteExperiment(nextExp);
				} else {
					// no any running experiment
					((RunningExperiment) Application.Get("RunningExp")).exp = null;
					((RunningExperiment) Application.Get("RunningExp")).inProgress = false;
				}
			}
						
			// Notify experiment service broker that execution is finished, 
			// and availability of result
			ServiceBrokerService oESB = new ServiceBrokerService();
			oESB.Url = serviceBrokerURL;
			
			try {
				oESB.Notify(currentExp.experimentID);
			} catch {
				// the broker is unreachable: the result stays saved for it to retrieve
			}
		}

		/// <summary>
		/// This method saves the experiment execution result to the result xml file.
		/// </summary>
		private void SaveExpResult(ExpResult expResult) {
			// Only one operation on the result file at a time
			lock(Application.Get("ExpResult")) {
				// Load oldResultDoc
				XmlDocument oldResultDoc = new XmlDocument();
				XmlTextReader reader = null;
				try {
					reader = new XmlTextReader(this.expResultFile);
					reader.XmlResolver = null;
					oldResultDoc.Load(reader);
					reader.Close();
				} catch {
					if (reader != null) reader.Close();
					oldResultDoc.LoadXml("<root/>");
				}
				
				XmlDocumentFragment docFrag = oldResultDoc.CreateDocumentFragment();
				
				string xmlResultExtension = null;
				string xmlBlobExtension = null;
				string warningMessages = null;
				string errorMessage = null;
				
				if (expResult.rReport.errorMessage != null) 
					errorMessage = SecurityElement.Escape(expResult.rReport.errorMessage);
				if (expResult.rReport.warningMessages != null)
					warningMessages = SecurityElement.Escape(expResult.rReport.warningMessages);
				if (expResult.rReport.xmlBlobExtension != null)
					xmlBlobExtension = SecurityElement.Escape(expResult.rReport.xmlBlobExtension);
				if (expResult.rReport.xmlResultExtension != null)
					xmlResultExtension = SecurityElement.Escape(expResult.rReport.xmlResultExtension);
					
				docFrag.InnerXml = 
				"<Result><ExperimentID >" + expResult.experimentID.ToString() 
				+ "</ExperimentID><StatusCode >" + expResult.rReport.statusCode 
				+ "</StatusCode><ExperimentResult>" + SecurityElement.Escape(String.Join(" ", expResult.rReport.experimentResults))
				+ "</ExperimentResult><XmlResultExtension >" + xmlResultExtension 
				+ "</XmlResultExtension ><XmlBlobExtension >" + xmlBlobExtension 
				+ "</XmlBlobExtension ><WarningMessages >" + warningMessages 
				+ "</WarningMessages><ErrorMessage >" + errorMessage 
				+ "</ErrorMessage><TimeStamp>" + System.DateTime.Now.ToString()
				+ "</TimeStamp></Result>";
				
				oldResultDoc.DocumentElement.AppendChild(docFrag);
				oldResultDoc.Save(this.expResultFile);
			}
		}

		/// <summary>
		/// This method start a new thread to execute an experiment.
		/// </summary>
		private void ExecuteExperiment(Experiment exp) {
			// recording experiment being executed
			((RunningExperiment) Application.Get("RunningExp")).exp = exp;

			// Execute thread
			Thread execution = new Thread(new ThreadStart(this.Execution));
			execution.Start();
		}

		/// <summary>
		/// This method accepts helper info for a new experiment.
		/// </summary>
		[WebMethod(Description = "Submits an experiment specification to the lab server for exection")]
		public SubmissionReport Submit(int experimentID, string experimentSpecification, 
			string userGroup, int priorityHint) {

			// validates exp spec
			ValidationReport validationReport = Validate(experimentSpecification, userGroup);

			double setupTimeEstimate = 0.0;
			WaitEstimate queueLengthEstimate = new WaitEstimate();
			
			// Condition: submitted experiment specification validation	
			if (validationReport.accepted) {
				
				// lab server queue for experiment execution
				Queue jobQueue = (Queue) Application["JobQueue"];

				// Encapsulate the experiment
				Experiment exp = new Experiment(experimentID, experimentSpecification);

				// Need lock on 'enqueue' operation, since any 
				// new submission from calling thread is a enqueue operation.
				lock(jobQueue) {
					// if any waiting experiment ahead, add new experiment into job queue
					if (jobQueue.Count >0)
						jobQueue.Enqueue(exp);
					else {
						// if the lab server is busy, add new experiment into job queue
						// else execute the experiment immediately
						if (((RunningExperiment) Application.Get("RunningExp")).inProgress)
							jobQueue.Enqueue(exp);
						else {
							// no any waiting job, no experiment process, do it immediately
							// flag the lab is busy
							((RunningExperiment) Application.Get("RunningExp")).inProgress = true;
							ExecuteExperiment(exp);
						}
					}
				}
			
				// Calculate estimate setup time
				setupTimeEstimate = 10.0;
				queueLengthEstimate = this.GetEffectiveQueueLength(userGroup, priorityHint);
				
                return new SubmissionReport(validationReport, experimentID, setupTimeEstimate, queueLengthEstimate);
			
			} else {
				return new SubmissionReport(validationReport, experimentID, setupTimeEstimate, queueLengthEstimate);
			}
		}

		/// <summary>
		/// This method returns the status of the experiment based on experiment id
		/// </summary>
		[WebMethod(Description = "checks on the status of a previously submitted experiment")]
		public LabExperimentStatus GetExperimentStatus(int experimentID) {

			// the status for this particular experiment
			int statusCode = -1;
			double executionTimeEstimate = 10;
			WaitEstimate remainingTimeEstimate = new WaitEstimate();
			double progress = -1.0;
			double percentComplete = -1.0;
			
			// lab server queue for experiment execution
			Queue jobQueue = (Queue) Application["JobQueue"];
			int index = 0;
			int indexFound = -1;

			// Need lock to ensure data being retrieved have the same integrity 
			// (i.e., from the same time point)
			lock(jobQueue) {
				
				// Go through each element in the job queue
				foreach (Experiment exp in jobQueue) {
					index++;

					// if found the experiment info
					if (exp.experimentID == experimentID) {
						// record the index of this designed experiment
						indexFound = index;
						break;
					}
				}
			}

			// experiment is found in the queue, with status 'waiting'
			if (indexFound > 0 ) {
				statusCode = 1;

				// count how long the submitted experiment time will wait
				remainingTimeEstimate = new WaitEstimate(
											// minus 1 because there will be only currently processing in execution
											// the other will be in waiting
											indexFound - 1, 
											//all lower priority experiment
											12.0 * (indexFound - 1));

				progress = 12.0;
			} else {
				// the running experiment
				Experiment runningExp = ((RunningExperiment) Application.Get("RunningExp")).exp;

				// if the experiment is running
				if (runningExp != null && runningExp.experimentID == experimentID) {
					// the status is 'running'
					statusCode = 2;
				} else {
					// the experiment has been done, or is not known
					
					// Need lock on the reading operation, only one read operation at a time.
					// Same as below.
					lock(Application.Get("ExpResult")) {
						XmlTextReader expResultTextReader = File.Exists(this.expResultFile) ?
							new XmlTextReader(this.expResultFile) : new XmlTextReader(new StringReader("<root/>"));
						expResultTextReader.XmlResolver = null;
						XmlDocument expResultDoc = new XmlDocument();
						try {
							expResultDoc.Load(expResultTextReader);
						} finally {
							expResultTextReader.Close();
						}

						// find the experiment result
						IEnumerator expResultNodesEnum = expResultDoc.DocumentElement.ChildNodes.GetEnumerator();
						XmlNode currentResultInfoNode = null;
						while (expResultNodesEnum.MoveNext()){
							XmlNode temp = (XmlNode) expResultNodesEnum.Current;
							if (temp.ChildNodes.Item(0).InnerText == experimentID.ToString()){
								currentResultInfoNode = temp;
								break;
							}
						}

						// Found experiment, convert
						if (currentResultInfoNode != null)
							statusCode = Int32.Parse(currentResultInfoNode.ChildNodes.Item(1).InnerText);
						else
							// Not found in result queue
							statusCode = 6;
					}
				}
			}
									
			// status report
			ExperimentStatus experimentStatus 
				= new ExperimentStatus (statusCode, remainingTimeEstimate, progress, percentComplete);
			
			// retuen the labExpStatus
			return new LabExperimentStatus(experimentStatus, executionTimeEstimate);
		}

		/// <summary>
		/// This method returns result info of the experiment based on experiment id
		/// </summary>
		[WebMethod(Description = "Retrieves the results from (or errors generated by) a previously submitted experiment")]
		public ResultReport RetrieveResult(int experimentID) {
			
			LabExperimentStatus labExperimentStatus = this.GetExperimentStatus(experimentID);
			ExperimentStatus experimentStatus = labExperimentStatus.statusReport;

			// if experiment is waiting
			if (experimentStatus.statusCode == 1) {
				return new ResultReport(1, null, null, null, null, null);
			}
			
			LabExperimentStatus aLabExpStatus = this.GetExperimentStatus(experimentID);
			ExperimentStatus aExpStatus = aLabExpStatus.statusReport;
			
			// if experiment is running
			if (aExpStatus.statusCode == 2) {
				return new ResultReport(2, null, null, null, null, null);
			}


			// if experiment is not in job queue
			// Lock the operation of reading ExpResult.xml file.
			lock(Application.Get("ExpResult")) {
				// get expResultHashtable from Application
				XmlTextReader expResultTextReader = File.Exists(this.expResultFile) ?
					new XmlTextReader(this.expResultFile) : new XmlTextReader(new StringReader("<root/>"));
				expResultTextReader.XmlResolver = null;
				XmlDocument expResultDoc = new XmlDocument();
				try {
					expResultDoc.Load(expResultTextReader);
				} finally {
					expResultTextReader.Close();
				}
				
				// loop thru each result report
				IEnumerator expResultNodesEnum = expResultDoc.DocumentElement.ChildNodes.GetEnumerator();

				XmlNode currentResultInfoNode = null;
				while (expResultNodesEnum.MoveNext()){
					XmlNode temp = (XmlNode) expResultNodesEnum.Current;
					if (temp.ChildNodes.Item(0).InnerText == experimentID.ToString()){
						currentResultInfoNode = temp;
						break;
					}
				}
			
				// if found result, convert it
				if (currentResultInfoNode != null) {
					string[] experimentresults = { currentResultInfoNode.ChildNodes.Item(2).InnerText };
					int statusCode = Int32.Parse(currentResultInfoNode.ChildNodes.Item(1).InnerText);
					string errorMessage = currentResultInfoNode.ChildNodes.Item(6).InnerText;
					string warningMessages = currentResultInfoNode.ChildNodes.Item(5).InnerText;
					string xmlBlobExtension = currentResultInfoNode.ChildNodes.Item(4).InnerText;
					string xmlResultExtension = currentResultInfoNode.ChildNodes.Item(3).InnerText;
					return new ResultReport(statusCode, errorMessage, warningMessages, 
						xmlBlobExtension, experimentresults, xmlResultExtension);
				} else {
					// not found the result
					return new ResultReport(6, "Results could not be found", "", "", new string[] { "" }, "");
				}
			}
		}

		/// <summary>
		/// This method removes an experiment from the queue in the WebService
		/// </summary>
		[WebMethod(Description = "Cancels a previously submitted experiment. If the experiment is already running, makes best efforts to abort execution, but there is no guarantee that the experiment will not run to completion")]
		public bool Cancel(int experimentID) {
			
			// get jobQueue
			Queue jobQueue = (Queue) Application.Get("JobQueue");
			Queue newjobQueue = Queue.Synchronized(new Queue());
			Experiment exp = null;

			// lock operation on job queue, i.e. only one can be removed at one time
			lock(jobQueue) {
				// loop thru each element in the job queue
				foreach (Experiment experiment in jobQueue)
					// if experiment is the one with the queried id
					if (experiment.experimentID != experimentID)
						// enqueue the rest experiment
						newjobQueue.Enqueue(new Experiment(experiment.experimentID, experiment.experimentSpecification));
					else 
						exp = experiment;

				// removal succeed
				if (exp != null) {
					// rewind the job queue to the new list, in place: Submit and Execution hold and lock this queue
					jobQueue.Clear();
					foreach (Experiment experiment in newjobQueue)
						jobQueue.Enqueue(experiment);
					return true;
				} else 
					// removal failed as experiment not found in the queue
					return false;
			}
		}
		#endregion
	}
}
