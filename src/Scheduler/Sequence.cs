/*
 * Holds a fixed route of chamber steps for a wafer and returns the first step still needed. The
 * search starts from the current step ID and stops before Target.
 */
using Virgo_DCommon;
using MECF.Framework.Common.Equipment;
using System;

namespace Virgo_DRT.Scheduler
{
    public class Step
    {
        public bool Need;
        public ModuleName Chamber;
        public int Slot;

        public String Recipe;

        public Step(bool need, ModuleName chamber, int slot, String recipe)
        {
            Need = need;
            Chamber = chamber;
            Slot = slot;
            Recipe = recipe;
        }
    }
    public class Sequence
    {
        private StepID _curStep = StepID.Source;

        /// <summary>
        /// Indexed by the integer value of StepID, so the order here must match that enum's order.
        /// </summary>
        private Step[] _steps = new Step[] {
            new Step(true, ModuleName.LoadPort1, 0, string.Empty),
            new Step(true, ModuleName.Aligner1, 0, string.Empty),
            new Step(true, ModuleName.PMA, 0, string.Empty),
            new Step(true, ModuleName.PMB, 0, string.Empty),
            new Step(true, ModuleName.PMC, 0, string.Empty),
            new Step(true, ModuleName.Aligner1, 0, string.Empty),
            new Step(true, ModuleName.LoadPort1, 0, string.Empty),
        };

        public Sequence()
        {
        }

        public Step[] Steps => _steps;

        public Step NextStep(bool move = true)
        {
            StepID next = _curStep;

            // Every step here has Need true, so a call returns the step at the current position.
            // Moving only stores that found position and does not advance past it.
            while (next < StepID.Target)
            {
                if (_steps[(int)next].Need)
                {
                    if (move) _curStep = next;
                    return _steps[(int)next];
                }

                next += 1;
            }

            return null;

        }
    }
}
