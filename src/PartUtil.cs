using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Shared helpers for part power, biome lookup and whether a creature counts as underwater.
    /// </summary>
    internal static class PartUtil
    {
        // Draw power from the vessel; succeeds when at least 95% of the request was delivered
        public static bool DrawEC(Part p, double perSecond, double dt)
        {
            // No demand always counts as success.
            if (perSecond <= 0)
                return true;
            double r = perSecond * dt;
            double got = p.RequestResource("ElectricCharge", r);
            // A 5% shortfall is still treated as powered.
            return got >= r * 0.95;
        }

        public static string Biome(CelestialBody b, double lat, double lon) => Geo.Biome(b, lat, lon);

        // whether the creature is under water; there is no water below the datum on a body without an ocean
        public static bool Underwater(CreatureController c)
            => c.def.habitat == Habitat.Underwater || (c.body.ocean && ((c.def.habitat == Habitat.Water && c.alt < -0.3) || c.alt < -0.5));
    }
}
