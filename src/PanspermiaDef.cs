namespace Daltarex
{
    // A PANSPERMIA EVENT: evidence that life was seeded INTO a biosphere from another clade.
    public class PanspermiaDef
    {
        public string name;
        public string displayName;
        public string description;

        public string sourceClade;
        public string targetBiosphere;
        public string targetClade;
        public string mechanism;
        public string ageText;

        // The microbe names whose identification counts towards revealing this event.
        public string[] microbeEvidence = new string[0];
        /// <summary>
        /// By default three matching microbe identifications reveal the event.
        /// </summary>
        public int revealThreshold = 3;

        /// <summary>
        /// Resolved from sourceClade, targetBiosphere and targetClade in turn.
        /// </summary>
        public CladeDef source;
        public BiosphereDef target;
        public CladeDef targetCladeDef;
    }
}
