using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.Adapters.Utils
{
    /// <summary>
    /// Enum for retrieved status
    /// </summary>
    public enum PingerStatus
    {
        None = 0,
        Up = 1,
        Down = 2
    }

    /// <summary>
    /// This class ping
    /// </summary>
    public class Pinger : IDisposable
    {
        /// <summary>
        /// Notifiy status retrieved
        /// </summary>
        /// <param name="status">Current status</param>
        /// <param name="asset">Asset</param>
        public delegate void NotifyStatusRetrieved(PingerStatus status, Asset asset);

        /// <summary>
        /// after three chek with ping equal to zero, set status down
        /// </summary>
        private const int checkStateCounter = 3;

        /// <summary>
        /// 4 sec of timeout for ping
        /// </summary>
        private const int timeout = 4000;

        /// <summary>
        /// Buffer that contain message to send
        /// </summary>
        private readonly byte[] bufferToSend = Encoding.ASCII.GetBytes("Diagnostic");

        /// <summary>
        /// Object used to manage ping async
        /// </summary>
        private readonly Ping pingSender = new Ping();

        /// <summary>
        /// Object used to manage ping optiosn such as ttl
        /// </summary>
        private readonly PingOptions pingOptions = new PingOptions(255, false);

        /// <summary>
        /// Object that contain asset to ping
        /// </summary>
        private readonly Asset assetToPing;

        /// <summary>
        /// Used to manage semaphore 
        /// </summary>
        private readonly Semaphore semaphoreObject = new Semaphore(1, 1);

        /// <summary>
        /// Used to manage semaphore to check state
        /// </summary>
        private readonly Semaphore semaphoreObjectToReping = new Semaphore(0, 1);

        /// <summary>
        /// After an response, this method retun the result
        /// </summary>
        public event NotifyStatusRetrieved StatusRetrieved;

        /// <summary>
        /// Counter used to track 
        /// </summary>
        private int currentStateCounterDown;

        /// <summary>
        /// The result of my check
        /// </summary>
        private PingerStatus receivedStatus;

        /// <summary>
        /// Ip address where to send
        /// </summary>
        public IPAddress IpAddress;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="assetToPing"></param>
        public Pinger(IPAddress ipAddress, Asset assetToPing)
        {
            IpAddress = ipAddress;
            this.assetToPing = assetToPing;
            pingSender.PingCompleted += PingCompletedCallback;
        }

        /// <summary>
        /// Send async notification
        /// </summary>
        public void SendAsync()
        {
            // Blocks the caller until any earlier check has finished, so checks run one at a time.
            semaphoreObject.WaitOne();
            // Resets the counter and status for each check, so results never carry over from the
            // previous one.
            currentStateCounterDown = 0;
            receivedStatus = PingerStatus.None;

            Task.Factory.StartNew(() =>
            {
                // Stops on the first Up, or after three Down replies, counted in the callback or
                // for a send that throws. Worst case is roughly 3 × (4 s timeout + 1 s pause) = 15 s
                // before StatusRetrieved fires.
                while (receivedStatus != PingerStatus.Up && currentStateCounterDown < checkStateCounter)
                {
                    try
                    {
                        pingSender.SendAsync(IpAddress, timeout, bufferToSend, pingOptions, assetToPing);
                    }
                    catch (Exception)
                    {
                        // A send that throws, such as to 0.0.0.0, gets no callback, so it is a
                        // failed try here, and the check still ends and releases its semaphore.
                        receivedStatus = PingerStatus.Down;
                        currentStateCounterDown++;
                        semaphoreObjectToReping.Release();
                    }
                    // The reply semaphore starts at zero, so each try blocks here until
                    // PingCompletedCallback or the catch above releases it, which keeps at most one
                    // ping outstanding on pingSender.
                    semaphoreObjectToReping.WaitOne();
                    if (receivedStatus != PingerStatus.Up)
                    {
                        // This also pauses after the last failed try, so a Down result is reported
                        // a second later.
                        Thread.Sleep(1000);
                    }
                }
                
                // Released before raising the event, so a handler can start the next check with
                // SendAsync without blocking on itself. The status is read first, because a
                // waiting SendAsync resets it as soon as the semaphore is released.
                var status = receivedStatus;
                semaphoreObject.Release();
                StatusRetrieved?.Invoke(status, assetToPing);
            });
        }

        private void PingCompletedCallback(object sender, PingCompletedEventArgs e)
        {

            // UserState is the Asset passed to pingSender.SendAsync in SendAsync.
            if (!(e.UserState is Asset asset))
            {
                throw new ArgumentException("Invalid User state");
            }

            // This address is only logged. The address actually pinged is IpAddress.
            var assetIpAddress = asset.GetParameter("IP_ADDRESS")?.Value.ToString();

            // Assume Up, then downgrade if the ping was cancelled, failed, or gave no Success
            // reply.
            receivedStatus = PingerStatus.Up;

            if (e.Cancelled || e.Error != null)
            {
                receivedStatus = PingerStatus.Down;
            }

            var result = e.Reply;

            if (result == null || result.Status != IPStatus.Success)
            {
                receivedStatus = PingerStatus.Down;
            }

            if (receivedStatus == PingerStatus.Down)
            {
                currentStateCounterDown++;
            }

            Logger.Debug($"Pinger: uid {asset.Uid} with address {assetIpAddress} status {receivedStatus} - Actual Received: {result?.Status}");
            semaphoreObjectToReping.Release();

        }

        /// <summary>
        /// Object that managed dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            pingSender?.Dispose();
        }

        /// <summary>
        /// Dispoe object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~Pinger()
        {
            Dispose(false);
        }
    }
}
