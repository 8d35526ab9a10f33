using BepInEx.Bootstrap;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GojoSatoruMod.Components;

/// <summary>
/// Reads <see cref="NetworkModCompatibilityHelper.networkModList"/> and reports which
/// of this mod's family of plugins it holds, compared with the ones that loaded.
/// </summary>
internal static class JujutsuLobbyCompat
{
    private const string FamilyPrefix = "dev.draralix.";

    /// <summary>
    /// Whether every loaded plugin of this mod's family appeared in the list. Set by
    /// <see cref="Describe"/>.
    /// </summary>
    internal static bool Reached { get; private set; }

    /// <summary>
    /// What the list held, spelled out for the log: which of this mod's family and
    /// how many entries in total.
    /// </summary>
    internal static string Describe()
    {
        List<string> names;
        try
        {
            var field = NetworkModCompatibilityHelper.networkModList;
            // A null list is read as empty.
            names = field == null ? new List<string>() : field.ToList();
        }
        catch (Exception error)
        {
            // On failure Reached keeps its previous value.
            return $"could not be read ({error.GetType().Name})";
        }

        var ours = names.Where(entry =>
            entry != null &&
            entry.StartsWith(FamilyPrefix, StringComparison.Ordinal)).ToList();

        // Counted off what actually loaded, not off a constant.
        int expected = Chainloader.PluginInfos.Keys.Count(
            guid => guid != null && guid.StartsWith(FamilyPrefix, StringComparison.Ordinal));

        // Reached is false when no plugin of the family loaded. Example: two loaded and two listed
        // gives true.
        Reached = expected > 0 && ours.Count >= expected;

        if (ours.Count == 0)
        {
            return $"NONE of this family, among {names.Count} " +
                   $"entr{(names.Count == 1 ? "y" : "ies")} from other mods";
        }

        if (ours.Count < expected)
        {
            return $"only {ours.Count} of {expected} of this family " +
                   $"({string.Join(", ", ours)}), among {names.Count} " +
                   $"entr{(names.Count == 1 ? "y" : "ies")}; the missing one(s) " +
                   "do not hold a hard dependency on com.bepis.r2api";
        }

        return $"{string.Join(", ", ours)}, among {names.Count} " +
               $"entr{(names.Count == 1 ? "y" : "ies")}";
    }
}
