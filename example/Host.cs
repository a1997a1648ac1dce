/*
 * The host's part for HelmetAvatars, as the example and the tests play it: what BepInEx does to
 * load the plug-in, and what the game does to run one round with the given players, a Masked
 * enemy and, if asked, the Mirage mod.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;

namespace HelmetAvatars.Example
{
    /// <summary>
    /// Builds the whole scene in its constructor; SpawnMasked and Run come after, and Plate and
    /// PlateTexture read back what the plug-in attached. Most of what it sets is static
    /// (PluginInfos, singletons, registered shaders), and a new Host overwrites it. Avatars are
    /// only added or replaced per id, so one set for an earlier Host's player stays.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// The bone chain from the body's root to the head. AddBody creates one object per segment,
        /// and Plate expects PlateName as a direct child of the last one.
        /// </summary>
        public const string HeadPath = "ScavengerModel/metarig/spine/spine.001/spine.002/spine.003/spine.004";
        public const string PlateName = "HelmetAvatars.ProfilePhoto";
        /// <summary>
        /// Layers put on the body renderers: one LOD on PlayerLayer for each player and three on
        /// EnemyLayer for the Masked. A plate's printed layer can be set beside these.
        /// </summary>
        public const int PlayerLayer = 3;
        public const int EnemyLayer = 19;

        /// <summary>
        /// players[0] becomes both the logged-in Steam user and the local player. Each entry's
        /// width and height size that player's avatar.
        /// </summary>
        public Host((ulong SteamId, int Width, int Height)[] players, string shaders = "unlit", bool? mirage = null)
        {
            // The loader's part: Mirage, a soft dependency, loads first.
            Chainloader.PluginInfos.Clear();
            // True and false both register Mirage, with that copyMaskedVisuals. Null never calls
            // StartMirage, so Mirage is neither listed nor loaded.
            if (mirage is bool copyMaskedVisuals) StartMirage(copyMaskedVisuals);
            // Keyed by the GUID from the plug-in's own attribute, and listed before AddComponent,
            // whose Awake runs at once.
            Chainloader.PluginInfos[typeof(HelmetAvatarsPlugin).GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo();
            // The plug-in wakes here, before Steam, the network and the round below exist.
            new GameObject("BepInEx_Manager").AddComponent<HelmetAvatarsPlugin>();

            // The game's part.
            Shader.SetRegistered(shaders switch { "unlit" => new[] { "HDRP/Unlit", "HDRP/Lit" }, "lit" => new[] { "HDRP/Lit" }, _ => Array.Empty<string>() });
            SteamClient.IsValid = true;
            SteamClient.SteamId = players[0].SteamId;
            NetworkManager network = NetworkManager.Singleton = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.IsListening = network.IsConnectedClient = true;
            GameNetworkManager session = GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            // Members follow slot order.
            session.currentLobby = new Lobby { Id = 109775240000000001, Members = players.Select(player => new Friend(player.SteamId)).ToArray() };
            Round = StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            // The round's camera starts as a spectator camera that belongs to no player; Program
            // may swap in the local player's own.
            Round.activeCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
            QuickMenuManager menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            menu.playerListSlots = new PlayerListSlot[players.Length];
            Round.allPlayerScripts = new PlayerControllerB[players.Length];
            for (int slot = 0; slot < players.Length; slot++)
            {
                (ulong steamId, int width, int height) = players[slot];
                PlayerControllerB player = new GameObject($"Player ({slot})").AddComponent<PlayerControllerB>();
                // Client id, owner id and slot are one number, and ClientPlayerList maps it back,
                // so client id 2 finds allPlayerScripts[2].
                player.playerClientId = player.OwnerClientId = (ulong)slot;
                player.isPlayerControlled = player.IsSpawned = true;
                player.playerSteamId = steamId;
                player.quickMenuManager = menu;
                player.thisPlayerModel = AddBody(player.transform, 1, PlayerLayer)[0];
                player.gameplayCamera = new GameObject("MainCamera").AddComponent<Camera>();
                Round.allPlayerScripts[slot] = player;
                Round.ClientPlayerList[(ulong)slot] = slot;
                menu.playerListSlots[slot] = new PlayerListSlot { isConnected = true, playerSteamId = steamId };
                // Avatars are registered per Steam id, so two slots with the same id both get the
                // later slot's avatar.
                SteamFriends.SetLargeAvatar(steamId, Avatar(steamId, width, height));
            }
            Round.localPlayerController = Round.allPlayerScripts[0];
        }

        public StartOfRound Round { get; }
        /// <summary>
        /// Null until SpawnMasked. A second call replaces it with the new Masked, and the earlier
        /// one's object is not removed.
        /// </summary>
        public MaskedPlayerEnemy Masked { get; private set; }

        // A Masked copying the player in that slot, wearing the second of its two masks.
        public MaskedPlayerEnemy SpawnMasked(int slot)
        {
            // slot must index allPlayerScripts; Program checks this. Start comes last, so whatever
            // runs after it finds the mimicked player, the renderers and the masks already set.
            MaskedPlayerEnemy masked = new GameObject("MaskedPlayerEnemy").AddComponent<MaskedPlayerEnemy>();
            masked.IsSpawned = true;
            masked.mimickingPlayer = Round.allPlayerScripts[slot];
            SkinnedMeshRenderer[] lods = AddBody(masked.transform, 3, EnemyLayer);
            (masked.rendererLOD0, masked.rendererLOD1, masked.rendererLOD2) = (lods[0], lods[1], lods[2]);
            Transform head = masked.transform.Find(HeadPath);
            masked.maskTypes = new[] { AddChild(head, "ComedyMask"), AddChild(head, "TragedyMask") };
            masked.maskTypes[0].SetActive(false);
            // Its front reaches 0.21 along the head's forward axis.
            masked.maskTypes[1].AddComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0, 0.2f, 0.19f), new Vector3(0.2f, 0.2f, 0.04f));
            masked.Start();
            return Masked = masked;
        }

        // The game's frames: Update about every 16 ms for that much real time.
        public void Run(double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Elapsed is checked before each frame. A duration of 0 or less runs no frame, and 1.5
            // s runs at most 94 Updates, fewer when a sleep overruns.
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                // Goes through the static Instance, which a later Host replaces, rather than
                // through this Host's Round.
                StartOfRound.Instance.Update();
                Thread.Sleep(16);
            }
        }

        /// <summary>
        /// Null when the owner has no head chain or no plate under it, since Find stops at the
        /// first missing name.
        /// </summary>
        public static GameObject Plate(Component owner) => owner.transform.Find(HeadPath + "/" + PlateName)?.gameObject;

        public static Texture2D PlateTexture(GameObject plate)
        {
            // The texture is read from the renderer's property block, not from its material. The
            // unlit map is tried first, then the lit one, and null comes back when neither is set.
            // The plate must have a MeshRenderer.
            MaterialPropertyBlock properties = new();
            plate.GetComponent<MeshRenderer>().GetPropertyBlock(properties);
            return (Texture2D)(properties.GetTexture(Shader.PropertyToID("_UnlitColorMap")) ?? properties.GetTexture(Shader.PropertyToID("_BaseColorMap")));
        }

        // W×H RGBA pixels made from the id, each row its own.
        public static Image Avatar(ulong steamId, int width, int height)
        {
            byte[] data = new byte[width * height * 4];
            // Byte i takes byte i % 4 of the id plus its row, i / (width * 4), wrapped to 0–255.
            // With width 2, byte 9 is the id's second byte plus 1. A width or height of 0 gives no
            // bytes, so the loop never divides by 0.
            for (int i = 0; i < data.Length; i++) data[i] = (byte)((steamId >> (i % 4 * 8)) + (ulong)(i / (width * 4)));
            return new Image { Width = (uint)width, Height = (uint)height, Data = data };
        }

        // Mirage's assembly loads only when this runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartMirage(bool copyMaskedVisuals)
        {
            // Listed like a loaded plug-in and its config marked ready, so a reader finds both the
            // listing and a config holding copyMaskedVisuals.
            Chainloader.PluginInfos["qwbarch.Mirage"] = new PluginInfo();
            Mirage.Domain.Config.Ready = true;
            Mirage.Domain.Config.Current = new Mirage.Domain.SyncConfig { copyMaskedVisuals = copyMaskedVisuals };
        }

        // The body the player and Masked share: LOD renderers under ScavengerModel, and the bones to the head.
        private static SkinnedMeshRenderer[] AddBody(Transform root, int lods, int layer)
        {
            Transform bone = root;
            // Every bone segment is created first, so ScavengerModel exists when the renderers
            // below look it up. Range(1, lods) names them LOD1 to LODn, and ToArray makes the lazy
            // Select run now.
            foreach (string name in HeadPath.Split('/')) bone = AddChild(bone, name).transform;
            return Enumerable.Range(1, lods).Select(lod =>
            {
                GameObject renderer = AddChild(root.Find("ScavengerModel"), $"LOD{lod}");
                renderer.layer = layer;
                return renderer.AddComponent<SkinnedMeshRenderer>();
            }).ToArray();
        }

        private static GameObject AddChild(Transform parent, string name)
        {
            GameObject child = new(name);
            // false keeps the new child's local pose, which is the parent's origin with no turn
            // and unit scale.
            child.transform.SetParent(parent, false);
            return child;
        }
    }
}
