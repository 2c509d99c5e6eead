/*
 * Tests how a parameter dispatcher reports setting groups for a function of a sample plant, and
 * how an XML parser maps parameter names to setting-group links. Each test stores a selection
 * value through the Save helper first, then queries the dispatcher, so the results depend on what
 * was saved. In one case an IED-side property also overrides the saved value.
 */
using System.Linq;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;
using ParameterDispatcherExample;
using Xunit;

namespace ParameterDispatcher.Tests
{
    public class SettingGroupMenuTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets a fresh plant and
        /// dispatcher and no saved value carries over.
        /// </summary>
        private readonly Plant plant = new Plant("REF 541", "1");
        private readonly ParameterDispatcher dispatcher = new ParameterDispatcher();

        [Fact]
        public void HasSettingGroups_TrueWithDataFile_FalseWithoutFunctionID()
        {
            // Built with a null last argument; the dispatcher reports no setting groups for it and
            // returns no menu at all.
            NavigatorStructureObject other = new NavigatorStructureObject(plant.Kernel, plant.Ied, "Other", DataStructureObjectType.Function, null);
            Assert.True(dispatcher.HasSettingGroups(plant.Function));
            Assert.False(dispatcher.HasSettingGroups(other));
            Assert.Null(dispatcher.GetVerbs(other));
        }

        [Theory]
        [InlineData("0", "Group 1  [Active]|Group 2|GROUP input")]
        [InlineData("2", "Group 1|Group 2|GROUP input  [On]")]
        public void GetVerbs_MarksTheSavedGroup(string saved, string expected)
        {
            // The saved value picks the marked entry: "0" marks the first group as active, and "2"
            // marks the third entry as on.
            Save(saved);
            PCMVerbCollection menu = dispatcher.GetVerbs(plant.Function);
            Assert.Equal("Select setting group", menu.Single().Text);
            Assert.Equal(expected, string.Join("|", menu[0].PCMVerbs.Select(verb => verb.Text)));
        }

        [Theory]
        [InlineData("1", "0", 2)]
        [InlineData("2", "0", -1)]
        [InlineData(null, "1", 2)]
        [InlineData(null, "3", -1)]
        public void GetActiveSettingGroup_FromIEDSelectedSGElseSavedValue(string iedSelectedSG, string saved, int expected)
        {
            Save(saved);
            if (iedSelectedSG != null)
            {
                plant.Function.Dso.CreatePropertyTable("PD_IEDValue");
                plant.Function.Dso.SetPropertyValue("IEDSelectedSG", "PD_IEDValue", iedSelectedSG);
            }
            // An IEDSelectedSG value decides the result even though the saved value is "0". For
            // example, "1" gives 2, while "2", like a saved "3", gives -1.
            Assert.Equal(expected, dispatcher.GetActiveSettingGroup(plant.Function));
        }

        [Fact]
        public void ParameterXMLParser_GivesBothLinks_EmptyForMissingFile()
        {
            ParameterXMLParser parser = new ParameterXMLParser();
            parser.SetXMLPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plant).Assembly.Location), "Parameters"));
            Assert.Equal("041V4", parser.GetSettingGroupParameter("NOC3Low_1"));
            Assert.Equal("041V3", parser.GetActiveSettingGroupParameter("NOC3Low_1"));
            // A name without a matching file gives an empty string.
            Assert.Equal("", parser.GetSettingGroupParameter("NOC3Low_9"));
        }

        private void Save(string value)
        {
            IEditedParameter parameter = plant.Kernel.ParameterDataServer.GetEditedParameter(plant.Function, Plant.SelectionParameter);
            parameter.SetValue(value);
            parameter.Save();
        }
    }
}
