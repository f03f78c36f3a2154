using System;
using System.Globalization;

namespace LabServer{
    /// <summary>
    /// The equipment of the Time of Day Lab: reads the time of day from the clock of the host that serves it.
    /// Served over remoting as a well-known singleton by TimeOfDay and ServerMonitor.
    /// </summary>
    public class LabEquipmentInterface : MarshalByRefObject
    {
        public bool Ping()
        {
            return true;
        }

        public bool OnLine
        {
            get { return true; }
        }

        public String LabStatusMessage
        {
            get { return "Time of Day Lab is online, time server: " + TimeServer; }
        }

        /// <summary>
        /// The machine whose clock the lab reads.
        /// </summary>
        public String TimeServer
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// Reads the time of day in the format that the experiment specification names: "12-hour" or "24-hour".
        /// Status 3 when completed, 4 for any other specification.
        /// </summary>
        public ExpResult LabRun(Experiment exp)
        {
            ExpResult result = new ExpResult();
            result.experimentID = exp.experimentID;
            String format = null;
            if (exp.experimentSpecification == "12-hour")
                format = "h:mm:ss tt";
            else if (exp.experimentSpecification == "24-hour")
                format = "HH:mm:ss";
            if (format == null)
                result.rReport = new ResultReport(4, "Unknown experiment specification: " + exp.experimentSpecification, null, null, new String[0], null);
            else
                result.rReport = new ResultReport(3, null, null, null, new String[] { DateTime.Now.ToString(format, CultureInfo.InvariantCulture) }, null);
            return result;
        }
    }
}
