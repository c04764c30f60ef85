/*
 * Plain data definitions for a zoo level, its enclosures, buildings, paths and water, holding
 * defaults for the builders to read. An enclosure's shape comes from its fields: a positive
 * outerRadius makes it a wedge round hubX and hubZ, otherwise a positive radius makes it circular,
 * and otherwise width and length give a rectangle.
 */
using System.Collections.Generic;

namespace Daltarex
{
    public class ZooLevelDef
    {
        public int level = 1; public string name = ""; public string description = "";
        public double funds; public float science; public int keeperSlots = 2;
        public double upkeepPerDay; public double ticket; public double spendPerVisitor; public double visitorCap;
    }

    public class ZooEnclosureDef
    {
        /// <summary>
        /// wing and building default to empty strings, while id and displayName start null.
        /// </summary>
        public string id, displayName, wing = "", building = "";
        public ZooKind kind = ZooKind.Paddock;
        public int level = 1, capacity = 1;
        public float x, z, radius, floor, maxSize = 3f;
        // Wedge enclosures are a slice of a ring round a hub.
        public float hubX, hubZ, innerRadius, outerRadius, angle, span = 40f, raise;
        public bool Wedge => outerRadius > 0f;
        /// <summary>
        /// x and z for circles and rectangles; for a wedge, the point on its middle angle halfway
        /// between the radii. Hub at 0,0, angle 90 and radii 10 and 20 give (15, 0).
        /// </summary>
        public UnityEngine.Vector2 Middle
        {
            get
            {
                if (!Wedge) return new UnityEngine.Vector2(x, z);
                float a = angle * UnityEngine.Mathf.Deg2Rad;
                float r = (innerRadius + outerRadius) * 0.5f;
                return new UnityEngine.Vector2(hubX + UnityEngine.Mathf.Sin(a) * r, hubZ + UnityEngine.Mathf.Cos(a) * r);
            }
        }
        public float width = 20f, length = 20f, height = 3f;
        public float yaw;
        public string model = "";
        public float modelScale = 1f;
        public string style = "";        // "", "terrace", "kopje", "island", "pool", "petting"
        public float moat = 7f;
        public string colour = "";
        /// <summary>
        /// A wedge wins even when radius is also set.
        /// </summary>
        public bool Circular => radius > 0f && !Wedge;
        /// <summary>
        /// Each flag compares style exactly, so an empty or unknown style sets none of them.
        /// </summary>
        public bool Terrace => style == "terrace";
        public bool Island => style == "island";
        public bool Pool => style == "pool";
        public bool Kopje => style == "kopje";
        public bool Petting => style == "petting";
        public string KindName => ZooDefs.KindName(kind);
    }

    public class ZooBuildingDef
    {
        public string id, displayName, model = "";
        public float x, z; public int level = 1;
        public float width = 20f, length = 12f, height = 6f, yaw;
        public UnityEngine.Color color = new UnityEngine.Color(0.82f, 0.80f, 0.74f);
        public bool glassFront;
    }

    public class ZooPathDef
    {
        public float x0, z0, x1, z1;
        public float width = 5f;
        public UnityEngine.Color color = new UnityEngine.Color(0.48f, 0.46f, 0.43f);
        public string style = "paved";
        public bool verge = true, lamps = true, benches = true, trees = true;
        public float hubX, hubZ, radius;
    }

    public class ZooWaterDef
    {
        public float x, z; public string type = "lake"; public float radius = 15f, width = 4f, island;
        /// <summary>
        /// points is readonly, so the list reference is fixed but its contents can still change.
        /// </summary>
        public bool falls; public readonly System.Collections.Generic.List<UnityEngine.Vector2> points = new System.Collections.Generic.List<UnityEngine.Vector2>();
    }
}
