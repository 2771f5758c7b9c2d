using System;
using System.Drawing;
using Telterex.Framework;
using Xunit;

namespace Telterex.Nexus.Tests
{
    /// <summary>
    /// Modes and utilities talking to the game stand-in through NexusFramework.
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void ModeAddedByTypeOrInstanceIsCreated()
        {
            using (GameSession oSession = new GameSession())
            {
                oSession.Launch();
                ExampleMode oMode = new ExampleMode();
                // Adding an instance keeps that very object as the handle's Mode.
                Assert.Same(oMode, oSession.Add(oMode).Mode);
                ExampleMode oCreated = (ExampleMode)oSession.Add(typeof(ExampleMode)).Mode;

                foreach (ExampleMode oEach in new[] { oMode, oCreated })
                {
                    Assert.True(oEach.Client.HasMessage("Echo"));
                    // A utility's message is listed among the mode's own definitions under its
                    // dotted name.
                    Assert.True(oEach.Client.HasMessage("ExampleUtility.Ping"));
                    Assert.False(oEach.Client.HasMessage("Missing"));
                }
            }
        }

        [Fact]
        public void RefusedModeIsRemoved()
        {
            using (GameSession oSession = new GameSession())
            {
                oSession.Launch();
                INexusClientHandle oHandle = oSession.Add(typeof(RefusedMode), false);
                Assert.False(oHandle.Valid);
                Assert.False(oSession.Nexus.ContainsClient(typeof(RefusedMode)));
            }
        }

        [Fact]
        public void ValuesComeBackToTheModesHandlers()
        {
            using (GameSession oSession = new GameSession())
            {
                oSession.Launch();
                ExampleMode oMode = new ExampleMode();
                oSession.Add(oMode);

                oMode.Client.SendMessage("Echo", "text");
                oMode.Client.SendMessage("Numbers", true, (short)-2, 3, 4L, (ushort)5, 6u, 7UL, 8.5f);
                oMode.Client.SendMessage("Shapes", Color.FromArgb(1, 2, 3, 4), new Vec3(1, 2, 3), new[] { 4, 5 }, new Bitmap(3, 2));
                // Waits until all three echoes have reached the mode's handlers.
                GameSession.Pump(() => oMode.Received.Count == 3);

                Assert.Equal(new object[] { "text" }, oMode.Received[0]);
                // Boxed values compare equal only when their types match, so this also checks that
                // each number came back in its declared width.
                Assert.Equal(new object[] { true, (short)-2, 3, 4L, (ushort)5, 6u, 7UL, 8.5f }, oMode.Received[1]);
                // The Bitmap returns as an Image, which the handler records by its size.
                Assert.Equal(new object[] { Color.FromArgb(1, 2, 3, 4), new Vec3(1, 2, 3), new[] { 4, 5 }, new Size(3, 2) }, oMode.Received[2]);
            }
        }

        [Fact]
        public void UtilityReceivesItsMessage()
        {
            using (GameSession oSession = new GameSession())
            {
                oSession.Launch();
                ExampleMode oMode = new ExampleMode();
                oSession.Add(oMode);

                oMode.Client.SendMessage("ExampleUtility.Ping", "to the utility");
                GameSession.Pump(() => ExampleUtility.s_sPing == "to the utility");
                // The echo reaches the utility's handler, not the mode's.
                Assert.Empty(oMode.Received);
            }
        }

        [Fact]
        public void MessageOfUnknownTypeIsLeftOut()
        {
            using (GameSession oSession = new GameSession())
            {
                oSession.Launch();
                LegacyMode oMode = new LegacyMode();
                oSession.Add(oMode);

                // As the test's name says, Scale has a parameter type the library cannot map, so
                // that message is left out. The rest of the definition list still parses, so Ping
                // works.
                Assert.False(oMode.Client.HasMessage("Scale"));
                oMode.Client.SendMessage("Ping");
                GameSession.Pump(() => oMode.Pings == 1);
            }
        }

        [Fact]
        public void RemovedAndResetClientsAreShutDown()
        {
            using (GameSession oSession = new GameSession())
            {
                oSession.Launch();
                NexusFramework oNexus = oSession.Nexus;
                ExampleMode oRemoved = new ExampleMode();
                ExampleMode oKept = new ExampleMode();
                INexusClientHandle oHandle = oSession.Add(oRemoved);
                oSession.Add(oKept);
                // Two ExampleModes share the game; LegacyMode, added next, is the one that takes
                // it exclusively.
                Assert.False(oNexus.GameInExclusiveUse);
                INexusClientHandle oLegacy = oSession.Add(typeof(LegacyMode));
                Assert.Same(oLegacy, oNexus.GetGameExclusiveClient());
                Assert.Equal(2, oNexus.FindClients(typeof(ExampleMode)).Length);

                oNexus.RemoveClient(oHandle);
                Assert.True(oRemoved.ShutDown);
                Assert.False(oKept.ShutDown);
                // The removed client's echo never comes back, since the game has dropped it.
                oRemoved.Client.SendMessage("Echo", "removed");
                oKept.Client.SendMessage("Echo", "kept");
                GameSession.Pump(() => oKept.Received.Count == 1);
                Assert.Empty(oRemoved.Received);
                Assert.Single(oNexus.FindClients(typeof(ExampleMode)));

                Assert.True(oNexus.GameInUse);
                // Reset shuts down the remaining modes and clears every client.
                oNexus.Reset();
                Assert.True(oKept.ShutDown);
                Assert.False(oNexus.GameInUse);
                Assert.False(oNexus.GameInExclusiveUse);
                Assert.False(oNexus.ContainsClient(typeof(ExampleMode)));
            }
        }

        /// <summary>
        /// Has the same handlers as ExampleMode, under a type name the game does not offer.
        /// </summary>
        public class RefusedMode : ExampleMode
        {
        }
    }
}
