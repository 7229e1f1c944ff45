using System.ComponentModel;
using System.Threading;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// Runs a write to the unit; the progress handlers read the byte counts of the last report.
    /// A report of 0 bytes to send is the pages' signal of a failed write.
    /// </summary>
    public class WriteBackgroundWorker : BackgroundWorker
    {
        public long BytesSent, BytesToSend;

        /// <summary>
        /// The unit being written, for the pages' messages.
        /// </summary>
        public DeviceType DeviceType;

        private bool offUiThread;

        /// <summary>
        /// Starts the work. The CCR pages start the next unit's worker from a worker, where there
        /// is no UI thread to post the reports to: BackgroundWorker would then raise them on pool
        /// threads at once and out of order (two handlers seeing 100 % restarted a unit twice).
        /// Such a worker raises its reports in turn on its own thread; those handlers reach the
        /// controls through ThreadHelper.
        /// </summary>
        public new void RunWorkerAsync()
        {
            offUiThread = SynchronizationContext.Current == null;
            base.RunWorkerAsync();
        }

        public void Report(int percent, long bytesSent, long bytesToSend)
        {
            BytesSent = bytesSent;
            BytesToSend = bytesToSend;
            if (offUiThread)
                OnProgressChanged(new ProgressChangedEventArgs(percent, null));
            else
                ReportProgress(percent);
        }
    }

    /// <summary>
    /// Runs a licence read; a report of 0 bytes to read is the page's signal of a failed read.
    /// </summary>
    public class ReadLicenseBackgroundWorker : BackgroundWorker
    {
        public long BytesRead, BytesToRead;

        public void Report(int percent, long bytesRead, long bytesToRead)
        {
            BytesRead = bytesRead;
            BytesToRead = bytesToRead;
            ReportProgress(percent);
        }
    }
}
