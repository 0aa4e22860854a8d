/*
 * Parses recipe XML through Recipe.Parse: the head attributes, the steps with their loop markers
 * and end rule, and the RF commands, including those in a nested Rf element. A second fact checks
 * that a step ending by RF time is rejected when its RF time is zero.
 */
using System.Collections.Generic;
using Virgo_DRT.Modules;
using Xunit;

namespace Virgo_DRT.Tests
{
    // Recipe.Parse with the shipped Config/RecipeFormat.xml.
    public class RecipeTests
    {
        /// <summary>
        /// A loop of 3 over both steps; step 2 keeps its RF settings in a nested Rf element that
        /// also carries an unknown attribute.
        /// </summary>
        private const string TwoStepLoop =
            "<TableRecipeData BasePressure=\"100\" PumpDownLimit=\"60\" PurgeActive=\"false\" SubstrateTemp=\"25\">" +
            "<Step StepNo=\"1\" Name=\"Stabilize\" Time=\"00:00:05\" Loop=\"Loop 3\" EndBy=\"EndByStepTime\" Rf.SetPower=\"0\" />" +
            "<Step StepNo=\"2\" Name=\"Etch\" Time=\"00:00:10\" Loop=\"Loop End\" EndBy=\"EndByRfTime\">" +
            "<Rf Rf.SetPower=\"300\" Rf.SetPowerOnTime=\"00:00:03\" Ignored=\"1\" />" +
            "</Step>" +
            "</TableRecipeData>";

        [Fact]
        public void ParseReadsHeadStepsLoopAndRfCommands()
        {
            Assert.True(Recipe.Parse(TwoStepLoop, out RecipeHead head, out List<RecipeStep> steps));

            Assert.Equal("100", head.BasePressure);
            Assert.Equal("false", head.PurgeActive);
            Assert.Equal("25", head.SubstrateTemp);
            // PinDownPressure and PumpingPinState are not in the XML, so these values come from
            // Parse and not from the recipe.
            Assert.Equal("1000", head.PinDownPressure);
            Assert.Equal("", head.PumpingPinState);

            Assert.Equal(2, steps.Count);
            Assert.Equal("Stabilize", steps[0].StepName);
            Assert.Equal(5, steps[0].StepTime);
            Assert.True(steps[0].IsLoopStartStep);
            Assert.Equal(3, steps[0].LoopCount);
            Assert.False(steps[0].IsLoopEndStep);
            Assert.Equal("EndByStepTime", steps[0].EndBy);
            // Parse adds Rf.SetPowerOnOff: "false" here, with power 0, and "true" in step 2, with
            // power 300.
            Assert.Equal(new Dictionary<string, string> { ["Rf.SetPower"] = "0", ["Rf.SetPowerOnOff"] = "false" }, steps[0].RecipeCommands);

            Assert.True(steps[1].IsLoopEndStep);
            Assert.False(steps[1].IsLoopStartStep);
            Assert.Equal("EndByRfTime", steps[1].EndBy);
            // Step 2 says 10 s, but a step that ends by RF time takes its RF on time, 3 s.
            Assert.Equal(3, steps[1].StepTime);
            // Neither the RF time nor the unknown attribute becomes a command.
            Assert.Equal(new Dictionary<string, string> { ["Rf.SetPower"] = "300", ["Rf.SetPowerOnOff"] = "true" }, steps[1].RecipeCommands);
        }

        [Fact]
        public void RfTimedStepWithoutRfTimeIsRejected()
        {
            // Only the RF time changes, to zero; the step still ends by RF time.
            string recipe = TwoStepLoop.Replace("Rf.SetPowerOnTime=\"00:00:03\"", "Rf.SetPowerOnTime=\"00:00:00\"");

            Assert.False(Recipe.Parse(recipe, out _, out _));
        }
    }
}
