// The rules the jobs rest on: the avatar cache, image checks, identity confirmation, Mirage's
// setting and the plate's visibility and placement.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using HelmetAvatars.Example;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace HelmetAvatars.Tests
{
    public sealed class LobbyAvatarsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so these lists, the queue and the counter
        /// start empty every time.
        /// </summary>
        private readonly List<string> released = new();
        private readonly List<Exception> errors = new();
        /// <summary>
        /// Each avatar request dequeues the next answer, so the queue sets what each attempt
        /// returns, in order.
        /// </summary>
        private readonly Queue<Func<Task<string>>> answers = new();
        private int requests;

        /// <summary>
        /// The cache requests with a counted call to the next queued answer. It turns an image into
        /// "display " plus the image, records released displays, and collects reported errors. The
        /// second argument of Get and EnterMatch is a time in seconds.
        /// </summary>
        private LobbyAvatars<string, string> Cache() => new(_ => { requests++; return answers.Dequeue()(); }, image => "display " + image, released.Add, errors.Add);

        [Fact]
        public void ATimedOutRequestEndsTheEntryWithoutRetry()
        {
            // This task never completes. Reads at 0, 14.9, 15 and 100 are all blank, and after the
            // timeout at 15 no second request is made, even at 100.
            answers.Enqueue(() => new TaskCompletionSource<string>().Task);
            var cache = Cache();
            Assert.Null(cache.Get(7, 0));
            Assert.Null(cache.Get(7, 14.9));
            Assert.Null(cache.Get(7, 15));
            Assert.Null(cache.Get(7, 100));
            Assert.Equal(1, requests);
        }

        [Theory]
        [InlineData("null")]
        [InlineData("fault")]
        [InlineData("throw")]
        public void AFailedFirstAttemptRetriesOnceAfterTenSecondsThenStaysBlank(string failure)
        {
            // There are three ways to fail: a null result, a faulted task, or a throw before any
            // task exists.
            Func<Task<string>> first = failure switch
            {
                "null" => () => Task.FromResult<string>(null),
                "fault" => () => Task.FromException<string>(new InvalidOperationException()),
                _ => () => throw new InvalidOperationException(),
            };
            answers.Enqueue(first);
            answers.Enqueue(() => Task.FromResult<string>(null));
            var cache = Cache();
            cache.Get(7, 0);
            cache.Get(7, 1);
            cache.Get(7, 9.5);
            // By 9.5 seconds there has been no retry. By 11 the single retry has run, and even at
            // 50 no third request follows.
            Assert.Equal(1, requests);
            cache.Get(7, 11);
            cache.Get(7, 12);
            cache.Get(7, 50);
            Assert.Equal(2, requests);
            // A null result is a plain miss. A fault or a throw is reported once, and the retry's
            // null adds no error.
            Assert.Equal(failure == "null" ? 0 : 1, errors.Count);
        }

        [Fact]
        public void EnterMatchWipesOnANewRoundOrAChangedLobbyAndClearReleasesDisplays()
        {
            answers.Enqueue(() => Task.FromResult("a"));
            var cache = Cache();
            // The first entry into lobby 3 counts as new. The request started at time 0 completes
            // at once, so by 0.2 the display is ready.
            Assert.True(cache.EnterMatch(3, 0));
            cache.Get(7, 0);
            Assert.Equal("display a", cache.Get(7, 0.2));
            // In the same lobby, times 100 and 0 are not a new round and nothing is released. At
            // 200 the entry counts as new, and the cached display is released once.
            Assert.False(cache.EnterMatch(3, 100));
            Assert.False(cache.EnterMatch(3, 0));
            Assert.False(cache.EnterMatch(3, 100));
            Assert.Empty(released);
            Assert.True(cache.EnterMatch(3, 200));
            Assert.Equal(new[] { "display a" }, released);
            // A different lobby id counts as new, even at the same time.
            Assert.True(cache.EnterMatch(4, 200));
        }
    }

    public sealed class AvatarImageTests
    {
        [Theory]
        [InlineData(0, 64, 0)]
        [InlineData(513, 1, 513 * 4)]
        [InlineData(8, 8, 255)]
        [InlineData(-1, 0, 0)]
        public async Task AnImageThatDoesNotFitGivesNull(int width, int height, int length)
        {
            const ulong id = 76561190000000099;
            // Each data length matches 4 bytes per pixel except 255, which is one short of 8 × 8 ×
            // 4 = 256. A negative width stands for having no avatar, so null is set.
            SteamFriends.SetLargeAvatar(id, width < 0 ? null : new Image { Width = (uint)width, Height = (uint)height, Data = new byte[length] });
            Assert.Null(await AvatarImage.Request(id));
        }
    }

    public sealed class ConfirmationTests : PluginTest
    {
        [Theory]
        [InlineData("outside lobby")]
        [InlineData("disconnected")]
        [InlineData("other steam id")]
        [InlineData("client map")]
        public void ARemotePlayerThatIsNotConfirmedGetsNoPlate(string fault)
        {
            Host host = Start();
            // Slot 1's roster entry is the one each case below can spoil.
            PlayerListSlot roster = Player(host, 1).quickMenuManager.playerListSlots[1];
            switch (fault)
            {
                // The lobby lists only First, so Second in slot 1 is outside it.
                case "outside lobby": GameNetworkManager.Instance.currentLobby = new Lobby { Id = 1, Members = new[] { new Friend(First) } }; break;
                case "disconnected": roster.isConnected = false; break;
                case "other steam id": roster.playerSteamId = 5; break;
                // Client 1 is mapped to slot 0, so slot 1's owner no longer maps back to it.
                case "client map": host.Round.ClientPlayerList[1] = 0; break;
            }
            host.Run(0.5);
            // Slot 0 keeps its plate in every case, so only the failing slot is refused.
            Assert.NotNull(Plate(host, 0));
            Assert.Null(Plate(host, 1));
        }

        [Fact]
        public void WithoutALobbyRosterAndClientMapConfirm()
        {
            Host host = Start();
            // With no lobby, the roster entry and the client map alone are enough to confirm slot
            // 1.
            GameNetworkManager.Instance.currentLobby = null;
            host.Run(0.5);
            Assert.NotNull(Plate(host, 1));
        }
    }

    public sealed class MirageVisualsTests : PluginTest
    {
        /// <summary>
        /// The private static field that caches the Mirage setting. Setting it to null makes
        /// AllowCopy read the setting again.
        /// </summary>
        private static readonly FieldInfo Cached = typeof(MirageVisuals).GetField("readSetting", BindingFlags.NonPublic | BindingFlags.Static);

        private static bool AllowCopyAfresh()
        {
            Cached.SetValue(null, null);
            return MirageVisuals.AllowCopy();
        }

        // Kept apart, so that Mirage's assembly loads only when this runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool AllowCopyWith(bool ready, bool? copyMaskedVisuals)
        {
            Mirage.Domain.Config.Ready = ready;
            // A null copyMaskedVisuals leaves Current empty, which must refuse copying.
            Mirage.Domain.Config.Current = copyMaskedVisuals is bool copy ? new Mirage.Domain.SyncConfig { copyMaskedVisuals = copy } : null;
            return AllowCopyAfresh();
        }

        // One sequence: the misshapen assembly must be met before the stand-in loads.
        [Fact]
        public void MirageDecidesWhetherAMaskedMayCopyTheAvatar()
        {
            try
            {
                Host host = Start();
                MaskedPlayerEnemy masked = host.SpawnMasked(1);
                host.Run(0.5);
                Assert.NotNull(Host.Plate(masked));
                Application.Quit();

                // Before anything named Mirage is loaded, the masked above still got a plate, so
                // copying is allowed without Mirage.
                Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name == "Mirage");
                AssemblyBuilder misshapen = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Mirage"), AssemblyBuilderAccess.Run);
                TypeBuilder config = misshapen.DefineDynamicModule("Mirage").DefineType("Mirage.Domain.Config", TypeAttributes.Public);
                config.DefineMethod("isConfigReady", MethodAttributes.Public | MethodAttributes.Static, typeof(int), Type.EmptyTypes).GetILGenerator().Emit(OpCodes.Ldc_I4_1);
                config.CreateType();
                // A dynamic assembly named Mirage whose Config has the wrong members, plus a
                // registered plug-in entry, must make AllowCopy answer false instead of failing.
                BepInEx.Bootstrap.Chainloader.PluginInfos["qwbarch.Mirage"] = new BepInEx.PluginInfo();
                Assert.False(AllowCopyAfresh());

                host = Start(mirage: false);
                // The false read at 391 is still cached. Clearing it makes the plug-in read the
                // Mirage setting this Host provides.
                Cached.SetValue(null, null);
                masked = host.SpawnMasked(1);
                host.Run(0.5);
                Assert.NotNull(Plate(host, 1));
                Assert.Null(Host.Plate(masked));

                // Copying is allowed only when the config is ready and copyMaskedVisuals is true.
                Assert.True(AllowCopyWith(true, true));
                Assert.False(AllowCopyWith(false, true));
                Assert.False(AllowCopyWith(true, null));
            }
            finally { Cached.SetValue(null, null); }
        }
    }

    public sealed class HelmetPlateTests : PluginTest
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AShadowOnlyOrDisabledModelHidesThePlate(bool shadowOnly)
        {
            Host host = Start();
            SkinnedMeshRenderer model = Player(host, 1).thisPlayerModel;
            // A model that only casts shadows and a disabled model both count as invisible.
            if (shadowOnly) model.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            else model.enabled = false;
            host.Run(0.5);
            Assert.False(Plate(host, 1).activeSelf);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AHiddenMaskedLodPassesToTheNextWithItsLayer(bool hiddenLayer)
        {
            Host host = Start();
            MaskedPlayerEnemy masked = host.SpawnMasked(1);
            // Layer 23 counts as hidden here, just as an inactive LOD0 does. The plate follows
            // LOD1 instead and takes its layer, 24.
            if (hiddenLayer) masked.rendererLOD0.gameObject.layer = 23;
            else masked.rendererLOD0.gameObject.SetActive(false);
            masked.rendererLOD1.gameObject.layer = 24;
            host.Run(0.5);
            GameObject plate = Host.Plate(masked);
            Assert.True(plate.activeSelf);
            Assert.Equal(24, plate.layer);

            // With LOD1 and LOD2 also disabled, no LOD is left and the next Update hides the
            // plate.
            masked.rendererLOD1.enabled = masked.rendererLOD2.enabled = false;
            host.Round.Update();
            Assert.False(plate.activeSelf);
        }

        [Fact]
        public void TheMaskOffsetMovesThePlateByTheShortfallAlongItsFacing()
        {
            Host host = Start("[Helmet]\nPosition = {\"x\":0.05,\"y\":0.2,\"z\":0.198}\nRotation = {\"x\":0.0,\"y\":90.0,\"z\":0.0}\n");
            MaskedPlayerEnemy masked = host.SpawnMasked(1);
            // Only x changes, from 0.05 to 0.124, which is the plate's facing under a 90° y
            // rotation, while y and z keep their configured values.
            masked.maskTypes[1].GetComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0.1f, 0.2f, 0.19f), new Vector3(0.04f, 0.2f, 0.2f));
            host.Run(0.5);
            Assert.Equal("(0.124, 0.200, 0.198)", Host.Plate(masked).transform.localPosition.ToString());

            masked.maskTypes[1].SetActive(false);
            masked.maskTypes[0].SetActive(true);
            host.Round.Update();
            // With mask type 1 inactive and type 0 active, the next Update puts the plate back at
            // the configured x of 0.05.
            Assert.Equal("(0.050, 0.200, 0.198)", Host.Plate(masked).transform.localPosition.ToString());
        }
    }
}
