using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

using Telterex.Framework;

namespace Telterex.Nexus.Example
{
    /// <summary>
    /// Launches the game stand-in beside it, adds an ExampleMode once connected and shows each
    /// message that comes back.
    /// </summary>
    internal class ExampleForm : Form
    {
        private const int c_iPort = 5123;
        /// <summary>
        /// Static so that Show, which the handlers call without a form reference, can reach it.
        /// </summary>
        private static ListBox s_lstMessages = new ListBox();
        private NexusFramework m_Nexus;

        [STAThread]
        private static void Main()
        {
            Application.Run(new ExampleForm());
        }

        public ExampleForm()
        {
            this.Text = "Telterex Nexus example";
            s_lstMessages.Dock = DockStyle.Fill;
            this.Controls.Add(s_lstMessages);
        }

        public static void Show(string sMessage)
        {
            Console.WriteLine(sMessage);
            s_lstMessages.Items.Add(sMessage);
        }

        /// <summary>
        /// The framework is built here, not in the constructor, because its events are invoked on
        /// this form's thread, which needs the window handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            this.m_Nexus = new NexusFramework(this, new IPEndPoint(IPAddress.Loopback, c_iPort));
            this.m_Nexus.Executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameStandIn.exe");
            this.m_Nexus.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            this.m_Nexus.Arguments = "-Nexus -port " + c_iPort;
            this.m_Nexus.ConnectionEstablished += new EventHandler(this.OnConnected);
            this.m_Nexus.Launch();
        }

        private void OnConnected(object sender, EventArgs e)
        {
            // Adding by type lets the library create the ExampleMode instance itself.
            this.m_Nexus.AddClient(typeof(ExampleMode));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            this.m_Nexus.Shutdown();
            base.OnFormClosed(e);
        }
    }

    /// <summary>
    /// Adds a utility and sends values; the game sends each message back to a handler.
    /// </summary>
    internal class ExampleMode : INexusMode
    {
        public void Init(INexusClient client)
        {
            client.AddUtility(typeof(ExampleUtility));
            client.SendMessage("Echo", "Hello from the editor");
            // Each argument must already be of the type the game declared, since WriteMessage
            // checks IsInstanceOfType; a plain -2 instead of (short)-2 would throw.
            client.SendMessage("Numbers", true, (short)-2, 3, 4L, (ushort)5, 6u, 7UL, 8.5f);
            client.SendMessage("Shapes", Color.CornflowerBlue, new Vec3(1, 2, 3), new[] { 4, 5, 6 }, new Bitmap(3, 2));
        }

        public void Shutdown()
        {
        }

        [NexusMessage]
        private void Echo(string sText)
        {
            ExampleForm.Show("Echo: " + sText);
        }

        [NexusMessage]
        private void Numbers(bool b, short s, int i, long l, ushort us, uint ui, ulong ul, float f)
        {
            ExampleForm.Show(string.Join(" ", "Numbers:", b, s, i, l, us, ui, ul, f));
        }

        /// <summary>
        /// The name is given because the method's name differs from the message's.
        /// </summary>
        [NexusMessage("Shapes")]
        private void OnShapes(Color color, Vec3 v, int[] aValues, Image oImage)
        {
            ExampleForm.Show("Shapes: " + color + " (" + v.X + ", " + v.Y + ", " + v.Z + ") [" + string.Join(", ", aValues) + "] " + oImage.Width + "x" + oImage.Height);
        }
    }

    /// <summary>
    /// Greets the game; its handler is addressed as ExampleUtility.Ping.
    /// </summary>
    internal class ExampleUtility : INexusUtility
    {
        public void Init(INexusClient client)
        {
            client.SendMessage("ExampleUtility.Ping", "Hello from the utility");
        }

        public void Shutdown()
        {
        }

        [NexusMessage]
        private void Ping(string sText)
        {
            ExampleForm.Show("ExampleUtility.Ping: " + sText);
        }
    }
}
