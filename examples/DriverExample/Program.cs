/*
 * Runs the driver's Main on a second thread and plays the acquisition program against it through
 * the stub access object. Once the driver has sent method data, it connects, hands over a method
 * as hidden data, raises two injections and disconnects. Each injection raises the sample info,
 * PRERUN and SAMPLEOUT, then polls the stub's call log until the driver has sent one more
 * POSTRUN_COMPLETE, and only then raises it in turn.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using AAOBatchLib;
using AAOLib;
using Talrelor.ACQUITY;

namespace DriverExample
{
    /// <summary>
    /// Plays the acquisition program's part for one batch of two injections: starts the driver as
    /// its start does, raises the events on the shared access object, and waits for each run to
    /// end. What the driver sends is printed as it comes, one line a call.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The run time is 0.05. There are two 2D UV channels at sampling rate 20 and one 3D PDA
        /// channel at rate 2, covering 210 to 220 with resolution 1.2.
        /// </summary>
        private const string method = "<InstrumentMethod><RunTime>0.05</RunTime>"
            + "<Channel><Name>UV 254 nm</Name><Format>2D</Format><Units>AU</Units><SamplingRate>20</SamplingRate></Channel>"
            + "<Channel><Name>UV 280 nm</Name><Format>2D</Format><Units>AU</Units><SamplingRate>20</SamplingRate></Channel>"
            + "<Channel><Name>PDA 210-220 nm</Name><Format>3D</Format><Units>AU</Units><SamplingRate>2</SamplingRate>"
            + "<StartWavelength>210</StartWavelength><EndWavelength>220</EndWavelength><Resolution>1.2</Resolution></Channel>"
            + "</InstrumentMethod>";

        public static int Main()
        {
            int driverExit = -1;
            // driverExit is written on the driver thread and read only after Join, which orders
            // the write before the read.
            Thread driver = new Thread(() => driverExit = AcquityAAO.Main(new string[0]));
            driver.Start();
            // The wait also ends if the driver thread has already exited. Only a timeout of 600
            // polls of 100 ms, about 60 s, leads to the message and exit code 1.
            if (!WaitFor(() => AnalystAccessObjectClass.Calls.Find("SendXMLMethodData").Count == 1 || !driver.IsAlive))
            {
                Console.WriteLine("The driver did not log on: store the interactive user's password (README).");
                return 1;
            }

            AnalystAccessObjectClass aao = AcquityAAOConnection.AAOObject;
            aao.RaiseDriverSyncMsg(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_CONNECT, null);
            // The method goes as ASCII bytes in the hidden-data argument, with an empty file name.
            aao.RaiseMethodInfo2(string.Empty, null, Encoding.ASCII.GetBytes(method));

            BatchSample first = new BatchSample { SamplePosition = "A,1", InjectionVolume = 5f, PlateCode = "ANSI-96well2mL", PlatePosition = "1" };
            BatchSample second = new BatchSample { SamplePosition = "A,2", InjectionVolume = 7.5f, PlateCode = "ANSI-96well2mL", PlatePosition = "1" };
            // The first event carries both samples with flag NEITHER. The second carries only the
            // sample not yet run, flagged END.
            Inject(aao, new AAOBatch("Example batch", first, second), AAO_ENUM_BATCHFLAG.AAO_ENUM_BATCHFLAG_NEITHER, 1);
            Inject(aao, new AAOBatch("Example batch", second), AAO_ENUM_BATCHFLAG.AAO_ENUM_BATCHFLAG_END, 2);

            aao.RaiseDriverSyncMsg(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_DISCONNECT, null);
            driver.Join();
            Console.WriteLine("Driver ended with " + driverExit);
            return driverExit;
        }

        private static void Inject(AnalystAccessObjectClass aao, AAOBatch batch, AAO_ENUM_BATCHFLAG flag, int run)
        {
            Console.WriteLine("--- injection " + run);
            aao.RaiseDriverSampleInfo2(batch, flag);
            aao.RaiseDriverSyncMsg(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_PRERUN, null);
            aao.RaiseDriverSyncMsg(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_SAMPLEOUT, null);
            // run is 1 and then 2, so the wait lasts until the driver's POSTRUN_COMPLETE count
            // equals the injections so far. The result of WaitFor is not checked, so after 60 s
            // the answer is raised anyway.
            WaitFor(() => AnalystAccessObjectClass.Calls.Find("SendSync").Count(c => (AAO_ENUM_DRIVERSYNCMSG)c[1] == AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE) == run);
            aao.RaiseDriverSyncMsg(AAO_ENUM_DRIVERSYNCMSG.AAO_ENUM_DRIVERSYNCMSG_POSTRUN_COMPLETE, null);
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // The loop makes at most 600 checks 100 ms apart, and one more check afterwards gives
            // the result.
            for (int i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }
}
