/*
 * Builds a small navigator tree with a simulated IED and drives a parameter dispatcher from the
 * command line against its function node. It prints the setting-group state and menu, clicks the
 * menu entry chosen by the third argument, and shows the result both through the dispatcher and in
 * the value the simulated device stores. It then opens a session on the IED node, starts a read
 * job for any further arguments, skips until the ready event arrives, and ends the session before
 * Exit and Dispose. The exit code is 2 for too few arguments, 1 for any exception and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.ConnectivityPackage;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;

namespace ParameterDispatcherExample
{
    /// <summary>
    /// A plant in the PCM600 stand-in: project, voltage level, a REF 541 IED node with a simulated IED
    /// attached, and its NOC3Low function whose setting group selection parameter is 041V4.
    /// </summary>
    public class Plant
    {
        public const string SelectionParameter = "041V4";

        /// <summary>
        /// Nodes are created top-down, each given its parent. The device's selection value starts
        /// at "0", the same default passed to Define, so both sides agree before anything is
        /// clicked. Define maps the three list texts to 0, 1 and 2.
        /// </summary>
        public Plant(string iedTypeName, string iedPassword)
        {
            Kernel = new Kernel();
            NavigatorStructureObject project = new NavigatorStructureObject(Kernel, null, "Project", DataStructureObjectType.SubstationAutomationProject, null);
            NavigatorStructureObject voltageLevel = new NavigatorStructureObject(Kernel, project, "Voltage level", DataStructureObjectType.VoltageLevel, null);
            Ied = new NavigatorStructureObject(Kernel, voltageLevel, "REF541 feeder", DataStructureObjectType.IED, new ConnectivityPackageObjectType());
            Ied.Dso.SetPropertyValue("IEDType", "REF541");
            Ied.Device = new SimulatedIed(iedTypeName, iedPassword);
            Ied.Device.Values[SelectionParameter] = "0";
            Function = new NavigatorStructureObject(Kernel, Ied, "NOC3Low", DataStructureObjectType.Function, null);
            Function.Dso.SetPropertyValue("FunctionID", "NOC3Low");
            Function.Dso.SetPropertyValue("FunctionRevision", "1");
            Kernel.ParameterDataServer.Define(Function, SelectionParameter, "0",
                new ListElement("Group 1", 0), new ListElement("Group 2", 1), new ListElement("GROUP input", 2));
        }

        public Kernel Kernel { get; private set; }
        public NavigatorStructureObject Ied { get; private set; }
        public NavigatorStructureObject Function { get; private set; }
    }

    /// <summary>
    /// Does PCM600's part: loads the parameter dispatcher for the plant and runs its jobs.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: ParameterDispatcherExample <IED type name> <IED password> <setting group to select> [<parameter to read>...]");
                return 2;
            }
            Plant plant = new Plant(args[0], args[1]);
            ParameterDispatcher.ParameterDispatcher dispatcher = new ParameterDispatcher.ParameterDispatcher();
            dispatcher.SettingGroupChanged += () => Console.WriteLine("SettingGroupChanged");
            // This flag is set only by the ready handler and polled by the skip loop after the
            // read job starts.
            bool jobReady = false;
            dispatcher.ParameterJobReadyEvent += (status, description) =>
            {
                jobReady = true;
                Console.WriteLine("Job ready: " + status);
                foreach (PCMParameterDescription parameter in description) Console.WriteLine("  " + parameter.Name + " = " + parameter.Value);
            };
            dispatcher.ParameterJobStatusEvent += (status, description, count, totalCount) =>
                Console.WriteLine("Job status: " + status + " " + count + "/" + totalCount);
            try
            {
                Console.WriteLine("HasSettingGroups: " + dispatcher.HasSettingGroups(plant.Function));
                Console.WriteLine("Active setting group: " + dispatcher.GetActiveSettingGroup(plant.Function));
                PCMVerb menu = PrintMenu(dispatcher, plant.Function);
                // Find takes the first entry whose text starts with the argument, so an argument
                // such as "Group" picks whichever of the group entries is listed first.
                PCMVerb choice = menu.PCMVerbs.Find(verb => verb.Text.StartsWith(args[2]));
                if (choice == null) throw new ArgumentException("No menu entry " + args[2]);
                Console.WriteLine("Clicking: " + choice.Text);
                choice.PerformClick(plant.Function);
                Console.WriteLine("Active setting group: " + dispatcher.GetActiveSettingGroup(plant.Function));
                // This reads the device's own store, showing whether the click reached the
                // simulated IED and not just the dispatcher's view.
                Console.WriteLine("IED holds " + Plant.SelectionParameter + " = " + plant.Ied.Device.Values[Plant.SelectionParameter]);
                // The menu is printed again so its state after the click can be compared with the
                // first listing.
                PrintMenu(dispatcher, plant.Function);

                // The session is opened on the IED node, not the function. The password state is
                // printed around the session to show its effect on the device.
                dispatcher.BeginSession(plant.Ied);
                Console.WriteLine("Session open, IED password open: " + plant.Ied.Device.PasswordOpen);
                List<PCMParameterDescription> read = new List<PCMParameterDescription>();
                // Arguments from index 3 on become read requests. With none given, an empty array
                // is passed.
                for (int i = 3; i < args.Length; i++) read.Add(new PCMParameterDescription(args[i]));
                // The loop after this call runs on this thread and stops only once the ready
                // handler has set jobReady.
                dispatcher.StartParameterReadJob(read.ToArray(), ParameterJobControl.Continue);
                while (!jobReady) dispatcher.SkipParameterJob();
                dispatcher.EndSession();
                Console.WriteLine("Session ended, IED password open: " + plant.Ied.Device.PasswordOpen);
                dispatcher.Exit();
                dispatcher.Dispose();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }

        private static PCMVerb PrintMenu(ParameterDispatcher.ParameterDispatcher dispatcher, IPCMNavigatorStructureObject nso)
        {
            // Only the first verb returned is used, and its child verbs form the menu. An empty
            // result throws here and is caught in Main, which returns 1.
            PCMVerb menu = dispatcher.GetVerbs(nso)[0];
            Console.WriteLine(menu.Text + ":");
            foreach (PCMVerb verb in menu.PCMVerbs) Console.WriteLine("  " + verb.Text);
            return menu;
        }
    }
}
