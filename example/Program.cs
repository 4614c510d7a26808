/*
 * Pings each command-line address in turn and prints one status line per address before starting
 * the next.
 */
using System;
using System.Net;
using System.Threading;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.Adapters.Utils;

namespace Braroro.Elvovia.TC.Omnia.Adapters.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (var address in args)
            {
                using var pinger = new Pinger(IPAddress.Parse(address), new Asset());
                using var reported = new ManualResetEventSlim();
                pinger.StatusRetrieved += (status, asset) =>
                {
                    Console.WriteLine($"{address}: {status}");
                    reported.Set();
                };
                pinger.SendAsync();
                // Waits with no timeout until the handler calls Set; the using declarations then
                // dispose both objects before the next address.
                reported.Wait();
            }
        }
    }
}
