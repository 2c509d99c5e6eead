// Stand-in for PCM600's host: an in-memory plant structure (nodes with their data structure objects),
// the kernel with its navigator, user management and parameter data server, and the REF 54x
// connectivity package's IED object type. PCM600 itself is not here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;

namespace DRAVEVIO.PCM.Data
{
    public enum DataStructureType
    {
        Parameter
    }

    public class PropertySpec
    {
        public PropertySpec(string name, Type type)
        {
            Name = name;
        }

        public PropertySpec(string name, string typeName)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The data of a node: its type, its own properties and its named property tables.
    /// </summary>
    public class DataStructureObject
    {
        private const string OwnProperties = "";
        private readonly Dictionary<string, Dictionary<string, object>> tables = new Dictionary<string, Dictionary<string, object>>();

        public DataStructureObject(DataStructureObjectType type)
        {
            DataStructureObjectType = type;
            CreatePropertyTable(OwnProperties);
        }

        public DataStructureObjectType DataStructureObjectType { get; private set; }

        public bool HasPropertyTable(string table)
        {
            return tables.ContainsKey(table);
        }

        public void CreatePropertyTable(string table)
        {
            tables[table] = new Dictionary<string, object>();
        }

        public void CreatePropertySpec(PropertySpec spec, string table)
        {
            tables[table][spec.Name] = null;
        }

        public bool HasProperty(string name)
        {
            return HasProperty(name, OwnProperties);
        }

        public bool HasProperty(string name, string table)
        {
            return HasPropertyTable(table) && tables[table].ContainsKey(name);
        }

        public object GetPropertyValue(string name)
        {
            return GetPropertyValue(name, OwnProperties);
        }

        public object GetPropertyValue(string name, string table)
        {
            return tables[table][name];
        }

        public void SetPropertyValue(string name, object value)
        {
            SetPropertyValue(name, OwnProperties, value);
        }

        public void SetPropertyValue(string name, string table, object value)
        {
            tables[table][name] = value;
        }
    }
}

namespace DRAVEVIO.PCM.PCMInterfaces
{
    /// <summary>
    /// A node of the plant structure.
    /// </summary>
    public class NavigatorStructureObject : IPCMNavigatorStructureObject
    {
        private readonly NavigatorStructureObject parent;

        public NavigatorStructureObject(Kernel kernel, NavigatorStructureObject parent, string caption, DataStructureObjectType type, object pcmObjectType)
        {
            this.parent = parent;
            Kernel = kernel;
            Caption = caption;
            PCMObjectType = pcmObjectType;
            Guid = Guid.NewGuid();
            Dso = new DataStructureObject(type);
            Children = new List<NavigatorStructureObject>();
            if (parent != null) parent.Children.Add(this);
            kernel.Navigator.Add(this);
        }

        public string Caption { get; private set; }
        public Guid Guid { get; private set; }
        public DataStructureObject Dso { get; private set; }
        public IPCMKernel Kernel { get; private set; }
        public object PCMObjectType { get; private set; }
        public List<NavigatorStructureObject> Children { get; private set; }

        /// <summary>
        /// The IED that this node's communication settings reach; null when it is offline.
        /// </summary>
        public SimulatedIed Device { get; set; }

        public IPCMNavigatorStructureObject GetParent()
        {
            return parent;
        }
    }

    /// <summary>
    /// Finds the nodes of the plant by their Guid; every structure of this stand-in holds the same nodes.
    /// </summary>
    public class Navigator
    {
        private readonly Dictionary<Guid, NavigatorStructureObject> nodes = new Dictionary<Guid, NavigatorStructureObject>();

        internal void Add(NavigatorStructureObject node)
        {
            nodes[node.Guid] = node;
        }

        public Navigator GetStructure(DataStructureType type)
        {
            return this;
        }

        public IPCMNavigatorStructureObject GetObject(Guid guid)
        {
            NavigatorStructureObject node;
            nodes.TryGetValue(guid, out node);
            return node;
        }
    }

    public class UserManagement : IPCMUserManagement
    {
        public string GetUserName()
        {
            return Environment.UserName;
        }
    }

