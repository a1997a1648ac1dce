// Stand-in for the game's own types (its main assembly) and for Unity Netcode, which can't be had
// here. Plain fields the example host sets; Update, OnDisable and Start do nothing of their own,
// so that only the plug-in's postfixes run after them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; set; }
        public bool IsListening { get; set; }
        public bool IsConnectedClient { get; set; }
        public bool ShutdownInProgress { get; set; }
    }

    /// <summary>
    /// Netcode's IsSpawned and OwnerClientId are read-only and taken from the object's
    /// NetworkObject; here the host sets them directly.
    /// </summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsSpawned { get; set; }
        public ulong OwnerClientId { get; set; }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public Camera gameplayCamera;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public ulong playerSteamId;
        public QuickMenuManager quickMenuManager;
        public SkinnedMeshRenderer thisPlayerModel;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public Camera activeCamera;
    public PlayerControllerB[] allPlayerScripts;
    public Dictionary<ulong, int> ClientPlayerList = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public bool disableSteam;
    public bool isDisconnecting;
    public Lobby? currentLobby;
}

public class QuickMenuManager : MonoBehaviour
{
    public PlayerListSlot[] playerListSlots;
}

public class PlayerListSlot
{
    public bool isConnected;
    public ulong playerSteamId;
}

public class MaskedPlayerEnemy : NetworkBehaviour
{
    public PlayerControllerB mimickingPlayer;
    public bool isEnemyDead;
    public SkinnedMeshRenderer rendererLOD0;
    public SkinnedMeshRenderer rendererLOD1;
    public SkinnedMeshRenderer rendererLOD2;
    public GameObject[] maskTypes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}
