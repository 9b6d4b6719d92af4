// Stand-in for the acquisition program: its access object (AAOLib.AnalystAccessObjectClass), its
// method files (AcqMethodSvrLib, VendorAppMethodSvr), batches (AAOBatchLib) and sample status
// objects (SampleStatusServerLib). Every instance talks to one program, so the state is static.
// The security mode comes from the environment variable AAO_SECURITY_MODE (default 0). What a
// driver or editor sends is kept in Calls and written to the console; the Raise methods are the
// program's side, for examples and tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AcqMethodSvrLib;
using VendorAppMethodSvr;

namespace AAOLib
{
    public class AnalystAccessObjectClass
    {
        public static readonly Stubs.CallLog Calls = new Stubs.CallLog(true);

        private static string projectDatabase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Projects");
        private static string project = "Default";

        public event Action<string> AAOEventProjectChange;
        public event Action<AAO_ENUM_DRIVERSYNCMSG, object> AAOEventDriverSyncMsg;
        public event Action<string, object, object> AAOEventMethodInfo2;
        public event Action<object, AAO_ENUM_BATCHFLAG> AAOEventDriverSampleInfo2;
        public event Action<object> AAOEventSampleChangeStatus;
        public event Action<object> AAOEventSampleStartTime;
        public event Action<object> AAOEventInsertBatch;
        public event Action<object> AAOEventQueueSnapshot;

        public int GetSecurityMode(string reserved)
        {
            return int.Parse(Environment.GetEnvironmentVariable("AAO_SECURITY_MODE") ?? "0");
        }

        /// <summary>
        /// Returns a new session handle; in mode 2 an empty user name or password is refused.
        /// </summary>
        public string Logon(string computerName, string userName, string password, string domainName, string appGuid, out string userTypes)
        {
            if (GetSecurityMode("") == 2 && (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)))
                throw new UnauthorizedAccessException("Logon refused for " + domainName + "\\" + userName);
            userTypes = string.Empty;
            string handle = Guid.NewGuid().ToString("B");
            Calls.Record("Logon", handle, domainName + "\\" + userName, appGuid, computerName);
            return handle;
        }

        public string GetAnalystProject(string handle, out string database)
        {
            database = projectDatabase;
            return project;
        }

        public void SetAAOProject(string handle, string database, string projectName)
        {
            projectDatabase = database;
            project = projectName;
            Calls.Record("SetAAOProject", handle, database, projectName);
        }

        /// <summary>
        /// Reads a method file of the current project; an empty file is a method with no vendor
        /// parts, a missing one throws.
        /// </summary>
        public object LoadAnalystMethod(string handle, string fileName)
        {
            string text = File.ReadAllText(MethodPath(fileName));
            AcqMethod method = new AcqMethod();
            if (text.Trim().Length == 0) return method;
            foreach (XElement part in XElement.Parse(text).Elements("VendorAppMethod"))
                method.Parts.Add(new VendorAppMethod((string)part.Attribute("Guid"))
                {
                    MethodData = Convert.FromBase64String((string)part.Element("MethodData")),
                    HiddenMethodData = Convert.FromBase64String((string)part.Element("HiddenMethodData")),
                    InjectionVolumeRange = ((string)part.Attribute("InjectionVolumeRange")).Split(' ').Select(float.Parse).ToArray()
                });
            return method;
        }

        /// <summary>
        /// The method's vendor part for the application GUID, added when absent.
        /// </summary>
        public object FindSWAppMethodObject(string handle, AcqMethod method, string appGuid)
        {
            VendorAppMethod part = method.Parts.FirstOrDefault(p => string.Equals(p.Guid, appGuid, StringComparison.OrdinalIgnoreCase));
            if (part == null)
            {
                part = new VendorAppMethod(appGuid);
                method.Parts.Add(part);
            }
            return part;
        }

        public string SaveAnalystMethod(string handle, string fileName, AcqMethod method)
        {
            string path = MethodPath(fileName);
            new XElement("AcqMethod", method.Parts.Select(p => new XElement("VendorAppMethod",
                new XAttribute("Guid", p.Guid),
                new XAttribute("InjectionVolumeRange", string.Join(" ", p.InjectionVolumeRange)),
                new XElement("MethodData", Convert.ToBase64String((byte[])p.MethodData)),
                new XElement("HiddenMethodData", Convert.ToBase64String((byte[])p.HiddenMethodData))))).Save(path);
            Calls.Record("SaveAnalystMethod", handle, path);
            return path;
        }

        private static string MethodPath(string fileName)
        {
            return Path.Combine(projectDatabase, project, "Acquisition Methods", fileName);
        }

        public void SendXMLMethodData(string handle, object methodData)
        {
            Calls.Record("SendXMLMethodData", handle, methodData);
        }

        public void SendSync(string handle, AAO_ENUM_DRIVERSYNCMSG msg, int param)
        {
            Calls.Record("SendSync", handle, msg, param);
        }

        public void SendDetailedStatus(string handle, byte[] status)
        {
            Calls.Record("SendDetailedStatus", handle, status);
        }

        public void SendBriefStatus(string handle, AAO_ENUM_DEVSTATUS deviceStatus, AAO_ENUM_METHODSTATUS methodStatus)
        {
            Calls.Record("SendBriefStatus", handle, deviceStatus, methodStatus);
        }

