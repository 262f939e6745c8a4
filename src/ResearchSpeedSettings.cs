/*
 * Holds the two multipliers and the text buffers behind the settings window's numeric fields, and
 * persists all four through ExposeData. Defaults double pawn research speed and leave research
 * costs unchanged.
 */
using Verse;

namespace CustomResearchSpeed
{
    public class ResearchSpeedSettings : ModSettings
    {
        public float researchMultiplier = 2.0f;
        public string researchMultiplierBuffer = "2.0";

        public float researchCostMultiplier = 1.0f;
        public string researchCostMultiplierBuffer = "1.0";

        public override void ExposeData()
        {
            Scribe_Values.Look(ref researchMultiplier, "researchMultiplier", 2.0f);
            Scribe_Values.Look(ref researchMultiplierBuffer, "researchMultiplierBuffer", "2.0");

            Scribe_Values.Look(ref researchCostMultiplier, "researchCostMultiplier", 1.0f);
            Scribe_Values.Look(ref researchCostMultiplierBuffer, "researchCostMultiplierBuffer", "1.0");
        }
    }
}
