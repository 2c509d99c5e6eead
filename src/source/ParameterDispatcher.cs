/*
 * Drives parameter read and write jobs against a connected IED and lets the user pick its setting
 * group from a context verb menu. BeginSession opens a communication session, checks with a
 * one-parameter read that the device type matches the selected tree object, opens the SPA
 * password, and then routes wrapper callbacks to the public job events; EndSession closes the
 * password and the session. Each synchronous step registers its own completion handlers on the
 * wrapper, resets the shared ManualResetEvent, starts a job and waits, so jobStatus and jobDesc
 * hold the latest result and only one such step may run at a time. Setting group parameter names
 * come from connectivity package XML found through the IED's plugin assembly, and chosen groups
 * are stored in project data before SettingGroupChanged is raised.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.Utility.Logging;
using DRAVEVIO.PCM.Utility.Exceptions;
using System.Diagnostics;
using System.Resources;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
namespace ParameterDispatcher
{
    /// <summary>
    /// One instance serves one IED session at a time: the wrapper, structure object and SPA flag
    /// set by BeginSession are used by every later job call until EndSession clears the wrapper.
    /// </summary>
    public class ParameterDispatcher : IPCMParameterDispatcher_v11, IPCMParameterDispatcher
    {
        #region Class Variables

        /// <summary>
        /// Shared by all instances; message keys such as "timeout" and "communicationError" are
        /// resolved from the embedded resource set named after this class.
        /// </summary>
        private static ResourceManager resourceManager = new ResourceManager("ParameterDispatcher.ParameterDispatcher", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Single wait handle for every synchronous job: each caller resets it, starts a job, then
        /// blocks on WaitOne until a completion handler sets it or the wait times out.
        /// </summary>
        private ManualResetEvent mre;
        /// <summary>
        /// Holds whatever XML path the selection-attribute lookups set last, so each lookup sets
        /// the path immediately before it reads.
        /// </summary>
        private ParameterXMLParser xmlParser;

        /// <summary>
        /// Backing delegates for the public ParameterJobReadyEvent and ParameterJobStatusEvent;
        /// ExternalJobReadyEvent and ExternalStatusEvent invoke them once a session is open.
        /// </summary>
        private ParameterJobReadyEventHandler parameterJobReadyEvent;
        private ParameterJobStatusEventHandler parameterStatusEvent;
        /// <summary>
        /// Keep the setting-group completion handlers so the same delegate instances can be added
        /// to the forwarding chain before a write and removed after it.
        /// </summary>
        private event ParameterJobReadyEventHandler internalJobReadyEvent;
        private event ParameterJobStatusEventHandler internalStatusEvent;

        /// <summary>
        /// Created anew by each BeginSession and set to null by EndSession; the job methods need it
        /// non-null.
        /// </summary>
        private PCMCommunicationWrapper communicationWrapper;
        /// <summary>
        /// Stored by BeginSession; used by the password and parameter lookups, by messages and by
        /// GetActiveGroupParameters.
        /// </summary>
        private IPCMNavigatorStructureObject iedNavigatorStructureObject;
        /// <summary>
        /// Written by completion handlers on the wrapper's callback thread and read after WaitOne
        /// returns, which is why they are volatile.
        /// </summary>
        private volatile PCMParameterDescription[] jobDesc;
        private volatile ParameterJobStatus jobStatus;

        /// <summary>
        /// Obtained from the kernel's ParameterDataServer service tool in GetVerbs or
        /// GetActiveSettingGroup; SettingGroupVerb_Click and RootVerb_Popup use whichever instance
        /// was stored last.
        /// </summary>
        private IParameterDataServer iParameterDataServer;
        private IPCMKernel kernel;

        // To configure the path where new connectivity packages are installed
        // automatically after ConfPack is upgraded to a new release.
        private string ConnectivityPackagePath = "";
        /// <summary>
        /// Maps names of selected-setting-group parameters to the Guid of their object in the
        /// Parameter structure; refilled by GetActiveGroupParameters before each public read or
        /// write job.
        /// </summary>
        private Hashtable settingGroupHash = new Hashtable();
        /// <summary>
        /// Title for the message boxes shown from the setting group verbs.
        /// </summary>
        private string caption = "Settings";

        // Keep track of the state of the SPA password.
        // Will be true when the SPA password is open
        private bool _spaPassWordOpened = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the wait handle unsignalled, so the first WaitOne blocks until a handler sets
        /// it; no session is opened here.
        /// </summary>
        public ParameterDispatcher()
        {
            mre = new ManualResetEvent(false);
            xmlParser = new ParameterXMLParser();
        }

        #endregion

        #region IPCMParameterDispatcher

        /// <summary>
        /// Opens the session in a fixed order: connect, pause for the server process, identify the
        /// device, open the SPA password, then switch to the forwarding handlers. Each failure path
        /// shown ends the wrapper session before throwing.
        /// </summary>
        public void BeginSession(IPCMNavigatorStructureObject nso)
        {
            iedNavigatorStructureObject = nso;

            communicationWrapper = new PCMCommunicationWrapper();
            // A null nso throws before any connection attempt, although the new wrapper is already
            // assigned to the field.
            if (nso != null) communicationWrapper.BeginSession(nso, "127.0.0.1", "ParameterDispatcher", "xx");
            else throw new PCMToolException(resourceManager.GetString("invalidNso"), Category.Exception);

            //Give time for pcmcs.exe to start after spawning
            Thread.Sleep(1000);

            // Get the IED type for use later
            string iedType = "";
            try
            {
                // A missing or unreadable IEDType leaves iedType empty, so the identity check
                // below can then only pass if the device also reports an empty value.
                if (nso.Dso.HasProperty("IEDType")) iedType = nso.Dso.GetPropertyValue("IEDType").ToString();
            }
            catch { }
            //
            // First read setting group properties (to verify that the selected IED in PCM main tree is the IED connected to the IEC port).
            //
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(this.IdentificationJobReadyEvent);
            // The identification ready handler ignores TimeOutError while the status handler
            // signals only on TimeOutError, so either a finished job or a timeout report releases
            // the wait below.
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(this.IdentificationStatusEvent);
            PCMParameterDescription[] desc = new PCMParameterDescription[1];
            // Reads a single parameter named "F"; its value is compared with the tree object's
            // IEDType after the wait.
            desc[0] = new PCMParameterDescription("F");
            // Reset before the job starts so a signal left over from an earlier job cannot release
            // the wait early.
            mre.Reset();

            // check that the IED is dial-up, handle the call accordingly
            bool isDialup = false;
            // A lookup error counts as not dial-up and keeps the shorter retries and wait.
            try { isDialup = IsParentVLDialup(nso); }
            catch { }

            // Retries are sized to match the wait: 5 × 2000 = 10000 for the 10000 ms wait, and for
            // dial-up 9 × 10000 = 90000 for the 90000 ms wait.
            communicationWrapper.RetryCount = 5;
            communicationWrapper.RetryDelay = 2000;
            if (isDialup)
            {
                communicationWrapper.RetryCount = 9;
                communicationWrapper.RetryDelay = 10 * 1000;
            }

            communicationWrapper.StartParameterReadJob(desc, ParameterJobControl.Continue);
            bool ok = false;
            if (isDialup)
            {
                ok = mre.WaitOne(90000, false);
            }
            else
            {
                ok = mre.WaitOne(10000, false);
            }
            // After the identification read, retries drop to one attempt with a delay of 1, which
            // later jobs in this session inherit unless they set their own values.
            communicationWrapper.RetryCount = 1;
            communicationWrapper.RetryDelay = 1;
            // Inserts a space after the third character when the name is longer than five
            // characters, e.g. "ABC123" becomes "ABC 123", to match the trimmed value read from
            // the device; shorter names are compared unchanged.
            if (iedType.Length > 5)
            {
                iedType = iedType.Substring(0, 3) + " " + iedType.Substring(3);
            }
            if (ok)
            {
                switch (jobStatus)
                {
                    // A timeout reported through IdentificationStatusEvent arrives here as a
                    // signalled wait with TimeOutError.
                    case ParameterJobStatus.TimeOutError:
                        #region Time Out Error
                        communicationWrapper.EndSession();
                        string communicationError = resourceManager.GetString("communicationError");
                        throw new PCMToolException(communicationError);

                    #endregion

                    case ParameterJobStatus.OK:
                        #region Ok

                        // First read setting group properties (to verify that the selected IED in PCM main tree is the IED connected to the IEC port).
                        string readIedType = jobDesc[0].Value.ToString().Trim();
                        // jobDesc holds the description array delivered by the handler, whose
                        // first entry is the "F" read; the comparison is exact and case-sensitive.
                        if (!readIedType.Equals(iedType))
                        {
                            communicationWrapper.EndSession();
                            string strErr = resourceManager.GetString("beginsessionFailure");
                            // The resource text is split at '['; with exactly three pieces the
                            // device type is inserted after the first piece and the tree type
                            // after the second, any other count falls back to the fixed English
                            // message below.
                            string[] errorParts = strErr.Split('[');
                            if (errorParts.Length == 3)
                            {
                                strErr = errorParts[0] + "[" + readIedType + "]" + errorParts[1] + "[" + iedType + "]" + errorParts[2];
                                throw new PCMToolException(strErr);
                            }
                            throw new PCMToolException("IED mismatch! \n\nTarget IED [" + readIedType + "] does not match with the IED[" + iedType + "] selected from the Plant Structure tree.");
                        }
                        break;

                    #endregion

                    // Any other status ends the session and uses the status name as the error
                    // text.
                    default:
                        communicationWrapper.EndSession();
                        throw new PCMToolException(jobStatus.ToString());
                }
            }
            else
            {
                // WaitOne returned false: no handler signalled within 10 s, or 90 s for dial-up.
                communicationWrapper.EndSession();
                string strTo = resourceManager.GetString("timeout");
                throw new PCMToolException(strTo);
            }

            // Reached only after the identity check passed; OpenSpaPassWord returns true once the
            // device accepts a password, or ends the session and throws
            // BeginSessionCancelledException when the user cancels.
            if (OpenSpaPassWord())
                _spaPassWordOpened = true;


            //
            // Reset parameter job ready events
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(this.ExternalJobReadyEvent);
            // From here on completions go to ExternalJobReadyEvent and ExternalStatusEvent, which
            // forward them to the caller's subscribed handlers.
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(this.ExternalStatusEvent);
        }

        /// <summary>
        /// Closes the SPA password only when BeginSession opened it, swallowing any error there so
        /// the wrapper session is still ended and the wrapper dropped. A second call finds the
        /// wrapper null and only posts an error message.
        /// </summary>
        public void EndSession()
        {
            if (communicationWrapper != null)
            {
                try
                {
                    if (_spaPassWordOpened) // Only close if the SPA password was open
                    {
                        if (CloseSpaPassWord())
                            _spaPassWordOpened = false;
                    }
                }
                catch { }
                communicationWrapper.EndSession();
                communicationWrapper = null;
            }
            else
            {
                new PCMToolMessage("EndSession called twice in ParameterDispatcher!", Category.Error, "", iedNavigatorStructureObject.Caption);
            }
        }

        /// <summary>
        /// Writes the password to the device's password-open parameter until the device reports OK,
        /// prompting the user after every non-OK result or timeout. It leaves only by success,
        /// returning true, or by a cancelled prompt, which ends the session and throws
        /// BeginSessionCancelledException.
        /// </summary>
        private bool OpenSpaPassWord()
        {
            string password = GetIEDPassword(iedNavigatorStructureObject, false);
            // With no stored password a fixed default is tried on the first pass.
            if (password.Equals("")) password = "001";


            // register handlers
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(this.OpenPasswordJobReadyEvent);
            // The ready handler records every final status and the status handler adds
            // TimeOutError, so each outcome reaches the status check in the loop.
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(this.OpenPasswordStatusEvent);

            PCMParameterDescription[] desc = new PCMParameterDescription[1];

            // trial and error for password, only valid password is accepted.
            bool tryAgain = true;
            while (tryAgain)
            {
                // get the value of the parameter dependent on the IED
                string passwordValueName = GetSPAPasswordOpenParameter();
                // The parameter name is looked up again on every pass; for an unsupported IED type
                // it comes back empty after a stop message box.
                desc[0] = new PCMParameterDescription(passwordValueName, password);
                mre.Reset();

                communicationWrapper.RetryCount = 5;
                communicationWrapper.RetryDelay = 2000;

                // check that the IED is dial-up, handle the call accordingly
                bool isDialup = false;
                // Dial-up is re-evaluated on every pass; a lookup error counts as not dial-up.
                try { isDialup = IsParentVLDialup(iedNavigatorStructureObject); }
                catch { }
                
                if (isDialup)
                {
                    communicationWrapper.RetryCount = 9;
                    communicationWrapper.RetryDelay = 10 * 1000;
                }

                communicationWrapper.StartParameterWriteJob(desc, ParameterJobControl.Continue);

                bool wait = false;
                if (isDialup)
                {
                    wait = mre.WaitOne(90000, false);
                }
                else
                {
                    wait = mre.WaitOne(10000, false);
                }
                if (wait)
                {
                    // Only OK ends the loop; any other status falls through to a new prompt.
                    if (jobStatus == ParameterJobStatus.OK) break;

                    // ask password again
                    password = GetIEDPassword(iedNavigatorStructureObject, true);
                    // An empty result means the dialog was cancelled. An entry outside 1–999 comes
                    // back as "-1", which is not empty, so the loop sends it like any other value.
                    if (password.Equals("")) // cancel button pressed
                    {
                        communicationWrapper.EndSession();
                        throw new BeginSessionCancelledException();
                    }
                }
                else
                {
                    // ask password again
                    password = GetIEDPassword(iedNavigatorStructureObject, true);
                    // A timeout is handled like a rejected password: the user is prompted again
                    // and a cancel ends the session.
                    if (password.Equals("")) // cancel button pressed
                    {
                        communicationWrapper.EndSession();
                        throw new BeginSessionCancelledException();
                    }
                }
            }

            //
            // Reset parameter job ready events
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(this.ExternalJobReadyEvent);
            // Restores the forwarding handlers; BeginSession sets the same pair again right after
            // this returns.
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(this.ExternalStatusEvent);
            return true;
        }

        /// <summary>
        /// Makes a single attempt without prompting: writes the stored or default password to the
        /// close parameter and returns false with an error message on a non-OK status or a timeout,
        /// in which case EndSession leaves _spaPassWordOpened set.
        /// </summary>
        private bool CloseSpaPassWord()
        {
            string password = GetIEDPassword(iedNavigatorStructureObject, false);
            if (password.Equals("")) password = "001";

            // register handlers
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(this.ClosePasswordJobReadyEvent);
            // These handlers stay registered on the wrapper afterwards; EndSession ends the
            // wrapper session and drops it immediately after this call.
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(this.ClosePasswordStatusEvent);

            PCMParameterDescription[] desc = new PCMParameterDescription[1];

            // get the value of the parameter dependent on the IED
            string passwordValueName = GetSPAPasswordCloseParameter();
            desc[0] = new PCMParameterDescription(passwordValueName, password);
            mre.Reset();

            communicationWrapper.RetryCount = 5;
            communicationWrapper.RetryDelay = 2000;

            // check that the IED is dial-up, handle the call accordingly
            bool isDialup = false;
            try { isDialup = IsParentVLDialup(iedNavigatorStructureObject); }
            catch { }
            
            if (isDialup)
            {
                communicationWrapper.RetryCount = 9;
                communicationWrapper.RetryDelay = 10 * 1000;
            }

            communicationWrapper.StartParameterWriteJob(desc, ParameterJobControl.Continue);

            bool wait = false;
            if (isDialup)
            {
                wait = mre.WaitOne(90000, false);
            }
            else
            {
                wait = mre.WaitOne(10000, false);
            }

            if (wait)
            {
                switch (jobStatus)
                {
                    case ParameterJobStatus.OK:
                        break;

                    default:
                        new PCMToolMessage("Closing SPA password failed!", Category.Error);
                        return false;
                }
            }
            else
            {
                new PCMToolMessage("Timeout when closing SPA password.", Category.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Refreshes settingGroupHash from the IED object before each job so ExternalJobReadyEvent
        /// can recognise setting group parameters in the results; the job is started even when the
        /// refresh fails or returns null.
        /// </summary>
        public void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
        {
            if (GetActiveGroupParameters())
            {
                if (settingGroupHash == null)
                {
                    new PCMToolMessage("GetActiveSettingGroupParameters returned null from IED object.", Category.Error, "", iedNavigatorStructureObject.Caption);
                }
            }
            communicationWrapper.StartParameterWriteJob(description, jobControl);
        }

        /// <summary>
        /// Same refresh as StartParameterWriteJob before the read is forwarded.
        /// </summary>
        public void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
        {
            if (GetActiveGroupParameters())
            {
                if (settingGroupHash == null)
                {
                    new PCMToolMessage("GetActiveSettingGroupParameters returned null from IED object.", Category.Error, "", iedNavigatorStructureObject.Caption);
                }
            }
            communicationWrapper.StartParameterReadJob(description, jobControl);
        }

        /// <summary>
        /// Stop, skip and retry go straight to the wrapper and need an open session, because
        /// EndSession sets the wrapper to null.
        /// </summary>
        public void StopParameterJob()
        {
            communicationWrapper.StopParameterJob();
        }

        public void SkipParameterJob()
        {
            communicationWrapper.SkipParameterJob();
        }

        public void RetryParameterJob()
        {
            communicationWrapper.RetryParameterJob();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns a fixed parameter name for IED types starting with REF, REM or REU; any other or
        /// unreadable type shows a stop message box and returns an empty name.
        /// </summary>
        private string GetSPAPasswordOpenParameter()
        {
            string iedType = "";
            try
            {
                if (iedNavigatorStructureObject.Dso.HasProperty("IEDType")) iedType = iedNavigatorStructureObject.Dso.GetPropertyValue("IEDType").ToString();
            }
            catch { }
            if (iedType.StartsWith("REF") || iedType.StartsWith("REM") || iedType.StartsWith("REU"))
            {
                return "000V160";
            }
            else
            {
                string msg = resourceManager.GetString("IEDMismatch");
                MessageBox.Show(msg, "Parameter Dispatcher", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return "";
            }
        }

        /// <summary>
        /// Same IED type check as the open lookup, returning the parameter name used to close the
        /// SPA password.
        /// </summary>
        private string GetSPAPasswordCloseParameter()
        {
            string iedType = "";
            try
            {
                if (iedNavigatorStructureObject.Dso.HasProperty("IEDType")) iedType = iedNavigatorStructureObject.Dso.GetPropertyValue("IEDType").ToString();
            }
            catch { }
            if (iedType.StartsWith("REF") || iedType.StartsWith("REM") || iedType.StartsWith("REU"))
            {
                return "000V161";
            }
            else
            {
                string msg = resourceManager.GetString("IEDMismatch");
                MessageBox.Show(msg, "Parameter Dispatcher", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return "";
            }
        }

        /// <summary>
        /// Same IED type check as the two password lookups, returning the store parameter name.
        /// </summary>
        private string GetStoreParameter()
        {
            string iedType = iedNavigatorStructureObject.Dso.GetPropertyValue("IEDType").ToString();
            if (iedType.StartsWith("REF") || iedType.StartsWith("REM") || iedType.StartsWith("REU"))
            {
                return "00V151";
            }
            else
            {
                string msg = resourceManager.GetString("IEDMismatch");
                MessageBox.Show(msg, "Parameter Dispatcher", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return "";
            }
        }

        /// <summary>
        /// Records any status except TimeOutError; timeouts are delivered through
        /// IdentificationStatusEvent instead.
        /// </summary>
        private void IdentificationJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
        {
            if (status != ParameterJobStatus.TimeOutError)
            {
                jobStatus = status;
                jobDesc = description;
                mre.Set();
            }
        }

        /// <summary>
        /// Progress reports are ignored unless they carry TimeOutError, which ends the wait with
        /// that status.
        /// </summary>
        private void IdentificationStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
            if (status == ParameterJobStatus.TimeOutError)
            {
                jobStatus = status;
                jobDesc = description;
                mre.Set();
            }
        }

        /// <summary>
        /// Records every final status, success or failure, so OpenSpaPassWord can decide whether to
        /// prompt again.
        /// </summary>
        private void OpenPasswordJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
        {
            jobStatus = status;
            jobDesc = description;
            mre.Set();
        }

        /// <summary>
        /// Progress is ignored except TimeOutError, which releases the password wait with that
        /// status.
        /// </summary>
        private void OpenPasswordStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
            if (status == ParameterJobStatus.TimeOutError)
            {
                jobStatus = status;
                jobDesc = description;
                mre.Set();
            }
        }

        /// <summary>
        /// Records every final status for CloseSpaPassWord's check.
        /// </summary>
        private void ClosePasswordJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
        {
            jobStatus = status;
            jobDesc = description;
            mre.Set();
        }

        /// <summary>
        /// Releases the close wait only on TimeOutError.
        /// </summary>
        private void ClosePasswordStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
            if (status == ParameterJobStatus.TimeOutError)
            {
                jobStatus = status;
                jobDesc = description;
                mre.Set();
            }
        }

        /// <summary>
        /// Forwards every completion to the caller first. For OK or SkippedError it then scans the
        /// returned descriptions for parameters listed in settingGroupHash, stores each value under
        /// PD_IEDValue/IEDSelectedSG on that parameter's structure object, and raises
        /// SettingGroupChanged once if any value differs from the group recorded before. Errors
        /// during the scan become a warning message and do not reach the caller.
        /// </summary>
        private void ExternalJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
        {
            this.parameterJobReadyEvent(status, description);
            if (status == ParameterJobStatus.SkippedError || status == ParameterJobStatus.OK)
            {
                try
                {
                    bool bSettingGroupChanged = false;
                    foreach (PCMParameterDescription pd in description)
                    {
                        #region Setting Group Paremeters
                        // Keys of settingGroupHash are parameter names; the value is the Guid used
                        // to find the object in the Parameter structure.
                        if (settingGroupHash.Contains(pd.Name))
                        {
                            IPCMNavigatorStructureObject nso =
                                iedNavigatorStructureObject.Kernel.Navigator.GetStructure(DataStructureType.Parameter).GetObject((Guid)settingGroupHash[pd.Name]);
                            // Checked before the new value is stored below, because
                            // GetActiveSettingGroup reads IEDSelectedSG and would otherwise
                            // already see the new value.
                            bool bChanged = IsSettingGroupChanged(pd.Name, pd.Value.ToString(), nso);

                            // Read the selected setting group and set the property
                            string PDPropertyTable = "PD_IEDValue";
                            // Creates the property table and the property on first use so that
                            // SetPropertyValue has a target.
                            if (!nso.Dso.HasPropertyTable(PDPropertyTable)) nso.Dso.CreatePropertyTable(PDPropertyTable);
                            if (!nso.Dso.HasProperty("IEDSelectedSG", PDPropertyTable)) nso.Dso.CreatePropertySpec(new PropertySpec("IEDSelectedSG", typeof(string)), PDPropertyTable);
                            nso.Dso.SetPropertyValue("IEDSelectedSG", PDPropertyTable, pd.Value.ToString());

                            // The value 2 marks the active-system-setting case that GetVerbs and
                            // GetActiveSettingGroup handle separately; here it only leads to an
                            // advice message.
                            if (pd.Value != null && string.Compare(pd.Value.ToString(), "2") == 0)
                            {
                                // Collects the names of all parameters in this job to test which
                                // selection parameters it included.
                                ArrayList readOnlyDescriptions = new ArrayList(description.Length);
                                foreach (PCMParameterDescription pcmDesc in description)
                                {
                                    readOnlyDescriptions.Add(pcmDesc.Name);
                                }
                                string selectionParameter = GetSGSelectionAttributeName(nso);
                                // Selection parameters whose names start with "030V" or "30V" get
                                // no advice.
                                if (!(selectionParameter.StartsWith("030V") || selectionParameter.StartsWith("30V")))
                                {
                                    string activeSGSelectionParameter = GetActiveSGSelectionAttributeName(nso);
                                    // Advises a re-read when the job carried the selection
                                    // parameter but not the active one, e.g. a job that read only
                                    // the selection parameter posts the message.
                                    if (readOnlyDescriptions.Contains(selectionParameter) && !readOnlyDescriptions.Contains(activeSGSelectionParameter))
                                    {
                                        new PCMToolMessage("Updated selected setting group from PST. It is recommended to re-read Active group parameter (" + activeSGSelectionParameter + ") from the IED (" + nso.Caption + ").", Category.Information, "", iedNavigatorStructureObject.Caption);
                                    }
                                }
                            }

                            if (bChanged)
                                bSettingGroupChanged = true;
                        }
                        #endregion
                    }
                    // Raised once after the loop, however many setting group parameters changed.
                    if (bSettingGroupChanged)
                    {
                        OnSettingGroupChanged(EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    new PCMToolMessage(resourceManager.GetString("activeSGReadFailed") + " " + ex.Message, Category.Warning);
                }
            }
        }

        /// <summary>
        /// Forwards progress to the caller's handlers unchanged.
        /// </summary>
        private void ExternalStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
            this.parameterStatusEvent(status, description, count, totalCount);
        }

        /// <summary>
        /// Returns the stored password, preferring the project-data property PwdOpenSpaParamValue
        /// and then the per-user IED Password property, or shows the dialog when
        /// askPasswordFromUser is set. A dialog entry must parse as an integer in 1–999, otherwise
        /// "-1" is returned without storing it; Cancel returns an empty string and other dialog
        /// results keep the stored value.
        /// </summary>
        private static string GetIEDPassword(IPCMNavigatorStructureObject nso, bool askPasswordFromUser)
        {
            IPCMUserManagement userManagement = (IPCMUserManagement)nso.Kernel.GetToolDescriptorInstance("UMS");
            // The table name embeds the current user name, so each user keeps a separate stored
            // password.
            string propertyTableName = "PD - " + userManagement.GetUserName() + " - Common Settings";

            string sPasswordFromProjectDataBase = "";
            // Check project data first for IED password, used the first time, then setting 36 value
            try
            {
                if (nso.Dso.HasProperty("PwdOpenSpaParamValue"))
                {
                    // Read project data value, used the first time
                    sPasswordFromProjectDataBase = nso.Dso.GetPropertyValue("PwdOpenSpaParamValue").ToString();
                }
            }
            catch { }
            // Check IED password value stored on user level, used the second time
            try
            {
                // The user-level value is used only when the project-data property is missing or
                // empty.
                if (sPasswordFromProjectDataBase == "" && nso.Dso.HasPropertyTable(propertyTableName) && nso.Dso.HasProperty("IED Password", propertyTableName))
                    sPasswordFromProjectDataBase = nso.Dso.GetPropertyValue("IED Password", propertyTableName).ToString();
            }
            catch { }

            if (askPasswordFromUser)
            {
                PasswordDialog pd = new PasswordDialog();
                pd.StartPosition = FormStartPosition.CenterParent;
                DialogResult dr = pd.ShowDialog();
                if (dr == DialogResult.OK)
                {
                    sPasswordFromProjectDataBase = pd.GetPassword();

                    int iTmp = -1;
                    try
                    {
                        iTmp = int.Parse(sPasswordFromProjectDataBase);
                    }
                    catch
                    {
                        return "-1";
                    }
                    // E.g. "42" passes, while "0", "1000" and "abc" all return "-1".
                    if (iTmp < 1 || iTmp > 999)
                    {
                        return "-1";
                    }

                    // Set actual used password to value 36 "PwdOpenSpaParamValue" and user level property
                    try
                    {
                        // A valid entry is stored where it will be read from next time:
                        // PwdOpenSpaParamValue as an integer if that property exists, otherwise
                        // the per-user table, which is created on demand.
                        if (!nso.Dso.HasProperty("PwdOpenSpaParamValue"))
                        {
                            if (!nso.Dso.HasPropertyTable(propertyTableName)) nso.Dso.CreatePropertyTable(propertyTableName);
                            if (!nso.Dso.HasProperty("IED Password", propertyTableName)) nso.Dso.CreatePropertySpec(new PropertySpec("IED Password", "System.String"), propertyTableName);
                            nso.Dso.SetPropertyValue("IED Password", propertyTableName, sPasswordFromProjectDataBase);
                        }
                        else
                        {
                            nso.Dso.SetPropertyValue("PwdOpenSpaParamValue", iTmp);
                        }
                    }
                    catch
                    {
                        // A failure to store only warns; the entered password is still returned.
                        new PCMToolMessage(resourceManager.GetString("setPassFailed"), Category.Warning, "", nso.Caption);
                    }
                }
                else if (dr == DialogResult.Cancel)
                {
                    // aborted, return empty string.
                    sPasswordFromProjectDataBase = "";
                }
            }
            return sPasswordFromProjectDataBase;
        }

        /// <summary>
        /// Builds the context menu: one root verb with one child per choice of the selection
        /// parameter, marking the current group with a suffix. Returns null when no selection
        /// parameter is defined for the object, and throws when nso is null or the
        /// ParameterDataServer tool is missing.
        /// </summary>
        public PCMVerbCollection GetVerbs(IPCMNavigatorStructureObject nso)
        {
            if (nso == null) throw new PCMToolException(resourceManager.GetString("invalidNso"));

            // Check if the IED has active system settings mode or not. Two modes:
            //  * Dynamic: There is only one read-write selected setting group and one read-only active settings group
            //             Selection of configuration is always done via the read-write selected setting group.
            //  * Static:  There is two read-write selected setting groups
            //             Selection of configuration is always done via one of the two selected setting groups.

            //Check if the IED has active system setting mode
            string activeSG = "";
            // IEDSelectedSG holds the last group stored by ExternalJobReadyEvent or by the click
            // handler; when present it takes precedence over the parameter value.
            string PDPropertyTable = "PD_IEDValue";
            if (nso.Dso.HasPropertyTable(PDPropertyTable))
            {
                if (nso.Dso.HasProperty("IEDSelectedSG", PDPropertyTable))
                    activeSG = nso.Dso.GetPropertyValue("IEDSelectedSG", PDPropertyTable).ToString();
            }

            int val = -1;
            bool activeSGMode = false;
            // Only the value 2 turns on activeSGMode; a non-numeric value is ignored and leaves
            // val at -1.
            if (!string.IsNullOrEmpty(activeSG))
            {
                try
                {
                    val = Convert.ToInt32(activeSG);
                    if (val == 2)
                    {
                        activeSGMode = true;
                    }
                }
                catch { }
            }

            // Kernel and data server are kept in fields, which SettingGroupVerb_Click and
            // RootVerb_Popup use later.
            kernel = nso.Kernel;
            IPCMTool tool = kernel.GetServiceTool("ParameterDataServer");
            if (tool != null) iParameterDataServer = (IParameterDataServer)tool;
            if (tool == null)
            {
                string strDS = resourceManager.GetString("dataServerLoadfailure");
                throw new PCMToolException(strDS);
            }

            // staticMode is fixed to true here, so only the selection parameter is read and the
            // active-selection lookups below are skipped.
            bool staticMode = true;

            string propertyName = GetSGSelectionAttributeName(nso);
            if (string.IsNullOrEmpty(propertyName)) return null;
            
            string activePropertyName = null;
            if (!staticMode)
            {
                activePropertyName = GetActiveSGSelectionAttributeName(nso);
            }
            IParameter property = iParameterDataServer.GetParameter(nso, propertyName);
            IEditedParameter editProperty = null;
            if (!staticMode)
            {
                editProperty = iParameterDataServer.GetEditedParameter(nso, activePropertyName);
            }
            object value = null;
            // Current group: the stored IEDSelectedSG number if present, otherwise the data server
            // value; the int.Parse calls below need it to be numeric.
            if (string.IsNullOrEmpty(activeSG)) value = property.GetValue();
            else value = val;

            object valueEdit = null;
            if (!activeSGMode && !string.IsNullOrEmpty(activeSG))
            {
                valueEdit = val;
            }
            else
            {
                if (!staticMode) valueEdit = editProperty.GetValue();
            }
            string active = null;
            string activeEdit = null;
            ListElement[] valueChoice = property.TypeData.ValueChoice;
            ListElement[] valueChoiceEdit = null;
            if (!staticMode) valueChoiceEdit = editProperty.TypeData.ValueChoice;
            // Finds the name of the choice whose numeric value equals the current group; if
            // several match, the last one wins.
            foreach (ListElement elem in valueChoice)
            {
                int value2 = int.Parse(value.ToString());
                if (elem.Value == value2)
                {
                    active = elem.Name;
                }
            }
            if (!staticMode)
            {
                if (valueChoiceEdit != null)
                {
                    foreach (ListElement elem in valueChoiceEdit)
                    {
                        int valueEdit2 = int.Parse(valueEdit.ToString());
                        if (elem.Value == valueEdit2)
                        {
                            activeEdit = elem.Name;
                        }
                    }
                }
            }
            PCMVerbCollection col = new PCMVerbCollection();
            PCMVerb configRoot = new PCMVerb(resourceManager.GetString("selectSG"));
            col.Add(configRoot);
            // Example: choices 0 "Group 1" and 1 "Group 2" with current value 1 give "Group 1" and
            // "Group 2  [Active]". With value 2 no [Active] is added, and the choice whose value
            // is 2, if there is one, gets "  [On]".
            foreach (ListElement elem in property.TypeData.ValueChoice)
            {
                string elemName = elem.Name;
                if (!staticMode)
                {
                    if (string.Compare(elemName, activeEdit) == 0) elemName += "  [Active]";
                }
                else
                {
                    if (int.Parse(value.ToString()) != 2)
                    {
                        if (string.Compare(elemName, active) == 0) elemName += "  [Active]";
                    }
                }

                // Set [On] text after setting 36 value specific name when active system settings is used
                // This is used to indicate the currently selected system setting
                if (int.Parse(value.ToString()) == 2)
                {
                    if (string.Compare(elemName, active) == 0) elemName += "  [On]";
                }
                PCMVerb configVerb = new PCMVerb(elemName);
                // All children share SettingGroupVerb_Click, which recovers the choice from the
                // verb text, so any suffix has to start with '['.
                configVerb.Click += new PCMVerbEventHandler(SettingGroupVerb_Click);
                configRoot.PCMVerbs.Add(configVerb);
            }
            return col;
        }

        /// <summary>
        /// Resolves the name of the selected-setting-group parameter from the connectivity package
        /// XML, keyed by "FunctionID_FunctionRevision" of the object, e.g. ID "F1" with revision
        /// "2" gives "F1_2". Returns an empty string when either property is missing or the package
        /// path lookup throws. Updates ConnectivityPackagePath and the shared xmlParser path as a
        /// side effect.
        /// </summary>
        private string GetSGSelectionAttributeName(IPCMNavigatorStructureObject nso)
        {
            //Get the component ID from the nso
            string FunctionID = "";
            try
            {
                if (nso.Dso.HasProperty("FunctionID") && nso.Dso.HasProperty("FunctionRevision"))
                    FunctionID = nso.Dso.GetPropertyValue("FunctionID").ToString() + "_" + nso.Dso.GetPropertyValue("FunctionRevision").ToString();
                else
                    return "";
            }
            catch { }

            // Extract the ConnectivityPackagePath automatically from the installation folder.
            try
            {
                // If no IED ancestor is found, the path from the previous call is kept.
                IPCMNavigatorStructureObject IEDnso = GetParentIEDNso(nso);
                if (IEDnso != null)
                {
                    // Parameter XML is read from the Parameters folder below the root derived from
                    // the IED's plugin assembly.
                    ConnectivityPackagePath = Path.Combine(GetConPackRootDirectory(IEDnso), @"Parameters\");
                }
            }
            catch
            { return ""; }

            //Open the component xml parser with the path to the xml component description file
            xmlParser.SetXMLPath(ConnectivityPackagePath);

            //Get the setting parameter (XRIO ID) from the xml parser
            return xmlParser.GetSettingGroupParameter(FunctionID);
        }

        /// <summary>
        /// Same resolution as GetSGSelectionAttributeName, but asks the XML for the
        /// active-setting-group parameter.
        /// </summary>
        private string GetActiveSGSelectionAttributeName(IPCMNavigatorStructureObject nso)
        {
            //Get the component ID from the nso
            string FunctionID = "";
            try
            {
                if (nso.Dso.HasProperty("FunctionID") && nso.Dso.HasProperty("FunctionRevision"))
                    FunctionID = nso.Dso.GetPropertyValue("FunctionID").ToString() + "_" + nso.Dso.GetPropertyValue("FunctionRevision").ToString();
                else
                    return "";
            }
            catch { }

            // Extract the ConnectivityPackagePath automatically from the installation folder.
            try
            {
                IPCMNavigatorStructureObject IEDnso = GetParentIEDNso(nso);
                if (IEDnso != null)
                {
                    ConnectivityPackagePath = Path.Combine(GetConPackRootDirectory(IEDnso), @"Parameters\");
                }
            }
            catch
            { return ""; }

            //Open the component xml parser with the path to the xml component description file
            xmlParser.SetXMLPath(ConnectivityPackagePath);

            //Get the setting parameter (XRIO ID) from the xml parser
            return xmlParser.GetActiveSettingGroupParameter(FunctionID);
        }

        /// <summary>
        /// After the user confirms, resolves the clicked choice to its value, opens a session to
        /// the parent IED, reads the device's current group and writes the new value only when it
        /// differs; project data and IEDSelectedSG are updated and SettingGroupChanged raised on
        /// success. When the session cannot be opened the user may store the choice offline
        /// instead. Communication errors after the session opened end it and throw
        /// PCMToolException.
        /// </summary>
        private void SettingGroupVerb_Click(Object selectedSg, PCMVerbEventArgs e)
        {
            bool reRead = false;
            // Fixed to true as in GetVerbs, so the active-selection parameter and its edited
            // parameter are never fetched here.
            bool staticMode = true;
            PCMVerb verb = (PCMVerb)selectedSg;
            string sSelectionParameter = GetSGSelectionAttributeName(e.Nso);
            string sActiveSelectionParameter = null;
            if (!staticMode) sActiveSelectionParameter = GetActiveSGSelectionAttributeName(e.Nso);
            string message = resourceManager.GetString("changeSettingGroup");
            string strSelectedSgValue = "";
            string strActiveSgValue = "";
            IEditedParameter selectedSgParameter = null;
            IEditedParameter activeSgParameter = null;
            object valueToWrite = null;
            PCMParameterDescription[] desc = new PCMParameterDescription[1];
            DialogResult dr = MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dr == DialogResult.Yes)
            {
                if (!staticMode)
                {
                    selectedSgParameter = iParameterDataServer.GetEditedParameter(e.Nso, sActiveSelectionParameter);
                }
                activeSgParameter = iParameterDataServer.GetEditedParameter(e.Nso, sSelectionParameter);
                string value = "";
                // Strips the suffix added by GetVerbs: "Group 2  [Active]" becomes "Group 2".
                if (verb.Text.IndexOf("[") > -1)
                {
                    value = verb.Text.Substring(0, verb.Text.IndexOf("[")).Trim();
                }
                else value = verb.Text;
                // Matches names exactly; no match leaves valueToWrite null and only a warning is
                // posted.
                foreach (ListElement elem in activeSgParameter.TypeData.ValueChoice)
                {
                    if (elem.Name.Equals(value))
                    {
                        valueToWrite = elem.Value;
                    }
                }
                if (valueToWrite == null)
                {
                    new PCMToolMessage(resourceManager.GetString("cantFindSelectionParameter") + " ", Category.Warning, "", iedNavigatorStructureObject.Caption);
                }
                else
                {
                    try
                    {
                        // BeginSession performs the identity check and opens the SPA password; a
                        // cancelled password prompt aborts the click without a message.
                        BeginSession(GetParentIEDNso(e.Nso));
                    }
                    catch (BeginSessionCancelledException)
                    {
                        return;
                    }
                    catch
                    {
                        // Any other failure is treated as the device being offline.
                        reRead = true;
                    }
                    if (reRead)
                    {
                        string strIEDoff = resourceManager.GetString("deviceWasOfflineContinue");
                        dr = MessageBox.Show(strIEDoff, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (dr == DialogResult.No) return;
                        string iedName = GetParentIEDNso(e.Nso).Caption;
                        strIEDoff = resourceManager.GetString("settingGroupChanged") + "\n" + resourceManager.GetString("recommendReRead") + " [" + iedName + "].";
                        MessageBox.Show(strIEDoff, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Offline path: the value is saved to project data only, and nothing is
                        // written to the device.
                        activeSgParameter.SetValue(valueToWrite.ToString());
                        activeSgParameter.Save();
                        if (int.Parse(valueToWrite.ToString()) != 2 && !staticMode)
                        {
                            selectedSgParameter.SetValue(valueToWrite.ToString());
                            selectedSgParameter.Save();
                            OnSettingGroupChanged(EventArgs.Empty);
                        }
                        if (staticMode) OnSettingGroupChanged(EventArgs.Empty);

                        return;

                    }
                    // The identification handlers serve this read and stay registered on the
                    // wrapper for the write below, since they record the status and signal mre.
                    communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(this.IdentificationJobReadyEvent);
                    communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(this.IdentificationStatusEvent);

                    if (!staticMode)
                    {
                        desc = new PCMParameterDescription[2];
                        desc[0] = new PCMParameterDescription(sSelectionParameter);
                        desc[1] = new PCMParameterDescription(sActiveSelectionParameter);
                    } else
                    {
                        // Reads only the selection parameter, so jobDesc[0] holds the device's
                        // current group.
                        desc = new PCMParameterDescription[1];
                        desc[0] = new PCMParameterDescription(sSelectionParameter);
                    }
                    mre.Reset();

                    // check that the IED is dial-up, handle the call accordingly
                    bool isDialup = false;
                    try { isDialup = IsParentVLDialup(e.Nso); }
                    catch { }

                    communicationWrapper.RetryCount = 5;
                    communicationWrapper.RetryDelay = 2000;
                    if (isDialup)
                    {
                        communicationWrapper.RetryCount = 9;
                        communicationWrapper.RetryDelay = 10 * 1000;
                    }

                    communicationWrapper.StartParameterReadJob(desc, ParameterJobControl.Continue);
                    bool ok = false;
                    if (isDialup)
                    {
                        ok = mre.WaitOne(90000, false);
                    }
                    else
                    {
                        ok = mre.WaitOne(10000, false);
                    }
                    // Retry settings go back to one attempt after each synchronous job, as in
                    // BeginSession.
                    communicationWrapper.RetryCount = 1;
                    communicationWrapper.RetryDelay = 1;
                    if (ok)
                    {
                        switch (jobStatus)
                        {
                            case ParameterJobStatus.TimeOutError:
                                #region Time Out Error
                                EndSession();
                                string communicationError = resourceManager.GetString("communicationError");
                                throw new PCMToolException(communicationError);

                            #endregion

                            case ParameterJobStatus.OK:
                                #region Ok
                                if (!staticMode)
                                {
                                    strActiveSgValue = jobDesc[0].Value.ToString().Trim();
                                    strSelectedSgValue = jobDesc[1].Value.ToString().Trim();
                                }
                                else
                                {
                                    strActiveSgValue = jobDesc[0].Value.ToString().Trim();
                                }
                                break;

                            #endregion

                            default:
                                EndSession();
                                throw new PCMToolException(resourceManager.GetString("communicationError") + " " + jobStatus.ToString());
                        }
                    }
                    else
                    {
                        EndSession();
                        string strTo = resourceManager.GetString("timeout");
                        throw new PCMToolException(strTo);
                    }
                    // Nothing is written when the device already uses the requested group, e.g. a
                    // read of "1" against a chosen value 1; project data is still aligned and the
                    // session ended.
                    if (strActiveSgValue == valueToWrite.ToString())
                    {
                        string iedName = GetParentIEDNso(e.Nso).Caption;
                        string strActiveSG = resourceManager.GetString("selectedSGAlreadyInIED") + " [" + iedName + "].";

                        activeSgParameter.SetValue(valueToWrite.ToString());
                        activeSgParameter.Save();
                        if (!staticMode)
                        {
                            selectedSgParameter.SetValue(strSelectedSgValue);
                            selectedSgParameter.Save();
                        }
                        OnSettingGroupChanged(EventArgs.Empty);

                        string PDPropertyTable = "PD_IEDValue";
                        if (e.Nso.Dso.HasPropertyTable(PDPropertyTable))
                        {
                            if (e.Nso.Dso.HasProperty("IEDSelectedSG", PDPropertyTable))
                                e.Nso.Dso.SetPropertyValue("IEDSelectedSG", PDPropertyTable, valueToWrite.ToString());
                        }

                        MessageBox.Show(strActiveSG, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        EndSession();
                        return;
                    }

                    // Writes the chosen value to the selection parameter.
                    desc = new PCMParameterDescription[1];
                    desc[0] = new PCMParameterDescription(sSelectionParameter, valueToWrite);
                    // SettingGroupJobReadyEvent joins the forwarding chain only for this write and
                    // is detached after the wait, whatever the outcome.
                    internalJobReadyEvent = new ParameterJobReadyEventHandler(this.SettingGroupJobReadyEvent);
                    internalStatusEvent = new ParameterJobStatusEventHandler(this.SettingGroupStatusEvent);
                    parameterJobReadyEvent += internalJobReadyEvent;
                    parameterStatusEvent += internalStatusEvent;
                    mre.Reset();

                    communicationWrapper.RetryCount = 5;
                    communicationWrapper.RetryDelay = 2000;
                    if (isDialup)
                    {
                        communicationWrapper.RetryCount = 9;
                        communicationWrapper.RetryDelay = 10 * 1000;
                    }

                    // Goes through this class's StartParameterWriteJob so settingGroupHash is
                    // refreshed before the write starts.
                    this.StartParameterWriteJob(desc, ParameterJobControl.Continue);
                    if (isDialup)
                    {
                        ok = mre.WaitOne(90000, false);
                    }
                    else
                    {
                        ok = mre.WaitOne(10000, false);
                    }
                    communicationWrapper.RetryCount = 1;
                    communicationWrapper.RetryDelay = 1;
                    parameterJobReadyEvent -= internalJobReadyEvent;
                    parameterStatusEvent -= internalStatusEvent;
                    // A timeout shows the failure message and ends the session; nothing is saved.
                    if (!ok)
                    {
                        string msgFail = resourceManager.GetString("SGSelectFailed");
                        MessageBox.Show(msgFail, caption, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        EndSession();
                        return;
                    }
                    else
                    {
                        switch (jobStatus)
                        {
                            case ParameterJobStatus.OK:
                                string iedName = GetParentIEDNso(e.Nso).Caption;
                                MessageBox.Show(resourceManager.GetString("settingGroupChanged") + "\n" + resourceManager.GetString("recommendReRead") + " [" + iedName + "].", caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                // Only after the device reported OK is the value saved locally and
                                // IEDSelectedSG updated.
                                activeSgParameter.SetValue(valueToWrite.ToString());
                                activeSgParameter.Save();

                                string PDPropertyTable = "PD_IEDValue";
                                if (e.Nso.Dso.HasPropertyTable(PDPropertyTable))
                                {
                                    if (e.Nso.Dso.HasProperty("IEDSelectedSG", PDPropertyTable))
                                        e.Nso.Dso.SetPropertyValue("IEDSelectedSG", PDPropertyTable, valueToWrite.ToString());
                                }

                                reRead = true;
                                break;

                            default:
                                string msgFail = resourceManager.GetString("SGSelectFailed");
                                MessageBox.Show(msgFail, caption, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                                EndSession();
                                return;
                        }
                    }
                    if (reRead)
                    {
                        // With staticMode set, both branches end the session and raise
                        // SettingGroupChanged; only the active-selection re-read depends on the
                        // value being 2.
                        if (int.Parse(valueToWrite.ToString()) != 2)
                        {
                            EndSession();
                            if (!staticMode)
                            {
                                selectedSgParameter.SetValue(valueToWrite.ToString());
                                selectedSgParameter.Save();
                            }
                            OnSettingGroupChanged(EventArgs.Empty);
                        }
                        else
                        {
                            if (!staticMode)
                            {
                                communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(this.IdentificationJobReadyEvent);
                                communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(this.IdentificationStatusEvent);
                                desc = new PCMParameterDescription[1];
                                desc[0] = new PCMParameterDescription(sActiveSelectionParameter);
                                mre.Reset();

                                communicationWrapper.RetryCount = 5;
                                communicationWrapper.RetryDelay = 2000;
                                if (isDialup)
                                {
                                    communicationWrapper.RetryCount = 9;
                                    communicationWrapper.RetryDelay = 10 * 1000;
                                }

                                communicationWrapper.StartParameterReadJob(desc, ParameterJobControl.Continue);
                                if (isDialup)
                                {
                                    ok = mre.WaitOne(90000, false);
                                }
                                else
                                {
                                    ok = mre.WaitOne(10000, false);
                                }
                                communicationWrapper.RetryCount = 1;
                                communicationWrapper.RetryDelay = 1;
                                if (ok)
                                {
                                    switch (jobStatus)
                                    {
                                        case ParameterJobStatus.TimeOutError:
                                            #region Time Out Error
                                            EndSession();
                                            string communicationError = resourceManager.GetString("communicationError");
                                            throw new PCMToolException(communicationError);

                                        #endregion

                                        case ParameterJobStatus.OK:
                                            #region Ok
                                            strSelectedSgValue = jobDesc[0].Value.ToString().Trim();
                                            selectedSgParameter.SetValue(strSelectedSgValue);
                                            selectedSgParameter.Save();
                                            OnSettingGroupChanged(EventArgs.Empty);
                                            EndSession();
                                            break;

                                        #endregion

                                        default:
                                            EndSession();
                                            throw new PCMToolException(jobStatus.ToString());
                                    }
                                }
                                else
                                {
                                    EndSession();
                                    string strTo = resourceManager.GetString("timeout");
                                    throw new PCMToolException(strTo);
                                }
                            }
                            else
                            {
                                EndSession();
                                OnSettingGroupChanged(EventArgs.Empty);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets Checked on the child verb whose text equals the name of the current group choice
        /// and clears it on all others; a text carrying a suffix does not equal the bare name.
        /// </summary>
        private void RootVerb_Popup(Object sender, PCMVerbEventArgs e)
        {
            bool staticMode = true;
            string sSelectionParameter = GetSGSelectionAttributeName(e.Nso);
            string sActiveSelectionParameter = null;
            if (!staticMode) sActiveSelectionParameter = GetActiveSGSelectionAttributeName(e.Nso);
            IParameter selectedSgParameter = iParameterDataServer.GetParameter(e.Nso, sSelectionParameter);
            IEditedParameter activeSgParameter = null;
            if (!staticMode)
            {
                activeSgParameter = iParameterDataServer.GetEditedParameter(e.Nso, sActiveSelectionParameter);
            }
            object selectedSg = selectedSgParameter.GetValue();
            object activeSg = null;
            if (!staticMode) activeSg = activeSgParameter.GetValue();
            string active = null;
            ListElement[] valueChoice = selectedSgParameter.TypeData.ValueChoice;
            ListElement[] valueChoiceEdit = null;
            if (!staticMode) valueChoiceEdit = activeSgParameter.TypeData.ValueChoice;
            // With staticMode set, the current group is always taken from the selection
            // parameter's value.
            if (int.Parse(selectedSg.ToString()) == 2 || staticMode)
            {
                foreach (ListElement elem in valueChoice)
                {
                    int value = int.Parse(selectedSg.ToString());
                    if (elem.Value == value)
                    {
                        active = elem.Name;
                    }
                }
            }
            else
            {
                if (valueChoiceEdit != null)
                {
                    foreach (ListElement elem in valueChoiceEdit)
                    {
                        int value = int.Parse(activeSg.ToString());
                        if (elem.Value == value)
                        {
                            active = elem.Name;
                        }
                    }
                }
            }

            foreach (PCMVerb first in ((PCMVerb)sender).PCMVerbs)
            {
                if (first.Text.Equals(active)) first.Checked = true;
                else first.Checked = false;
            }
            return;
        }

        /// <summary>
        /// The device value is zero-based while GetActiveSettingGroup is one-based, hence the +1: a
        /// value "1" matches group 2. A non-numeric value throws from Convert.ToInt32, and "2"
        /// gives 3, which GetActiveSettingGroup never returns, so it always counts as changed.
        /// </summary>
        private bool IsSettingGroupChanged(string paramName, string paramValue, IPCMNavigatorStructureObject nso)
        {
            if ((GetActiveSettingGroup(nso)) != (Convert.ToInt32(paramValue) + 1)) return true;
            return false;
        }

        /// <summary>
        /// Completion handler attached only around the write in SettingGroupVerb_Click.
        /// </summary>
        private void SettingGroupJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
        {
            jobStatus = status;
            jobDesc = description;
            mre.Set();
        }

        /// <summary>
        /// Progress of the setting group write is ignored.
        /// </summary>
        private void SettingGroupStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
        }

        public void Exit()
        {
        }

        /// <summary>
        /// Same recording as SettingGroupJobReadyEvent, for a store job.
        /// </summary>
        private void StoreJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
        {
            jobStatus = status;
            jobDesc = description;
            mre.Set();
        }

        private void StoreStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
        }
        #endregion

        /// <summary>
        /// This method returns selected setting group.
        /// </summary>
        public int GetActiveSettingGroup(IPCMNavigatorStructureObject nso)
        {
            // Returns a one-based group or -1: a stored IEDSelectedSG of 0 or 1 gives 1 or 2
            // directly, a stored 2 gives -1 in static mode, and otherwise the edited selection
            // parameter value from the data server is used, where 0 gives 1, 1 gives 2 and a
            // missing, non-numeric or larger value gives -1.
            bool staticMode = true;
            // First check if the IED has active system setting mode
            string activeSG = "";
            string PDPropertyTable = "PD_IEDValue";
            if (nso.Dso.HasPropertyTable(PDPropertyTable))
            {
                if (nso.Dso.HasProperty("IEDSelectedSG", PDPropertyTable))
                {
                    activeSG = nso.Dso.GetPropertyValue("IEDSelectedSG", PDPropertyTable).ToString();
                }
            }

            bool activeSGMode = false;
            if (!string.IsNullOrEmpty(activeSG))
            {
                try
                {
                    int iActiveSg = Convert.ToInt32(activeSG);

                    // If the IED has only one read-write setting group (dynamic mode)
                    // Always return that setting group as the active
                    if (iActiveSg == 0 || iActiveSg == 1)
                        return iActiveSg + 1;

                    if (iActiveSg == 2)
                    {
                        activeSGMode = true;
                    }
                }
                catch { }
            }

            string selectSgParameter = "";
            try { selectSgParameter = GetSGSelectionAttributeName(nso); }
            catch { }

            if (staticMode && activeSGMode)
            {
                // The IED has active system setting mode and uses static system setting mode.
                // The read-write selected setting group parameter must used when defining
                // the actual IED system configuration
                return -1;
            }

            // In static mode the selection parameter itself is read as the active one.
            string activeSgParameter = null;
            if (!staticMode)
            {
                try { activeSgParameter = GetActiveSGSelectionAttributeName(nso); }
                catch { }
            }
            else activeSgParameter = selectSgParameter;

            // Replaces the shared kernel and data server fields as a side effect.
            kernel = nso.Kernel;
            IPCMTool tool = null;
            try
            {
                tool = kernel.GetServiceTool("ParameterDataServer");
            }
            catch { }
            if (tool != null) iParameterDataServer = (IParameterDataServer)tool;
            else
            {
                string strDS = resourceManager.GetString("dataServerLoadfailure");
                new PCMToolException(strDS);
            }

            IEditedParameter property = null;
            try
            {
                // Lookup errors leave property null, which returns -1 just below.
                property = iParameterDataServer.GetEditedParameter(nso, activeSgParameter);
            }
            catch { }

            int activeSG2 = -2;

            try
            {
                if (property == null)
                {
                    return -1;
                }
            }
            catch { }

            try
            {
                if (property.GetValue() == null)
                {
                    return -1;
                }
            }
            catch { }
            try
            {
                activeSG2 = Convert.ToInt32(property.GetValue());
            }
            catch
            {
                return -1;
            }
            try
            {
                // Values above 1 would give groups above 2, which are reported as -1.
                if (activeSG2 + 1 > 2)
                {
                    return -1;
                }
            }
            catch { }
            return activeSG2 + 1;
        }

        /// <summary>
        /// True when the connectivity package XML names a selection parameter for the object's
        /// function; this also updates the shared XML path.
        /// </summary>
        public bool HasSettingGroups(IPCMNavigatorStructureObject nso)
        {
            string selectSg = GetSGSelectionAttributeName(nso);
            if (string.IsNullOrEmpty(selectSg)) return false;
            return true;
        }

        public event SettingGroupSelectionEventHandler SettingGroupChanged;

        /// <summary>
        /// The handler type takes no arguments, so e is not passed on; with no subscribers nothing
        /// happens.
        /// </summary>
        protected virtual void OnSettingGroupChanged(EventArgs e)
        {
            if (SettingGroupChanged != null)
            {
                SettingGroupChanged();
            }
        }

        /// <summary>
        /// Fixed count, independent of the IED or the session.
        /// </summary>
        public int SettingGroupsInUse()
        {
          return 2;
        }

        #region Event registration

        /// <summary>
        /// Synchronized accessors lock this instance while changing the backing delegate that
        /// ExternalJobReadyEvent invokes.
        /// </summary>
        public event ParameterJobReadyEventHandler ParameterJobReadyEvent
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                parameterJobReadyEvent += value;
            }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove
            {
                parameterJobReadyEvent -= value;
            }
        }

        /// <summary>
        /// Same locking for the status delegate invoked by ExternalStatusEvent.
        /// </summary>
        public event ParameterJobStatusEventHandler ParameterJobStatusEvent
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                parameterStatusEvent += value;
            }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove
            {
                parameterStatusEvent -= value;
            }
        }

        #endregion

        /// <summary>
        /// Walks up from the selected object until it reaches an IED or IEDAuxUnit, returning the
        /// object itself if it already is one. Reaching the project root, a missing parent or any
        /// exception yields null.
        /// </summary>
        private static IPCMNavigatorStructureObject GetParentIEDNso(IPCMNavigatorStructureObject selectedNso)
        {
            IPCMNavigatorStructureObject iedNso = selectedNso;

            try
            {
                while (iedNso.Dso.DataStructureObjectType != DataStructureObjectType.IED
                    && iedNso.Dso.DataStructureObjectType != DataStructureObjectType.IEDAuxUnit)
                {
                    iedNso = iedNso.GetParent();
                    if (iedNso == null || iedNso.Dso.DataStructureObjectType == DataStructureObjectType.SubstationAutomationProject)
                    {
                        iedNso = null;
                        break;
                    }
                }
            }
            catch
            {
                iedNso = null;
            }
            return iedNso;
        }

        /// <summary>
        /// Is the parent voltage level (VL) connected with a dial-up modem?
        /// </summary>
        /// <param name="selectedNso">nso of the configuration unit</param>
        /// <returns>true if the voltage level in the parent chain is connected with dial-up modem</returns>
        private bool IsParentVLDialup(IPCMNavigatorStructureObject selectedNso)
        {
            // Walks up to the nearest VoltageLevel, stopping with null at the project root or on
            // error. Only a VoltageLevel whose ConnectionType is Connection.VoiceLine returns
            // true, which selects the longer retries and 90 s waits.
            IPCMNavigatorStructureObject iedNso = selectedNso;
            try
            {
                while (iedNso.Dso.DataStructureObjectType != DataStructureObjectType.VoltageLevel)
                {
                    iedNso = iedNso.GetParent();
                    if (iedNso == null || iedNso.Dso.DataStructureObjectType == DataStructureObjectType.SubstationAutomationProject)
                    {
                        iedNso = null;
                        break;
                    }
                }
            }
            catch
            {
                iedNso = null;
            }
            if (iedNso != null && iedNso.Dso != null)
            {
                if (iedNso.Dso.DataStructureObjectType == DataStructureObjectType.VoltageLevel && iedNso.Dso.HasProperty("ConnectionType"))
                {
                    if ((Connection)iedNso.Dso.GetPropertyValue("ConnectionType") == Connection.VoiceLine)
                        return true;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Get parameter list of selected setting groups from ConnPack XML file.
        /// </summary>
        /// <returns>Status of the operation</returns>
        private bool GetActiveGroupParameters()
        {
            // Calls GetActiveSettingGroupParameters by reflection on the IED's PCMObjectType
            // instance with the IED object as argument and casts the result to Hashtable; a
            // missing method or failed cast is logged at debug level and returns false. Without a
            // session object the hash keeps its previous contents and true is returned.
            try
            {
                if (iedNavigatorStructureObject != null)
                {
                    Type type = iedNavigatorStructureObject.PCMObjectType.GetType();
                    if (type != null)
                    {
                        this.settingGroupHash = (Hashtable)type.InvokeMember("GetActiveSettingGroupParameters",
                            BindingFlags.Default | BindingFlags.InvokeMethod,
                            null, iedNavigatorStructureObject.PCMObjectType,
                            new object[1] { iedNavigatorStructureObject });
                    }
                }
            }
            catch (Exception e)
            {
                new PCMToolMessage(resourceManager.GetString("activeSGFromIEDFailed") + " " + e.Message, Category.Debug);
                return false;
            }
            return true;
        }


        // Retrieve Connectivity Package installation Path
        private string GetConPackRootDirectory(IPCMNavigatorStructureObject nso)
        {
            // Starts from the folder of the assembly that defines the object's plugin type. If
            // that folder's parent is named PCMFrame, in any case, the root moves up two levels,
            // e.g. "X\PCMFrame\Bin" becomes "X".
            string installPath = Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(nso.PCMObjectType.GetType()).Location);

            // If using PCMDEV PluginTester remove "PCMFrame"
            if (string.Compare(Directory.GetParent(installPath).Name, "PCMFrame", true) == 0)
                installPath = Directory.GetParent(installPath).Parent.FullName;

            return installPath;
        }


        /// <summary>
        /// Only drops references; it neither ends an open session nor closes the SPA password,
        /// which happen only in EndSession.
        /// </summary>
        public void Dispose()
        {
            communicationWrapper = null;

            iedNavigatorStructureObject = null;

            iParameterDataServer = null;

            kernel = null;

            settingGroupHash = null;

            xmlParser = null;
        }
    }
}
