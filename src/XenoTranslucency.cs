using UnityEngine;

namespace Daltarex
{
    // Makes a model see-through: every renderer's materials get a translucent shader and lose
    // the given share of their opacity (ModelInfo.translucent).
    public static class XenoTranslucency
    {
        public static void Apply(GameObject go, float amount)
        {
            if (go == null || amount <= 0f) return;
            Shader transl = Shader.Find("KSP/Alpha/Translucent") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse");
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.materials)
                {
                    if (m == null) continue;
                    if (transl != null) m.shader = transl;
                    Color c = m.color;
                    c.a *= 1f - Mathf.Clamp01(amount);
                    m.color = c;
                }
            }
        }
    }
}
