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

    /*
     * Validation Report - Whether the experiment specification is accepted, its errors, an explanation and the setup time estimate.
     */
    public struct ValidationReport
    {
        public bool accepted;
        public String[] validationErrors;
        public String validationExplanation;
        public double setupTimeEstimate;

        public ValidationReport(bool accepted, String[] validationErrors, String validationExplanation, double setupTimeEstimate)
        {
            this.accepted = accepted;
            this.validationErrors = validationErrors;
            this.validationExplanation = validationExplanation;
            this.setupTimeEstimate = setupTimeEstimate;
        }
    }

    /*
     * Submission Report - The validation report, the experiment ID, the setup time estimate and the wait estimate of a submission.
     */
    public struct SubmissionReport
    {
        public ValidationReport validationReport;
        public int experimentID;
        public double setupTimeEstimate;
        public WaitEstimate queueLengthEstimate;

        public SubmissionReport(ValidationReport validationReport, int experimentID, double setupTimeEstimate, WaitEstimate queueLengthEstimate)
        {
            this.validationReport = validationReport;
            this.experimentID = experimentID;
            this.setupTimeEstimate = setupTimeEstimate;
            this.queueLengthEstimate = queueLengthEstimate;
        }
    }

    /*
     * Experiment Status - The status code of an experiment (1 waiting, 2 running, 3 completed, 4 failed, 6 unknown), its wait estimate and progress.
     */
    public struct ExperimentStatus
    {
        public int statusCode;
        public WaitEstimate remainingTimeEstimate;
        public double progress;
        public double percentComplete;

        public ExperimentStatus(int statusCode, WaitEstimate remainingTimeEstimate, double progress, double percentComplete)
        {
            this.statusCode = statusCode;
            this.remainingTimeEstimate = remainingTimeEstimate;
            this.progress = progress;
            this.percentComplete = percentComplete;
        }
    }

    /*
     * Result Report - The status code, messages, extensions and results of an experiment.
     */
    [Serializable]
    public struct ResultReport
    {
        public int statusCode;
        public String errorMessage;
        public String warningMessages;
        public String xmlBlobExtension;
        public String[] experimentResults;
        public String xmlResultExtension;

        public ResultReport(int statusCode, String errorMessage, String warningMessages, String xmlBlobExtension, String[] experimentResults, String xmlResultExtension)
        {
            this.statusCode = statusCode;
            this.errorMessage = errorMessage;
            this.warningMessages = warningMessages;
            this.xmlBlobExtension = xmlBlobExtension;
            this.experimentResults = experimentResults;
            this.xmlResultExtension = xmlResultExtension;
        }
    }
} 
