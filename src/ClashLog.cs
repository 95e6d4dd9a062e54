/*
 * Checks a fixed set of portal-related game methods for Harmony patches owned by anyone other than
 * this plugin, then logs one warning naming each such method and its owners. Methods that fail to
 * resolve or carry no patches are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Worldgate
{
    // Reports other mods that patch the same portal methods. It only warns; it does not stop them.
    internal static class ClashLog
    {
        private static bool done;

        public static void Run()
        {
            // Ensures the scan and warning happen at most once, however often Run is called.
            if (done) return;
            done = true;

            var targets = new List<MethodBase>
            {
                AccessTools.Method(typeof(TeleportWorld), "Teleport"),
                AccessTools.Method(typeof(TeleportWorld), "Interact"),
                AccessTools.Method(typeof(TeleportWorld), "GetHoverText"),
                AccessTools.Method(typeof(TeleportWorld), "HaveTarget"),
                AccessTools.Method(typeof(ZDOMan), "GetPortalList"),
                AccessTools.Method(typeof(ZDOMan), "ConnectPortals"),
                AccessTools.Method(typeof(Game), "ConnectPortals"),
            };

            var found = new List<string>();
            // AccessTools.Method returns null when a method is not found, so those entries are
            // dropped.
            foreach (var m in targets.Where(m => m != null))
            {
                var info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                // Collects owner ids across all four patch kinds, excluding this plugin's Guid;
                // Distinct lists an owner once even if it patches one method several ways.
                var owners = info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                                 .Concat(info.Finalizers).Select(x => x.owner)
                                 .Where(o => o != Plugin.Guid).Distinct().ToList();
                if (owners.Count > 0)
                    found.Add($"{m.DeclaringType.Name}.{m.Name} ({string.Join(", ", owners)})");
            }

            if (found.Count > 0)
                Plugin.Log.LogWarning("Portal Network: other mods also patch portal code, which can "
                                      + "clash with it: " + string.Join("; ", found));
        }
    }
}
