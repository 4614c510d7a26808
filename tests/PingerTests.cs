/*
 * Drives Pinger through its StatusRetrieved event: each test starts a check with SendAsync, and a
 * handler signals a ManualResetEventSlim that the test waits on for up to thirty seconds. The
 * tests expect one report per send carrying the constructor's asset, a new send started from
 * inside the handler to work, and a send after one that threw to work.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataModels;
using Xunit;

namespace Braroro.Elvovia.TC.Omnia.Adapters.Utils.Tests
{
    public class PingerTests
    {
        [Theory]
        [InlineData("127.0.0.1", PingerStatus.Up)]
        // Loopback's broadcast address: the kernel refuses to ping it, so every try fails at once.
        [InlineData("127.255.255.255", PingerStatus.Down)]
        public void ReportsStatusOnceWithItsAsset(string address, PingerStatus expected)
        {
            var asset = new Asset();
            var pinger = new Pinger(IPAddress.Parse(address), asset);
            var reports = new List<(PingerStatus Status, Asset Asset)>();
            using var reported = new ManualResetEventSlim();
            pinger.StatusRetrieved += (status, reportedAsset) =>
            {
                reports.Add((status, reportedAsset));
                reported.Set();
            };

            pinger.SendAsync();

            Assert.True(reported.Wait(30000));
            // Leaves time for a retry that reports again.
            Thread.Sleep(1000);
            // Assert.Single fails if the extra second of waiting let a duplicate report arrive.
            var report = Assert.Single(reports);
            Assert.Equal(expected, report.Status);
            Assert.Same(asset, report.Asset);
        }

        [Fact]
        public void ListenerMayStartTheNextCheck()
        {
            var pinger = new Pinger(IPAddress.Loopback, new Asset());
            var reports = 0;
            using var secondReport = new ManualResetEventSlim();
            pinger.StatusRetrieved += (status, asset) =>
            {
                if (++reports == 1)
                {
                    // Starts the second check from within the first report's handler, so the test
                    // passes only if a check can begin while the previous report is still being
                    // raised.
                    pinger.SendAsync();
                }
                else
                {
                    secondReport.Set();
                }
            };

            pinger.SendAsync();

            Assert.True(secondReport.Wait(30000));
        }

        [Fact]
        public void SendThatThrowsLetsTheNextCheckRun()
        {
            var pinger = new Pinger(null, new Asset());
            using var reported = new ManualResetEventSlim();
            pinger.StatusRetrieved += (status, asset) => reported.Set();

            // A null address makes this send throw, and the next send on a worker thread must
            // still report.
            Assert.Throws<ArgumentNullException>(() => pinger.SendAsync());
            pinger.IpAddress = IPAddress.Loopback;
            Task.Run(pinger.SendAsync);

            Assert.True(reported.Wait(30000));
        }
    }
}
