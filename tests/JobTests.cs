/*
 * Tests parameter read and write jobs that run through the dispatcher against the simulated IED.
 * xUnit builds a new JobTests for each test, so each test gets its own plant and dispatcher. The
 * constructor records every status event, the last ready event and its descriptions, and counts
 * setting group changes, then begins a session on the IED node. Each assertion comes straight
 * after a start or control call. This relies on the job finishing, or pausing on an unanswered
 * parameter, before that call returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using ParameterDispatcherExample;
using Xunit;

namespace ParameterDispatcher.Tests
{
    public class JobTests
    {
        private readonly Plant plant = new Plant("REF 541", "1");
        private readonly ParameterDispatcher dispatcher = new ParameterDispatcher();
        private readonly List<ParameterJobStatus> statuses = new List<ParameterJobStatus>();
        private ParameterJobStatus? ready;
        private PCMParameterDescription[] readyDescription;
        private int settingGroupChanged;

        public JobTests()
        {
            dispatcher.ParameterJobReadyEvent += (status, description) => { ready = status; readyDescription = description; };
            dispatcher.ParameterJobStatusEvent += (status, description, count, totalCount) => statuses.Add(status);
            dispatcher.SettingGroupChanged += () => settingGroupChanged++;
            dispatcher.BeginSession(plant.Ied);
        }

        [Fact]
        public void ReadJob_HandsValuesOn_AndSetsIEDSelectedSG()
        {
            plant.Ied.Device.Values[Plant.SelectionParameter] = "1";
            dispatcher.StartParameterReadJob(new[] { new PCMParameterDescription(Plant.SelectionParameter) }, ParameterJobControl.Continue);
            Assert.Equal(ParameterJobStatus.OK, ready);
            Assert.Equal("1", readyDescription[0].Value);
            Assert.Equal("1", plant.Function.Dso.GetPropertyValue("IEDSelectedSG", "PD_IEDValue"));
            Assert.Equal(1, settingGroupChanged);
            // The test expects the active group to be one above the stored selection value: "1"
            // read from the IED gives group 2.
            Assert.Equal(2, dispatcher.GetActiveSettingGroup(plant.Function));
        }

        [Fact]
        public void ReadingGroupInput_RecommendsReReadingTheActiveGroup()
        {
            plant.Ied.Device.Values[Plant.SelectionParameter] = "2";
            // Console.Out is swapped because the stub PCMToolMessage writes to the console. The
            // finally block restores it even if the job throws, so later tests still write to the
            // real console.
            TextWriter console = Console.Out;
            StringWriter messages = new StringWriter();
            Console.SetOut(messages);
            try
            {
                dispatcher.StartParameterReadJob(new[] { new PCMParameterDescription(Plant.SelectionParameter) }, ParameterJobControl.Continue);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("re-read Active group parameter (041V3)", messages.ToString());
        }

        [Fact]
        public void WriteJob_StoresInTheIED()
        {
            // The value is the int 1, and the simulated IED stores its ToString form, "1".
            dispatcher.StartParameterWriteJob(new[] { new PCMParameterDescription(Plant.SelectionParameter, 1) }, ParameterJobControl.Continue);
            Assert.Equal(ParameterJobStatus.OK, ready);
            Assert.Equal("1", plant.Ied.Device.Values[Plant.SelectionParameter]);
            Assert.Equal(1, settingGroupChanged);
        }

        [Theory]
        [InlineData("Skip", ParameterJobStatus.SkippedError, null)]
        [InlineData("Retry", ParameterJobStatus.OK, "5")]
        [InlineData("Stop", ParameterJobStatus.Stopped, null)]
        public void UnansweredParameter_HoldsTheJobUntilControlled(string control, ParameterJobStatus expected, string value)
        {
            // "041V9" is not among the simulated IED's values. Its read gets no answer, so the
            // stub wrapper reports one TimeOutError status and returns without a ready event.
            dispatcher.StartParameterReadJob(new[] { new PCMParameterDescription("041V9") }, ParameterJobControl.Continue);
            Assert.Equal(ParameterJobStatus.TimeOutError, Assert.Single(statuses));
            Assert.Null(ready);
            // The value is stored only after the job has paused. Retry then reads "5" and ends OK.
            // Skip moves past the parameter, so its Value stays null and the job ends
            // SkippedError. Stop ends the job as Stopped without reading.
            plant.Ied.Device.Values["041V9"] = "5";
            if (control == "Skip") dispatcher.SkipParameterJob();
            if (control == "Retry") dispatcher.RetryParameterJob();
            if (control == "Stop") dispatcher.StopParameterJob();
            Assert.Equal(expected, ready);
            Assert.Equal(value, readyDescription[0].Value);
        }
    }
}
