/*
 * Holds an experiment's numeric ID with its specification text, and pairs such an experiment with
 * a flag for whether it is in progress.
 */
using System;

namespace LabServer{
    public class ExperimentStructs
    {
        public ExperimentStructs()
        {
        }
    }

    [Serializable]
    public class Experiment{
        public int experimentID;
        public String experimentSpecification;
        public Experiment(int experimentID, String experimentSpecification){
            this.experimentID = experimentID;
            this.experimentSpecification = experimentSpecification;
        }
    }
    /// <summary>
    /// Unlike Experiment, this wrapper has no Serializable attribute, and exp refers to the
    /// experiment passed in rather than a copy.
    /// </summary>
    public class RunningExperiment{
        public Experiment exp;
        public bool inProgress;
        public RunningExperiment(Experiment exp, bool inProgress)
        {
            this.exp = exp;
            this.inProgress = inProgress;
        }
    }

}
