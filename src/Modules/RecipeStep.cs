using System.Collections.Generic;

namespace Virgo_DRT.Modules
{
    /// <summary>
    /// One step of a recipe, as Recipe.Parse fills it
    /// </summary>
    public class RecipeStep
    {
        public string StepName { get; set; }

        /// <summary>
        /// seconds
        /// </summary>
        public double StepTime { get; set; }
        /// <summary>
        /// Recipe.Parse always sets this to true.
        /// </summary>
        public bool IsJumpStep { get; set; }
        public bool IsLoopStartStep { get; set; }
        public bool IsLoopEndStep { get; set; }
        /// <summary>
        /// Loop iterations taken from "Loop N". It is 0 for every step that is not a loop start.
        /// </summary>
        public int LoopCount { get; set; }
        /// <summary>
        /// Raw EndBy text. "EndByRfTime" makes StepTime come from the RF on-time.
        /// </summary>
        public string EndBy { get; set; }

        /// <summary>
        /// control name => value, issued as OP "{Module}.{control name}"
        /// </summary>
        public Dictionary<string, string> RecipeCommands { get; } = new Dictionary<string, string>();
    }
}
