/*
 * Drives avatar display from postfixes on the game's round and Masked enemy lifecycles. On each
 * frame of the current round, it updates the local player's plate visibility and drops Masked
 * plates whose enemy or target changed. Every 0.2 s of real time, it checks the Steam and network
 * session, rebuilds the lobby member set, and confirms each live player's Steam id against the
 * lobby, roster and client map. It then attaches, replaces or removes helmet plates keyed by
 * player slot. Textures come from a shared cache that is cleared when the tracked round ends, the
 * session drops or the application quits.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;
using Steamworks;
using Steamworks.Data;

namespace HelmetAvatars
{
    [BepInPlugin(Id, "Helmet Avatars", Version)]
    [BepInProcess("Lethal Company.exe")]
    [BepInDependency("qwbarch.Mirage", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class HelmetAvatarsPlugin : BaseUnityPlugin
    {
        internal const string Id = "com.dordarix.lethalcompany.helmetavatars";
        internal const string Version = "1.1.0";

        private const float ScanInterval = 0.2f;

        private static HelmetAvatarsPlugin instance;

        private readonly Dictionary<int, HelmetPlate> plates = new();
        private readonly HashSet<int> seenSlots = new();
        private readonly HashSet<ulong> lobbyMembers = new();
        private readonly List<int> unusedSlots = new();
        private readonly Dictionary<MaskedPlayerEnemy, MaskedDisplay> maskedDisplays = new();
        private readonly List<MaskedPlayerEnemy> destroyedMasked = new();

        private LobbyAvatars<AvatarImage, Texture2D> avatars;
        private ConfigEntry<Vector3> position;
        private ConfigEntry<Vector3> rotation;
        private ConfigEntry<float> width;
        private ConfigEntry<bool> diagnostics;
        private ConfigEntry<bool> showMasked;
        private StartOfRound round;
        private float nextScan;
        private Material material;
        private Mesh mesh;
        private Harmony harmony;
        private int textureProperty;
        private bool shaderMissing;

        private void Awake()
        {
            position = Config.Bind("Helmet", "Position", new Vector3(0, 0.2f, 0.198f), "Helmet bone local X, Y and Z.");
            rotation = Config.Bind("Helmet", "Rotation", Vector3.zero, "Helmet bone local Euler angles in degrees.");
            width = Config.Bind("Helmet", "Width", 0.13f, new ConfigDescription("Photo width in helmet bone units.", new AcceptableValueRange<float>(0.03f, 0.25f)));
            diagnostics = Config.Bind("General", "Diagnostics", false, "Log avatar display lifecycle without Steam IDs.");
            showMasked = Config.Bind("Masked", "Enabled", true, "Display the avatar of the player a Masked is impersonating. Respects Mirage's synchronized visual setting.");
            // The cache is handed the Steam fetch, the texture conversion, Object.Destroy for
            // releasing textures, and a logger that records only the exception type name.
            avatars = new LobbyAvatars<AvatarImage, Texture2D>(AvatarImage.Request, image => image.CreateTexture(), Object.Destroy, error => Logger.LogDebug($"Avatar request or conversion failed ({error.GetType().Name})."));
            // The static postfixes reach instance state only through this field, and they do
            // nothing while it is null.
            instance = this;

            harmony = new Harmony(Id);
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Update"),
                postfix: new HarmonyMethod(typeof(HelmetAvatarsPlugin), nameof(AfterRoundUpdate)));
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "OnDisable"),
                postfix: new HarmonyMethod(typeof(HelmetAvatarsPlugin), nameof(AfterRoundDisabled)));
            harmony.Patch(AccessTools.Method(typeof(MaskedPlayerEnemy), "Start"),
                postfix: new HarmonyMethod(typeof(HelmetAvatarsPlugin), nameof(AfterMaskedStart)));
            Application.quitting += ReleaseApplicationResources;

            if (diagnostics.Value) Logger.LogInfo("Avatar updates registered on the V81 round lifecycle.");
        }

        // Postfix on StartOfRound.Update.
        private static void AfterRoundUpdate(StartOfRound __instance)
        {
            // Ignores any StartOfRound that is not the current singleton, so a stale or duplicate
            // instance cannot drive the scan.
            if (__instance == StartOfRound.Instance) instance?.UpdateAvatars(__instance);
        }

        // Postfix on StartOfRound.OnDisable.
        private static void AfterRoundDisabled(StartOfRound __instance)
        {
            HelmetAvatarsPlugin plugin = instance;
            // Only the round adopted after EnterMatch ends the lobby; disabling any other instance
            // leaves plates and cache intact.
            if (plugin is not null && ReferenceEquals(__instance, plugin.round)) plugin.EndLobby();
        }

        /// <summary>
        /// TryAdd keeps the existing display if Start runs twice for one enemy; no plate is made
        /// until a scan confirms an identity.
        /// </summary>
        private static void AfterMaskedStart(MaskedPlayerEnemy __instance) => instance?.maskedDisplays.TryAdd(__instance, new MaskedDisplay());

        private void UpdateAvatars(StartOfRound current)
        {
            // Runs every frame so the local plate hides as soon as the active camera becomes the
            // first-person camera, without waiting for the next scan.
            if (round != null)
            {
                PlayerControllerB observer = round.localPlayerController;
                // The reference test catches a missing controller; the Unity equality test also
                // catches a destroyed one.
                if (observer is not null
                    && observer != null
                    && plates.TryGetValue((int)observer.playerClientId, out HelmetPlate observedPlate)
                    && observedPlate.IsAlive)
                {
                    observedPlate.UpdateVisibility(round.activeCamera == observer.gameplayCamera);
                }
            }

            // A destroyed, despawned or dead enemy, or one whose target or owner no longer matches
            // the locked one, loses its plate at once. Otherwise HelmetPlate decides visibility
            // from the enemy's renderers. Only the plate goes here; destroyed keys are dropped by
            // the scan.
            foreach (KeyValuePair<MaskedPlayerEnemy, MaskedDisplay> item in maskedDisplays)
            {
                HelmetPlate plate = item.Value.Plate;
                if (plate is null) continue;
                MaskedPlayerEnemy masked = item.Key;
                if (masked == null || !masked.IsSpawned || masked.isEnemyDead || !item.Value.StillTargets(masked.mimickingPlayer)) item.Value.RemovePlate();
                else plate.UpdateVisibility(false);
            }

            float now = Time.realtimeSinceStartup;
            // Everything below runs at most once per ScanInterval, and realtimeSinceStartup keeps
            // that rate independent of time scale.
            if (now < nextScan) return;
            nextScan = now + ScanInterval;

            GameNetworkManager manager = GameNetworkManager.Instance;
            NetworkManager network = NetworkManager.Singleton;
            // Any lost Steam or network state tears down every display and the cache; EndLobby
            // returns at once when no round is tracked, so repeating this each scan costs little.
            if (manager == null || manager.disableSteam || manager.isDisconnecting || !SteamClient.IsValid || network == null || !network.IsListening || !network.IsConnectedClient || network.ShutdownInProgress)
            {
                EndLobby();
                return;
            }

            // When EnterMatch reports true for this round instance and lobby id (0 without a
            // lobby), old plates are cleared and this round becomes the one OnDisable and EndLobby
            // act on.
            if (avatars.EnterMatch(current.GetInstanceID(), manager.currentLobby?.Id.Value ?? 0))
            {
                ClearHelmetDisplays();
                round = current;
            }

            PlayerControllerB localPlayer = current.localPlayerController;
            PlayerControllerB[] players = current.allPlayerScripts;
            // Returns before touching plates when the local player or the player array is missing,
            // or when no shader could be found.
            if (localPlayer == null || players is null || !EnsureRenderingResources())
            {
                return;
            }

            // Rebuilt every scan so Steam leave events cannot leave a removed player cached.
            lobbyMembers.Clear();
            if (manager.currentLobby is { } lobby) ReadLobbyMembers(lobby);

            PlayerListSlot[] playerRoster = localPlayer.quickMenuManager == null ? null : localPlayer.quickMenuManager.playerListSlots;
            // Without a lobby, the member check is skipped, so remote players are confirmed by the
            // roster and client map alone.
            bool checkLobby = manager.currentLobby is not null;

            seenSlots.Clear();
            for (int slot = 0; slot < players.Length; slot++)
            {
                PlayerControllerB player = players[slot];
                // Dead, uncontrolled or unspawned players are skipped, so their slots stay out of
                // seenSlots and their plates are removed below.
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.IsSpawned) continue;
                bool isLocal = player == localPlayer;
                ulong steamId = ConfirmedSteamId(current, player, slot, isLocal, playerRoster, checkLobby);
                if (steamId == 0) continue;
                bool firstPerson = isLocal && current.activeCamera == localPlayer.gameplayCamera;
                UpdatePlayer(player, slot, steamId, now, firstPerson);
            }

            unusedSlots.Clear();
            // Stale slots are collected first because RemovePlate changes plates, which must not
            // happen while its keys are enumerated.
            foreach (int slot in plates.Keys) if (!seenSlots.Contains(slot)) unusedSlots.Add(slot);
            foreach (int slot in unusedSlots) RemovePlate(slot);

            UpdateMasked(current, players, localPlayer, playerRoster, checkLobby, now);
        }

        // Steam identity is trusted only for the stable roster slot's current actor.
        private ulong ConfirmedSteamId(StartOfRound current, PlayerControllerB player, int slot, bool isLocal, PlayerListSlot[] roster, bool checkLobby)
        {
            // Returns 0 for an unconfirmed identity, which callers treat as skip. The local id
            // comes from the Steam client rather than the controller, and any id absent from a
            // known lobby is refused.
            ulong steamId = isLocal ? SteamClient.SteamId.Value : player.playerSteamId;
            if (steamId == 0 || (checkLobby && !lobbyMembers.Contains(steamId))) return 0;
            if (!isLocal)
            {
                if (roster is null || slot >= roster.Length) return 0;
                PlayerListSlot entry = roster[slot];
                // Remote ids also need a connected roster entry in the same slot carrying the same
                // id, and a client map that sends the controller's owner id back to this slot. If
                // owner 5 is mapped to slot 2 but the controller sits in slot 1, the result is 0.
                if (entry is null || !entry.isConnected || entry.playerSteamId != steamId || !current.ClientPlayerList.TryGetValue(player.OwnerClientId, out int mappedSlot) || mappedSlot != slot) return 0;
            }
            return steamId;
        }

        private void UpdateMasked(StartOfRound current, PlayerControllerB[] players, PlayerControllerB local, PlayerListSlot[] roster, bool checkLobby, float now)
        {
            if (maskedDisplays.Count == 0) return;

            // Read once per scan: a false config toggle or a Mirage setting that forbids copying
            // removes every Masked plate below.
            bool mirageVisual = showMasked.Value && MirageVisuals.AllowCopy();
            destroyedMasked.Clear();
            foreach (KeyValuePair<MaskedPlayerEnemy, MaskedDisplay> item in maskedDisplays)
            {
                MaskedPlayerEnemy masked = item.Key;
                MaskedDisplay display = item.Value;
                if (masked == null)
                {
                    display.RemovePlate();
                    // Destroyed keys are removed after the loop, since the dictionary cannot
                    // change during enumeration.
                    destroyedMasked.Add(item.Key);
                    continue;
                }

                // Retained even while hidden, so both Mirage and toggle transitions replace/destroy correctly.
                PlayerControllerB target = masked.mimickingPlayer;
                display.ObserveTarget(target);

                // The target must be spawned and either controlled or dead, and its client id must
                // index the player array because it is used as a slot below.
                if (!mirageVisual || !masked.IsSpawned || masked.isEnemyDead || target == null || !target.IsSpawned || (!target.isPlayerControlled && !target.isPlayerDead) || target.playerClientId >= (ulong)players.Length)
                {
                    display.RemovePlate();
                    continue;
                }

                int slot = (int)target.playerClientId;
                // The controller at that slot must be the target itself; otherwise the id stays 0
                // and the plate is removed.
                ulong steamId = ReferenceEquals(players[slot], target) ? ConfirmedSteamId(current, target, slot, target == local, roster, checkLobby) : 0;
                // The first confirmed id and owner pair is locked in, and a later scan reporting a
                // different pair removes the plate until the target changes.
                if (!display.ConfirmIdentity(steamId, target.OwnerClientId))
                {
                    display.RemovePlate();
                    continue;
                }

                if (display.Plate == null || !display.Plate.IsAlive)
                {
                    Texture2D texture = avatars.Get(steamId, now);
                    if (texture == null)
                    {
                        // With no texture yet, the scan retries next time and any dead plate stays
                        // referenced until it is replaced.
                        continue;
                    }
                    display.RemovePlate();
                    display.Plate = HelmetPlate.Attach(masked, steamId, texture, mesh, material, textureProperty, position.Value, rotation.Value, width.Value);
                    if (display.Plate != null)
                    {
                        // Defer model-layer judgement to its visibility step.
                        display.Plate.UpdateVisibility(false);
                        if (diagnostics.Value) Logger.LogInfo($"Avatar attached to Masked impersonating player slot {slot}.");
                    }
                }
            }
            foreach (MaskedPlayerEnemy masked in destroyedMasked) maskedDisplays.Remove(masked);
            destroyedMasked.Clear();
        }

        private void ReadLobbyMembers(Lobby lobby)
        {
            foreach (Friend member in lobby.Members)
            {
                // Zero ids are skipped because zero marks an unconfirmed identity elsewhere.
                if (member.Id.Value != 0) lobbyMembers.Add(member.Id.Value);
            }
        }

        private void UpdatePlayer(PlayerControllerB player, int slot, ulong steamId, float now, bool firstPerson)
        {
            // A plate is replaced when its objects were destroyed or when the slot now holds a
            // different owner client or Steam id.
            if (plates.TryGetValue(slot, out HelmetPlate existing) && (!existing.IsAlive || existing.OwnerId != player.OwnerClientId || existing.SteamId != steamId))
            {
                RemovePlate(slot);
                existing = null;
            }

            Texture2D texture = avatars.Get(steamId, now);
            // No plate is created while the local player looks through its own gameplay camera; an
            // existing one is kept and hidden by UpdateVisibility instead.
            if (existing == null && !firstPerson && texture != null)
            {
                existing = HelmetPlate.Attach(player, steamId, texture, mesh, material, textureProperty, position.Value, rotation.Value, width.Value);
                if (existing != null)
                {
                    plates.Add(slot, existing);
                    if (diagnostics.Value) Logger.LogInfo($"Avatar attached to helmet in player slot {slot}.");
                }
            }

            if (existing != null)
            {
                // Only slots that keep a plate are marked seen, so the sweep after the player loop
                // removes the rest.
                seenSlots.Add(slot);
                existing.UpdateVisibility(firstPerson);
            }
        }

        // Missing material or shader is permanent so a bad platform cannot be probed at 5 Hz.
        private bool EnsureRenderingResources()
        {
            // Succeeds once a material exists; the mesh is built in the same call, so both become
            // ready together.
            if (material != null) return true;
            if (shaderMissing) return false;

            // HDRP/Unlit is preferred and HDRP/Lit is the fallback. Each has its own color and
            // texture property names, and textureProperty records the one used in the plates'
            // property blocks.
            Shader shader = Shader.Find("HDRP/Unlit");
            if (shader != null && shader.isSupported)
            {
                material = new Material(shader) { name = "Steam helmet avatar material" };
                material.SetColor("_UnlitColor", Color.white);
                textureProperty = Shader.PropertyToID("_UnlitColorMap");
            }
            else
            {
                shader = Shader.Find("HDRP/Lit");
                if (shader == null || !shader.isSupported)
                {
                    shaderMissing = true;
                    Logger.LogWarning("The game's HDRP avatar shaders are unavailable.");
                    return false;
                }
                material = new Material(shader) { name = "Steam helmet avatar material" };
                material.SetColor("_BaseColor", Color.white);
                material.SetFloat("_Smoothness", 0.15f);
                textureProperty = Shader.PropertyToID("_BaseColorMap");
            }

            mesh = HelmetPlate.CreateMesh();
            if (diagnostics.Value) Logger.LogInfo($"Avatar renderer selected {shader.name}.");
            return true;
        }

        private void RemovePlate(int slot)
        {
            // The indexer requires the slot to exist, and callers pass only keys taken from
            // plates.
            plates[slot].Remove();
            plates.Remove(slot);
            if (diagnostics.Value) Logger.LogInfo($"Avatar removed from player slot {slot}.");
        }

        private void EndLobby()
        {
            if (round is null) return;

            ClearHelmetDisplays();
            // Masked enemies that already ran Start stay unregistered after this, until a new
            // Start postfix adds them.
            maskedDisplays.Clear();
            avatars.Clear();
            lobbyMembers.Clear();
            round = null;
        }

        private void ClearHelmetDisplays()
        {
            foreach (HelmetPlate plate in plates.Values) plate.Remove();
            // Setting each target to null removes Masked plates and unlocks their identities,
            // while keeping the entries registered.
            foreach (MaskedDisplay display in maskedDisplays.Values) display.ObserveTarget(null);

            if (diagnostics.Value && round is not null)
            {
                Logger.LogInfo($"Clearing avatar cache and {plates.Count} remaining helmet displays.");
            }
            plates.Clear();
        }

        private void ReleaseApplicationResources()
        {
            // Unsubscribes, ends the lobby, and nulls instance so any postfix call before
            // UnpatchSelf does nothing. It then destroys the shared mesh and material.
            Application.quitting -= ReleaseApplicationResources;
            EndLobby();
            instance = null;
            harmony?.UnpatchSelf();
            Object.Destroy(mesh);
            Object.Destroy(material);
        }

        /// <summary>
        /// Holds the impersonated controller and the Steam and owner ids confirmed for it for each
        /// Masked; steamId 0 means no identity is locked yet.
        /// </summary>
        private sealed class MaskedDisplay
        {
            private PlayerControllerB target;
            private ulong steamId;
            private ulong ownerId;
            public HelmetPlate Plate { get; set; }

            public void ObserveTarget(PlayerControllerB current)
            {
                if (ReferenceEquals(target, current)) return;
                // A new target's identity is confirmed afresh on the next scan.
                RemovePlate();
                target = current;
                steamId = 0;
            }

            public bool ConfirmIdentity(ulong currentSteamId, ulong currentOwnerId)
            {
                if (currentSteamId == 0) return false;
                if (steamId == 0)
                {
                    steamId = currentSteamId;
                    ownerId = currentOwnerId;
                    return true;
                }
                return steamId == currentSteamId && ownerId == currentOwnerId;
            }

            /// <summary>
            /// Checked every frame; it fails once the enemy copies another controller or once the
            /// target's owner client differs from the locked one.
            /// </summary>
            public bool StillTargets(PlayerControllerB current) => current != null && ReferenceEquals(target, current) && current.OwnerClientId == ownerId;
            public void RemovePlate() { Plate?.Remove(); Plate = null; }
        }
    }
}
