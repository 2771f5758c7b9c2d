/*
 * Runs the launched game process through a GameSession and checks what NexusFramework reports.
 * Running changes across Launch and Shutdown, and GameCrashed is raised only for an exit that was
 * not asked for. A newer write time on the executable leads to a relaunch, and a background copy
 * of the executable exists while the game runs and is removed at shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Telterex.Nexus.Tests
{
    /// <summary>
    /// The game process that NexusFramework launches and watches.
    /// </summary>
    public class GameTests
    {
        [Fact]
        public void LaunchedGameRunsUntilShutdown()
        {
            using (GameSession oSession = new GameSession())
            {
                bool bCrashed = false;
                oSession.Nexus.GameCrashed += (s, e) => bCrashed = true;
                Assert.False(oSession.Nexus.Running);
                oSession.Launch();
                Assert.True(oSession.Nexus.Running);
                // A second Launch while the game is running returns false.
                Assert.False(oSession.Nexus.Launch());

                oSession.Nexus.Shutdown();
                Assert.False(oSession.Nexus.Running);
                // Pumps so that any late exit notice would have raised GameCrashed before the
                // check.
                GameSession.Wait(1000);
                Assert.False(bCrashed);
            }
        }

        [Fact]
        public void GameExitingUnaskedIsACrash()
        {
            using (GameSession oSession = new GameSession())
            {
                bool bCrashed = false;
                oSession.Nexus.GameCrashed += (s, e) => bCrashed = true;
                oSession.Nexus.WatchForCrashes = true;
                oSession.Launch();

                // Kills the process from outside by matching its command line, which ends in the
                // port argument.
                Process.Start("pkill", "-f -- \"-port " + oSession.Port + "$\"").WaitForExit();
                GameSession.Pump(() => bCrashed);
                Assert.False(oSession.Nexus.Running);
            }
        }

        [Fact]
        public void NewerExecutableIsRelaunchedAndReconnected()
        {
            using (GameSession oSession = new GameSession())
            {
                oSession.Launch();
                File.SetLastWriteTime(oSession.Nexus.Executable, DateTime.Now);
                // A newer write time leads to a relaunch, which the second ConnectionEstablished
                // counts; Add then shows that the new connection answers.
                GameSession.Pump(() => oSession.Connections == 2);
                oSession.Add(new ExampleMode());
            }
        }

        [Fact]
        public void BackgroundCopyRunsInPlaceOfTheExecutable()
        {
            using (GameSession oSession = new GameSession())
            {
                string sCopy = Path.Combine(GameSession.Directory, "GameStandInCopy.exe");
                oSession.Nexus.BackgroundProcessName = "GameStandInCopy";
                oSession.Launch();
                Assert.True(File.Exists(sCopy));
                oSession.Add(new ExampleMode());

                oSession.Nexus.Shutdown();
                GameSession.Pump(() => !File.Exists(sCopy));
            }
        }
    }
}
