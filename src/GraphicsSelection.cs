/*
 * Packs the graphics settings for a named profile into one value, with most fields read from
 * SolarLunar lookups keyed on that name.
 */
using System;
using UnityEngine;

namespace AstralSkies
{
    internal struct GraphicsSelection
    {
        internal bool Ready;
        internal bool Expert;
        internal int Segments, Refresh, Moon, Cube, Columns, Rows;
        internal int StarSegments, PlanetSegments, DeepSegments;

        /// <summary>
        /// Segments, StarSegments and PlanetSegments all take the same StarSegments lookup. Cube is
        /// capped at 1024, DeepSegments is fixed at 48, and Expert stays false.
        /// </summary>
        internal static GraphicsSelection Profile(string name)
        {
            return new GraphicsSelection
            {
                Ready = true,
                Segments = SolarLunar.StarSegments(name),
                Refresh = SolarLunar.Refresh(name),
                Moon = SolarLunar.MoonPixels(name),
                Cube = Math.Min(1024, SolarLunar.CubeSize(name)),
                Columns = SolarLunar.GalaxyColumns(name),
                Rows = SolarLunar.GalaxyRows(name),
                StarSegments = SolarLunar.StarSegments(name),
                PlanetSegments = SolarLunar.StarSegments(name),
                DeepSegments = 48
            };
        }
    }
}
