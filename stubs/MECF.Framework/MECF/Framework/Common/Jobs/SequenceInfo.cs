// Stands in for the vendor framework's sequences (MECF.Framework.Common.Jobs): the steps a wafer visits, read from the sequence files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Aitex.Common.Util;
using Aitex.Core.RT.Log;
using MECF.Framework.Common.Equipment;

namespace MECF.Framework.Common.Jobs
{
    public class SequenceInfo
    {
        public List<SequenceStepInfo> Steps { get; } = new List<SequenceStepInfo>();
    }

    /// <summary>One step: the modules that may take the wafer (any one of them) and the step's parameters.</summary>
    public class SequenceStepInfo
    {
        public List<ModuleName> StepModules { get; } = new List<ModuleName>();

        /// <summary>Values from the file are strings (PMARecipe, PMBRecipe, CoolingTime); the scheduler adds its own.</summary>
        public Dictionary<string, object> StepParameter { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Sequence files: Config/Sequence/&lt;name&gt;.seq, a name holding '\' naming a sub-folder. The file is
    /// &lt;Sequence&gt; holding one &lt;Step Modules="PMA,PMB" PMARecipe="PMA\Etch" ... /&gt; per step, in order:
    /// Modules lists the step's modules by ModuleName, every other attribute is a step parameter.
    /// </summary>
    public static class SequenceInfoHelper
    {
        public const string Folder = "Sequence";
        public const string Extension = ".seq";

        /// <summary>The sequence, or null (logged) when the file is missing or not valid.</summary>
        public static SequenceInfo GetInfo(string seqName)
        {
            string file = Path.Combine(PathManager.GetCfgDir(), Folder,
                seqName.Replace('\\', Path.DirectorySeparatorChar) + Extension);
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                SequenceInfo info = new SequenceInfo();
                foreach (XmlElement node in doc.SelectNodes("/Sequence/Step"))
                {
                    SequenceStepInfo step = new SequenceStepInfo();
                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        if (attr.Name != "Modules")
                        {
                            step.StepParameter[attr.Name] = attr.Value;
                            continue;
                        }
                        foreach (string module in attr.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                            step.StepModules.Add(ModuleHelper.Converter(module));
                    }
                    info.Steps.Add(step);
                }
                return info;
            }
            catch (Exception ex)
            {
                LOG.Error($"Sequence {seqName} can not be read from {file}: {ex.Message}");
                return null;
            }
        }
    }
}
