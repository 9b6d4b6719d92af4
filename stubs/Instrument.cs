// Stand-in for the LC instrument's system client: a simulated system whose state all instances
// share. Offline until Initialize, then Idle; Run goes Injecting for a second, Running for the
// method's RunTime, then On_Ready; Stop goes back to Idle, its data up to then still readable; flow and lamp both off is Standby. The
// data of each channel is computed from the time since the run began, with a peak in mid-run.
// What the driver asks of it is kept in Calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Talrelor.ACQUITY
{
    public enum SystemState
    {
        SystemStateOffline,
        SystemStateIdle,
        SystemStateStandby,
        SystemStateInjecting,
        SystemStateRunning,
        SystemStateOn_Ready
    }

    public enum PrintFormat
    {
        fmtText,
        fmtAnalystXML
    }

    public class InstrumentSystemClient
    {
        public static readonly Stubs.CallLog Calls = new Stubs.CallLog(false);

        private const double injectingSeconds = 1.0;
        private static readonly object sync = new object();
        private static bool initialized;
        private static bool flow = true;
        private static bool lamp = true;
        private static string plateSetup = "<PlateSetup><Plates /></PlateSetup>";
        private static List<XElement> runChannels;
        private static double runSeconds;
        private static DateTime runBegan;
        /// <summary>
        /// When the run was stopped; its data up to then can still be read.
        /// </summary>
        private static DateTime? runStopped;
        /// <summary>
        /// Points sent of each channel of the run, by channel ID; absent until its header is sent.
        /// </summary>
        private static Dictionary<int, int> pointsSent = new Dictionary<int, int>();

        public void Initialize(string options)
        {
            lock (sync) initialized = true;
        }

        public void GetState(out SystemState state, out int ids)
        {
            ids = 0;
            lock (sync)
            {
                double seconds = (DateTime.Now - runBegan).TotalSeconds;
                if (!initialized) state = SystemState.SystemStateOffline;
                else if (runChannels == null || runStopped != null) state = (flow || lamp) ? SystemState.SystemStateIdle : SystemState.SystemStateStandby;
                else if (seconds < injectingSeconds) state = SystemState.SystemStateInjecting;
                else if (seconds < injectingSeconds + runSeconds) state = SystemState.SystemStateRunning;
                else state = SystemState.SystemStateOn_Ready;
            }
        }

        public void SetupMethod(string method)
        {
            XElement.Parse(method);
            Calls.Record("SetupMethod", method);
        }

        public void StartSampleList(string batch, string user, string application)
        {
            Calls.Record("StartSampleList", batch, user, application);
        }

        public void EndSampleList()
        {
            Calls.Record("EndSampleList");
        }

        public void Run(string method, string runInformation)
        {
            XElement root = XElement.Parse(method);
            lock (sync)
            {
                runSeconds = (double)root.Element("RunTime") * 60;
                runChannels = root.Elements("Channel").ToList();
                pointsSent.Clear();
                flow = lamp = true;
                runBegan = DateTime.Now;
                runStopped = null;
            }
            Calls.Record("Run", method, runInformation);
        }

        public void Stop()
        {
            lock (sync) runStopped = runStopped ?? DateTime.Now;
            Calls.Record("Stop");
        }

        public void FlowRate(bool on)
        {
            lock (sync) flow = on;
            Calls.Record("FlowRate", on);
        }

        public void SetLamp(bool on)
        {
            lock (sync) lamp = on;
            Calls.Record("SetLamp", on);
        }

        public string PlateSetup
        {
            get { lock (sync) return plateSetup; }
            set
            {
                lock (sync) plateSetup = value;
                Calls.Record("PlateSetup", value);
            }
        }

        /// <summary>
        /// One Channel node a detector channel of the method, IDs counting from 1.
        /// </summary>
        public string GetChannels(string method)
        {
            return new XElement("Channels", XElement.Parse(method).Elements("Channel").Select((c, i) => new XElement("Channel",
                new XElement("ChannelID", i + 1),
                new XElement("DataFormat", (string)c.Element("Format") == "3D" ? "InstrData_3D_Uniform" : "InstrData_2D_Uniform"),
                new XElement("DisplayName", (string)c.Element("Name")),
                new XElement("YUnits", (string)c.Element("Units")),
                new XElement("Description", string.Format("{0}, {1} points/s", (string)c.Element("Name"), (int)c.Element("SamplingRate"))),
                new XElement("SamplingRate", (int)c.Element("SamplingRate"))))).ToString();
        }

        /// <summary>
        /// The bytes the channel produced since the last call: first the header, then the points
        /// due since the run began, little-endian.
        /// </summary>
        public void GetData(int channelID, out int count, out byte[] bytes)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            lock (sync)
            {
                if (runChannels != null && channelID >= 1 && channelID <= runChannels.Count)
                {
                    XElement channel = runChannels[channelID - 1];
                    int rate = (int)channel.Element("SamplingRate");
                    bool is3D = (string)channel.Element("Format") == "3D";
                    float start = is3D ? (float)channel.Element("StartWavelength") : 0;
                    float end = is3D ? (float)channel.Element("EndWavelength") : 0;
                    float resolution = is3D ? (float)channel.Element("Resolution") : 1;
                    int wavelengths = (int)Math.Ceiling((end - start) / resolution) + 1;
                    if (!pointsSent.ContainsKey(channelID))
                    {
                        writer.Write(rate);
                        if (is3D)
                        {
                            writer.Write(start);
                            writer.Write(end);
                            writer.Write(resolution);
                            writer.Write(wavelengths);
                        }
                        pointsSent[channelID] = 0;
                    }
                    double running = Math.Min(Math.Max(((runStopped ?? DateTime.Now) - runBegan).TotalSeconds - injectingSeconds, 0), runSeconds);
                    int due = (int)(running * rate);
                    for (int point = pointsSent[channelID]; point < due; point++)
                    {
                        double t = (double)point / rate;
                        double peak = Math.Exp(-0.5 * Math.Pow((t - runSeconds / 2) / (runSeconds / 12), 2));
                        if (!is3D) writer.Write((float)peak);
                        for (int w = 0; is3D && w < wavelengths; w++)
                            writer.Write((float)(peak * Math.Exp(-0.5 * Math.Pow((start + w * resolution - (start + end) / 2) / ((end - start) / 4 + 1), 2))));
                    }
                    pointsSent[channelID] = due;
                }
            }
            bytes = stream.ToArray();
            count = bytes.Length;
        }

        /// <summary>
        /// fmtText: one "Name: value" line a leaf element, joined by "\r\n"; fmtAnalystXML: one
        /// Field a leaf element.
        /// </summary>
        public string PrintMethod(string method, PrintFormat format)
        {
            IEnumerable<XElement> leaves = XElement.Parse(method).Descendants().Where(e => !e.HasElements);
            if (format == PrintFormat.fmtText)
                return string.Join("\r\n", leaves.Select(e => e.Name.LocalName + ": " + e.Value));
            return new XElement("Fields", leaves.Select(e => new XElement("Field",
                new XAttribute("Name", e.Name.LocalName), new XAttribute("Value", e.Value)))).ToString();
        }
    }
}
