/*
 * Defines the Public, Private, Guild cycle for portal modes, replaces Guild with the next mode
 * when no guild API is reachable, and gives each mode its display colour.
 */
using System;
using UnityEngine;

namespace PortalMap;

public static class PortalModeExtensions
{
    private static readonly PortalMode[] Order = { PortalMode.Public, PortalMode.Private, PortalMode.Guild };

    public static PortalMode Next(this PortalMode mode)
    {
        // Example: Guild is at index 2, so (2 + 1) % 3 = 0 gives Public. An unknown mode has index
        // -1 and also gives Public.
        var index = Array.IndexOf(Order, mode);
        return Order[(index + 1) % Order.Length];
    }

    /// <summary>
    /// Returns mode unchanged if it's accessible (Public/Private always are; Guild only when a
    /// guild-plugin API is loaded). Otherwise advances to the next mode in the cycle until one
    /// is accessible - at most one more step, since Guild can never be the last remaining mode.
    /// </summary>
    public static PortalMode SquashPortalMode(this PortalMode mode)
    {
        for (int i = 0; i < Order.Length; i++)
        {
            // A blocked Guild moves on to Public, which is returned on the next pass.
            bool guildBlocked = mode == PortalMode.Guild && !PortalAccessEvaluator.IsGuildAccessible();
            if (!guildBlocked) return mode;
            mode = mode.Next();
        }
        return PortalMode.Public;
    }

    public static Color GetColor(this PortalMode mode)
    {
        // Any value outside the three known modes is drawn white.
        return mode switch
        {
            PortalMode.Public => new Color(1f, 0.28235295f, 1f),
            PortalMode.Private => new Color(0.35f, 0.65f, 1f),
            PortalMode.Guild => new Color(1f, 0.85f, 0.15f),
            _ => Color.white
        };
    }
}
