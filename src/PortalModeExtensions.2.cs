using System;
using UnityEngine;

namespace PortalMap
{
    public static class PortalModeExtensions
    {
        public static PortalMode Next(this PortalMode mode)
        {
            int index = Array.IndexOf(Order, mode);
            return Order[(index + 1) % Order.Length];
        }

        public static PortalMode SquashPortalMode(this PortalMode mode)
        {
            for (int i = 0; i < Order.Length; i++)
            {
                if (mode != PortalMode.Guild || PortalAccessEvaluator.IsGuildAccessible()) return mode;
                mode = mode.Next();
            }
            return PortalMode.Public;
        }

        public static Color GetColor(this PortalMode mode) => mode switch
        {
            PortalMode.Public => new Color(1f, 0.28235295f, 1f),
            PortalMode.Private => new Color(0.35f, 0.65f, 1f),
            PortalMode.Guild => new Color(1f, 0.85f, 0.15f),
            _ => Color.white
        };

        private static readonly PortalMode[] Order = { PortalMode.Public, PortalMode.Private, PortalMode.Guild };
    }
}
