/*
 * Turns a table-recipe XML string into a header object and an ordered list of steps. It keeps only
 * the attributes whose names are listed as ControlName on Step entries of RecipeFormat.xml in the
 * config directory. Header values come from attributes of the recipe's root element. Each Step's
 * commands are gathered from attributes on the Step, its child elements and their children. Name,
 * time, loop and end condition are lifted into step properties and removed from the command map,
 * and what is left becomes the step's RecipeCommands. Any exception is logged and reported as a
 * false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Aitex.Common.Util;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using Aitex.Core.Common;

namespace Virgo_DRT.Modules
{
    public class Recipe
    {
        #region lot/slot 处理        

        /// <summary>
        /// Parse recipe content
        /// </summary>
        /// <param name="recipe"></param>
        /// <param name="recipeHead"></param>
        /// <param name="recipeData"></param>
        /// <returns></returns>
        public static bool Parse(string recipe, out RecipeHead recipeHead, out List<RecipeStep> recipeData)
        {
            // Both outputs are created before the try block, so a false return still hands the
            // caller non-null objects, and recipeData may already hold the steps parsed before the
            // failure.
            recipeHead = new RecipeHead();
            recipeData = new List<RecipeStep>();

            try
            {
                // Whitelist of command names: any recipe attribute not named here is ignored, so
                // Name, Time, Loop, EndBy and Rf.SetPower must be listed in the format file or the
                // lookups further down throw and Parse returns false.
                HashSet<string> sControlCommandSet = new HashSet<string>();
                XmlDocument recipeFormatXml = new XmlDocument();
                string recipeFormatFile = PathManager.GetCfgDir() + @"RecipeFormat.xml";
                recipeFormatXml.Load(recipeFormatFile);
                XmlNodeList recipeFormatStepNodes = recipeFormatXml.SelectNodes("/Aitex/TableRecipeFormat/Catalog/Group/Step");

                foreach (XmlElement recipeFormatStepNode in recipeFormatStepNodes)
                {
                    // A format Step without a ControlName attribute makes Attributes return null
                    // here, and the resulting exception fails the whole parse.
                    sControlCommandSet.Add(recipeFormatStepNode.Attributes["ControlName"].Value);
                }

                XmlDocument recipeXml = new XmlDocument();
                recipeXml.LoadXml(recipe);

                #region process head

                
                // Missing header attributes default to an empty string; only PinDownPressure falls
                // back to a non-empty default, "1000".
                recipeHead.PressureMode = recipeXml.DocumentElement.HasAttribute("PressureMode") ? recipeXml.DocumentElement.Attributes["PressureMode"].Value : "";
                recipeHead.BasePressure = recipeXml.DocumentElement.HasAttribute("BasePressure") ? recipeXml.DocumentElement.Attributes["BasePressure"].Value : "";
                recipeHead.PumpDownLimit = recipeXml.DocumentElement.HasAttribute("PumpDownLimit") ? recipeXml.DocumentElement.Attributes["PumpDownLimit"].Value : "";
                recipeHead.PurgeActive = recipeXml.DocumentElement.HasAttribute("PurgeActive") ? recipeXml.DocumentElement.Attributes["PurgeActive"].Value : "";
                recipeHead.MatchPositionC1 = recipeXml.DocumentElement.HasAttribute("MatchPositionC1") ? recipeXml.DocumentElement.Attributes["MatchPositionC1"].Value : "";
                recipeHead.MatchPositionC2 = recipeXml.DocumentElement.HasAttribute("MatchPositionC2") ? recipeXml.DocumentElement.Attributes["MatchPositionC2"].Value : "";
                recipeHead.Barcode = recipeXml.DocumentElement.HasAttribute("Barcode") ? recipeXml.DocumentElement.Attributes["Barcode"].Value : "";

                recipeHead.SubstrateTemp = recipeXml.DocumentElement.HasAttribute("SubstrateTemp") ? recipeXml.DocumentElement.Attributes["SubstrateTemp"].Value : "";

                recipeHead.PinStateAfterVent = recipeXml.DocumentElement.HasAttribute("PinStateAfterVent") ? recipeXml.DocumentElement.Attributes["PinStateAfterVent"].Value : "";
                recipeHead.PumpingPinState = recipeXml.DocumentElement.HasAttribute("PumpingPinState") ? recipeXml.DocumentElement.Attributes["PumpingPinState"].Value : "";
                recipeHead.PinDownPressure = recipeXml.DocumentElement.HasAttribute("PinDownPressure") ? recipeXml.DocumentElement.Attributes["PinDownPressure"].Value : "1000";
                
                
                #endregion

                #region Recipe Step

                XmlNodeList recipeStepNodes;
                // The absolute path requires the root element to be TableRecipeData; any other
                // root yields no steps, an empty list and a true result.
                recipeStepNodes = recipeXml.SelectNodes("/TableRecipeData/Step");

                for (int i = 0; i < recipeStepNodes.Count; i++)
                {
                    RecipeStep rs = new RecipeStep();
                    // The step is added before its fields are filled, so a failure later in this
                    // iteration leaves a partly filled step in recipeData.
                    recipeData.Add(rs);

                    XmlElement recipeStepNode = recipeStepNodes[i] as XmlElement;

                    Dictionary<string, string> commandAndValue = new Dictionary<string, string>();

                    // 如果Step下有实际配方命令, 则这个配方命令会在Step下作为Attribute出现.
                    foreach (XmlAttribute attributeNode in recipeStepNode.Attributes)
                    {
                        // Dictionary.Add throws on a repeated key, so a command name appearing
                        // twice within one step, at any of the three levels, makes the whole parse
                        // fail.
                        if (sControlCommandSet.Contains(attributeNode.Name))
                        {
                            commandAndValue.Add(attributeNode.Name, attributeNode.Value);
                        }
                    }

                    //Recipe Step为一XML MODULE. 一级ChildNodes为Module Name.
                    foreach (XmlElement moduleNode in recipeStepNode.ChildNodes)
                    {
                        // Only three levels are searched: the Step itself, its module children and
                        // their device children; deeper elements are never read.
                        foreach (XmlAttribute attributeNode in moduleNode.Attributes)
                        {
                            if (sControlCommandSet.Contains(attributeNode.Name))
                            {
                                commandAndValue.Add(attributeNode.Name, attributeNode.Value);
                            }
                        }

                        foreach (XmlElement deviceNode in moduleNode.ChildNodes)
                        {
                            foreach (XmlAttribute attributeNode in deviceNode.Attributes)
                            {
                                if (sControlCommandSet.Contains(attributeNode.Name))
                                {
                                    commandAndValue.Add(attributeNode.Name, attributeNode.Value);
                                }
                            }
                        }

                    }


                    // Every parsed step is marked as a jump step regardless of its content.
                    rs.IsJumpStep = true;
                    rs.StepName = commandAndValue["Name"];
                    // TimeSpan text becomes seconds, for example "00:01:30" gives 90.
                    rs.StepTime = TimeSpan.Parse(commandAndValue["Time"]).TotalSeconds;
                    string loopString = commandAndValue["Loop"];
                    // "Loop 5" marks a loop start and LoopCount becomes 5, since Convert.ToInt32
                    // accepts the leading space left after removing "Loop"; "Loop End" marks a
                    // loop end; any other text leaves both flags false and LoopCount 0.
                    rs.IsLoopStartStep = Regex.Match(loopString, @"Loop \d+\s*$").Success;
                    rs.IsLoopEndStep = Regex.Match(loopString, @"Loop End$").Success;
                    if (rs.IsLoopStartStep)
                        rs.LoopCount = Convert.ToInt32(loopString.Replace("Loop", string.Empty));
                    else
                        rs.LoopCount = 0;
                    rs.EndBy = commandAndValue["EndBy"];

                    // 处理一种特殊情形, 如果由RfTime结束, 则RF Power的时间为step的开始时间.
                    if (rs.EndBy == "EndByRfTime")
                    {
                        // When the step ends on RF time, the RF power-on duration replaces the
                        // Time value as the step duration, and a zero duration such as "00:00:00"
                        // fails the whole parse.
                        rs.StepTime = TimeSpan.Parse(commandAndValue["Rf.SetPowerOnTime"]).TotalSeconds;
                        if (rs.StepTime <= 0)
                        {
                            LOG.Error("recipe 没有定义RF Power on的时间");
                            return false;
                        }
                    }

                    // Module.Command.SetPowerOnOff = (Module.Command.SetPower > 0)?true:false; ImportanCommand!!!!!!!!!!!!!
                    int setPower = (int)Convert.ToDouble(commandAndValue["Rf.SetPower"]);
                    // Derived on/off command: Rf.SetPower "150.7" truncates to 150 and gives
                    // "true", while "0" or a negative value gives "false"; Add throws if the step
                    // already carried an Rf.SetPowerOnOff attribute.
                    commandAndValue.Add("Rf.SetPowerOnOff", setPower > 0 ? "true" : "false");

                    #region Remove Non-Control-Command From Recipe

                    // These keys were consumed into step properties above; removing them leaves
                    // only device commands, and Remove does nothing when a key such as StepNo is
                    // absent.
                    commandAndValue.Remove("StepNo");
                    commandAndValue.Remove("Name");
                    commandAndValue.Remove("Loop");
                    commandAndValue.Remove("Time");
                    commandAndValue.Remove("EndBy");
                    commandAndValue.Remove("Rf.SetPowerOnTime");

                    #endregion

                    // Copies the remaining pairs, in dictionary enumeration order, into the step's
                    // command collection.
                    foreach (string mMethd in commandAndValue.Keys)
                        rs.RecipeCommands.Add(mMethd,commandAndValue[mMethd]);
                }

                #endregion
            }
            catch (Exception exp)
            {
                // A missing format file, malformed XML, a missing required key or an unparsable
                // time or number all end here with false.
                LOG.Write(exp);
                return false;
            }
            return true;
        }
        public static Guid CurrentRecipeRunGuid;
        #endregion
    }
}
