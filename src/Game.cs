/*
 * Starts and watches the external game process. Launch runs the executable, or, when
 * BackgroundProcessName is set, first kills processes with that name and runs a copy of the
 * executable under that name in the same folder. Once launched, a one-second timer polls whether
 * the process is alive and relaunches it when the executable's last write time is newer than the
 * one recorded at launch; changing Executable or WorkingDirectory while running also restarts it.
 * When the process exits without Shutdown, the copy is deleted and GameCrashed is raised on
 * InvokeTarget's thread.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using Telterex.Framework;
using System.IO;
using System.Threading;
using System.Timers;

namespace Telterex.Nexus
{
    #region Nexus Internal

    internal class Game
    {
        /// <summary>
        /// Control used to raise GameCrashed; while it is null, the event is not raised at all.
        /// </summary>
        public Control InvokeTarget { get; set; }
        /// <summary>
        /// When set, the game runs as &lt;BackgroundProcessName&gt;.exe next to the executable;
        /// when empty, the executable itself runs.
        /// </summary>
        public string BackgroundProcessName { get; set; }
        public string Arguments
        {
            get
            {
                return m_Process.StartInfo.Arguments;
            }
            set
            {
                m_Process.StartInfo.Arguments = value;
            }
        }
        /// <summary>
        /// Setting a different path restarts a running game with the new one.
        /// </summary>
        public string Executable
        {
            get
            {
                return m_sExecutable;
            }
            set
            {
                if (m_sExecutable != value)
                {
                    m_sExecutable = value;
                    this.RefreshRunningProcess();
                }
            }
        }
        public string WorkingDirectory
        {
            get
            {
                return m_Process.StartInfo.WorkingDirectory;
            }
            set
            {
                if (m_Process.StartInfo.WorkingDirectory != value)
                {
                    m_Process.StartInfo.WorkingDirectory = value;
                    this.RefreshRunningProcess();
                }
            }
        }
        /// <summary>
        /// Calls UpdateStatus first, which polls the process only when WatchForCrashes is set;
        /// otherwise the value is whatever Launch and Shutdown last set.
        /// </summary>
        public bool Running
        {
            get
            {
                this.UpdateStatus();
                return m_bRunning;
            }
        }
        public bool WatchForCrashes { get; set; }

        private string m_sExecutable = String.Empty;
        /// <summary>
        /// The path that was actually started, either the executable or its copy; GameExited
        /// deletes it when it is a copy.
        /// </summary>
        private string m_sRunningExecutable = String.Empty;
        private Process m_Process = new Process();

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread pool thread, so status checks and
        /// restarts run off the UI thread.
        /// </summary>
        private System.Timers.Timer m_tmrStatusUpdate = new System.Timers.Timer();

        #region Events

        public event EventHandler GameCrashed;

        #endregion

        #region Construction

        /// <summary>
        /// Arguments start as -Nexus, and the timer ticks every 1000 ms once Launch enables it.
        /// EnableRaisingEvents is what makes Exited fire.
        /// </summary>
        public Game()
        {
            m_Process.Exited += new EventHandler(this.GameExited);
            m_Process.EnableRaisingEvents = true;
            m_Process.StartInfo.Arguments = "-Nexus";

            m_tmrStatusUpdate.Elapsed += new ElapsedEventHandler(this.m_tmrStatusUpdate_Elapsed);
            m_tmrStatusUpdate.Interval = 1000;
        }

        #endregion

        #region Game Actions

        private bool m_bRunning = false;

        /// <summary>
        /// Returns false if the game is running, if Executable or WorkingDirectory is empty, if the
        /// file doesn't exist, if Start returns false, or after logging an exception. The last
        /// write time is recorded first so the timer can spot a later rebuild.
        /// </summary>
        public bool Launch()
        {
            if(this.Running || 
                String.IsNullOrEmpty(this.Executable) ||
                String.IsNullOrEmpty(this.WorkingDirectory))
            {
                return false;
            }

            try
            {
                if (File.Exists(m_sExecutable))
                {
                    m_ExeTimestamp = File.GetLastWriteTime(m_sExecutable);

                    if (String.IsNullOrEmpty(this.BackgroundProcessName))
                    {
                        m_sRunningExecutable = m_sExecutable;
                    }
                    else
                    {
                        Process[] oProcesses = Process.GetProcessesByName(this.BackgroundProcessName);
                        foreach (Process oProcess in oProcesses)
                        {
                            uint uiAttempt = 0;
                            // Each process gets up to 4 failed kill attempts 250 ms apart; one
                            // that still can't be killed is left running.
                            while (uiAttempt < 4)
                            {
                                try
                                {
                                    oProcess.Kill();
                                    break;
                                }
                                catch
                                {
                                    ++uiAttempt;
                                    Thread.Sleep(250);
                                }
                            }
                        }

                        // Swaps the file name for the background name; for example
                        // C:\Games\game.exe with the name Helper gives C:\Games\Helper.exe.
                        m_sRunningExecutable = m_sExecutable.Replace(Path.GetFileName(m_sExecutable), "") + this.BackgroundProcessName + ".exe";
                        uint uiFileDeleteAttempt = 0;
                        // Up to 5 delete attempts 100 ms apart. If an old copy is still there
                        // afterwards, File.Copy throws because it won't overwrite, and Launch logs
                        // it and returns false.
                        while (File.Exists(m_sRunningExecutable) && uiFileDeleteAttempt < 5)
                        {
                            try
                            {
                                ++uiFileDeleteAttempt;
                                File.Delete(m_sRunningExecutable);
                            }
                            catch
                            {
                                Thread.Sleep(100);
                            }
                        }

                        File.Copy(m_sExecutable, m_sRunningExecutable);
                    }

                    m_Process.StartInfo.FileName = m_sRunningExecutable;
                    // Process.Start returns false when no new process was started; a fresh copy is
                    // then deleted.
                    if (m_Process.Start())
                    {
                        m_bRunning = true;
                        m_tmrStatusUpdate.Enabled = true;
                        return true;
                    }
                    else if (!String.IsNullOrEmpty(this.BackgroundProcessName))
                    {
                        File.Delete(m_sRunningExecutable);
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                ErrorHandling.Error(e, "Error launching game.", ErrorLevel.warning);
            }
            return false;
        }

        /// <summary>
        /// Sets m_bShuttingDown before killing so GameExited treats the exit as intended and raises
        /// no GameCrashed. A successful Kill ends the loop; each failure is logged and retried, up
        /// to 5 times.
        /// </summary>
        public void Shutdown()
        {
            if (this.Running)
            {
                this.m_bShuttingDown = true;
                uint uiAttempts = 0;
                while (!m_Process.HasExited && uiAttempts < 5)
                {
                    try
                    {
                        m_Process.Kill();
                    }
                    catch(Exception e)
                    {
                        ErrorHandling.Error(e, ErrorLevel.debug);
                        ++uiAttempts;
                        continue;
                    }

                    break;
                }

                m_bRunning = false;
            }

        }

        /// <summary>
        /// Used when the path changes or the executable is rebuilt. Launch records the new write
        /// time, so a single rebuild causes a single restart.
        /// </summary>
        void RefreshRunningProcess()
        {
            if (this.Running)
            {
                this.Shutdown();
                this.Launch();
            }
        }

        /// <summary>
        /// Deletes the background copy, then raises GameCrashed only if the exit did not come from
        /// Shutdown; the flag is cleared for the next run.
        /// </summary>
        void GameExited(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(this.BackgroundProcessName) && File.Exists(m_sRunningExecutable))
            {
                File.Delete(m_sRunningExecutable);
            }
            if (!m_bShuttingDown)
            {
                if (this.GameCrashed != null)
                    this.SafeInvoke(this.GameCrashed, this, EventArgs.Empty);
            }

            m_bShuttingDown = false;
        }

        private DateTime m_ExeTimestamp = new DateTime();
        /// <summary>
        /// Each tick refreshes the status and restarts the game if the executable was rewritten
        /// after launch.
        /// </summary>
        void m_tmrStatusUpdate_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.UpdateStatus();

            if (File.GetLastWriteTime(m_sExecutable) > m_ExeTimestamp)
            {
                this.RefreshRunningProcess();
            }
        }

        /// <summary>
        /// Polls HasExited only while the game is marked running and WatchForCrashes is set; an
        /// error while reading it counts as exited. Once the game is found not running, the timer
        /// stops.
        /// </summary>
        void UpdateStatus()
        {
            if (m_bRunning && WatchForCrashes)
            {
                try
                {
                    m_bRunning = !m_Process.HasExited;
                }
                catch (Exception e)
                {
                    ErrorHandling.Error(e, ErrorLevel.debug);
                    m_bRunning = false;
                }
                if (!m_bRunning)
                {
                    m_tmrStatusUpdate.Enabled = false;
                }
            }
        }

        #endregion

        #region Good thread practice methods

        /// <summary>
        /// Set by Shutdown and cleared by GameExited.
        /// </summary>
        private bool m_bShuttingDown = false;

        /// <summary>
        /// Runs d synchronously on InvokeTarget's thread through Control.Invoke. Returns false when
        /// there is no target, when the control is disposed (logged at debug level), or when its
        /// handle doesn't exist yet (logged as severe).
        /// </summary>
        protected bool SafeInvoke(Delegate d)
        {
            Control oInvokeTarget = this.InvokeTarget;
            if (oInvokeTarget != null)
            {
                try
                {
                    oInvokeTarget.Invoke(d);
                    return true;
                }
                catch (ObjectDisposedException e)
                {
                    ErrorHandling.Error(e, ErrorLevel.debug);
                }
                catch (InvalidOperationException e)
                {
                    ErrorHandling.Error(e,
                        "An invoke target was assigned before its window handle had been created.\n" +
                        "Do not assign a control as an invoke target in that controls constructor!",
                        ErrorLevel.severe);
                }
            }
            return false;
        }

        /// <summary>
        /// Same as above, passing args to d.
        /// </summary>
        protected bool SafeInvoke(Delegate d, params object[] args)
        {
            Control oInvokeTarget = this.InvokeTarget;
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
                    ErrorHandling.Error(e,
                        "An invoke target was assigned before its window handle had been created.\n" +
                        "Do not assign a control as an invoke target in that controls constructor!",
                        ErrorLevel.severe);
                }
            }
            return false;
        }

        #endregion
    }
    #endregion
}
