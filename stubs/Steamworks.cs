// Stand-in for the Steam client library (Steamworks), which can't be had here: no Steam runs
// behind it. The example host says whether the client is up, who is logged in, and which avatar
// each Steam id has.
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new() { Value = value };
    }

    public struct Friend
    {
        public Friend(SteamId id) => Id = id;
        public SteamId Id;
    }

    public static class SteamClient
    {
        public static bool IsValid { get; set; }
        public static SteamId SteamId { get; set; }
    }

    public static class SteamFriends
    {
        private static readonly Dictionary<ulong, Image> avatars = new();

        // The avatar the host registered for that id, or null when it has none.
        public static Task<Image?> GetLargeAvatarAsync(SteamId steamId) =>
            Task.FromResult(avatars.TryGetValue(steamId.Value, out Image image) ? image : (Image?)null);

        // Host side: null takes the avatar away.
        public static void SetLargeAvatar(SteamId steamId, Image? image)
        {
            if (image is { } value) avatars[steamId.Value] = value;
            else avatars.Remove(steamId.Value);
        }
    }
}

namespace Steamworks.Data
{
    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;
    }

    public struct Lobby
    {
        public SteamId Id { get; set; }
        public IEnumerable<Friend> Members { get; set; }
    }
}
