// Replaces the maker's framework library (Telterex.Framework); written from its callers in src/.
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Telterex.Framework
{
    /// <summary>
    /// A TCP connection to one end point. It connects in the background, trying again about once a
    /// second until the other side listens, and raises its events on the invoke target's thread.
    /// </summary>
    public class SocketConnection
    {
        #region Properties / Vars

        public event EventHandler ConnectionEstablished;

        /// <summary>
        /// Invoked when the other side closes the connection: closes the socket and connects again.
        /// </summary>
        protected Delegate OnConnectionLostDelegate { get; private set; }

        private static readonly MethodInfo s_OnCompleted =
            typeof(SocketAsyncEventArgs).GetMethod("OnCompleted", BindingFlags.Instance | BindingFlags.NonPublic);

        private Control m_InvokeTarget;
        private IPEndPoint m_Target;
        private Socket m_Socket;

        #endregion

        #region Connecting

        public SocketConnection(Control invokeTarget, IPEndPoint target)
        {
            this.m_InvokeTarget = invokeTarget;
            this.m_Target = target;
            this.OnConnectionLostDelegate = new MethodInvoker(this.OnConnectionLost);
        }

        public void Start()
        {
            Thread oThread = new Thread(this.Connect);
            oThread.IsBackground = true;
            oThread.Start();
        }

        private void Connect()
        {
            while (true)
            {
                Socket oSocket = new Socket(this.m_Target.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    oSocket.Connect(this.m_Target);
                    this.m_Socket = oSocket;
                    break;
                }
                catch (SocketException)
                {
                    oSocket.Close();
                    Thread.Sleep(1000);
                }
            }

            EventHandler oHandler = this.ConnectionEstablished;
            if (oHandler != null)
            {
                this.SafeInvoke(oHandler, this, EventArgs.Empty);
            }
        }

        private void OnConnectionLost()
        {
            this.m_Socket.Close();
            this.Start();
        }

        #endregion

        #region Sending / Recieving

        /// <summary>
        /// Sends nothing while no connection is open.
        /// </summary>
        protected void SendAsync(SocketAsyncEventArgs args)
        {
            Socket oSocket = this.m_Socket;
            if (oSocket != null && oSocket.Connected)
            {
                oSocket.SendAsync(args);
            }
        }

        /// <summary>
        /// A receive that finishes at once still reaches args.Completed, from the thread pool.
        /// </summary>
        protected void RecieveAsync(SocketAsyncEventArgs args)
        {
            if (!this.m_Socket.ReceiveAsync(args))
            {
                ThreadPool.QueueUserWorkItem(delegate { s_OnCompleted.Invoke(args, new object[] { args }); });
            }
        }

        /// <summary>
        /// Marshals a call onto the UI thread of the invoke target. Returns false, and skips the
        /// call, when there is no target or it is disposed.
        /// </summary>
        protected bool SafeInvoke(Delegate d, params object[] args)
        {
            Control oInvokeTarget = this.m_InvokeTarget;
            if (oInvokeTarget != null)
            {
                try
                {
                    oInvokeTarget.Invoke(d, args);
                    return true;
                }
                catch (ObjectDisposedException e)
                {
                    ErrorHandling.Error(e, ErrorLevel.debug);
                }
                catch (InvalidOperationException e)
                {
                    ErrorHandling.Error(e, "An invoke target was used before its window handle had been created.", ErrorLevel.severe);
                }
            }
            return false;
        }

        #endregion
    }
}
