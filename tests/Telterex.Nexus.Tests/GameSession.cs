using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Telterex.Framework;
using Xunit;

namespace Telterex.Nexus.Tests
{
    /// <summary>
    /// A NexusFramework on a free loopback port, pointed at the game stand-in, with a form as its
    /// invoke target whose messages the test thread pumps. Message boxes are closed by a timer.
    /// </summary>
    internal sealed class GameSession : IDisposable
    {
        public static readonly string Directory = AppDomain.CurrentDomain.BaseDirectory;
        public readonly Form Form = new Form();
        public readonly NexusFramework Nexus;
        public readonly int Port = FreePort();
        public int Connections;
        private readonly Timer m_tmrCloseBoxes = new Timer();

        public GameSession()
        {
            IntPtr oHandle = this.Form.Handle;
            this.Nexus = new NexusFramework(this.Form, new IPEndPoint(IPAddress.Loopback, this.Port));
            this.Nexus.Executable = Path.Combine(Directory, "GameStandIn.exe");
            this.Nexus.WorkingDirectory = Directory;
            this.Nexus.Arguments = "-Nexus -port " + this.Port;
            this.Nexus.ConnectionEstablished += (s, e) => ++this.Connections;
            this.m_tmrCloseBoxes.Interval = 200;
            this.m_tmrCloseBoxes.Tick += (s, e) =>
            {
                foreach (Form oForm in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (oForm != this.Form)
                    {
                        oForm.Close();
                    }
                }
            };
            this.m_tmrCloseBoxes.Start();
        }

        public static int FreePort()
        {
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            return iPort;
        }

        public static void Pump(Func<bool> until)
        {
            Stopwatch oWatch = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(oWatch.ElapsedMilliseconds < 20000, "Timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Pumps for a while. Under Mono an Invoke still queued when its form is disposed waits
        /// for ever, so a session pumps once more before it disposes its form.
        /// </summary>
        public static void Wait(int iMilliseconds)
        {
            Stopwatch oWatch = Stopwatch.StartNew();
            Pump(() => oWatch.ElapsedMilliseconds > iMilliseconds);
        }

        public void Launch()
        {
            Assert.True(this.Nexus.Launch());
            int iConnections = this.Connections;
            Pump(() => this.Connections > iConnections);
        }

        /// <summary>
        /// Adds a client for a mode type or instance and waits for its ModeCreated.
        /// </summary>
        public INexusClientHandle Add(object oMode, bool bSuccess = true)
        {
            INexusClientHandle oHandle = oMode is Type ? this.Nexus.AddClient((Type)oMode) : this.Nexus.AddClient((INexusMode)oMode);
            NexusFrameworkEventArgs oArgs = null;
            oHandle.ModeCreated += (s, e) => oArgs = e;
            Pump(() => oArgs != null);
            Assert.Equal(bSuccess, oArgs.Success);
            Assert.Same(oHandle, oArgs.Client);
            return oHandle;
        }

        public void Dispose()
        {
            this.Nexus.Shutdown();
            Wait(1000);
            this.m_tmrCloseBoxes.Dispose();
            this.Form.Dispose();
        }
    }

    /// <summary>
    /// A mode the stand-in offers; it records what comes back.
    /// </summary>
    public class ExampleMode : INexusMode
    {
        public INexusClient Client;
        public bool ShutDown;
        public List<object[]> Received = new List<object[]>();

        public void Init(INexusClient client)
        {
            this.Client = client;
            client.AddUtility(typeof(ExampleUtility));
        }

        public void Shutdown()
        {
            this.ShutDown = true;
        }

        [NexusMessage]
        private void Echo(string sText)
        {
            this.Received.Add(new object[] { sText });
        }

        [NexusMessage]
        private void Numbers(bool b, short s, int i, long l, ushort us, uint ui, ulong ul, float f)
        {
            this.Received.Add(new object[] { b, s, i, l, us, ui, ul, f });
        }

        [NexusMessage("Shapes")]
        private void OnShapes(Color color, Vec3 v, int[] aValues, Image oImage)
        {
            this.Received.Add(new object[] { color, v, aValues, oImage.Size });
        }
    }

    public class ExampleUtility : INexusUtility
    {
        public static string s_sPing;

        public void Init(INexusClient client)
        {
        }

        public void Shutdown()
        {
        }

        [NexusMessage]
        private void Ping(string sText)
        {
            s_sPing = sText;
        }
    }

    /// <summary>
    /// Offered with one message of a type the library cannot send.
    /// </summary>
    [NexusRequirement(NexusLaunch.GameExclusive)]
    public class LegacyMode : INexusMode
    {
        public INexusClient Client;
        public int Pings;

        public void Init(INexusClient client)
        {
            this.Client = client;
        }

        public void Shutdown()
        {
        }

        [NexusMessage]
        private void Ping()
        {
            ++this.Pings;
        }
    }
}
