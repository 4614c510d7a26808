/*
 * Checks whether a network asset answers ping and reports Up or Down through StatusRetrieved.
 * SendAsync takes a one-slot semaphore, waits a second, resets the failure count and starts an
 * asynchronous ping. The completion callback retries failed pings and, once a result is settled,
 * releases the semaphore and raises the event. A second SendAsync therefore blocks until the
 * previous check has reported.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.Adapters.Utils
{
    public class Pinger : IDisposable
    {
        /// <summary>
        /// Attempts allowed before Down is reported: failure counts 1 and 2 retry, count 3 reports
        /// Down.
        /// </summary>
        private int checkStateCounter = 3;

        public IPAddress IpAddress;

        private int timeout = 2000;

        private readonly Asset assetToPing;

        private readonly Ping pingSender;

        /// <summary>
        /// Held from SendAsync until the callback reports, so only one check runs at a time.
        /// </summary>
        private readonly Semaphore semaphoreObject = new Semaphore(1, 1);

        private readonly byte[] bufferToSend;

        private readonly PingOptions pingOptions;

        public event NotifyStatusRetrieved StatusRetrieved;

        private int currentStateCounterDown { get; set; }

        public Pinger(IPAddress ipAddress, Asset assetToPing)
        {
            this.IpAddress = ipAddress;
            this.assetToPing = assetToPing;
            this.pingSender = new Ping();

            pingSender.PingCompleted += PingCompletedCallback;
            bufferToSend = Encoding.ASCII.GetBytes("Diagnostic");
            // Time-to-live 64 with fragmentation disallowed.
            pingOptions = new PingOptions(64, true);
        }

        public void SendAsync()
        {
            this.semaphoreObject.WaitOne();

            // The delay runs while the semaphore is held, spacing successive checks.
            Thread.Sleep(1000);
            currentStateCounterDown = 0;
            try
            {
                this.pingSender.SendAsync(IpAddress, timeout, bufferToSend, pingOptions, this.assetToPing);
            }
            catch
            {
                // No callback will come to release the semaphore, so the next check would block forever.
                this.semaphoreObject.Release();
                throw;
            }
        }

        private void PingCompletedCallback(object sender, PingCompletedEventArgs e)
        {
            var asset = (Asset)e.UserState;
            var pingerStatus = PingerStatus.Up;

            if (e.Cancelled || e.Error != null)
            {
                pingerStatus = PingerStatus.Down;
            }

            // A missing reply compares unequal to Success, so it also counts as Down.
            if (e.Reply?.Status != IPStatus.Success)
            {
                pingerStatus = PingerStatus.Down;
            }

            if (pingerStatus == PingerStatus.Down)
            {
                currentStateCounterDown++;

                if (currentStateCounterDown < checkStateCounter)
                {
                    // Retrying keeps the semaphore held; the return skips the release and the
                    // event.
                    this.pingSender.SendAsync(IpAddress, timeout, bufferToSend, pingOptions, this.assetToPing);
                    return;
                }
            }

            // Released before the event, so a handler can start the next check without blocking.
            this.semaphoreObject.Release();

            StatusRetrieved?.Invoke(pingerStatus, asset);
        }

        public void Dispose()
        {
            this.pingSender.Dispose();
            this.semaphoreObject.Dispose();
        }

        public delegate void NotifyStatusRetrieved(PingerStatus status, Asset asset);
    }

    public enum PingerStatus
    {
        Up,
        Down
    }
}
