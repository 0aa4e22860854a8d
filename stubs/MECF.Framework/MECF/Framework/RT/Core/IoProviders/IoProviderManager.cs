// Stands in for the vendor framework's IoProviderManager (MECF.Framework.RT.Core.IoProviders): makes the providers of Config/IoProviderConfig.xml by class name and starts their polls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;

namespace MECF.Framework.RT.Core.IoProviders
{
    /// <summary>
    /// IoProviderConfig.xml: &lt;IoProviders&gt; holding &lt;IoProvider module name class assembly map ioModule&gt;,
    /// each with a &lt;Parameter .../&gt; handed to the provider and &lt;Blocks&gt; of &lt;Block type="DI|DO|AI|AO" offset size/&gt;.
    /// map is the IO map file beside the config file; its point names get the prefix ioModule.
    /// </summary>
    public class IoProviderManager
    {
        private readonly List<IoProvider> _providers = new List<IoProvider>();

        public void Initialize(string configFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(configFile);
            foreach (XmlElement node in doc.SelectNodes("/IoProviders/IoProvider"))
            {
                string source = node.GetAttribute("module") + "." + node.GetAttribute("name");
                try
                {
                    Type type = Type.GetType(node.GetAttribute("class") + ", " + node.GetAttribute("assembly"), true);
                    IoProvider provider = (IoProvider)Activator.CreateInstance(type);
                    List<IoBlockItem> blocks = new List<IoBlockItem>();
                    foreach (XmlElement block in node.SelectNodes("Blocks/Block"))
                    {
                        blocks.Add(new IoBlockItem
                        {
                            Type = (IoType)Enum.Parse(typeof(IoType), block.GetAttribute("type")),
                            Offset = int.Parse(block.GetAttribute("offset")),
                            Size = int.Parse(block.GetAttribute("size")),
                        });
                    }
                    string map = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configFile)), node.GetAttribute("map"));
                    provider.Initialize(node.GetAttribute("module"), node.GetAttribute("name"), blocks, Singleton<IoManager>.Instance,
                        (XmlElement)node.SelectSingleNode("Parameter"), map, node.GetAttribute("ioModule"));
                    provider.Start();
                    _providers.Add(provider);
                }
                catch (Exception ex)
                {
                    LOG.Write(ex, $"IO provider {source} not created");
                }
            }
        }

        public void Terminate()
        {
            foreach (IoProvider provider in _providers)
                provider.Stop();
            _providers.Clear();
        }
    }
}