        public void LogExtDADData(string handle, int detector, float startWavelength, float stopWavelength, float stepWavelength,
            float samplingRate, int numSignals, float[] wavelengths, int numSpectra, double[] data)
        {
            Calls.Record("LogExtDADData", handle, detector, startWavelength, stopWavelength, stepWavelength, samplingRate, numSignals, wavelengths, numSpectra, data);
        }

        public void LogExtADCData(string handle, int numChannels, float samplingRate, string[] names, string[] units,
            string[] descriptions, int numPoints, double[] data)
        {
            Calls.Record("LogExtADCData", handle, numChannels, samplingRate, names, units, descriptions, numPoints, data);
        }

        public void LogExtAppInfo(string handle, int kind, string info)
        {
            Calls.Record("LogExtAppInfo", handle, kind, info);
        }

        public void RaiseProjectChange(string projectName)
        {
            if (AAOEventProjectChange != null) AAOEventProjectChange(projectName);
        }

        public void RaiseDriverSyncMsg(AAO_ENUM_DRIVERSYNCMSG msg, object param)
        {
            if (AAOEventDriverSyncMsg != null) AAOEventDriverSyncMsg(msg, param);
        }

        public void RaiseMethodInfo2(string methodFilename, object methodData, object hiddenMethodData)
        {
            if (AAOEventMethodInfo2 != null) AAOEventMethodInfo2(methodFilename, methodData, hiddenMethodData);
        }

        public void RaiseDriverSampleInfo2(object batch, AAO_ENUM_BATCHFLAG batchFlag)
        {
            if (AAOEventDriverSampleInfo2 != null) AAOEventDriverSampleInfo2(batch, batchFlag);
        }

        public void RaiseSampleChangeStatus(SampleStatusServerLib.ChangeStatus changeStatus)
        {
            if (AAOEventSampleChangeStatus != null) AAOEventSampleChangeStatus(changeStatus);
        }

        public void RaiseSampleStartTime(SampleStatusServerLib.SampleStartTime sampleStartTime)
        {
            if (AAOEventSampleStartTime != null) AAOEventSampleStartTime(sampleStartTime);
        }

        public void RaiseInsertBatch(SampleStatusServerLib.BatchInfo batchInfo)
        {
            if (AAOEventInsertBatch != null) AAOEventInsertBatch(batchInfo);
        }

        public void RaiseQueueSnapshot(SampleStatusServerLib.QueueSnapshot queueSnapshot)
        {
            if (AAOEventQueueSnapshot != null) AAOEventQueueSnapshot(queueSnapshot);
        }
    }
}

namespace AcqMethodSvrLib
{
    /// <summary>
    /// An acquisition method: the vendor parts of the applications that take part in it.
    /// </summary>
    public class AcqMethod
    {
        internal readonly List<VendorAppMethod> Parts = new List<VendorAppMethod>();
    }
}

namespace VendorAppMethodSvr
{
    public class VendorAppMethod
    {
        internal VendorAppMethod(string guid)
        {
            Guid = guid;
        }

        internal string Guid { get; private set; }

        internal float[] InjectionVolumeRange = new float[3];

        public object MethodData { get; set; } = new byte[0];

        public object HiddenMethodData { get; set; } = new byte[0];

        public void SetInjectionVolumeRange(float max, float min, float defaultVolume)
        {
            InjectionVolumeRange = new[] { max, min, defaultVolume };
        }
    }
}

namespace AAOBatchLib
{
    public interface IAAO_BatchObj
    {
        int TotalNumSamples { get; }
        string BatchName { get; }
    }

    public interface IAAO_BatchSampleObj
    {
        string get_SamplePosition(int set, int sample);
        float get_InjectionVolume(int set, int sample);
        string get_PlateCode(int set, int sample);
        string get_PlatePosition(int set, int sample);
    }

    public class BatchSample
    {
        public string SamplePosition;
        public float InjectionVolume;
        public string PlateCode;
        public string PlatePosition;
    }

    /// <summary>
    /// A batch of one set, its samples numbered from 1.
    /// </summary>
    public class AAOBatch : IAAO_BatchObj, IAAO_BatchSampleObj
    {
        private readonly BatchSample[] samples;

        public AAOBatch(string batchName, params BatchSample[] samples)
        {
            BatchName = batchName;
            this.samples = samples;
        }

        public int TotalNumSamples
        {
            get { return samples.Length; }
        }

        public string BatchName { get; private set; }

        public string get_SamplePosition(int set, int sample)
        {
            return samples[sample - 1].SamplePosition;
        }

        public float get_InjectionVolume(int set, int sample)
        {
            return samples[sample - 1].InjectionVolume;
        }

        public string get_PlateCode(int set, int sample)
        {
            return samples[sample - 1].PlateCode;
        }

        public string get_PlatePosition(int set, int sample)
        {
            return samples[sample - 1].PlatePosition;
        }
    }
}

namespace SampleStatusServerLib
{
    public enum SAMPLE_STATUS
    {
        Completed,
        Failed,
        Aborted
    }

    public class ChangeStatus
    {
        public SAMPLE_STATUS SampleStatus;
    }

    public class SampleStartTime
    {
        public int SampleID;
    }

    public class SampleInfo
    {
        public int UniqueSampleID;
    }

    public class BatchInfo : List<SampleInfo>
    {
        public string OwnerName;
    }

    public class QueueSnapshot : List<BatchInfo>
    {
    }
}
