/*
 * Drives AcquityAAOConnection through the stub access object and checks what it sends, read back
 * from the static call logs of AnalystAccessObjectClass and InstrumentSystemClient. The connection
 * keeps its state in static fields, so the constructor resets them by reflection before every
 * test. It also detaches the handlers on aao, deletes the driver's registry key, stores a password
 * for the current Windows user, puts the instrument into a known state and clears both logs.
 * Dispose stops each status timer and logs off every connection a test opened. Each test raises
 * the program's events in the order a run needs and polls the logs for the driver's answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using AAOBatchLib;
using AAOLib;
using Microsoft.Win32;
using SampleStatusServerLib;
using Talrelor.ACQUITY;
using Xunit;

namespace Tests
{
    public class DriverTests : IDisposable
    {
        /// <summary>
        /// The flags reach both the private static fields of AcquityAAOConnection and the private
        /// instance fields behind the access object's events.
        /// </summary>
        private const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Tests rewrite this method with string Replace, so the texts 0.02 and
        /// &lt;SamplingRate&gt;20 must each occur once.
        /// </summary>
        private const string method = "<InstrumentMethod><RunTime>0.02</RunTime><Channel><Name>UV</Name><Format>2D</Format><Units>AU</Units><SamplingRate>20</SamplingRate></Channel></InstrumentMethod>";
        private static readonly string domain = Environment.UserDomainName;
        private static readonly string user = Environment.UserName;
        private readonly AnalystAccessObjectClass aao = AcquityAAOConnection.AAOObject;
        private readonly InstrumentSystemClient instrument = new InstrumentSystemClient();
        private readonly List<AcquityAAOConnection> connections = new List<AcquityAAOConnection>();

        public DriverTests()
        {
            // Field-like events store their handlers in private instance fields of delegate type.
            // Nulling every such field detaches all handlers attached to aao before this test.
            foreach (FieldInfo field in typeof(AnalystAccessObjectClass).GetFields(hidden).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                field.SetValue(aao, null);
            // These names must match the connection's private static fields. For a missing name
            // GetField returns null, and the constructor throws on SetValue.
            Set("_CurrentPrimaryUserKey", string.Empty);
            Set("isConnected", false);
            Set("lastSample", false);
            Set("lastRunningSample", false);
            Set("_IsRunning", false);
            ((System.Collections.ArrayList)Get(null, "injectionList")).Clear();
            ((Dictionary<int, string>)Get(null, "batchOwners")).Clear();
            AcquityAAO.Simulate = false;
            // false lets the delete pass quietly when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Talrelor\ACQUITY\AAO", false);
            // Every test starts with credentials stored for the interactive user.
            // StartWithoutAStoredPassword deletes that value to test the opposite case.
            EditorTests.StoreCredentials(domain + "\\" + user, "secret");
            instrument.Stop();
            instrument.FlowRate(true);
            instrument.SetLamp(true);
            instrument.PlateSetup = "<PlateSetup><Plates /></PlateSetup>";
            // The logs are cleared after the instrument calls above, so assertions such as a
            // single Stop count only what the driver does.
            AnalystAccessObjectClass.Calls.Clear();
            InstrumentSystemClient.Calls.Clear();
        }

        public void Dispose()
        {
            foreach (AcquityAAOConnection connection in connections)
            {
                // statusTimer is private, so it is read by reflection and disposed, when present,
                // before Logoff.
                Timer timer = (Timer)Get(connection, "statusTimer");
                if (timer != null) timer.Dispose();
                connection.Logoff();
            }
            // Removing the variable returns the stub's security mode to its default of 0 for the
            // next test.
            Environment.SetEnvironmentVariable("AAO_SECURITY_MODE", null);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Talrelor\ACQUITY\AAO", false);
        }

        private static void Set(string field, object value)
        {
            typeof(AcquityAAOConnection).GetField(field, hidden).SetValue(null, value);
        }

        private static object Get(object connection, string field)
        {
            return typeof(AcquityAAOConnection).GetField(field, hidden).GetValue(connection);
        }

        /// <summary>
        /// The connection is listed before Logon is asserted, so Dispose logs it off even when the
        /// assertion fails.
        /// </summary>
        private AcquityAAOConnection LogOn(string userDomain, string userName)
        {
            AcquityAAOConnection connection = new AcquityAAOConnection();
            connections.Add(connection);
            Assert.True(connection.Logon(userDomain, userName));
            return connection;
        }

        /// <summary>
        /// Every call the stub records starts with the session handle, so this keeps one
        /// connection's calls apart from another's. Calls made with an empty handle, as the project
        /// switch in the primary-user test does, match no connection.
        /// </summary>
        private static List<object[]> Sent(string call, AcquityAAOConnection connection)
        {
            return AnalystAccessObjectClass.Calls.Find(call).Where(c => (string)c[0] == connection.AAOObjectHandle).ToList();
        }

        private static AAO_ENUM_DRIVERSYNCMSG[] Syncs(AcquityAAOConnection connection)
        {
            return Sent("SendSync", connection).Select(c => (AAO_ENUM_DRIVERSYNCMSG)c[1]).ToArray();
        }

        /// <summary>
        /// In a SendBriefStatus record, index 1 is the device status and index 2 the method status.
        /// </summary>
        private static AAO_ENUM_METHODSTATUS[] Statuses(AcquityAAOConnection connection)
        {
            return Sent("SendBriefStatus", connection).Select(c => (AAO_ENUM_METHODSTATUS)c[2]).ToArray();
        }

        /// <summary>
        /// The loop polls up to 300 times, 50 ms apart, about 15 s in all, and the final check
        /// turns a still-false condition into a failed assertion.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        private void Raise(AAO_ENUM_DRIVERSYNCMSG msg)
        {
            aao.RaiseDriverSyncMsg(msg, null);
        }

        private static BatchSample Sample(string well, float volume, string plateCode, string platePosition)
        {
            return new BatchSample { SamplePosition = well, InjectionVolume = volume, PlateCode = plateCode, PlatePosition = platePosition };
        }

        /// <summary>
        /// PRERUN and SAMPLEOUT, then waits for the run's POSTRUN_COMPLETE; returns the run information.
        /// </summary>
        private string Inject(AcquityAAOConnection connection)
        {
            // Counting the POSTRUN_COMPLETE already sent lets the wait work for the second and
            // later injections on one connection.
            int runs = Syncs(connection).Count(m => m == AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE);
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN);
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_SAMPLEOUT);
            WaitFor(() => Syncs(connection).Count(m => m == AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE) == runs + 1);
            // The run information is the second argument of the instrument's most recent Run call,
            // as in instrument.Run(method, runInformation).
            return (string)InstrumentSystemClient.Calls.Find("Run").Last()[1];
        }

        [Fact]
        public void LogonWithAStoredPasswordMakesThePrimaryUserAndStartsTheStatus()
        {
            AcquityAAOConnection connection = LogOn(domain, user);
            // The stub records domain, backslash and user, so a lone backslash means the driver
            // passed empty names in mode 0.
            Assert.Equal("\\", Sent("Logon", connection).Single()[1]);
            Assert.Equal(domain + "\\" + user, AcquityAAOConnection.CurrentPrimaryUserKey);
            Assert.Single(Sent("SetAAOProject", connection));
            Assert.Contains(domain + "\\" + user, AAORegManager.UsersLoggedOn);
            // Idle must arrive as a brief status on this connection's handle within WaitFor's 15
            // s.
            WaitFor(() => Statuses(connection).Contains(AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Idle));

            Environment.SetEnvironmentVariable("AAO_SECURITY_MODE", "2");
            EditorTests.StoreCredentials("LAB\\analyst", "pw");
            // In mode 2 the stub refuses empty names, so this logon records LAB\analyst, and the
            // later logon becomes the primary user.
            AcquityAAOConnection mode2 = LogOn("LAB", "analyst");
            Assert.Equal("LAB\\analyst", Sent("Logon", mode2).Single()[1]);
            Assert.Equal("LAB\\analyst", AcquityAAOConnection.CurrentPrimaryUserKey);
        }

        [Fact]
        public void StartWithoutAStoredPasswordRemovesTheCredentialsAndEnds()
        {
            // Only the current user's password value is deleted, and the Credentials key stays.
            // Main then returns 1, clears the last-user flag and never calls Logon.
            Registry.CurrentUser.OpenSubKey(@"Software\Talrelor\ACQUITY\AAO\Credentials", true).DeleteValue(domain + "\\" + user);
            Assert.True(AAORegManager.IsLastUserCurrentUser);
            Assert.Equal(1, AcquityAAO.Main(new string[0]));
            Assert.False(AAORegManager.IsLastUserCurrentUser);
            Assert.Empty(AnalystAccessObjectClass.Calls.Find("Logon"));
        }

        [Fact]
        public void ConnectIsAnsweredOnceLoggedOnAndOnlyOnce()
        {
            AcquityAAOConnection connection = new AcquityAAOConnection();
            connections.Add(connection);
            // No CONNECT is answered before any logon. The 300 ms sleeps give a late answer time
            // to appear.
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_CONNECT);
            Thread.Sleep(300);
            Assert.Empty(AnalystAccessObjectClass.Calls.Find("SendSync"));

            Assert.True(connection.Logon(domain, user));
            WaitFor(() => AcquityAAOConnection.IsConnected);
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_CONNECT);
            Thread.Sleep(300);
            // Across both CONNECTs, exactly one CONNECT is sent back, with Idle as the first brief
            // status and a single detailed status.
            Assert.Equal(new[] { AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_CONNECT }, Syncs(connection));
            Assert.Equal(AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Idle, Statuses(connection).First());
            Assert.Single(Sent("SendDetailedStatus", connection));
        }

        [Fact]
        public void StatusFollowsTheInstrumentAndStopsItAtReady()
        {
            AcquityAAOConnection connection = LogOn(domain, user);
            // The run is started on the instrument directly, not through the access object. The
            // driver must still notice it, stop the instrument once, end its sample list and
            // report Ready.
            instrument.Run(method, "<RunInformation />");
            WaitFor(() => InstrumentSystemClient.Calls.Find("EndSampleList").Count == 1);
            Assert.Single(InstrumentSystemClient.Calls.Find("Stop"));
            SystemState state;
            int ids;
            instrument.GetState(out state, out ids);
            Assert.Equal(SystemState.SystemStateIdle, state);
            Assert.Contains(AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Ready, Statuses(connection));
        }

        [Fact]
        public void MethodInfoTakesHiddenDataOrAFileWithItsDataRatesRewritten()
        {
            LogOn(domain, user);
            aao.RaiseMethodInfo2(string.Empty, null, Encoding.ASCII.GetBytes(method));
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN);
            // Hidden data reaches SetupMethod unchanged, and the check is made after a PRERUN.
            Assert.Equal(method, InstrumentSystemClient.Calls.Find("SetupMethod").Last()[0]);

            string file = Path.Combine(Path.GetTempPath(), "rates.xml");
            // The file says RunTime 1.5 and SamplingRate 80. What reaches SetupMethod has 1.5 but
            // 20 again, so the file's rate is rewritten, while its run time is kept and stored in
            // currentRuntime.
            File.WriteAllText(file, method.Replace("0.02", "1.5").Replace("<SamplingRate>20", "<SamplingRate>80"));
            aao.RaiseMethodInfo2(file, null, null);
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN);
            Assert.Equal(method.Replace("0.02", "1.5"), InstrumentSystemClient.Calls.Find("SetupMethod").Last()[0]);
            Assert.Equal(1.5f, (float)Get(connections[0], "currentRuntime"));
        }

        [Fact]
        public void SampleInfoBecomesTheInjectionListAndItsPlatesTheSetup()
        {
            AcquityAAOConnection connection = LogOn(domain, user);
            instrument.PlateSetup = "<PlateSetup><Plates><Plate><Position>1</Position><PlateDef><Name>Other</Name></PlateDef></Plate></Plates></PlateSetup>";
            // Clearing after the plate setup above is written leaves only the driver's PlateSetup
            // calls to count.
            InstrumentSystemClient.Calls.Clear();
            aao.RaiseMethodInfo2(string.Empty, null, Encoding.ASCII.GetBytes(method));
            aao.RaiseDriverSampleInfo2(new AAOBatch("B", Sample("B,3", 2f, "ANSI-96well2mL", "1"), Sample("C,4", 3f, "ANSI-96well2mL", "2")), AAO_ENUM_BATCHFLAG.AAO_ENUM_BATCHFLAG_NEITHER);

            // The run information lists the samples still to inject, each with its volume to one
            // decimal and its location as plate position, colon, well. The first run lists B,3 and
            // C,4, the second C,4 alone, and the third, with none left, the default of 10.0 at
            // 1:A,1.
            Assert.Equal("<RunInformation><Injection><Volume>2.0</Volume><Location>1:B,3</Location></Injection><Injection><Volume>3.0</Volume><Location>2:C,4</Location></Injection></RunInformation>", Inject(connection));
            Assert.Equal("<RunInformation><Injection><Volume>3.0</Volume><Location>2:C,4</Location></Injection></RunInformation>", Inject(connection));
            Assert.Equal("<RunInformation><Injection><Volume>10.0</Volume><Location>1:A,1</Location></Injection></RunInformation>", Inject(connection));

            // Position 1 held another plate (replaced), position 2 none (added), then 1 matched.
            Assert.Equal(2, InstrumentSystemClient.Calls.Find("PlateSetup").Count);
            // After the driver's changes, both positions hold the batch's plate code.
            XmlDocument setup = new XmlDocument();
            setup.LoadXml(instrument.PlateSetup);
            Assert.Equal(new[] { "1:ANSI-96well2mL", "2:ANSI-96well2mL" },
                setup.SelectNodes("/PlateSetup/Plates/Plate").Cast<XmlNode>().Select(p => p["Position"].InnerText + ":" + p["PlateDef"]["Name"].InnerText));

            // A sample that cannot be read takes the default injection, not the next sample's.
            aao.RaiseDriverSampleInfo2(new AAOBatch("B", null, Sample("D,5", 4f, "ANSI-96well2mL", "1")), AAO_ENUM_BATCHFLAG.AAO_ENUM_BATCHFLAG_NEITHER);
            Assert.Equal("<RunInformation><Injection><Volume>10.0</Volume><Location>1:A,1</Location></Injection><Injection><Volume>4.0</Volume><Location>1:D,5</Location></Injection></RunInformation>", Inject(connection));
        }

        [Fact]
        public void SampleOutRunsTheInjectionAndLogsItsData()
        {
            AcquityAAOConnection connection = LogOn(domain, user);
            string pda = "<Channel><Name>PDA</Name><Format>3D</Format><Units>AU</Units><SamplingRate>5</SamplingRate><StartWavelength>210.5</StartWavelength><EndWavelength>215.5</EndWavelength><Resolution>1.2</Resolution></Channel>";
            string uv2 = "<Channel><Name>UV2</Name><Format>2D</Format><Units>mAU</Units><SamplingRate>20</SamplingRate></Channel>";
            // The method becomes RunTime 0.05 with three channels. UV is at rate 20, PDA is 3D at
            // rate 5 from 210.5 to 215.5 with resolution 1.2, and UV2 is at rate 20.
            aao.RaiseMethodInfo2(string.Empty, null, Encoding.ASCII.GetBytes(method.Replace("0.02", "0.05").Replace("</InstrumentMethod>", pda + uv2 + "</InstrumentMethod>")));
            aao.RaiseDriverSampleInfo2(new AAOBatch("B", Sample("B,3", 2f, "ANSI-96well2mL", "1")), AAO_ENUM_BATCHFLAG.AAO_ENUM_BATCHFLAG_END);
            Inject(connection);

            Assert.Equal(new[] { AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN_COMPLETE, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_SAMPLEOUT, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE }, Syncs(connection));
            Assert.Equal(AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Injecting, Statuses(connection).First());
            Assert.Equal(AAO_ENUM_METHODSTATUS.AAO_ENUM_METHODSTATUS_Idle, Statuses(connection).Last());
            // The run information text starts with the sample's volume, the run time and the first
            // channel's name.
            Assert.StartsWith(",Injection Volume:2.0 uL,,RunTime: 0.05,Name: UV,", (string)Sent("LogExtAppInfo", connection).Single()[2]);
            // The instrument's sample list is opened with the batch name, the interactive user's
            // name and the text Analyst.
            Assert.Equal(new object[] { "B", user, "Analyst" }, InstrumentSystemClient.Calls.Find("StartSampleList").Single());

            List<object[]> adc = Sent("LogExtADCData", connection);
            Assert.Equal(3, adc.Count);
            // The three blocks each hold as many points per channel as that channel's rate. 40 is
            // 20 points for each of UV and UV2, taken in turn as the merge test shows.
            Assert.All(adc, block => Assert.Equal(40, ((double[])block[7]).Length));
            Assert.Equal(new[] { "UV", "UV2" }, (string[])adc[0][3]);
            List<object[]> dad = Sent("LogExtDADData", connection);
            Assert.Equal(3, dad.Count);
            // The PDA range 210.5 to 215.5 becomes the whole wavelengths 211 to 215, one apart,
            // though the resolution is 1.2. Each block's 25 values are 5 spectra of 5 wavelengths
            // at rate 5.
            Assert.Equal(new[] { 211f, 212f, 213f, 214f, 215f }, (float[])dad[0][7]);
            Assert.All(dad, block => Assert.Equal(25, ((double[])block[9]).Length));
            // The test ends only after two EndSampleList calls have reached the instrument.
            WaitFor(() => InstrumentSystemClient.Calls.Find("EndSampleList").Count == 2);
        }

        [Fact]
        public void AbortOffRunAndDisconnectActAsTheConnectionSays()
        {
            AcquityAAOConnection connection = LogOn(domain, user);
            // RUN and RUN_ENDED toggle the static IsRunning flag.
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_RUN);
            Assert.True(AcquityAAOConnection.IsRunning);
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_RUN_ENDED);
            Assert.False(AcquityAAOConnection.IsRunning);
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_ABORT);
            Assert.True(connection.IsAborted);
            Assert.Single(InstrumentSystemClient.Calls.Find("EndSampleList"));
            Assert.Single(InstrumentSystemClient.Calls.Find("Stop"));
            // Over RUN, RUN_ENDED and ABORT, the connection sends back only PRERUN_COMPLETE and
            // then POSTRUN_COMPLETE.
            Assert.Equal(new[] { AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN_COMPLETE, AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE }, Syncs(connection));

            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_OFF);
            SystemState state;
            int ids;
            instrument.GetState(out state, out ids);
            Assert.Equal(SystemState.SystemStateStandby, state);

            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_DISCONNECT);
            Assert.False(connection.IsLoggedOn);
            Assert.DoesNotContain(domain + "\\" + user, AAORegManager.UsersLoggedOn);
            int statuses = Statuses(connection).Length;
            // An unchanged count of brief statuses after 2.5 s is taken to show that status
            // reporting ended with the disconnect.
            Thread.Sleep(2500);
            Assert.Equal(statuses, Statuses(connection).Length);
        }

        [Fact]
        public void SimulatedRunEndsByItselfAfterThirtySeconds()
        {
            AcquityAAO.Simulate = true;
            AcquityAAOConnection connection = LogOn(domain, user);
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_CONNECT);
            WaitFor(() => AcquityAAOConnection.IsConnected);
            aao.RaiseMethodInfo2(string.Empty, null, Encoding.ASCII.GetBytes(method));
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN);
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_SAMPLEOUT);
            Assert.Contains(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_SAMPLEOUT, Syncs(connection));
            // In simulation SAMPLEOUT is answered, but the instrument receives no Run.
            Assert.Empty(InstrumentSystemClient.Calls.Find("Run"));

            Thread.Sleep(2500);
            Assert.DoesNotContain(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE, Syncs(connection));
            // Moving the private static runStartTime 61 s into the past puts the run beyond its
            // simulated length, so POSTRUN_COMPLETE can be awaited within WaitFor's 15 s.
            Set("runStartTime", DateTime.Now.AddSeconds(-61));
            WaitFor(() => Syncs(connection).Contains(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE));
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_ABORT);
        }

        [Fact]
        public void OnlyThePrimaryUserActsAndTheBatchOwnerTakesOver()
        {
            EditorTests.StoreCredentials("LAB\\analyst", "pw");
            AcquityAAOConnection interactive = LogOn(domain, user);
            AcquityAAOConnection other = LogOn("LAB", "analyst");
            // The later logon becomes primary, and RUN is then answered on its handle only.
            Assert.Equal("LAB\\analyst", AcquityAAOConnection.CurrentPrimaryUserKey);
            Raise(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_RUN);
            Assert.Empty(Syncs(interactive));
            Assert.Single(Syncs(other));

            // The project is switched through the stub with an empty handle, which Sent filters
            // out. It is set back afterwards because the stub keeps the project in a static field.
            string database;
            string project = aao.GetAnalystProject("", out database);
            aao.SetAAOProject("", database, "Other");
            aao.RaiseProjectChange("Other");
            // Index 2 of a SetAAOProject record is the project name. The interactive connection
            // follows the change, while the other connection still has only the call from its
            // logon.
            Assert.Equal("Other", Sent("SetAAOProject", interactive).Last()[2]);
            Assert.Single(Sent("SetAAOProject", other));
            aao.SetAAOProject("", database, project);

            // A batch holding sample 7 with no OwnerName, followed by a start time for sample 7,
            // makes the interactive user primary again.
            aao.RaiseInsertBatch(new BatchInfo { new SampleInfo { UniqueSampleID = 7 } });
            aao.RaiseSampleStartTime(new SampleStartTime { SampleID = 7 });
            Assert.Equal(domain + "\\" + user, AcquityAAOConnection.CurrentPrimaryUserKey);

            aao.RaiseDriverSampleInfo2(new AAOBatch("B", Sample("A,1", 1f, "ANSI-96well2mL", "1")), AAO_ENUM_BATCHFLAG.AAO_ENUM_BATCHFLAG_END);
            // Completing the sample of the END batch logs off the analyst connection and leaves
            // the interactive one logged on.
            aao.RaiseSampleChangeStatus(new ChangeStatus { SampleStatus = SAMPLE_STATUS.Completed });
            Assert.False(other.IsLoggedOn);
            Assert.True(interactive.IsLoggedOn);
        }

        [Fact]
        public void DataChannelReadsItsHeaderInterpolatesOntoTheGridAndMerges2DChannels()
        {
            DataChannel pda = Channel(1, "InstrData_3D_Uniform", 2);
            // These 12 bytes are an int 2 followed by the floats 200.4 and 202.9. ParseHeader
            // refuses them until the next 20 bytes add 1.0, the int 3 and the values 0, 1, 2.
            pda.AppendData(Floats(2, 200.4f, 202.9f).Take(12).ToArray(), 12);
            Assert.False(pda.ParseHeader());
            pda.AppendData(BitConverter.GetBytes(1.0f).Concat(BitConverter.GetBytes(3)).Concat(Floats(0f, 1f, 2f)).ToArray(), 20);
            Assert.True(pda.ParseHeader());
            // The grid holds the whole wavelengths inside 200.4 to 202.9, which are 201 and 202.
            Assert.Equal(new[] { 201f, 202f }, pda.AAOSignalDataWavelengths);
            Assert.Equal(201f, pda.InterpolatedSpectralStart);
            Assert.Equal(202f, pda.AAOSpectralStop);
            pda.InterpolateData();
            double[] grid = null;
            Assert.True(pda.FillInterpolatedBuffer(2, ref grid));
            // 0.6 and 1.6 are what linear interpolation gives if the values 0, 1, 2 lie at 200.4,
            // 201.4 and 202.4, 1.0 apart. For example, 201 lies 0.6 of the way from 0 to 1.
            Assert.Equal(0.6, grid[0], 3);
            Assert.Equal(1.6, grid[1], 3);
            // Taking 2 interpolated points leaves none to read.
            Assert.Equal(0, pda.PointsToRead3D());

            DataChannel a = Channel(1, "InstrData_2D_Uniform", 2);
            DataChannel b = Channel(2, "InstrData_2D_Uniform", 2);
            a.AppendData(Floats(2).Concat(Floats(1f, 2f, 3f)).ToArray(), 16);
            b.AppendData(Floats(2).Concat(Floats(10f)).ToArray(), 8);
            Assert.True(a.ParseHeader() && b.ParseHeader());
            // Merge2DChannels is private, so it is invoked by reflection, and args[2] is its
            // output array, read back after the call.
            MethodInfo merge = typeof(AcquityAAOConnection).GetMethod("Merge2DChannels", hidden);
            object[] args = { new List<DataChannel> { a, pda, b }, 4, null };
            // To fill 4 values from two 2D channels, it needs 2 points from each. b holds only 10,
            // so it returns false.
            Assert.False((bool)merge.Invoke(new AcquityAAOConnection(), args));
            b.AppendData(Floats(20f, 30f).ToArray(), 8);
            Assert.True((bool)merge.Invoke(new AcquityAAOConnection(), args));
            // Once b holds 10, 20 and 30, points from a and b alternate and the 3D channel is
            // skipped. This leaves a's 3 unread.
            Assert.Equal(new double[] { 1, 10, 2, 20 }, (double[])args[2]);
            Assert.Equal(1, a.PointsToRead2D());
        }

        private static DataChannel Channel(int id, string format, int rate)
        {
            // The channel XML fills in the id, data format and sampling rate that the DataChannel
            // constructor reads.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(string.Format("<Channel><ChannelID>{0}</ChannelID><DataFormat>{1}</DataFormat><DisplayName>C</DisplayName><YUnits>AU</YUnits><Description>C</Description><SamplingRate>{2}</SamplingRate></Channel>", id, format, rate));
            return new DataChannel(doc.DocumentElement, 1f);
        }

        /// <summary>
        /// An int followed by floats, each in BitConverter's machine byte order. A call with a lone
        /// int, as Floats(2), resolves here and gives just the int's 4 bytes.
        /// </summary>
        private static IEnumerable<byte> Floats(int first, params float[] values)
        {
            return BitConverter.GetBytes(first).Concat(values.SelectMany(BitConverter.GetBytes));
        }

        private static IEnumerable<byte> Floats(params float[] values)
        {
            return values.SelectMany(BitConverter.GetBytes);
        }
    }
}
