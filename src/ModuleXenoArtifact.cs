/*
 * Produces the editor info text for an artifact part. It looks up the trade good registered under
 * the part's name, then emits one line for each property that good has, such as reputation,
 * science, lab value, coin worth or a utility effect.
 */
using System.Collections.Generic;

namespace Daltarex
{
    public class ModuleXenoArtifact : PartModule
    {
        public override string GetInfo()
        {
            // A missing part or part info passes null to the lookup, and a failed lookup falls
            // back to a generic line.
            var g = XenoTrade.Good(part != null && part.partInfo != null ? part.partInfo.name : null);
            if (g == null) return "An alien artifact.";

            var lines = new List<string>();
            if (g.reputation > 0f)  lines.Add(string.Format("<b>Recovered:</b> +{0:F0} reputation each", g.reputation));
            if (g.science > 0f)     lines.Add(string.Format("<b>Recovered:</b> {0:F0} science each (diminishing)", g.science));
            if (g.labScience > 0f)  lines.Add(string.Format("<b>Lab analysis:</b> {0:F0} science once", g.labScience));
            if (g.IsCoin)           lines.Add(string.Format("<b>Currency:</b> worth {0:F0} silver", g.currency));
            if (g.utility == "lantern") lines.Add("Carried on EVA, its glow hides your lamps from things that hunt by light.");
            if (g.utility == "primer")  lines.Add(string.Format("Carried in conversation: +{0:P0} comprehension", g.primerBonus));
            if (g.utility == "chart")   lines.Add("Reveals the other settlements when you get it.");

            return string.Join("\n", lines.ToArray());
        }
    }
}
