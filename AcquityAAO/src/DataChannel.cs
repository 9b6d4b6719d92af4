using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Talrelor.ACQUITY
{
    /// <summary>
    /// One detector channel of a run: buffers the instrument's data stream, reads its header, and
    /// hands the points on as the acquisition program takes them. A 2D channel gives one value a
    /// point; a 3D channel one spectrum a point, interpolated onto a whole-nanometre grid.
    /// </summary>
    public class DataChannel
    {
        public enum InstrDataType
        {
            InstrData_2D_Uniform,
            InstrData_3D_Uniform
        }

        private readonly List<byte> raw = new List<byte>();
        private readonly Queue<double> points;
        private bool headerParsed;
        private float rawStart;
        private float resolution;
        private int rawWavelengths;

        /// <summary>
        /// From the channel's node of the instrument's channel information; the buffer is sized
        /// for runTime minutes of points.
        /// </summary>
        public DataChannel(XmlNode channel, float runTime)
        {
            ChannelID = int.Parse(channel["ChannelID"].InnerText);
            DataFormat = (InstrDataType)Enum.Parse(typeof(InstrDataType), channel["DataFormat"].InnerText);
            DisplayName = channel["DisplayName"].InnerText;
            YUnits = channel["YUnits"].InnerText;
            Description = channel["Description"].InnerText;
            XSamplingInterval = int.Parse(channel["SamplingRate"].InnerText);
            points = new Queue<double>((int)(runTime * 60 * XSamplingInterval));
        }

        public int ChannelID { get; private set; }
        public InstrDataType DataFormat { get; private set; }
        public string DisplayName { get; private set; }
        public string YUnits { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Points a second: the header's, or before the header the channel information's.
        /// </summary>
        public int XSamplingInterval { get; private set; }

        public float InterpolatedSpectralStart { get; private set; }
        public float AAOSpectralStop { get; private set; }
        public float AAOSpectralStep { get; private set; }
        public int AAONumSignals { get; private set; }
        public float[] AAOSignalDataWavelengths { get; private set; }

        public void AppendData(byte[] data, int count)
        {
            raw.AddRange(data.Take(count));
            Parse2D();
        }

        /// <summary>
        /// False until the whole header has arrived. 2D: int32 sampling rate; 3D: int32 sampling
        /// rate, float32 start, end and resolution in nm, int32 wavelengths a spectrum.
        /// </summary>
        public bool ParseHeader()
        {
            bool is3D = (DataFormat == InstrDataType.InstrData_3D_Uniform);
            if (raw.Count < (is3D ? 20 : 4)) return false;
            byte[] header = Take(is3D ? 20 : 4);
            XSamplingInterval = BitConverter.ToInt32(header, 0);
            if (is3D)
            {
                rawStart = BitConverter.ToSingle(header, 4);
                resolution = BitConverter.ToSingle(header, 12);
                rawWavelengths = BitConverter.ToInt32(header, 16);
                InterpolatedSpectralStart = (float)Math.Ceiling(rawStart);
                AAOSpectralStop = (float)Math.Floor(BitConverter.ToSingle(header, 8));
                AAOSpectralStep = 1;
                AAONumSignals = (int)(AAOSpectralStop - InterpolatedSpectralStart) + 1;
                AAOSignalDataWavelengths = Enumerable.Range(0, AAONumSignals).Select(i => InterpolatedSpectralStart + i).ToArray();
            }
            headerParsed = true;
            Parse2D();
            return true;
        }

        /// <summary>
        /// Turns each whole raw spectrum into values on the grid, by linear interpolation between
        /// the raw wavelengths on either side.
        /// </summary>
        public void InterpolateData()
        {
            while (headerParsed && raw.Count >= rawWavelengths * 4)
            {
                byte[] spectrum = Take(rawWavelengths * 4);
                foreach (float wavelength in AAOSignalDataWavelengths)
                {
                    double at = (wavelength - rawStart) / resolution;
                    int below = Math.Min(Math.Max((int)Math.Floor(at), 0), rawWavelengths - 2);
                    double low = BitConverter.ToSingle(spectrum, below * 4);
                    double high = BitConverter.ToSingle(spectrum, below * 4 + 4);
                    points.Enqueue(low + (high - low) * (at - below));
                }
            }
        }

        public int PointsToRead2D()
        {
            return points.Count;
        }

        public int PointsToRead3D()
        {
            return points.Count;
        }

        public double ReadPoint()
        {
            return points.Dequeue();
        }

        /// <summary>
        /// Takes the oldest count grid values, when that many are buffered.
        /// </summary>
        public bool FillInterpolatedBuffer(int count, ref double[] buffer)
        {
            if (points.Count < count) return false;
            buffer = new double[count];
            for (int i = 0; i < count; i++)
                buffer[i] = points.Dequeue();
            return true;
        }

        private void Parse2D()
        {
            while (headerParsed && DataFormat == InstrDataType.InstrData_2D_Uniform && raw.Count >= 4)
                points.Enqueue(BitConverter.ToSingle(Take(4), 0));
        }

        private byte[] Take(int count)
        {
            byte[] taken = raw.GetRange(0, count).ToArray();
            raw.RemoveRange(0, count);
            return taken;
        }
    }
}
