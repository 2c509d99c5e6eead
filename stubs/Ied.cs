// Stand-in for the IED on the SPA bus and PCM600's communication wrapper that reaches it.
// No device is here: a simulated IED answers from the values it was given or told to store.
using System.Collections.Generic;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;

namespace DRAVEVIO.PCM.Communication
{
    /// <summary>
    /// A simulated REF 54x IED: its type name (parameter F), its parameter values and its SPA password.
    /// </summary>
    public class SimulatedIed
    {
        public const string PasswordOpenParameter = "000V160";
        public const string PasswordCloseParameter = "000V161";
        private readonly string password;

        public SimulatedIed(string typeName, string password)
        {
            this.password = password;
            Values = new Dictionary<string, string>();
            Values["F"] = typeName;
        }

        public Dictionary<string, string> Values { get; private set; }
        public bool PasswordOpen { get; private set; }
        public bool SessionOpen { get; internal set; }

        /// <summary>
        /// Gives null when the IED does not answer: it does not hold the parameter.
        /// </summary>
        internal bool? Read(PCMParameterDescription parameter)
        {
            string value;
            if (!Values.TryGetValue(parameter.Name, out value)) return null;
            parameter.Value = value;
            return true;
        }

        /// <summary>
        /// Gives null when the IED does not answer, false when it refuses the write.
        /// </summary>
        internal bool? Write(PCMParameterDescription parameter)
        {
            string value = parameter.Value == null ? "" : parameter.Value.ToString();
            if (parameter.Name == PasswordOpenParameter || parameter.Name == PasswordCloseParameter)
            {
                int given, own;
                if (!int.TryParse(value, out given) || !int.TryParse(password, out own) || given != own) return false;
                PasswordOpen = parameter.Name == PasswordOpenParameter;
                return true;
            }
            if (!Values.ContainsKey(parameter.Name)) return null;
            Values[parameter.Name] = value;
            return true;
        }
    }

    /// <summary>
    /// Runs parameter jobs on the IED of a session, parameter by parameter. A parameter that is not
    /// answered holds the job until it is retried, skipped or stopped.
    /// </summary>
    public class PCMCommunicationWrapper
    {
        private SimulatedIed ied;
        private PCMParameterDescription[] job;
        private bool write;
        private int next;
        private bool skipped;

        public PCMParameterJobReadyEvent PCMParameterJobReadyEventHandler { get; set; }
        public PCMParameterJobStatusEvent PCMParameterJobStatusEventHandler { get; set; }
        public int RetryCount { get; set; }
        public int RetryDelay { get; set; }

        public void BeginSession(IPCMNavigatorStructureObject nso, string address, string toolName, string user)
        {
            NavigatorStructureObject node = nso as NavigatorStructureObject;
            ied = node == null ? null : node.Device;
            if (ied != null) ied.SessionOpen = true;
        }

        public void EndSession()
        {
            if (ied != null) ied.SessionOpen = false;
            ied = null;
            job = null;
        }

        public void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
        {
            Start(description, false);
        }

        public void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
        {
            Start(description, true);
        }

        public void RetryParameterJob()
        {
            if (job != null) Run();
        }

        public void SkipParameterJob()
        {
            if (job == null) return;
            skipped = true;
            next++;
            Run();
        }

        public void StopParameterJob()
        {
            if (job != null) Finish(ParameterJobStatus.Stopped);
        }

        private void Start(PCMParameterDescription[] description, bool write)
        {
            job = description;
            this.write = write;
            next = 0;
            skipped = false;
            Run();
        }

        private void Run()
        {
            while (next < job.Length)
            {
                bool? answer = null;
                if (ied != null) answer = write ? ied.Write(job[next]) : ied.Read(job[next]);
                if (answer == null)
                {
                    PCMParameterJobStatusEventHandler(ParameterJobStatus.TimeOutError, job, next + 1, job.Length);
                    return;
                }
                if (answer == false)
                {
                    Finish(ParameterJobStatus.WriteError);
                    return;
                }
                next++;
                PCMParameterJobStatusEventHandler(ParameterJobStatus.OK, job, next, job.Length);
            }
            Finish(skipped ? ParameterJobStatus.SkippedError : ParameterJobStatus.OK);
        }

        private void Finish(ParameterJobStatus status)
        {
            PCMParameterDescription[] description = job;
            job = null;
            PCMParameterJobReadyEventHandler(status, description);
        }
    }
}
