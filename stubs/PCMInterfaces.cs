// Stand-in for PCM600: the interfaces, verbs, job types, enums, messages and exceptions of PCM600's SDK
// that the parameter dispatcher uses. PCM600 itself is not here.
using System;
using System.Collections.Generic;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;

namespace DRAVEVIO.PCM.PCMInterfaces
{
    public interface IPCMNavigatorStructureObject
    {
        string Caption { get; }
        DataStructureObject Dso { get; }
        IPCMKernel Kernel { get; }
        object PCMObjectType { get; }
        IPCMNavigatorStructureObject GetParent();
    }

    public interface IPCMKernel
    {
        Navigator Navigator { get; }
        IPCMTool GetServiceTool(string name);
        object GetToolDescriptorInstance(string name);
    }

    public interface IPCMTool
    {
    }

    public interface IPCMUserManagement
    {
        string GetUserName();
    }

    public delegate void PCMVerbEventHandler(object sender, PCMVerbEventArgs e);

    public class PCMVerbEventArgs : EventArgs
    {
        public PCMVerbEventArgs(IPCMNavigatorStructureObject nso)
        {
            Nso = nso;
        }

        public IPCMNavigatorStructureObject Nso { get; private set; }
    }

    public class PCMVerbCollection : List<PCMVerb>
    {
    }

    /// <summary>
    /// A menu entry that a tool offers for a node of the plant structure.
    /// </summary>
    public class PCMVerb
    {
        public PCMVerb(string text)
        {
            Text = text;
            PCMVerbs = new PCMVerbCollection();
        }

        public string Text { get; private set; }
        public bool Checked { get; set; }
        public PCMVerbCollection PCMVerbs { get; private set; }
        public event PCMVerbEventHandler Click;

        /// <summary>
        /// What PCM600 does when the user picks this entry in the menu of a node.
        /// </summary>
        public void PerformClick(IPCMNavigatorStructureObject nso)
        {
            if (Click != null) Click(this, new PCMVerbEventArgs(nso));
        }
    }
}

namespace DRAVEVIO.PCM.PCMInterfaces.Tools.PST
{
    public delegate void ParameterJobReadyEventHandler(ParameterJobStatus status, PCMParameterDescription[] description);
    public delegate void ParameterJobStatusEventHandler(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount);
    public delegate void SettingGroupSelectionEventHandler();

    /// <summary>
    /// What the parameter setting tool asks of a parameter dispatcher.
    /// </summary>
    public interface IPCMParameterDispatcher : IDisposable
    {
        void BeginSession(IPCMNavigatorStructureObject nso);
        void EndSession();
        void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl);
        void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl);
        void StopParameterJob();
        void SkipParameterJob();
        void RetryParameterJob();
        PCMVerbCollection GetVerbs(IPCMNavigatorStructureObject nso);
        void Exit();
        event ParameterJobReadyEventHandler ParameterJobReadyEvent;
        event ParameterJobStatusEventHandler ParameterJobStatusEvent;
    }

    /// <summary>
    /// The setting group part of a parameter dispatcher.
    /// </summary>
    public interface IPCMParameterDispatcher_v11 : IPCMParameterDispatcher
    {
        int GetActiveSettingGroup(IPCMNavigatorStructureObject nso);
        bool HasSettingGroups(IPCMNavigatorStructureObject nso);
        int SettingGroupsInUse();
        event SettingGroupSelectionEventHandler SettingGroupChanged;
    }
}

namespace DRAVEVIO.PCM.PCMInterfaces.Communication
{
    public enum ParameterJobStatus
    {
        OK,
        TimeOutError,
        SkippedError,
        WriteError,
        Stopped
    }

    public enum ParameterJobControl
    {
        Continue
    }

    public delegate void PCMParameterJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description);
    public delegate void PCMParameterJobStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount);

    /// <summary>
    /// One IED parameter of a job: its name and the value read or to write.
    /// </summary>
    public class PCMParameterDescription
    {
        public PCMParameterDescription(string name)
        {
            Name = name;
        }

        public PCMParameterDescription(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; set; }
    }
}

namespace DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer
{
    public interface IParameterDataServer : IPCMTool
    {
        IParameter GetParameter(IPCMNavigatorStructureObject nso, string name);
        IEditedParameter GetEditedParameter(IPCMNavigatorStructureObject nso, string name);
    }

    public interface IParameter
    {
        TypeData TypeData { get; }
        object GetValue();
    }

    public interface IEditedParameter : IParameter
    {
        void SetValue(object value);
        void Save();
    }

    public class ListElement
    {
        public ListElement(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public int Value { get; private set; }
    }

    public class TypeData
    {
        public TypeData(ListElement[] valueChoice)
        {
            ValueChoice = valueChoice;
        }

        public ListElement[] ValueChoice { get; private set; }
    }
}

namespace DRAVEVIO.PCM.Data.EnumTypes
{
    public enum DataStructureObjectType
    {
        SubstationAutomationProject,
        VoltageLevel,
        IED,
        IEDAuxUnit,
        Function
    }

    public enum Connection
    {
        VoiceLine
    }
}

namespace DRAVEVIO.PCM.Utility.Logging
{
    public enum Category
    {
        Exception,
        Error,
        Warning,
        Information,
        Debug
    }

    /// <summary>
    /// A message to PCM600's output window; this stand-in writes it to the console.
    /// </summary>
    public class PCMToolMessage
    {
        public PCMToolMessage(string text, Category category) : this(text, category, "", "")
        {
        }

        public PCMToolMessage(string text, Category category, string source, string caption)
        {
            Console.WriteLine(category + ": " + text + (string.IsNullOrEmpty(caption) ? "" : " (" + caption + ")"));
        }
    }
}

namespace DRAVEVIO.PCM.Utility.Exceptions
{
    public class PCMToolException : Exception
    {
        public PCMToolException(string message) : base(message)
        {
        }

        public PCMToolException(string message, DRAVEVIO.PCM.Utility.Logging.Category category) : base(message)
        {
        }
    }

    public class BeginSessionCancelledException : Exception
    {
    }
}
