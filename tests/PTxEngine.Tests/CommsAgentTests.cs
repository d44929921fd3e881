/*
 * Runs sales through the comms agent, with the PIN pad reached over a loopback TCP port instead of
 * directly. Each test picks a free port and builds a Pos whose config points the comms agent at
 * it. One test starts a CommsAgentHost on that port before any transaction opens, and its swiped
 * and chip sales are then approved and stored. The other starts no host, so opening a transaction
 * fails.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.CommsAgent;
using Xunit;
using TxnOutcome = TELNOVO.PaymentTransactionEngine.PTxCore.TxnOutcome;

namespace PTxEngine.Tests
{
    public class CommsAgentTests
    {
        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port. The listener is stopped at once, so the port
            // is only likely, not certain, to still be free when the agent binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Pos RemotePINPadPos(int port)
        {
            // Pos(true) sets the host and PIN pad driver types, and enabling the comms agent then
            // routes the PIN pad through the given address and port.
            Pos pos = new Pos(true);
            pos.Config.CommsAgent.EnableCommsAgent = true;
            pos.Config.CommsAgent.IPAddress = "127.0.0.1";
            pos.Config.CommsAgent.IPPort = port;
            return pos;
        }

        [Fact]
        public void SalesRunThroughTheAgentsPINPad()
        {
            int port = FreePort();
            // The host must be listening before the first sale, because opening a transaction
            // connects to the agent.
            using (new CommsAgentHost("127.0.0.1", port))
            using (Pos pos = RemotePINPadPos(port))
            {
                pos.PresentCard("EntryMethod=MagStripeSwipe");
                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(pos.Sale(1250)));
                Assert.Contains("Card read: Mag Stripe Swipe ************1111", pos.Log);

                pos.PresentCard("EntryMethod=EmvContactInsert");
                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(pos.Sale(2000)));
                Assert.Contains("Card read: Emv Contact Insert ************1111", pos.Log);

                Assert.Equal(new[] { 1250, 2000 }, pos.Batch.Select(r => r.AuthAmount).OrderBy(a => a).ToArray());
            }
        }

        [Fact]
        public void NoAgentListeningFailsOpen()
        {
            using (Pos pos = RemotePINPadPos(FreePort()))
            {
                // With nothing listening, Open fails with the comms-agent message, followed by
                // further text.
                PTxCoreException ex = Assert.Throws<PTxCoreException>(() => pos.Engine.Open(pos.Config));
                Assert.StartsWith(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException), ex.Message);
            }
        }
    }
}
