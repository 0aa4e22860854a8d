// Stands in for the vendor framework's RecipeFileManager (Aitex.Core.RT.RecipeCenter): recipe files under the recipe folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Aitex.Common.Util;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;

namespace Aitex.Core.RT.RecipeCenter
{
    /// <summary>
    /// A recipe named "&lt;folder&gt;\&lt;name&gt;" is the file &lt;root&gt;/&lt;chamber&gt;/&lt;folder&gt;/&lt;name&gt;.rcp, the root being
    /// Config/Recipes unless Initialize names another, the chamber folder left out when the chamber is empty.
    /// Recipes run with changes are kept under &lt;root&gt;/History/&lt;chamber&gt;.
    /// </summary>
    public class RecipeFileManager
    {
        public const string Extension = ".rcp";

        private string _root = PathManager.GetCfgDir() + "Recipes";

        public static RecipeFileManager Instance => Singleton<RecipeFileManager>.Instance;

        /// <summary>recipeRoot: the recipe folder, or null for Config/Recipes.</summary>
        public void Initialize(string recipeRoot)
        {
            if (recipeRoot != null)
                _root = recipeRoot;
            Directory.CreateDirectory(_root);
        }

        /// <summary>The recipe's text, or "" (logged) when it can't be read or, with needValidation, is not well-formed XML.</summary>
        public string LoadRecipe(string chamberId, string recipeName, bool needValidation)
        {
            string file = GetFile(_root, chamberId, recipeName);
            try
            {
                string content = File.ReadAllText(file);
                if (needValidation)
                    new XmlDocument { XmlResolver = null }.LoadXml(content);
                return content;
            }
            catch (Exception ex)
            {
                LOG.Error($"Recipe {recipeName} can not be loaded from {file}: {ex.Message}");
                return "";
            }
        }

        /// <summary>A recipe is valid when it is well-formed XML with root TableRecipeData holding at least one Step.</summary>
        public bool CheckRecipe(string chamberId, string content, out List<string> reason)
        {
            reason = new List<string>();
            try
            {
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(content);
                if (doc.DocumentElement.Name != "TableRecipeData")
                    reason.Add($"the root element is {doc.DocumentElement.Name}, not TableRecipeData. ");
                else if (doc.SelectNodes("/TableRecipeData/Step").Count == 0)
                    reason.Add("the recipe has no Step. ");
            }
            catch (Exception ex)
            {
                reason.Add($"not valid XML: {ex.Message}. ");
            }
            return reason.Count == 0;
        }

        /// <summary>Keeps a recipe as it ran; an existing file is replaced only when overwrite is true.</summary>
        public bool SaveRecipeHistory(string chamberId, string recipeName, string content, bool overwrite)
        {
            string file = GetFile(Path.Combine(_root, "History"), chamberId, recipeName);
            try
            {
                if (File.Exists(file) && !overwrite)
                    return false;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, content);
                return true;
            }
            catch (Exception ex)
            {
                LOG.Error($"Recipe {recipeName} can not be saved to {file}: {ex.Message}");
                return false;
            }
        }

        private static string GetFile(string root, string chamberId, string recipeName)
        {
            return Path.Combine(root, chamberId ?? "", recipeName.Replace('\\', Path.DirectorySeparatorChar) + Extension);
        }
    }
}
