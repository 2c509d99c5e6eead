/*
 * Tests the setting group menu that the dispatcher offers for the function node. Each test finds
 * the submenu entry whose text starts with the group name and clicks it. Dialogs answers the
 * questions in the order given, and the test then checks the IED value, the value saved in the
 * project and the SettingGroupChanged count. As in the job tests, group 2 corresponds to the
 * selection value "1".
 */
using DRAVEVIO.PCM.PCMInterfaces;
using ParameterDispatcherExample;
using Xunit;

namespace ParameterDispatcher.Tests
{
    public class SelectSettingGroupTests
    {
        private readonly Plant plant = new Plant("REF 541", "1");
        private readonly ParameterDispatcher dispatcher = new ParameterDispatcher();
        private int settingGroupChanged;

        public SelectSettingGroupTests()
        {
            dispatcher.SettingGroupChanged += () => settingGroupChanged++;
        }

        [Fact]
        public void ClickingAGroup_WritesItToTheIED_AndSavesIt()
        {
            Click("Group 2", Dialogs.Press("Yes"), Dialogs.Press("OK"));
            Assert.Equal("1", plant.Ied.Device.Values[Plant.SelectionParameter]);
            Assert.Equal("1", Saved());
            Assert.Equal(1, settingGroupChanged);
            Assert.False(plant.Ied.Device.PasswordOpen);
            Assert.False(plant.Ied.Device.SessionOpen);
        }

        [Fact]
        public void ClickingTheGroupInTheIED_SavesIt_AndEndsTheSession()
        {
            plant.Ied.Device.Values[Plant.SelectionParameter] = "1";
            Click("Group 2", Dialogs.Press("Yes"), Dialogs.Press("OK"));
            Assert.Equal("1", Saved());
            Assert.Equal(1, settingGroupChanged);
            Assert.False(plant.Ied.Device.PasswordOpen);
        }

        [Fact]
        public void ClickingAGroup_IEDOffline_SavesItAfterAsking()
        {
            // With Device null, the stub wrapper finds no IED, so every parameter goes unanswered.
            // This test expects one more question, answered Yes, before the group is saved.
            plant.Ied.Device = null;
            Click("Group 2", Dialogs.Press("Yes"), Dialogs.Press("Yes"), Dialogs.Press("OK"));
            Assert.Equal("1", Saved());
            Assert.Equal(1, settingGroupChanged);
        }

        [Fact]
        public void AnsweringNo_ChangesNothing()
        {
            Click("Group 2", Dialogs.Press("No"));
            // The test takes "0" as the value that both the IED and the project hold before the
            // click.
            Assert.Equal("0", plant.Ied.Device.Values[Plant.SelectionParameter]);
            Assert.Equal("0", Saved());
            Assert.Equal(0, settingGroupChanged);
        }

        private void Click(string group, params System.Action<System.Windows.Forms.Form>[] answers)
        {
            // The group entries are looked for in the submenu of the first verb. Find gives null
            // when no entry matches, and PerformClick then throws a NullReferenceException.
            PCMVerb verb = dispatcher.GetVerbs(plant.Function)[0].PCMVerbs.Find(v => v.Text.StartsWith(group));
            using (Dialogs dialogs = new Dialogs(answers))
            {
                verb.PerformClick(plant.Function);
                Assert.Equal(0, dialogs.Unanswered);
            }
        }

        /// <summary>
        /// This reads the stored parameter, not an edit of it. In the stub server an edit changes
        /// the stored value only when Save is called, so this shows whether the dispatcher saved
        /// the group.
        /// </summary>
        private object Saved()
        {
            return plant.Kernel.ParameterDataServer.GetParameter(plant.Function, Plant.SelectionParameter).GetValue();
        }
    }
}
