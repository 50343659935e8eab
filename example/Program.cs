/*
 * Checks every address given on the command line. Each address gets an asset and a Pinger, whose
 * StatusRetrieved handler prints the asset's uid, address and status and signals a shared
 * CountdownEvent. Sends start only after every pinger is built, and Main waits for one signal per
 * address.
 */
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.Adapters.Utils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Braroro.Elvovia.TC.Omnia.Adapters.Example
{
    /// <summary>
    /// Checks the addresses given on the command line
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Ping each address at once and print the status of its asset when it is retrieved
        /// </summary>
        /// <param name="args">Addresses to check</param>
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- ADDRESS [ADDRESS ...]");
                return;
            }

            var pingers = new List<Pinger>();
            // The count is the number of addresses, so with two addresses Wait returns after two
            // handler calls.
            using (var reported = new CountdownEvent(args.Length))
            {
                for (var i = 0; i < args.Length; i++)
                {
                    // Uids count from 1, so the first address gets asset1.
                    var asset = new Asset { Uid = $"asset{i + 1}" };
                    asset.Parameters.Add(new AssetParameter { Name = "IP_ADDRESS", Value = args[i] });
                    // IPAddress.Parse throws on text that is not an address, which ends Main
                    // before any send starts.
                    var pinger = new Pinger(IPAddress.Parse(args[i]), asset);
                    pinger.StatusRetrieved += (status, checkedAsset) =>
                    {
                        Console.WriteLine($"{checkedAsset.Uid} {checkedAsset.GetParameter("IP_ADDRESS").Value} {status}");
                        reported.Signal();
                    };
                    pingers.Add(pinger);
                }
                pingers.ForEach(pinger => pinger.SendAsync());
                reported.Wait();
            }
            // The pingers are disposed only after the wait.
            pingers.ForEach(pinger => pinger.Dispose());
        }
    }
}
