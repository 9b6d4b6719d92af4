/*
 * Connects an instrument system client to the AAO access object so the instrument can be run from
 * the access object's batches, and streams the acquired data back. Static fields hold what every
 * connection shares: the access object, the instrument and printer clients, the primary user key,
 * the injection list and the sample owners; instance fields hold one user's logon. Logon gets a
 * handle and starts a status timer, and a CONNECT sync message starts a thread that waits for that
 * logon. MethodInfo2 and DriverSampleInfo2 events store the method XML and the injection list,
 * which the SAMPLEOUT message then uses to stage the plate, start the run and launch collectData
 * on its own thread. collectData polls the instrument until it runs, forwards channel data and
 * ends with POSTRUN_COMPLETE, and most handlers act only for the connection whose user is the
 * current primary user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text;
using AAOLib;
using AAOBatchLib;
using Talrelor.ACQUITY;
using System.Xml;

namespace Talrelor.ACQUITY
{
    /// <summary>
    /// Each instance holds one user's logon and handle, while all instances share one access
    /// object, so every instance receives every event and filters by user.
    /// </summary>
    public class AcquityAAOConnection
    {
        /// <summary>
        /// Identifies this driver to the access object on every Logon call.
        /// </summary>
        private static string driverGUID = "{3305D9CB-DC54-4F36-84FC-045B4679258A}";
        /// <summary>
        /// Shared instrument client, created and initialised only by the first constructor call and
        /// then used by every instance.
        /// </summary>
        private static InstrumentSystemClient system;

        /// <summary>
        /// Key of the user whose connection drives the instrument; empty means not yet resolved.
        /// </summary>
        private static string _CurrentPrimaryUserKey = string.Empty;

        public static string DriverGUID
        {
            get
            {
                return driverGUID;
            }
        }

        public static string CurrentPrimaryUserKey
        {
            get
            {
                // An empty key is filled on demand from the registered interactive user's domain
                // and name, so setting it to empty makes the next read fall back to that user.
                if (String.IsNullOrEmpty(_CurrentPrimaryUserKey))
                    _CurrentPrimaryUserKey = AcquityAAO.GetUserKey(AAORegManager.Domain, AAORegManager.UserName);
                return _CurrentPrimaryUserKey;
            }
            set
            {
                _CurrentPrimaryUserKey = value;
            }
        }

        /// <summary>
        /// Static, so it reflects a run started by any connection; it is set by PRERUN and RUN and
        /// cleared by ABORT, RUN_ENDED, POSTRUN_COMPLETE and DISCONNECT, and Logon does not take
        /// the primary role while it is set.
        /// </summary>
        private static bool _IsRunning = false;
        public static bool IsRunning
        {
            get
            {
                return _IsRunning;
            }
            set
            {
                _IsRunning = value;
            }
        }

        /// <summary>
        /// Set by WaitForLoggedOn once the CONNECT sync has been sent; Logoff clears it only when
        /// at most one user is registered as logged on.
        /// </summary>
        private static bool isConnected = false;
        public static bool IsConnected
        {
            get
            {
                return isConnected;
            }
        }

        /// <summary>
        /// Read only in simulation, where the status timer ends a run 30 s after this time.
        /// </summary>
        private static DateTime runStartTime;
        /// <summary>
        /// Passed to Initialize of the instrument client; printOptions is passed to Initialize of
        /// the printer client.
        /// </summary>
        private const string options = "<Options><RunTimeInMethod>true</RunTimeInMethod><HideAdditionalDataTabs>true</HideAdditionalDataTabs></Options>";
        private const string printOptions = "<Options><RunTimeInMethod>true</RunTimeInMethod><HideAdditionalDataTabs>true</HideAdditionalDataTabs></Options>";
        /// <summary>
        /// Set by the ABORT message and cleared before each new collectData thread; collectData
        /// polls it to leave its loops.
        /// </summary>
        private bool isAborted = false;
        public bool IsAborted
        {
            get
            {
                return isAborted;
            }
        }

        /// <summary>
        /// True from a Logon that returned a handle until Logoff; it gates the sync message switch
        /// and the sample info handler.
        /// </summary>
        private bool isLoggedOn = false;
        public bool IsLoggedOn
        {
            get
            {
                return isLoggedOn;
            }
        }
        
        #region Temporary detail status XML (pending SCIEX support for displaying detail status).  For ACQUITY AAO 1.6
        /// <summary>
        /// Sent once as ASCII bytes by WaitForLoggedOn when the first connection connects.
        /// </summary>
        private const string detailedStatusXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SCIEX_ANALYST_DEVICE_DETAIL_STATUS xmlns=\"http://sciex.com/ns/deviceDetailStatus\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://sciex.com/ns/deviceDetailStatus\rSciexAnalystDetailedStatus.xsd\"><version_1><Category><Title>For ACQUITY UPLC System status, please see the Talrelor ACQUITY Console.</Title></Category></version_1></SCIEX_ANALYST_DEVICE_DETAIL_STATUS>";
        #endregion Temporary detail status XML (pending SCIEX support for displaying detail status).  For ACQUITY AAO 1.6

        /// <summary>
        /// Result of GetAAOSecurityMode, -1 when the access object never answered.
        /// </summary>
        private int securityMode = 0;
        /// <summary>
        /// Created unsignalled, set by a successful Logon and reset by Logoff, so CONNECT threads
        /// block in WaitForLoggedOn until a logon succeeds.
        /// </summary>
        private ManualResetEvent loggedOnEvent;

        private static AnalystAccessObjectClass AAO = null;
        public static AnalystAccessObjectClass AAOObject
        {
            get
            {
                // Created on first use and kept for the process, so event subscriptions made by
                // every constructor attach to this one object.
                if (AAO == null)
                    AAO = new AnalystAccessObjectClass();
                return AAO;
            }
        }
        
        /// <summary>
        /// Single attempt, without the retries GetAAOSecurityMode uses.
        /// </summary>
        public static int GetSecurityMode()
        {
            return AAOObject.GetSecurityMode("");
        }

        /// <summary>
        /// Filled through the out parameter of the access object's Logon.
        /// </summary>
        private string userTypes;
        /// <summary>
        /// Handle returned by the access object's Logon and passed to every later access object
        /// call; null or empty means no logon succeeded.
        /// </summary>
        private string AAOHandle;
        public string AAOObjectHandle
        {
            get
            {
                return AAOHandle;
            }
        }

        private string userName;
        public string UserName
        {
            get
            {
                return userName;
            }
            set
            {
                userName = value;
            }
        }

        private string password;
        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                password = value;
            }
        }

        private string domainName;
        public string DomainName
        {
            get
            {
                return domainName;
            }
            set
            {
                domainName = value;
            }
        }

        private string computerName;
        public string ComputerName
        {
            get
            {
                return computerName;
            }
            set
            {
                computerName = value;
            }
        }

        /// <summary>
        /// Makes this connection's user the primary user, which IsPrimaryUser tests in most event
        /// handlers.
        /// </summary>
        private void SetAsPrimaryUser()
        {
            TraceLog.Write(System.Diagnostics.TraceLevel.Error, String.Format("SetAsPrimaryUser {0}\\{1}", DomainName, UserName), "Logon");
            CurrentPrimaryUserKey = AcquityAAO.GetUserKey(DomainName, UserName);
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, "SetAsPrimaryUser END", "Logon");
        }

        /// <summary>
        /// Method XML from the latest MethodInfo2 event, used by SetupMethod, Run, GetChannels and
        /// LogSampleInfo.
        /// </summary>
        private string currentMethodXML;
        /// <summary>
        /// RunTime of the current method, handed to each DataChannel that collectData builds.
        /// </summary>
        private float currentRuntime = 0.0f;
        private string currentProjectName = string.Empty;
        private string currentProjectRoot = string.Empty;
        /// <summary>
        /// Batch name from the latest sample info event, given to StartSampleList.
        /// </summary>
        private static string currentBatch = string.Empty;
        /// <summary>
        /// Set by the sample info event and cleared only after a run starts; SAMPLEOUT logs when it
        /// is still false.
        /// </summary>
        private bool receivedSampleInfo2 = false;
        /// <summary>
        /// Volume of the injection chosen by SetInjectionParameters, printed later by
        /// LogSampleInfo.
        /// </summary>
        private float currentInjectionVolume = 0;
        private const float injectionVolumeMax = 29999.9f;
        private const float injectionVolumeMin = 0.0f;
        private const float injectionVolumeDefault = 10f;
        /// <summary>
        /// One entry per batch sample in sample order, rebuilt on each non-single sample info
        /// event; SetInjectionParameters marks entries Injected as it uses them.
        /// </summary>
        private static ArrayList injectionList = new ArrayList();
        /// <summary>
        /// Set when an INIT or END sample event comes from a one-sample batch and cleared by
        /// InsertBatch; while set, a final sample status can log a connection off.
        /// </summary>
        private static bool lastSample = false;
        /// <summary>
        /// True after an INIT or END sample event and false after any other non-single one;
        /// collectData ends the sample list after a run only when it is set or the run was aborted.
        /// </summary>
        private static bool lastRunningSample = false;
        /// <summary>
        /// Separate client used only to print the method text in LogSampleInfo.
        /// </summary>
        private static InstrumentSystemClient printer = null;
        /// <summary>
        /// Created only when SendXMLMethodData throws during Logon, and stopped by DISCONNECT.
        /// </summary>
        private RegistryUtils.RegistryMonitor registryMonitor;
        /// <summary>
        /// Paired by index with AAODataRates: ChangeDataRates swaps each entry here for the entry
        /// at the same index there.
        /// </summary>
        private string[] nonAAODataRates;
        private string[] AAODataRates;
        /// <summary>
        /// Thread running collectData for the current run; while it is alive, SendState reports an
        /// idle instrument as a running method.
        /// </summary>
        private System.Threading.Thread dataThread;

        /// <summary>
        /// Readies the shared instrument and printer clients on first use and subscribes to the
        /// shared access object's events.
        /// </summary>
        public AcquityAAOConnection()
        {
            // Unsignalled so that CONNECT threads wait until Logon succeeds.
            loggedOnEvent = new ManualResetEvent(false);
            // Only the callback is built here; Logon creates the timer that uses it.
            timerDelegate = new System.Threading.TimerCallback(statusTimer_Callback);
            // Static clients, so only the first instance creates and initialises them.
            if (system == null)
            {
                system = new InstrumentSystemClient();
                system.Initialize(options);
            }
            if (printer == null)
            {
                printer = new InstrumentSystemClient();
                printer.Initialize(printOptions);
            }
            // Data rates the acquisition program does not take, rewritten to one it does.
            nonAAODataRates = new string[] { "<SamplingRate>80</SamplingRate>", "<SamplingRate>40</SamplingRate>" };
            AAODataRates = new string[] { "<SamplingRate>20</SamplingRate>", "<SamplingRate>20</SamplingRate>" };

            // Every instance adds its handlers to the one shared object, so each event runs once
            // per live instance and the handlers decide by user which instance acts.
            AAOObject.AAOEventProjectChange += AAO_AAOEventProjectChange;
            AAOObject.AAOEventDriverSyncMsg += AAO_AAOEventDriverSyncMsg;
            AAOObject.AAOEventMethodInfo2 += AAO_AAOEventMethodInfo2;
            AAOObject.AAOEventDriverSampleInfo2 += AAO_AAOEventDriverSampleInfo2;
            AAOObject.AAOEventSampleChangeStatus += AAO_AAOEventSampleChangeStatus;
            AAOObject.AAOEventSampleStartTime += AAO_AAOEventSampleStartTime;
            AAOObject.AAOEventInsertBatch += AAO_AAOEventInsertBatch;
            AAOObject.AAOEventQueueSnapshot += AAO_AAOEventQueueSnapshot;
        }

        /// <summary>
        /// Asks for the security mode up to 20 times, one second apart, while the AAO object is not
        /// yet answering; returns -1 if every attempt fails, which Logon treats like any mode other
        /// than mixed mode.
        /// </summary>
        private int GetAAOSecurityMode()
        {
           int mode = -1;

            // Worst case about 20 s of waiting; the first successful call leaves the loop through
            // the break below.
            for (int count = 0; count < 20; count++)
            {
                try
                {
                    mode = AAOObject.GetSecurityMode("");
                }
                catch (Exception ex)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                break;
             }

            return mode;
        }

        /// <summary>
        /// Returns true only when the access object hands back a non-empty handle. On success it
        /// registers the user as logged on, takes the primary role unless a run is in progress,
        /// releases waiting CONNECT threads, syncs the project and restarts the status timer. Any
        /// exception escaping the steps makes it return false.
        /// </summary>
        public bool Logon(string theDomain, string username)
        {
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, "Logon Begin", "Logon");
            bool result = true;
            try
            {
                // Each Logon call sets the machine name, security mode, user, domain and password
                // again for this connection.
                computerName = System.Environment.MachineName;
                securityMode = GetAAOSecurityMode();
                userName = username;
                domainName = theDomain;
                password = AAORegManager.GetPass(domainName, userName);

                // Without a stored password the stored credentials are deleted and no logon is
                // tried; this early return skips the closing log line.
                if (String.IsNullOrEmpty(password))
                {
                    TraceLog.Write(System.Diagnostics.TraceLevel.Warning, "GetPass failed, deleting credentials", "Logon");
                    AAORegManager.DelCred(domainName, userName);
                    return false;
                }

                // Mixed mode logs on with the user's own credentials; every other mode uses empty
                // credentials and only the driver GUID.
                if (securityMode == (int)AAO_ENUM_SECURITY_MODE.AAO_ENUM_SECURITY_MODE_MIXEDMODE)
                {
                    TraceLog.Write(System.Diagnostics.TraceLevel.Error, "Mixed Mode", "Logon");
                    try
                    {
                        TraceLog.Write(System.Diagnostics.TraceLevel.Error, "comp: " + computerName + " user: " + userName + " domain: " + domainName, "AcquityAAO");
                        // A throw here or in the branch below is only logged; whether the logon
                        // worked is then judged from the handle.
                        AAOHandle = AAOObject.Logon(computerName, userName, password, domainName, DriverGUID, out userTypes);
                    }
                    catch (Exception ex)
                    {
                        TraceLog.WriteException(ex, ex.Message);
                    }
                }
                else
                {
                    try
                    {
                        TraceLog.Write(System.Diagnostics.TraceLevel.Info, "comp: " + computerName + " user: " + userName + " domain: " + domainName, "AcquityAAO");
                        AAOHandle = AAOObject.Logon("", "", "", "", driverGUID, out userTypes);
                    }
                    catch (Exception ex)
                    {
                        TraceLog.WriteException(ex, ex.Message);
                    }

                }

                // A non-empty handle is the sole test of success for both security modes.
                if (!String.IsNullOrEmpty(AAOHandle))
                {
                    AAORegManager.LoggedOn = true;
                    AAORegManager.SetUserLoggedOn(domainName, userName, true);

                    isLoggedOn = true;

                    // A user logging on mid-run does not become primary, so the running user's
                    // connection keeps handling the sync and sample events.
                    if (!IsRunning)
                        SetAsPrimaryUser();

                    if (loggedOnEvent == null)
                        TraceLog.Write(System.Diagnostics.TraceLevel.Info, "loggedOnEvent is null", "ANALYST");

                    // Releases every WaitForLoggedOn thread started by a CONNECT message.
                    loggedOnEvent.Set();

                    TraceLog.Write(System.Diagnostics.TraceLevel.Error, "Logon Successful: " + AAOHandle, "ANALYST");

                    try
                    {
                        // A failed project sync is logged and does not fail the logon.
                        SetAAOProject();
                    }
                    catch (Exception ex)
                    {
                        TraceLog.WriteException(ex, ex.Message);
                    }

                    try
                    {
                        // If this call throws, project changes are followed instead by a registry
                        // monitor whose change event calls SetAAOProject.
                        AAOObject.SendXMLMethodData(AAOHandle, null);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            registryMonitor =
                                new RegistryUtils.RegistryMonitor(@"HKEY_CURRENT_USER\Software\PE Sciex\Analyst\Analyst\LastFiles");
                            registryMonitor.RegChanged += new EventHandler(registryMon_RegChanged);
                            registryMonitor.RegChangeNotifyFilter = RegistryUtils.RegChangeNotifyFilter.Value;
                            registryMonitor.Start();
                            System.Diagnostics.Trace.WriteLine("registryMonitor started");
                        }
                        catch (Exception) { }
                    }

                    // Status is pushed every 2 s from the first interval on, by one timer a
                    // connection even when the user logs on again.
                    if (statusTimer != null) statusTimer.Dispose();
                    // First callback after 2000 ms, then every 2000 ms.
                    statusTimer = new System.Threading.Timer(timerDelegate,
                        null, statusIntervalInMS, statusIntervalInMS);
                }
                else
                {
                    TraceLog.Write(System.Diagnostics.TraceLevel.Error, String.Format("AAOHandle == string.Empty"), "Logon");
                    result = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the inner try blocks ends here, so Logon returns false
                // instead of throwing.
                TraceLog.WriteException(ex, ex.Message);
                result = false;
            }
            TraceLog.Write(System.Diagnostics.TraceLevel.Error, String.Format("Logon returning {0}", result), "Logon");
            return result;
        }

        /// <summary>
        /// Logoff does not stop the status timer; DISCONNECT pauses it before calling here, and the
        /// timer callback reports nothing once both flags are false.
        /// </summary>
        public void Logoff()
        {
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, "Logoff", "AnalystServer");

            if (isConnected)
            {
                // The count still includes this user, because the registry entry is cleared only
                // at the end; with two users registered the count is 2 and the connection stays
                // up.
                if (AAORegManager.UsersLoggedOn.Count <= 1) //second to last logoff
                {
                    isConnected = false;
                }
            }

            if (isLoggedOn)
            {
                isLoggedOn = false;
                // Reset so that the next CONNECT thread waits for a fresh logon.
                loggedOnEvent.Reset();
            }

            AAORegManager.SetUserLoggedOn(DomainName, UserName, false);
        }

        /// <summary>
        /// Runs on its own thread for each CONNECT message and blocks with no timeout until Logon
        /// sets the event.
        /// </summary>
        private void WaitForLoggedOn()
        {
            WaitHandle.WaitAll(new ManualResetEvent[] { loggedOnEvent }, Timeout.Infinite, true);

            // Only the first connection to get here sends the CONNECT sync, the idle status and
            // the detailed status; later ones just set the flag.
            if (!isConnected)
            {
                AAOObject.SendSync(AAOHandle, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_CONNECT, 0);

                SendState(SystemState.SystemStateIdle);

                #region Temporary detail status XML (pending SCIEX support for displaying detail status).  For ACQUITY AAO 1.6

                ASCIIEncoding encoding = new ASCIIEncoding();
                Byte[] data = encoding.GetBytes(detailedStatusXml);

                AAOObject.SendDetailedStatus(AAOHandle, data);
                #endregion Temporary detail status XML (pending SCIEX support for displaying detail status).  For ACQUITY AAO 1.6
            }

            TraceLog.Write(System.Diagnostics.TraceLevel.Error, "CONNECT", "AnalystServer");
            isConnected = true;

            string debugString = string.Format("AAO_ENUM_DRIVERSYNCMSG_CONNECT isLoggedOn = {0}", isLoggedOn ? "true" : "false");
            System.Diagnostics.Trace.WriteLine(debugString);
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, debugString, "AnalystServer");
        }

        /// <summary>
        /// Instrument state read by the status timer; in simulation, and for PRERUN and ABORT, the
        /// handlers set it directly.
        /// </summary>
        private SystemState _currentState;

        private SystemState currentState
        {
            get { return _currentState; }
            set { _currentState = value; }
        }

        const int statusIntervalInMS = 2000;
        private System.Threading.Timer statusTimer;
        private System.Threading.TimerCallback timerDelegate;
        /// <summary>
        /// Used only to log each state change once, not to limit what is sent.
        /// </summary>
        private SystemState lastState = SystemState.SystemStateOffline;

        private bool IsPrimaryUser
        {
            get
            {
                // The getter of CurrentPrimaryUserKey may first fill it from the interactive user,
                // in which case the interactive user's connection counts as primary.
                return AcquityAAOConnection.CurrentPrimaryUserKey == AcquityAAO.GetUserKey(DomainName, UserName);
            }
        }

        private bool IsInteractiveUser
        {
            get
            {
                // Exact string match on both name and domain against the registered interactive
                // user.
                return ((UserName == AAORegManager.UserName) && (DomainName == AAORegManager.Domain));
            }
        }

        /// <summary>
        /// Runs on a pool thread every 2 s for each logged-on instance; only the primary user's
        /// instance goes on, so status is reported once.
        /// </summary>
        private void statusTimer_Callback(object input)
        {
            if (!IsPrimaryUser)
                return;

            // In simulation a run ends by itself some 30 s after SAMPLEOUT.
            if (AcquityAAO.Simulate && IsConnected)
            {
                if (currentState == SystemState.SystemStateRunning)
                {
                    DateTime now = DateTime.Now;
                    // With runStartTime set by SAMPLEOUT, a tick at 31 s sends POSTRUN_COMPLETE
                    // and the next ticks report idle.
                    if ((now - runStartTime).TotalSeconds > 30)
                    {
                        currentState = SystemState.SystemStateIdle;
                        AAOObject.SendSync(AAOHandle, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE, 0);
                    }
                }
            }

            if ((isLoggedOn || isConnected) && (system != null))
            {
                int ids = 0;
                // In simulation the state is never read from the instrument, so currentState keeps
                // the value the handlers set.
                if (!AcquityAAO.Simulate)
                    system.GetState(out _currentState, out ids);

                // On each tick that finds the instrument in On_Ready, it is stopped and its sample
                // list ended; a failure is logged and status is still sent.
                if (currentState == SystemState.SystemStateOn_Ready)
                {
                    try
                    {
                        system.Stop();
                        system.EndSampleList();
                    }
                    catch (Exception ex)
                    {
                        TraceLog.WriteException(ex, "Error in End Sample List: ");
                    }
                }

                // Sent on every tick, changed or not.
                SendState(currentState);

            }
        }

        /// <summary>
        /// Maps an instrument state to a device and method status pair; Standby and unlisted states
        /// send nothing. Nothing is sent before a logon or connect, and send errors are logged
        /// without being rethrown.
        /// </summary>
        private void SendState(SystemState state)
        {
            if (isConnected || isLoggedOn)
            {
                try
                {
                    if (state != lastState)
                    {
                        TraceLog.Write(System.Diagnostics.TraceLevel.Info,
                            "Send State: " + Enum.GetName(typeof(SystemState), state), "AcquityAAO");
                        lastState = state;
                    }

                    switch (state)
                    {
                        case SystemState.SystemStateOffline:
                            AAOObject.SendBriefStatus(AAOHandle,
                                                   AAO_ENUM_DEVSTATUS.AAO_ENUM_DEVSTATUS_Offline,
                                                   AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Stopping);
                            break;

                        case SystemState.SystemStateOn_Ready:
                            AAOObject.SendBriefStatus(AAOHandle,
                                                   AAO_ENUM_DEVSTATUS.AAO_ENUM_DEVSTATUS_Running,
                                                   AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Ready);
                            break;

                        case SystemState.SystemStateIdle:
                            // collectData can still be draining buffered points after the
                            // instrument reports idle, so the method is reported as running until
                            // that thread ends.
                            if ((dataThread != null) && dataThread.IsAlive)
                                AAOObject.SendBriefStatus(AAOHandle,
                                                       AAO_ENUM_DEVSTATUS.AAO_ENUM_DEVSTATUS_Offline,
                                                       AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Running);
                            else
                                AAOObject.SendBriefStatus(AAOHandle,
                                                       AAO_ENUM_DEVSTATUS.AAO_ENUM_DEVSTATUS_Offline,
                                                       AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Idle);
                            break;

                        case SystemState.SystemStateStandby:
                            break;

                        case SystemState.SystemStateInjecting:
                            AAOObject.SendBriefStatus(AAOHandle,
                                                   AAO_ENUM_DEVSTATUS.AAO_ENUM_DEVSTATUS_Offline,
                                                   AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Injecting);
                            break;

                        case SystemState.SystemStateRunning:
                            AAOObject.SendBriefStatus(AAOHandle,
                                                   AAO_ENUM_DEVSTATUS.AAO_ENUM_DEVSTATUS_Offline,
                                                   AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Running);
                            break;

                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    TraceLog.WriteException(ex, "AAO SendState");
                }


            }
        }


        #region ---------Talrelor events handlers-----------

        /// <summary>
        /// Only the connection whose user name equals the interactive user's resyncs the project;
        /// the domain is not compared.
        /// </summary>
        private void AAO_AAOEventProjectChange(string projectName)
        {
            if (UserName != AAORegManager.UserName)
            {  //ignore other user interactive events
                return;
            }

            System.Diagnostics.Trace.WriteLine("Project changed from AAO_AAOEventProjectChange");
            SetAAOProject();
        }


        /// <summary>
        /// CONNECT starts a waiting thread on every instance before the primary check; all other
        /// messages are handled only by the primary user's instance and only while it is logged on.
        /// Duration is logged in whole seconds, so 1500 ms logs as 1.
        /// </summary>
        private void AAO_AAOEventDriverSyncMsg(AAO_ENUM_DRIVERSYNCMSG msg, object param)
        {
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();
            if (msg == AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_CONNECT)
            {
                Thread loggedOnThread = new Thread(new ThreadStart(WaitForLoggedOn));
                loggedOnThread.Start();
            }
            if (!IsPrimaryUser)
            {
                TraceLog.Write(System.Diagnostics.TraceLevel.Info, "AAO_ENUM_DRIVERSYNCMSG_CONNECT: Not Primary User", "AnalystServer");
                return;
            }

            if (isLoggedOn)
                switch (msg)
                {
                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_CONNECT:
                        break;

                    // Loads the stored method into the instrument, then acknowledges with
                    // PRERUN_COMPLETE even when SetupMethod threw.
                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN:
                        TraceLog.Write(System.Diagnostics.TraceLevel.Error, msg == AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN ? "PRERUN" : "READY", "AnalystServer");
                        try
                        {
                            system.SetupMethod(currentMethodXML);
                        }
                        catch (Exception ex)
                        {
                            TraceLog.WriteException(ex, "Error in SetupMethod: ");
                        }
                        AAOObject.SendSync(AAOHandle, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN_COMPLETE, 0);
                        AAOObject.SendBriefStatus(AAOHandle,
                                                   AAO_ENUM_DEVSTATUS.AAO_ENUM_DEVSTATUS_Offline,
                                                   AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Injecting);
                        if (AcquityAAO.Simulate)
                            currentState = SystemState.SystemStateInjecting;
                        IsRunning = true;
                        break;

                    // Picks and stages the next injection, prints the method to the log, starts
                    // the sample list and the run, then launches collectData.
                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_SAMPLEOUT:
                        TraceLog.Write(System.Diagnostics.TraceLevel.Error, "INJECT", "AnalystServer");

                        if (!receivedSampleInfo2)
                        {
                            TraceLog.Write(System.Diagnostics.TraceLevel.Error, "Did not receive SampleInfo2 event", "AnalystServer");
                        }

                        // Called outside the try block below, so an exception from staging the
                        // plate leaves this handler before the run and collectData start.
                        string runInfoXml = SetInjectionParameters();
                        TraceLog.Write(System.Diagnostics.TraceLevel.Error, runInfoXml, "AnalystServer");

                        LogSampleInfo(currentMethodXML);
                        TraceLog.Write(System.Diagnostics.TraceLevel.Info, "Post LogSampleInfo", "AnalystServer");

                        try
                        {
                            // In simulation no instrument is driven: SAMPLEOUT is echoed at once
                            // and the 30 s simulated run starts.
                            if (AcquityAAO.Simulate)
                            {
                                AAOObject.SendSync(AAOHandle, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_SAMPLEOUT, 0);
                                currentState = SystemState.SystemStateRunning;

                                runStartTime = DateTime.Now;
                            }
                            else
                            {
                                string uname = userName;
                                // An empty user name falls back to the operating system account
                                // running the process.
                                if (uname == String.Empty)
                                {
                                    uname = System.Environment.UserName;
                                }
                                system.StartSampleList(currentBatch, uname, "Analyst");
                                TraceLog.Write(System.Diagnostics.TraceLevel.Info, "Pre Run", "AnalystServer");
                                system.Run(currentMethodXML, runInfoXml);
                                TraceLog.Write(System.Diagnostics.TraceLevel.Info, "Post Run", "AnalystServer");
                            }
                            // Cleared only when starting the run did not throw.
                            receivedSampleInfo2 = false;
                        }
                        catch (Exception ex)
                        {
                            TraceLog.WriteException(ex, "Error Run Method: ");
                        }


                        // Cleared before the new thread starts so that an earlier abort does not
                        // stop this collection at once.
                        isAborted = false;
                        dataThread = new System.Threading.Thread(new System.Threading.ThreadStart(collectData));
                        dataThread.Start();
                        break;

                    // Acknowledges and reports running without touching the instrument.
                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_RUN:
                        TraceLog.Write(System.Diagnostics.TraceLevel.Error, "RUN", "AnalystServer");
                        AAOObject.SendSync(AAOHandle, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN_COMPLETE, 0);
                        AAOObject.SendBriefStatus(AAOHandle,
                                                   AAO_ENUM_DEVSTATUS.AAO_ENUM_DEVSTATUS_Offline,
                                                   AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Running);
                        IsRunning = true;
                        break;

                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN:
                        break;

                    // Sets idle and the abort flag, which makes collectData leave its loops; if
                    // collectData was in its data loop it also sends POSTRUN_COMPLETE when it
                    // leaves.
                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_ABORT:
                        currentState = SystemState.SystemStateIdle;
                        TraceLog.Write(System.Diagnostics.TraceLevel.Error, "ABORT", "AnalystServer");
                        isAborted = true;
                        try
                        {
                            system.EndSampleList();
                            system.Stop();
                        }
                        catch (Exception ex)
                        {
                            TraceLog.WriteException(ex, "Error in Abort, could not stop system: ");
                        }

                        AAOObject.SendSync(AAOHandle, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE, 0);
                        IsRunning = false;
                        break;

                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_RUN_ENDED:            // Method complete

                        TraceLog.Write(System.Diagnostics.TraceLevel.Error, "POSTRUN", "AnalystServer");

                        IsRunning = false;

                        break;

                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE:
                        IsRunning = false;

                        break;

                    // Turns off the flow and the lamp; errors are only logged.
                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_OFF:
                        TraceLog.Write(System.Diagnostics.TraceLevel.Error, "OFF", "AnalystServer");

                        try
                        {
                            system.FlowRate(false);
                            system.SetLamp(false);
                        }
                        catch (Exception ex)
                        {
                            TraceLog.WriteException(ex);
                        }
                        break;

                    // Handled only while logged on, which means Logon has created the status timer
                    // that is paused here.
                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_DISCONNECT:
                        TraceLog.Write(System.Diagnostics.TraceLevel.Error, "DISCONNECT", "AnalystServer");

                        try
                        {
                            if ((registryMonitor != null) && registryMonitor.IsMonitoring)
                                registryMonitor.Stop();
                        }
                        catch (Exception)
                        {
                        }

                        System.Diagnostics.Trace.WriteLine("registryMonitor stopped");

                        // The timer is paused, not disposed; the next successful Logon disposes it
                        // and builds a new one.
                        statusTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        Logoff();

                        IsRunning = false;
                        break;

                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_SAMPLEOUT_COMPLETE:
                        break;

                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_ABORT_COMPLETE:
                        break;

                    case AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_DISCONNECT_COMPLETE:
                        break;

                    default:
                        break;
                }

            stopWatch.Stop();
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, String.Format("Duration={0}, MSG={1}", stopWatch.ElapsedMilliseconds / 1000, Enum.GetName(typeof(AAO_ENUM_DRIVERSYNCMSG), msg)), "AnalystServer");
        }

        /// <summary>
        /// Uses the first entry not yet injected, marks it injected and records its volume; if none
        /// is left, a default entry is used. The entry after it, injected or not, is added as a
        /// second Injection. The plate at the injection's position is then made to match the
        /// entry's plate code before the run information XML is returned.
        /// </summary>
        private string SetInjectionParameters()
        {
            AnalystInjection analystInjection = new AnalystInjection();
            AnalystInjection nextAnalystInjection = null;

            for (int injectionIndex = 0; injectionIndex < injectionList.Count; injectionIndex++)
            {
                AnalystInjection temp = (AnalystInjection)injectionList[injectionIndex];
                if (!(temp.Injected))
                {
                    if (injectionIndex > 0)
                    {
                        string debugString = string.Format("Using injectionList[{0}]", injectionIndex);
                        TraceLog.Write(System.Diagnostics.TraceLevel.Error, debugString, "AnalystServer");
                    }

                    analystInjection = temp;
                    analystInjection.Injected = true;
                    currentInjectionVolume = analystInjection.Volume;
                    // The following entry is only peeked at and not marked injected.
                    if (injectionIndex + 1 < injectionList.Count)
                    {
                        nextAnalystInjection = (AnalystInjection)injectionList[injectionIndex + 1];
                    }
                    break;
                }
            }

            XmlDocument plateDoc = new XmlDocument();
            // Parsed from the instrument's current plate setup on every call.
            plateDoc.LoadXml(system.PlateSetup);

            // Looks for a Plate whose Position child equals the injection's plate position.
            XmlNode plateSetupNode = plateDoc.SelectSingleNode(@"/PlateSetup/Plates/Plate[Position=" + analystInjection.PlatePosition + "]");

            XmlDocument plateDefDoc = new XmlDocument();
            // Loaded on every call, from a file named after the plate code; a missing or malformed
            // file throws.
            plateDefDoc.Load(AcquitySettings.InstrumentsDirectory + @"\Plates\" + analystInjection.PlateCode + ".plate");

            // With no plate at that position, the definition's root element, with its Position
            // set, is imported and appended under Plates.
            if (plateSetupNode == null)
            {
                // create plateSetup entry for this location
                plateSetupNode = plateDefDoc.DocumentElement;
                plateSetupNode["Position"].InnerText = analystInjection.PlatePosition;

                XmlNode importedPlateSetupNode = plateDoc.ImportNode(plateSetupNode, true);

                XmlNode plateSetup = plateDoc.SelectSingleNode(@"/PlateSetup/Plates");
                plateSetup.AppendChild(importedPlateSetupNode);
                // Written back to the instrument only when the setup changed.
                system.PlateSetup = plateDoc.OuterXml;
            }
            else
            {
                // Plate name under PlateDef equal to the plate code means the setup already
                // matches and is left as it is.
                if (plateSetupNode["PlateDef"]["Name"].InnerText == analystInjection.PlateCode)
                {
                    TraceLog.Write(System.Diagnostics.TraceLevel.Error, "Plates Match: " + analystInjection.PlatePosition, "AnalystServer");
                }
                else
                {
                    // The definition's contents replace the old plate, including its own Position,
                    // so Position is set again afterwards.
                    plateSetupNode.InnerXml = plateDefDoc.DocumentElement.InnerXml;
                    plateSetupNode["Position"].InnerText = analystInjection.PlatePosition;
                    system.PlateSetup = plateDoc.OuterXml;

                }

            }

            // Location is plate position and well location joined by a colon, and volumes are
            // written with one decimal, so volume 5 becomes 5.0.
            string location = string.Format("{0}:{1}", analystInjection.PlatePosition, analystInjection.Location);
            if (nextAnalystInjection != null)
            {
                string nextLocation = string.Format("{0}:{1}", nextAnalystInjection.PlatePosition, nextAnalystInjection.Location);
                return "<RunInformation><Injection><Volume>" + analystInjection.Volume.ToString("F1")
                    + "</Volume><Location>" + location + "</Location></Injection><Injection><Volume>"
                    + nextAnalystInjection.Volume.ToString("F1") + "</Volume><Location>" + nextLocation + "</Location></Injection></RunInformation>";
            }
            else
            {
                return "<RunInformation><Injection><Volume>" + analystInjection.Volume.ToString("F1")
                    + "</Volume><Location>" + location + "</Location></Injection></RunInformation>";
            }
        }

        /// <summary>
        /// Stores the method for the next run. With no file name, the method comes as ASCII bytes
        /// in hiddenMethodData. Otherwise it is read from the file and its data rates are
        /// rewritten; a missing file keeps the previous method and run time.
        /// </summary>
        private void AAO_AAOEventMethodInfo2(string methodFilename, object methodData, object hiddenMethodData)
        {
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();
            if (!IsPrimaryUser)
            {
                TraceLog.Write(System.Diagnostics.TraceLevel.Info, "AAO_AAOEventMethodInfo2: Not Primary User", "AnalystServer");
                return;
            }

            if (isLoggedOn || isConnected)
            {
                XmlDocument doc = new XmlDocument();

                // The hidden data path skips ChangeDataRates, so its sampling rates are kept as
                // sent.
                if (methodFilename == string.Empty)
                {
                    currentMethodXML = Encoding.ASCII.GetString((byte[])hiddenMethodData);
                    doc.LoadXml(currentMethodXML);
                }
                else
                {
                    if (File.Exists(methodFilename))
                    {
                        doc.Load(methodFilename);
                        currentMethodXML = doc.OuterXml;

                        // Only the stored string is rewritten; doc keeps the original rates, and
                        // only RunTime is read from it.
                        ChangeDataRates(ref currentMethodXML, nonAAODataRates, AAODataRates);
                    }
                }

                XmlElement xmlElement = doc.DocumentElement;
                // RunTime must be present and parse as a float; each DataChannel of the next run
                // uses it. A missing file keeps the previous one.
                if (xmlElement != null)
                    currentRuntime = System.Convert.ToSingle(xmlElement["RunTime"].InnerText);
            }

            stopWatch.Stop();
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, String.Format("Duration={0}, MSG={1}", stopWatch.ElapsedMilliseconds / 1000, "AAO_AAOEventMethodInfo2"), "AnalystServer");
        }

        /// <summary>
        /// Rebuilds the injection list from the batch for every non-single sample event. Sample
        /// numbers are 1-based and taken from set 1; a sample that cannot be read is logged and
        /// takes the default injection, so later entries keep their places.
        /// </summary>
        private void AAO_AAOEventDriverSampleInfo2(object pAAOBatch, AAO_ENUM_BATCHFLAG batchFlag)
        {
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();
            if (!IsPrimaryUser)
            {
                TraceLog.Write(System.Diagnostics.TraceLevel.Info, "AAO_AAOEventDriverSampleInfo2: Not Primary User", "AnalystServer");
                return;
            }

            receivedSampleInfo2 = true;

            TraceLog.Write(System.Diagnostics.TraceLevel.Error, "Received AAO_AAOEventDriverSampleInfo2 event", "AnalystServer");
            if (isLoggedOn)
            {
                // AAO_ENUM_BATCHFLAG_INIT = 1 This is the first sample to process.
                // AAO_ENUM_BATCHFLAG_NONE = 2 No specific meaning.
                // AAO_ENUM_BATCHFLAG_END = 3 This is the last sample.
                // AAO_ENUM_BATCHFLAG_SINGLE = 4 This is a single sample.
                if (batchFlag != AAO_ENUM_BATCHFLAG.AAO_ENUM_BATCHFLAG_SINGLE)
                {
                    // The same object is read through both interfaces: sample details from one,
                    // counts and batch name from the other.
                    IAAO_BatchSampleObj batchSample = (IAAO_BatchSampleObj)pAAOBatch;
                    IAAO_BatchObj batch = (IAAO_BatchObj)pAAOBatch;


                    // In a three-sample batch, INIT sets lastRunningSample, NONE clears it and END
                    // sets it again; lastSample is set only for a one-sample batch and is never
                    // cleared here.
                    if ((batchFlag == AAO_ENUM_BATCHFLAG.AAO_ENUM_BATCHFLAG_END) || (batchFlag == AAO_ENUM_BATCHFLAG.AAO_ENUM_BATCHFLAG_INIT))
                    {
                        lastRunningSample = true;

                        if (batch.TotalNumSamples == 1)
                            lastSample = true;
                    }
                    else
                        lastRunningSample = false;


                    int totalNum = batch.TotalNumSamples;

                    currentBatch = batch.BatchName;

                    // Rebuilt from scratch, so Injected marks from earlier events are dropped.
                    injectionList.Clear();
                    for (int i = 0; i < totalNum; i++)
                    {
                        int sampleNum = i + 1;
                        try
                        {
                            injectionList.Add(
                                new AnalystInjection(
                                    batchSample.get_SamplePosition(1, sampleNum),
                                    batchSample.get_InjectionVolume(1, sampleNum),
                                    batchSample.get_PlateCode(1, sampleNum),
                                    batchSample.get_PlatePosition(1, sampleNum)));
                        }
                        catch (Exception)
                        {
                            string debugString = string.Format("Error getting index {0} for injectionList", sampleNum);
                            TraceLog.Write(System.Diagnostics.TraceLevel.Error, debugString, "AnalystServer");
                            injectionList.Add(new AnalystInjection());
                        }
                    }
                }
            }

            stopWatch.Stop();
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, String.Format("Duration={0}, MSG={1}", stopWatch.ElapsedMilliseconds / 1000, "AAO_AAOEventDriverSampleInfo2"), "AnalystServer");
        }

        /// <summary>
        /// Skips the interactive user's connection; on the others, a one-sample batch whose sample
        /// completes, fails or aborts while not running logs that connection off.
        /// </summary>
        private void AAO_AAOEventSampleChangeStatus(object pdispChangeStatus)
        {
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();
            if (IsInteractiveUser)
            {
                TraceLog.Write(System.Diagnostics.TraceLevel.Info, "AAO_AAOEventSampleChangeStatus: IsInteractiveUser", "AnalystServer");
                return;
            }

            if (lastSample)
            {
                SampleStatusServerLib.ChangeStatus changeStatus = (SampleStatusServerLib.ChangeStatus)pdispChangeStatus;

                if ((changeStatus.SampleStatus == SampleStatusServerLib.SAMPLE_STATUS.Completed)
                    || (changeStatus.SampleStatus == SampleStatusServerLib.SAMPLE_STATUS.Failed)
                    || (changeStatus.SampleStatus == SampleStatusServerLib.SAMPLE_STATUS.Aborted))
                {
                    if (currentState != SystemState.SystemStateRunning)
                        Logoff();
                }
            }

            stopWatch.Stop();
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, String.Format("Duration={0}, MSG={1}", stopWatch.ElapsedMilliseconds / 1000, "AAO_AAOEventSampleChangeStatus"), "AnalystServer");

        }

        /// <summary>
        /// Maps a unique sample ID to the user key recorded when its batch was inserted; the first
        /// key recorded for an ID is kept.
        /// </summary>
        private static Dictionary<int, string> batchOwners = new Dictionary<int, string>();
        /// <summary>
        /// Set by the primary user's connection when a sample start time arrives, and not reset
        /// here.
        /// </summary>
        private static ManualResetEvent sampleStart = new ManualResetEvent(false);

        /// <summary>
        /// On the interactive user's connection, a sample whose recorded owner is still logged on
        /// makes that owner the primary user before the primary check. Whichever connection is
        /// primary then sets sampleStart.
        /// </summary>
        private void AAO_AAOEventSampleStartTime(object pdispSampleStartTime)
        {
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();
            if (IsInteractiveUser)
            {
                TraceLog.Write(System.Diagnostics.TraceLevel.Info, "AAO_AAOEventSampleStartTime: IsInteractiveUser", "AnalystServer");

                SampleStatusServerLib.SampleStartTime sampleStartTime =
                    (SampleStatusServerLib.SampleStartTime)pdispSampleStartTime;

                if (batchOwners.ContainsKey(sampleStartTime.SampleID))
                {
                    if (CurrentPrimaryUserKey != batchOwners[sampleStartTime.SampleID])
                    {
                        // Ownership moves only to a user still in the logged-on list, so a
                        // logged-off owner does not take the primary role.
                        if (AAORegManager.UsersLoggedOn.Contains(batchOwners[sampleStartTime.SampleID]))
                            CurrentPrimaryUserKey = batchOwners[sampleStartTime.SampleID];
                    }
                }

                if (IsPrimaryUser)
                {
                    TraceLog.Write(System.Diagnostics.TraceLevel.Info, "AAO_AAOEventSampleStartTime: IsPrimaryUser", "AnalystServer");
                    sampleStart.Set();
                }
            }
            else
            {
                if (IsPrimaryUser)
                {
                    TraceLog.Write(System.Diagnostics.TraceLevel.Info, "AAO_AAOEventSampleStartTime: IsPrimaryUser", "AnalystServer");
                    sampleStart.Set();
                }
            }

            stopWatch.Stop();
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, String.Format("Duration={0}, MSG={1}", stopWatch.ElapsedMilliseconds / 1000, "AAO_AAOEventSampleStartTime"), "AnalystServer");
        }

        /// <summary>
        /// Only the interactive user's connection records owners, each under its own key; it also
        /// clears lastSample for the newly inserted batch.
        /// </summary>
        private void AAO_AAOEventInsertBatch(object pdispInsertBatch)
        {
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();
            if (!IsInteractiveUser)
            {
                TraceLog.Write(System.Diagnostics.TraceLevel.Info, "AAO_AAOEventInsertBatch: IsInteractiveUser", "AnalystServer");
                return;
            }

            SampleStatusServerLib.BatchInfo batchInfo = (SampleStatusServerLib.BatchInfo)pdispInsertBatch;

            foreach (SampleStatusServerLib.SampleInfo sampleInfo in batchInfo)
            {
                if (!(batchOwners.ContainsKey(sampleInfo.UniqueSampleID)))
                    batchOwners.Add(sampleInfo.UniqueSampleID, AcquityAAO.GetUserKey(DomainName, UserName));
            }
            lastSample = false;

            stopWatch.Stop();
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, String.Format("Duration={0}, MSG={1}", stopWatch.ElapsedMilliseconds / 1000, "AAO_AAOEventInsertBatch"), "AnalystServer");
        }


        /// <summary>
        /// Runs for every connection regardless of user and logs its duration.
        /// </summary>
        private void AAO_AAOEventQueueSnapshot(object pdispQueueSnapshot)
        {
            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();
            SampleStatusServerLib.QueueSnapshot queueSnapshot = (SampleStatusServerLib.QueueSnapshot)pdispQueueSnapshot;

            foreach (SampleStatusServerLib.BatchInfo batchInfo in queueSnapshot)
            {
                string ownerName = batchInfo.OwnerName;
            }

            stopWatch.Stop();
            TraceLog.Write(System.Diagnostics.TraceLevel.Info, String.Format("Duration={0}, MSG={1}", stopWatch.ElapsedMilliseconds / 1000, "AAO_AAOEventQueueSnapshot"), "AnalystServer");
        }
        #endregion

        /// <summary>
        /// Raised by the registry monitor started in Logon; any change under the watched key
        /// resyncs the project.
        /// </summary>
        private void registryMon_RegChanged(object sender, EventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("Project changed in Registry");

            SetAAOProject();
        }

        /// <summary>
        /// Reads the project name and root for this handle and sets them as the access object's
        /// project; both fields keep the values read.
        /// </summary>
        private void SetAAOProject()
        {
            currentProjectName = AAOObject.GetAnalystProject(AAOHandle, out currentProjectRoot);

            AAOObject.SetAAOProject(AAOHandle, currentProjectRoot, currentProjectName);
        }

        /// <summary>
        /// Runs on dataThread for one run. It builds one DataChannel per channel of the method,
        /// waits until the instrument runs, then drains and forwards data until the instrument
        /// stops and no full block is left, or until an abort. Leaving early through GetChannels
        /// failure, On_Ready or abort during the wait sends no POSTRUN_COMPLETE.
        /// </summary>
        private void collectData()
        {
            byte[] data;
            List<DataChannel> dataChannels = new List<DataChannel>();

            int numberOf2DChannels = 0;
            string channelInfoString = string.Empty;
            try
            {
                channelInfoString = system.GetChannels(currentMethodXML);
            }
            catch (Exception ex)
            {
                TraceLog.WriteException(ex, "dataThread could not GetChannels");
                return;
            }

            XmlDocument docInfo = new XmlDocument();
            docInfo.LoadXml(channelInfoString);
            XmlElement channelInfo = docInfo.DocumentElement;
            XmlNodeList channels = channelInfo.ChildNodes;

            // Each child node of the channel info root becomes one channel, sized with the
            // method's run time.
            foreach (XmlNode node in channels)
            {
                DataChannel dataChannel = new DataChannel(node, currentRuntime);
                if (dataChannel.DataFormat == DataChannel.InstrDataType.InstrData_2D_Uniform)
                {
                    numberOf2DChannels++;
                }
                dataChannels.Add(dataChannel);
            }

            bool[] headerFlags;
            SystemState systemState;
            int channelNumber = 0;
            int blockSize = 0;
            int numDataBytes = 0;

            int numPointsRequested2D = 0;

            headerFlags = new bool[dataChannels.Count];
            if (dataChannels.Count != 0)
            {
                // Start value for the 2D request: 2D channel count times the first channel's
                // XSamplingInterval; a header parsed later replaces it with that channel's
                // interval, e.g. 2 channels with interval 10 ask for 20 points.
                numPointsRequested2D = numberOf2DChannels * dataChannels[0].XSamplingInterval;
            }

            // Reused as the output buffer for both the 3D and the merged 2D logging calls.
            double[] interpBlendedData = new double[1];
            long pointsToRead = 0;

            #region Arrays to be logged

            string[] displayNames3D = new string[dataChannels.Count];
            string[] yUnits3D = new string[dataChannels.Count];
            string[] descriptions3D = new string[dataChannels.Count];
            string[] displayNames2D = new string[numberOf2DChannels];
            string[] yUnits2D = new string[numberOf2DChannels];
            string[] descriptions2D = new string[numberOf2DChannels];
            int channelTracker3D = 0;
            int channelTracker2D = 0;
            // Each pass handles the channel at index channelTracker3D + channelTracker2D, so
            // channels 3D, 2D, 2D fill displayNames3D[0] and then displayNames2D[0] and [1],
            // keeping channel order within each type.
            for (int i = 0; channelTracker3D + channelTracker2D < dataChannels.Count; i++)
            {
                int channelTracker = channelTracker3D + channelTracker2D;
                if (dataChannels[channelTracker].DataFormat == DataChannel.InstrDataType.InstrData_3D_Uniform)
                {
                    displayNames3D[channelTracker3D] = dataChannels[channelTracker].DisplayName;
                    yUnits3D[channelTracker3D] = dataChannels[channelTracker].YUnits;
                    descriptions3D[channelTracker3D] = dataChannels[channelTracker].Description;
                    channelTracker3D++;
                }
                else if (dataChannels[channelTracker].DataFormat == DataChannel.InstrDataType.InstrData_2D_Uniform)
                {
                    displayNames2D[channelTracker2D] = dataChannels[channelTracker].DisplayName;
                    yUnits2D[channelTracker2D] = dataChannels[channelTracker].YUnits;
                    descriptions2D[channelTracker2D] = dataChannels[channelTracker].Description;
                    channelTracker2D++;
                }
                // Every header starts unparsed, so nothing is logged until each channel has parsed
                // its own.
                headerFlags[channelTracker] = false;
            }

            #endregion

            // Polls every 250 ms; On_Ready or an abort before the instrument runs ends the thread
            // without logging anything.
            do
            {
                Thread.Sleep(250);
                system.GetState(out systemState, out channelNumber);
                if (systemState == SystemState.SystemStateOn_Ready
                   || isAborted)
                {
                    return;
                }
            } while (!(systemState == SystemState.SystemStateRunning));

            // SAMPLEOUT is sent back only once the instrument reports running.
            AAOObject.SendSync(AAOHandle, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_SAMPLEOUT, 0);
            AAOObject.SendBriefStatus(AAOHandle,
                                                   AAO_ENUM_DEVSTATUS.AAO_ENUM_DEVSTATUS_Offline,
                                                   AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Running);

            bool keepLogging = true;

            do
            {
                // Short sleep so the instrument buffers are drained about every 5 ms.
                Thread.Sleep(5);
                system.GetState(out systemState, out channelNumber);

                for (int i = 0; i < dataChannels.Count; i++)
                {
                    // Whatever bytes the channel has ready are appended to its own buffer.
                    system.GetData(dataChannels[i].ChannelID, out numDataBytes, out data);
                    dataChannels[i].AppendData(data, numDataBytes);

                    if (!headerFlags[i])
                    {
                        // Until its header parses, a channel forwards nothing; a parsed 2D header
                        // resets the 2D request size from its interval.
                        if (dataChannels[i].ParseHeader())
                        {
                            headerFlags[i] = true;

                            if (dataChannels[i].DataFormat == DataChannel.InstrDataType.InstrData_2D_Uniform)
                            {
                                numPointsRequested2D = dataChannels[i].XSamplingInterval * numberOf2DChannels;
                            }
                        }
                        else
                            continue;
                    }
                    else
                    {
                        // Parsed 2D channels wait for the merge after this loop.
                        if (dataChannels[i].DataFormat == DataChannel.InstrDataType.InstrData_2D_Uniform)
                        {
                            continue;
                        }
                        else if (dataChannels[i].DataFormat == DataChannel.InstrDataType.InstrData_3D_Uniform)
                        {
                            dataChannels[i].InterpolateData();

                            // One block is every wavelength times the sampling interval, e.g. 50
                            // wavelengths at interval 4 is 200 values; data is logged only when a
                            // full block is ready.
                            blockSize = dataChannels[i].AAOSignalDataWavelengths.Length * dataChannels[i].XSamplingInterval;
                            if (dataChannels[i].FillInterpolatedBuffer(blockSize, ref interpBlendedData))
                            {
                                try
                                {
                                    AAOObject.LogExtDADData(AAOHandle, 0, dataChannels[i].InterpolatedSpectralStart,
                                                                    dataChannels[i].AAOSpectralStop,
                                                                    dataChannels[i].AAOSpectralStep,
                                                                    dataChannels[i].XSamplingInterval,
                                                                    dataChannels[i].AAONumSignals,
                                                                    dataChannels[i].AAOSignalDataWavelengths,
                                                                    dataChannels[i].XSamplingInterval, 
                                                                    interpBlendedData);
                                }
                                catch (Exception ex)
                                {
                                    TraceLog.WriteException(ex, "Could not Log DAD data.");
                                }
                            }
                        }
                    }
                }

                // AllTrue is true for an empty array, so the count check stops a method without
                // channels from logging.
                if (AllTrue(headerFlags) && (dataChannels.Count != 0))
                {
                    if (Merge2DChannels(dataChannels, numPointsRequested2D, ref interpBlendedData))
                    {
                        try
                        {
                            AAOObject.LogExtADCData(AAOHandle, numberOf2DChannels,
                                dataChannels[0].XSamplingInterval,
                                displayNames2D, yUnits2D, descriptions2D,
                                                 dataChannels[0].XSamplingInterval,
                                                 interpBlendedData);
                        }
                        catch (Exception ex)
                        {
                            TraceLog.WriteException(ex, "Could not Log ADC data.");
                        }
                    }
                }

                // Counts whole blocks still buffered: 25 pending 2D points at interval 10 give 2,
                // while 9 give 0, so a partial block does not keep the loop going. A 3D channel
                // whose header has not set its wavelengths adds nothing.
                pointsToRead = 0;
                foreach (DataChannel dataChannel in dataChannels)
                {
                    if (dataChannel.DataFormat == DataChannel.InstrDataType.InstrData_2D_Uniform)
                        pointsToRead += dataChannel.PointsToRead2D() / dataChannel.XSamplingInterval;
                    else if (dataChannel.AAOSignalDataWavelengths != null)
                        pointsToRead += dataChannel.PointsToRead3D() / (dataChannel.AAOSignalDataWavelengths.Length * dataChannel.XSamplingInterval);
                }

                keepLogging = (pointsToRead > 0);
                if (dataChannels.Count == 0)
                {
                    keepLogging = false;
                }
            }
            // Keeps going while the instrument runs or full blocks remain, and stops on abort
            // whatever is left.
            while ((systemState == SystemState.SystemStateRunning
                    || keepLogging)
                    && !isAborted);
            AAOObject.SendSync(AAOHandle, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE, 0);
            AAOObject.SendBriefStatus(AAOHandle,
                                                   AAO_ENUM_DEVSTATUS.AAO_ENUM_DEVSTATUS_Offline,
                                                   AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Idle);
            try
            {
                // A sample list stays open between the samples of a batch and is ended only after
                // the last running sample or an abort.
                if (lastRunningSample || isAborted)
                    system.EndSampleList();
            }
            catch (Exception ex)
            {
                TraceLog.WriteException(ex, "Error in End Sample List: ");
            }
            TraceLog.Write(System.Diagnostics.TraceLevel.Error, "Done collecting data", "ANALYST");
        }

        /// <summary>
        /// Returns true for an empty array.
        /// </summary>
        private bool AllTrue(bool[] inArray)
        {
            foreach (bool b in inArray)
            {
                if (!(b))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fails when any 2D channel has less than one interval of points; otherwise takes one
        /// point from each 2D channel in list order until numPoints are filled, so channels A and B
        /// with numPoints 20 give A, B, A, B and so on, 10 each. With no 2D channels numPoints is 0
        /// and it returns true with an empty buffer; the buffer is replaced even on failure.
        /// </summary>
        private bool Merge2DChannels(List<DataChannel> list, int numPoints, ref double[] outBuffer)
        {
            outBuffer = new double[numPoints];
            foreach (DataChannel channel in list)
            {
                if ((channel.DataFormat == DataChannel.InstrDataType.InstrData_2D_Uniform)
                    && (channel.PointsToRead2D() < channel.XSamplingInterval))
                    return false;
            }

            int i = 0;
            while (i < numPoints)
            {
                foreach (DataChannel channel in list)
                {
                    if (channel.DataFormat == DataChannel.InstrDataType.InstrData_2D_Uniform)
                    {
                        outBuffer[i] = channel.ReadPoint();
                        i++;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Exact text replacement of every occurrence, one pair at a time in index order.
        /// </summary>
        private void ChangeDataRates(ref string methodXmlIn, string[] oldDataRates, string[] newDataRates)
        {
            for (int i = 0; i < oldDataRates.Length; i++)
            {
                methodXmlIn = methodXmlIn.Replace(oldDataRates[i], newDataRates[i]);
            }
        }

        /// <summary>
        /// Does nothing for an empty method. Otherwise the method must parse as XML, its printed
        /// text has its CRLF line breaks turned into commas, and a volume prefix is added, e.g.
        /// ",Injection Volume:10.0 uL,," for 10 uL, before it is logged.
        /// </summary>
        private void LogSampleInfo(string methodXml)
        {
            XmlDocument doc = new XmlDocument();

            if (methodXml != string.Empty)
            {
                string volumeUl = ",Injection Volume:" + currentInjectionVolume.ToString("F1") + " uL,,";

                doc.LoadXml(methodXml);

                string info = printer.PrintMethod(methodXml, PrintFormat.fmtText);
                info = info.Replace("\r\n", ",");
                info = volumeUl + info;

                AAOObject.LogExtAppInfo(AAOHandle, 0, info);
            }
        }
    }
}