    public class Kernel : IPCMKernel
    {
        public Kernel()
        {
            Navigator = new Navigator();
            ParameterDataServer = new ParameterDataServer();
            UserManagement = new UserManagement();
        }

        public Navigator Navigator { get; private set; }
        public ParameterDataServer ParameterDataServer { get; private set; }
        public UserManagement UserManagement { get; private set; }

        public IPCMTool GetServiceTool(string name)
        {
            return name == "ParameterDataServer" ? ParameterDataServer : null;
        }

        public object GetToolDescriptorInstance(string name)
        {
            return name == "UMS" ? UserManagement : null;
        }
    }
}

namespace DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer
{
    /// <summary>
    /// The project's parameter values, per node and parameter name.
    /// </summary>
    public class ParameterDataServer : IParameterDataServer
    {
        private readonly Dictionary<IPCMNavigatorStructureObject, Dictionary<string, Parameter>> parameters = new Dictionary<IPCMNavigatorStructureObject, Dictionary<string, Parameter>>();

        public void Define(IPCMNavigatorStructureObject nso, string name, object value, params ListElement[] valueChoice)
        {
            if (!parameters.ContainsKey(nso)) parameters[nso] = new Dictionary<string, Parameter>();
            parameters[nso][name] = new Parameter(value, new TypeData(valueChoice));
        }

        public IParameter GetParameter(IPCMNavigatorStructureObject nso, string name)
        {
            Dictionary<string, Parameter> ofNode;
            Parameter parameter = null;
            if (name != null && parameters.TryGetValue(nso, out ofNode)) ofNode.TryGetValue(name, out parameter);
            return parameter;
        }

        public IEditedParameter GetEditedParameter(IPCMNavigatorStructureObject nso, string name)
        {
            Parameter parameter = (Parameter)GetParameter(nso, name);
            return parameter == null ? null : new EditedParameter(parameter);
        }

        private class Parameter : IParameter
        {
            public Parameter(object value, TypeData typeData)
            {
                Value = value;
                TypeData = typeData;
            }

            public object Value { get; set; }
            public TypeData TypeData { get; private set; }

            public object GetValue()
            {
                return Value;
            }
        }

        /// <summary>
        /// An edit of a saved parameter: the saved value changes only on Save.
        /// </summary>
        private class EditedParameter : IEditedParameter
        {
            private readonly Parameter saved;
            private object value;

            public EditedParameter(Parameter saved)
            {
                this.saved = saved;
                value = saved.Value;
            }

            public TypeData TypeData
            {
                get { return saved.TypeData; }
            }

            public object GetValue()
            {
                return value;
            }

            public void SetValue(object value)
            {
                this.value = value;
            }

            public void Save()
            {
                saved.Value = value;
            }
        }
    }
}

namespace DRAVEVIO.PCM.ConnectivityPackage
{
    /// <summary>
    /// The object type of a REF 54x IED node; its parameter descriptions lie in Parameters/ beside this assembly.
    /// </summary>
    public class ConnectivityPackageObjectType
    {
        /// <summary>
        /// Gives the setting group selection parameter of each function of the IED, with the function node's Guid.
        /// </summary>
        public Hashtable GetActiveSettingGroupParameters(DRAVEVIO.PCM.PCMInterfaces.IPCMNavigatorStructureObject iedNso)
        {
            Hashtable parameters = new Hashtable();
            string folder = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Parameters");
            foreach (DRAVEVIO.PCM.PCMInterfaces.NavigatorStructureObject function in ((DRAVEVIO.PCM.PCMInterfaces.NavigatorStructureObject)iedNso).Children)
            {
                if (!function.Dso.HasProperty("FunctionID") || !function.Dso.HasProperty("FunctionRevision")) continue;
                string file = Path.Combine(folder, function.Dso.GetPropertyValue("FunctionID") + "_" + function.Dso.GetPropertyValue("FunctionRevision") + ".xml");
                if (!File.Exists(file)) continue;
                XmlDocument description = new XmlDocument();
                description.Load(file);
                XmlNode link = description.SelectSingleNode("//*[local-name()='Menu'][@name='Group selection']/@link");
                if (link != null) parameters[link.Value] = function.Guid;
            }
            return parameters;
        }
    }
}
