/*
 * Reports whether another mod's copy-masked-visuals setting is on, reading it by reflection so its
 * assembly need not be referenced. AllowCopy builds an accessor once through ResolveSetting,
 * caches it in readSetting, and calls that cached accessor on every later call.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace HelmetAvatars
{
    internal static class MirageVisuals
    {
        private const string PluginId = "qwbarch.Mirage";

        private static Func<bool> readSetting;

        // Safe even without Mirage. Reflection avoids a hard dependency on its assembly.
        public static bool AllowCopy()
        {
            if (readSetting == null)
            {
                // While the plugin is absent the answer is true and nothing is cached, so each
                // call checks the plugin list again.
                if (!Chainloader.PluginInfos.ContainsKey(PluginId))
                {
                    return true;
                }

                readSetting = ResolveSetting();
            }

            try
            {
                return readSetting();
            }
            catch (TargetInvocationException)
            {
                // Invoke wraps an exception thrown inside the other mod's method in
                // TargetInvocationException; that failure counts as not allowed.
                return false;
            }
        }

        private static Func<bool> ResolveSetting()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != "Mirage")
                {
                    continue;
                }

                var config = assembly.GetType("Mirage.Domain.Config");
                var isReady = config?.GetMethod(
                    "isConfigReady",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    Type.EmptyTypes,
                    null);
                var getConfig = config?.GetMethod(
                    "getConfig",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    Type.EmptyTypes,
                    null);
                var copyVisuals = getConfig?.ReturnType.GetProperty("copyMaskedVisuals");

                if (isReady?.ReturnType == typeof(bool) &&
                    getConfig != null && copyVisuals?.PropertyType == typeof(bool))
                {
                    return () =>
                    {
                        var ready = isReady.Invoke(null, null);
                        // Readiness is checked first, so the config is never fetched before it is
                        // ready; a null or non-bool result gives false.
                        return ready is bool readyValue && readyValue &&
                            copyVisuals.GetValue(getConfig.Invoke(null, null)) is bool copy && copy;
                    };
                }
            }

            // This always-false accessor is cached as well, so a missing or differently shaped
            // assembly is not searched again.
            return () => false;
        }
    }
}
