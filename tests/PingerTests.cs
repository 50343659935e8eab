using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.Adapters.Utils;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace Braroro.Elvovia.TC.Omnia.Adapters.Tests
{
    /// <summary>
    /// Tests of Pinger, run in the README's network namespace, where 127.0.0.2 answers nothing
    /// </summary>
    public class PingerTests
    {
        /// <summary>
        /// Longest wait for a result, so a fault fails the test rather than hanging it
        /// </summary>
        private static readonly TimeSpan waitLimit = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Check the asset on loopback; the handler, if any, may start more checks. Returns the statuses
        /// retrieved and the debug lines of the asset
        /// </summary>
        private static (PingerStatus[] Statuses, string[] Lines) Check(Asset asset, int results, Action<Pinger, PingerStatus> handler)
        {
            var output = new StringWriter();
            var taken = new PingerStatus[results];
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                using (var pinger = new Pinger(IPAddress.Loopback, asset))
                {
                    var statuses = new BlockingCollection<PingerStatus>();
                    pinger.StatusRetrieved += (status, reported) =>
                    {
                        Assert.Same(asset, reported);
                        statuses.Add(status);
                        handler?.Invoke(pinger, status);
                    };
                    pinger.SendAsync();
                    for (var i = 0; i < results; i++)
                    {
                        Assert.True(statuses.TryTake(out taken[i], waitLimit));
                    }
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            return (taken, output.ToString().Split('\n').Where(l => l.Contains($"uid {asset.Uid} ")).Select(l => l.TrimEnd()).ToArray());
        }

        /// <summary>
        /// A loopback asset is reported Up, and its one reply is logged at debug level
        /// </summary>
        [Fact]
        public void LoopbackIsUpAndLogged()
        {
            var asset = new Asset { Uid = "loopback-up" };
            asset.Parameters.Add(new AssetParameter { Name = "IP_ADDRESS", Value = "127.0.0.1" });
            var (statuses, lines) = Check(asset, 1, null);

            var line = Assert.Single(lines);
            Assert.Equal(new[] { PingerStatus.Up }, statuses);
            Assert.Contains(" DEBUG ", line);
            Assert.EndsWith("uid loopback-up with address 127.0.0.1 status Up - Actual Received: Success", line);
        }

        /// <summary>
        /// A handler starts the next check itself: an address whose send throws is reported Down,
        /// and so is the silent one after three fresh tries
        /// </summary>
        [Fact]
        public void HandlerStartsFreshCheckThatIsDown()
        {
            var (statuses, lines) = Check(new Asset { Uid = "silent-down" }, 3, (pinger, status) =>
            {
                if (status == PingerStatus.Up || pinger.IpAddress.Equals(IPAddress.Any))
                {
                    pinger.IpAddress = status == PingerStatus.Up ? IPAddress.Any : IPAddress.Parse("127.0.0.2");
                    pinger.SendAsync();
                }
            });

            Assert.Equal(new[] { PingerStatus.Up, PingerStatus.Down, PingerStatus.Down }, statuses);
            Assert.Equal(4, lines.Length);
            Assert.All(lines.Skip(1), l => Assert.EndsWith("with address  status Down - Actual Received: TimedOut", l));
        }

        /// <summary>
        /// Checks started from two threads at once run one at a time, and each is reported Up
        /// </summary>
        [Fact]
        public void OverlappingChecksAreEachReportedUp()
        {
            using (var pinger = new Pinger(IPAddress.Loopback, new Asset { Uid = "overlapping" }))
            {
                var statuses = new BlockingCollection<PingerStatus>();
                pinger.StatusRetrieved += (status, reported) => statuses.Add(status);
                for (var round = 0; round < 20; round++)
                {
                    Parallel.Invoke(pinger.SendAsync, pinger.SendAsync);
                    for (var call = 0; call < 2; call++)
                    {
                        Assert.True(statuses.TryTake(out var status, waitLimit));
                        Assert.Equal(PingerStatus.Up, status);
                    }
                }
            }
        }

        /// <summary>
        /// Dispose releases the ping
        /// </summary>
        [Fact]
        public void DisposeReleasesThePing()
        {
            var pinger = new Pinger(IPAddress.Loopback, new Asset());
            var ping = (Ping)typeof(Pinger).GetField("pingSender", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pinger);

            pinger.Dispose();

            Assert.Throws<ObjectDisposedException>(() => ping.Send(IPAddress.Loopback));
        }
    }
}
