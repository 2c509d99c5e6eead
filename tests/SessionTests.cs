/*
 * Tests beginning and ending a session on the IED node. The tests expect BeginSession to open the
 * SPA password, and EndSession to close it and end the IED session. They also expect a type
 * mismatch to throw before the password opens, and a refused password to be asked for again with
 * PasswordDialog. In these tests, the plant's second argument works as the IED's password: "1"
 * opens without a dialog, while "123" and "1000" each bring up the dialog.
 */
using System.Windows.Forms;
using DRAVEVIO.PCM.Utility.Exceptions;
using ParameterDispatcherExample;
using Xunit;

namespace ParameterDispatcher.Tests
{
    public class SessionTests
    {
        private readonly ParameterDispatcher dispatcher = new ParameterDispatcher();

        [Fact]
        public void BeginSession_OpensSpaPassword_EndSessionClosesIt()
        {
            Plant plant = new Plant("REF 541", "1");
            dispatcher.BeginSession(plant.Ied);
            Assert.True(plant.Ied.Device.PasswordOpen);
            dispatcher.EndSession();
            Assert.False(plant.Ied.Device.PasswordOpen);
            Assert.False(plant.Ied.Device.SessionOpen);
        }

        [Fact]
        public void BeginSession_OtherIEDType_ThrowsNamingBothTypes()
        {
            Plant plant = new Plant("REF 543", "1");
            PCMToolException e = Assert.Throws<PCMToolException>(() => dispatcher.BeginSession(plant.Ied));
            // The test compares the exact text, so the two line breaks and the bracketed type
            // names must match.
            Assert.Equal("IED mismatch!\n\nTarget IED [REF 543] does not match with the IED [REF 541] selected from the Plant Structure tree.", e.Message);
            Assert.False(plant.Ied.Device.PasswordOpen);
        }

        [Fact]
        public void BeginSession_StoredPasswordRefused_AsksAndStoresTheTypedOne()
        {
            Plant plant = new Plant("REF 541", "123");
            using (Dialogs dialogs = new Dialogs(Dialogs.Type("123")))
            {
                dispatcher.BeginSession(plant.Ied);
                Assert.Equal(0, dialogs.Unanswered);
            }
            Assert.True(plant.Ied.Device.PasswordOpen);
            // The typed password is expected in a per-user table of the IED node. The stub takes
            // the user name from Environment.UserName.
            string table = "PD - " + plant.Kernel.UserManagement.GetUserName() + " - Common Settings";
            Assert.Equal("123", plant.Ied.Dso.GetPropertyValue("IED Password", table));
        }

        [Fact]
        public void BeginSession_EntryOutOfRangeIsRefused_CancelThrows()
        {
            // The test expects the typed 1000 to be refused and the dialog shown again. Cancel on
            // the second dialog then ends BeginSession with BeginSessionCancelledException and
            // leaves the password closed.
            Plant plant = new Plant("REF 541", "1000");
            using (Dialogs dialogs = new Dialogs(Dialogs.Type("1000"), Dialogs.Press("Cancel")))
            {
                Assert.Throws<BeginSessionCancelledException>(() => dispatcher.BeginSession(plant.Ied));
                Assert.Equal(0, dialogs.Unanswered);
            }
            Assert.False(plant.Ied.Device.PasswordOpen);
        }

        [Fact]
        public void PasswordDialog_GivesTheTypedPassword()
        {
            // The dialog is tested on its own. ShowDialog returns OK only after the queued answer
            // has typed "42" and pressed OK.
            using (PasswordDialog dialog = new PasswordDialog())
            using (new Dialogs(Dialogs.Type("42")))
            {
                Assert.Equal("IED Password", dialog.Text);
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                Assert.Equal("42", dialog.GetPassword());
            }
        }
    }
}
