// Stand-in for the Mirage mod, which can't be had here: the config it synchronizes, read by
// HelmetAvatars through reflection. Its host says when the config is ready and what it holds.
using System;

namespace Mirage.Domain
{
    public static class Config
    {
        public static bool Ready { get; set; }
        public static SyncConfig Current { get; set; } = new();

        public static bool isConfigReady() => Ready;
        public static SyncConfig getConfig() => Current ?? throw new InvalidOperationException("Mirage's config has not arrived.");
    }

    public sealed class SyncConfig
    {
        public bool copyMaskedVisuals { get; set; }
    }
}
