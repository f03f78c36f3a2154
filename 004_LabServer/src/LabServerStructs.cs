using System;

namespace LabServer{
    public class LabServerStructs
    {
        public LabServerStructs()
        {
        }
    }

    /*
     * Lab Status - Whether or not the lab is online and a status message.
     */
     public struct LabStatus 
     {
        /// <summary>
        /// False means the lab is offline; the message is kept either way to explain the state.
        /// </summary>
        public bool online;
        public String labStatusMessage;

        public LabStatus(bool online, String labStatusMessage)
        {
            this.online = online;
            this.labStatusMessage = labStatusMessage;
        }
    }


     /*
      * Wait Estimate - What is the current effective queue length and the current estimated wait time.
      */
     public struct WaitEstimate
     {
        public int effectiveQueueLength;
        /// <summary>
        /// Unit is not fixed here; callers must agree on it.
        /// </summary>
        public double estWait;

        public WaitEstimate(int effectiveQueueLength, double estWait) {
            this.effectiveQueueLength = effectiveQueueLength;
            this.estWait = estWait;
        }
    }

    /*
    * Has the status report for the experiment and its minimum time to live.
    */

    public struct LabExperimentStatus
    {
        public ExperimentStatus statusReport;
        /// <summary>
        /// Reported alongside the status so a client knows how long the experiment may still be
        /// kept.
        /// </summary>
        public double minTimeToLive;

        public LabExperimentStatus(ExperimentStatus statusReport, double minTimeToLive) {
            this.statusReport = statusReport;
            this.minTimeToLive = minTimeToLive;
        }
    }

    /// <summary>
    /// ExpResult and ResultReport must both be serializable for results to be stored or sent.
    /// </summary>
    [Serializable]
    public class ExpResult
    {
        public int experimentID;
        public ResultReport rReport;
    }
} 
