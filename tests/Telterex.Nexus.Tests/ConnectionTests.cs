/*
 * Drives a Connection against a loopback listener that plays the peer. It sends one byte stream in
 * three uneven parts and checks that whole frames come out in order, and that after a reset close
 * the connection dials again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Telterex.Nexus.Tests
{
    /// <summary>
    /// Connection's framing, with the test as the game.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void SplitFramesAreDeliveredWholeAndInOrderUntilAReset()
        {
            using (Form oForm = new Form())
            {
                // Reading Handle creates the window handle, which the form needs before anything
                // can be invoked on it.
                IntPtr oHandle = oForm.Handle;
                TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
                oListener.Start();
                Connection oConnection = new Connection(oForm, (IPEndPoint)oListener.LocalEndpoint);
                List<byte[]> oFrames = new List<byte[]>();
                oConnection.MessageRecieved += (s, e) => oFrames.Add(e.MessageData);
                oConnection.Start();

                using (Socket oPeer = oListener.AcceptSocket())
                {
                    oPeer.NoDelay = true;
                    // The stream 3,0,1,2,3,1,0,9 gives the asserted frames when 3,0 and 1,0 are
                    // two-byte lengths read low byte first: 3 bytes 1,2,3, then 1 byte 9.
                    foreach (byte[] aPart in new[] { new byte[] { 3 }, new byte[] { 0, 1 }, new byte[] { 2, 3, 1, 0, 9 } })
                    {
                        oPeer.Send(aPart);
                        Thread.Sleep(100);
                        Application.DoEvents();
                    }
                    GameSession.Pump(() => oFrames.Count == 2);
                    // Closed with a reset: the connection is lost all the same and connects again.
                    oPeer.LingerState = new LingerOption(true, 0);
                }
                // A new pending connection on the listener shows that the Connection reconnected
                // after the reset.
                GameSession.Pump(() => oListener.Pending());
                oListener.Stop();
                GameSession.Wait(1000);

                Assert.Equal(new byte[] { 1, 2, 3 }, oFrames[0]);
                Assert.Equal(new byte[] { 9 }, oFrames[1]);
            }
        }
    }
}
