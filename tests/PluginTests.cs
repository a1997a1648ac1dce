// One test a job, through HelmetAvatarsPlugin loaded and driven by the example's host part.
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using HelmetAvatars.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HelmetAvatars.Tests
{
    // Each test loads its own plug-in; quitting afterwards takes its patches away again.
    public abstract class PluginTest : IDisposable
    {
        /// <summary>
        /// Steam ids for the two players: Start gives First a 64×64 avatar and Second a 32×32 one,
        /// so slot 0 shows a 64-wide texture and slot 1 a 32-wide one.
        /// </summary>
        protected const ulong First = 76561190000000001, Second = 76561190000000002;
        /// <summary>
        /// Start writes this file and Dispose deletes it, so one test's settings never reach the
        /// next.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine("BepInEx", "config", HelmetAvatarsPlugin.Id + ".cfg");

        /// <summary>
        /// The config file is written before the Host is built, so the plug-in reads these settings
        /// when it loads; a null config writes an empty file. The shaders argument is "unlit",
        /// "lit" or "none", and mirage is passed straight to the Host.
        /// </summary>
        protected static Host Start(string config = null, string shaders = "unlit", bool? mirage = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config ?? "");
            return new Host(new[] { (First, 64, 64), (Second, 32, 32) }, shaders, mirage);
        }

        protected static PlayerControllerB Player(Host host, int slot) => host.Round.allPlayerScripts[slot];
        protected static GameObject Plate(Host host, int slot) => Host.Plate(Player(host, slot));

        // What the plug-in's logger wrote to the console while run ran.
        protected static string LogOf(Action run)
        {
            // The console is swapped for a StringWriter, so the plug-in's logger output collects
            // here and not on the terminal.
            StringWriter log = new();
            Console.SetOut(log);
            try { run(); }
            finally { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }
            return log.ToString();
        }

        public void Dispose()
        {
            // The test below shows that quitting removes the plug-in's StartOfRound.Update
            // postfix, so the next test's Start patches afresh.
            Application.Quit();
            File.Delete(ConfigPath);
        }
    }

    public sealed class PluginTests : PluginTest
    {
        /// <summary>
        /// True only when the method carries a postfix owned by the plug-in's Id; a method that was
        /// never patched gives null patch info, which ?? turns into false.
        /// </summary>
        private static bool Patched(Type type, string method) =>
            Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Postfixes.Any(patch => patch.owner == HelmetAvatarsPlugin.Id) ?? false;

        [Fact]
        public void LoadingBindsTheConfigFileAndPatchesTheLifecycle()
        {
            // Width 0.5 is expected to show as 0.25 on the plate's x and y scale. A rotation of
            // 90° about y turns local right (1,0,0) into (0,0,-1).
            Host host = Start("[Helmet]\nPosition = {\"x\":0.01,\"y\":0.3,\"z\":0.25}\nRotation = {\"x\":0.0,\"y\":90.0,\"z\":0.0}\nWidth = 0.5\n");
            Assert.True(Patched(typeof(StartOfRound), "Update"));
            Assert.True(Patched(typeof(StartOfRound), "OnDisable"));
            Assert.True(Patched(typeof(MaskedPlayerEnemy), "Start"));

            host.Run(0.5);
            Transform plate = Plate(host, 1).transform;
            // The plate is parented to the head transform found under Host.HeadPath, not to the
            // player root.
            Assert.Same(Player(host, 1).transform.Find(Host.HeadPath), plate.parent);
            Assert.Equal("(0.010, 0.300, 0.250)", plate.localPosition.ToString());
            Assert.Equal("(0.250, 0.250, 1.000)", plate.localScale.ToString());
            Assert.Equal("(0.000, 0.000, -1.000)", (plate.localRotation * Vector3.right).ToString());
        }

        [Fact]
        public void LivePlayersGetPlatesAndLoseThemWhenTheSlotChanges()
        {
            Host host = Start();
            host.Run(0.5);
            GameObject first = Plate(host, 0), second = Plate(host, 1);
            Assert.True(first.activeSelf && second.activeSelf);

            // A dead player and a slot nobody controls both lose their plates, and the plates are
            // removed, not just hidden.
            Player(host, 0).isPlayerDead = true;
            Player(host, 1).isPlayerControlled = false;
            host.Run(0.3);
            Assert.Null(Plate(host, 0));
            Assert.Null(Plate(host, 1));

            Player(host, 0).isPlayerDead = false;
            Player(host, 1).isPlayerControlled = true;
            host.Run(0.5);
            second = Plate(host, 1);
            // Mapping client 5 to slot 1 keeps the slot confirmed under its new owner. The plate
            // is still rebuilt: a different object appears and the old one is destroyed.
            Player(host, 1).OwnerClientId = 5;
            host.Round.ClientPlayerList[5] = 1;
            host.Run(0.3);
            Assert.NotNull(Plate(host, 1));
            Assert.NotSame(second, Plate(host, 1));
            // Unity's == reports a destroyed object as null, so this checks that the old plate was
            // destroyed, not that the reference was cleared.
            Assert.True(second == null);
        }

        [Fact]
        public void FirstPersonMakesNoLocalPlateAndHidesAnExistingOne()
        {
            Host host = Start();
            // Looking through player 0's own gameplay camera puts the local player in first
            // person. No plate is made for slot 0, while slot 1 still gets one.
            host.Round.activeCamera = Player(host, 0).gameplayCamera;
            host.Run(0.5);
            Assert.Null(Plate(host, 0));
            Assert.NotNull(Plate(host, 1));

            host.Round.activeCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
            host.Run(0.5);
            Assert.True(Plate(host, 0).activeSelf);
            host.Round.activeCamera = Player(host, 0).gameplayCamera;
            // A single Update is enough to hide the existing plate. It stays in place (not null)
            // but becomes inactive.
            host.Round.Update();
            Assert.False(Plate(host, 0).activeSelf);
        }

        [Fact]
        public void MaskedShowsTheImpersonatedAvatarUntilItDiesOrCopiesAnother()
        {
            Host host = Start();
            // The masked copies slot 1, so its plate carries Second's 32-wide avatar.
            MaskedPlayerEnemy masked = host.SpawnMasked(1);
            host.Run(0.5);
            GameObject plate = Host.Plate(masked);
            Assert.Equal(32, Host.PlateTexture(plate).width);
            Assert.Equal("(0.000, 0.200, 0.214)", plate.transform.localPosition.ToString());

            masked.isEnemyDead = true;
            host.Round.Update();
            Assert.Null(Host.Plate(masked));

            masked = host.SpawnMasked(1);
            host.Run(0.5);
            Assert.NotNull(Host.Plate(masked));
            // Switching the copied player removes the plate at once. The replacement shows First's
            // 64-wide avatar only after further runs.
            masked.mimickingPlayer = Player(host, 0);
            host.Round.Update();
            Assert.Null(Host.Plate(masked));
            host.Run(0.5);
            Assert.Equal(64, Host.PlateTexture(Host.Plate(masked)).width);
        }

        [Fact]
        public void MaskedDisabledInTheConfigShowsNoPlate()
        {
            // Turning masked off still leaves player plates working.
            Host host = Start("[Masked]\nEnabled = false\n");
            host.Run(0.5);
            MaskedPlayerEnemy masked = host.SpawnMasked(1);
            host.Run(0.5);
            Assert.NotNull(Plate(host, 1));
            Assert.Null(Host.Plate(masked));
        }

        [Fact]
        public void ThePlateTextureHasTheAvatarsSizeWithItsRowsFlipped()
        {
            Host host = Start();
            host.Run(0.5);
            Texture2D texture = Host.PlateTexture(Plate(host, 1));
            byte[] avatar = Host.Avatar(Second, 32, 32).Data, pixels = texture.GetRawTextureData();
            Assert.Equal((32, 32), (texture.width, texture.height));
            // Each row is 32 pixels × 4 bytes = 128 bytes. The avatar's first row must match the
            // texture's last row (offset 31 × 128 = 3968), and the reverse.
            Assert.Equal(avatar.Take(128), pixels.Skip(31 * 128));
            Assert.Equal(avatar.Skip(31 * 128), pixels.Take(128));
        }

        [Fact]
        public void WithoutUnlitTheLitShaderServesAndWithoutBothThereIsNoPlate()
        {
            Host host = Start(shaders: "lit");
            host.Run(0.5);
            Assert.Equal("HDRP/Lit", Plate(host, 0).GetComponent<MeshRenderer>().sharedMaterial.shader.name);
            Assert.Equal(64, Host.PlateTexture(Plate(host, 0)).width);
            // Quitting here removes the first plug-in's patches before a second one is loaded in
            // the same test.
            Application.Quit();

            string log = LogOf(() =>
            {
                host = Start(shaders: "none");
                host.Run(0.5);
            });
            // Though run over many frames, the missing-shader message must appear on exactly one
            // line.
            Assert.Single(log.Split('\n'), line => line.Contains("shaders are unavailable"));
            Assert.Null(Plate(host, 0));
        }

        [Fact]
        public void NetworkLossRoundEndAndQuitReleaseEverything()
        {
            Host host = Start();
            MaskedPlayerEnemy masked = host.SpawnMasked(1);
            host.Run(0.5);
            // Dropping the network connection removes both the player plates and the masked plate.
            NetworkManager.Singleton.IsConnectedClient = false;
            host.Run(0.3);
            Assert.Null(Plate(host, 0));
            Assert.Null(Host.Plate(masked));

            NetworkManager.Singleton.IsConnectedClient = true;
            host.Run(0.5);
            // Disabling a different StartOfRound leaves this round's plates alone. Only the host's
            // own round clears them.
            new GameObject("OtherRound").AddComponent<StartOfRound>().OnDisable();
            Assert.NotNull(Plate(host, 0));
            host.Round.OnDisable();
            Assert.Null(Plate(host, 0));

            host.Run(0.5);
            GameObject plate = Plate(host, 0);
            // Mesh and material are captured before quitting, so that quitting can be checked to
            // destroy them along with the plate.
            Mesh mesh = plate.GetComponent<MeshFilter>().sharedMesh;
            Material material = plate.GetComponent<MeshRenderer>().sharedMaterial;
            Application.Quit();
            Assert.False(Patched(typeof(StartOfRound), "Update"));
            Assert.True(plate == null && mesh == null && material == null);
        }

        [Fact]
        public void DiagnosticsLogTheLifecycleWithoutSteamIds()
        {
            string text = LogOf(() =>
            {
                // Diagnostics on turns on the lifecycle log lines checked below.
                Host host = Start("[General]\nDiagnostics = true\n");
                host.Run(0.5);
                Player(host, 1).isPlayerDead = true;
                host.Run(0.3);
                Application.Quit();
            });
            foreach (string expected in new[] { "registered", "selected HDRP/Unlit", "attached to helmet in player slot 1", "removed from player slot 1", "Clearing avatar cache" }) Assert.Contains(expected, text);
            // The decimal forms of both Steam ids must never appear in the log.
            Assert.DoesNotContain(First.ToString(), text);
            Assert.DoesNotContain(Second.ToString(), text);
        }
    }
}
