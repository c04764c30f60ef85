/*
 * Holds the settings for one particle emitter on a lifeform and fills them from a config node.
 * Parse starts from a fresh instance whose field initialisers act as the defaults, then overwrites
 * only what the node supplies, so a node giving just rate = 4 still yields Motes with lifetime 3,
 * size 0.3 and a colour fading to alpha 0.
 */
using UnityEngine;

namespace Daltarex
{
    // One particle emitter on a Lifeform.
    public class EmitterInfo
    {
        public string kind = "Motes";
        public string transform = string.Empty;
        public Vector3 offset = Vector3.zero;
        public EmitWhen when = EmitWhen.Always;
        public float rate = 10f;
        public int burst = 0;
        public float lifetime = 3f;
        public float speed = 0.5f;
        public float size = 0.3f;
        public float sizeGrow = 1.5f;
        public float radius = 0.5f;
        public float gravity = 0f;
        public Color color = new Color(1f, 1f, 1f, 0.6f);
        public Color colorEnd = new Color(1f, 1f, 1f, 0f);
        public bool underwaterOnly = false;
        public bool surfaceOnly = false;

        public static EmitterInfo Parse(ConfigNode n)
        {
            EmitterInfo e = new EmitterInfo();
            // The kind is replaced only when the key exists, so a node without it keeps "Motes".
            if (n.HasValue("kind")) e.kind = n.GetValue("kind");
            // The ?? operator turns a missing transform into an empty string, so the field is
            // never null.
            e.transform = n.GetValue("transform") ?? string.Empty;
            n.TryGetValue("offset", ref e.offset);
            // When the key is absent the raw value is null; EmitWhen.Always goes in beside it,
            // matching the field's own default.
            e.when = XenoDatabase.ParseEnum<EmitWhen>(n.GetValue("when"), EmitWhen.Always);
            n.TryGetValue("rate", ref e.rate);
            n.TryGetValue("burst", ref e.burst);
            n.TryGetValue("lifetime", ref e.lifetime);
            n.TryGetValue("speed", ref e.speed);
            n.TryGetValue("size", ref e.size);
            n.TryGetValue("sizeGrow", ref e.sizeGrow);
            n.TryGetValue("radius", ref e.radius);
            n.TryGetValue("gravity", ref e.gravity);
            n.TryGetValue("color", ref e.color);
            n.TryGetValue("colorEnd", ref e.colorEnd);
            n.TryGetValue("underwaterOnly", ref e.underwaterOnly);
            n.TryGetValue("surfaceOnly", ref e.surfaceOnly);
            return e;
        }
    }
}
