/*
 * Declares part-config tuning values for a communicator carried on EVA and formats them into the
 * part's info text; the shown code does nothing else with them.
 */
namespace Daltarex
{
    /// <summary>A communicator carried in a kerbal's inventory on EVA that speeds up and improves
    /// language sessions.</summary>
    public class ModuleXenoCommunicator : PartModule
    {
        [KSPField] public float progressMultiplier = 3f;
        [KSPField] public float speedMultiplier = 3f;
        [KSPField] public int levelBonus = 2;
        [KSPField] public float untrainedFactor = 0.5f;
        [KSPField] public int sessionsPerDay = 6;
        [KSPField] public float recordingScience = 4f;

        public override string GetInfo()
        {
            // "0.#" shows 3 as "3" and 2.5 as "2.5", and P0 shows an untrainedFactor of 0.5 as a
            // whole percentage, 50.
            return $"<b>Carried on EVA (inventory):</b>\n" +
                $"- Language sessions {speedMultiplier:0.#}x faster\n" +
                $"- {progressMultiplier:0.#}x comprehension per session\n" +
                $"- Counts as +{levelBonus} experience levels for language stages\n" +
                $"- Any kerbal can make progress ({untrainedFactor:P0} of a trained linguist)\n" +
                $"- Up to {sessionsPerDay} sessions per local day\n" +
                $"- Records each session as science";
        }
    }
}
