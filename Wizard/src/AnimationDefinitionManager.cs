/*
 * Looks up animation definitions in an embedded XML list, loaded once at construction and grouped
 * under named category elements, and loads the definition file chosen by its friendly name. Both
 * lookups return null on any failure.
 */
namespace Wizard
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
using Braderio.UIBase.ApplicationConfiguration;

    public class AnimationDefinitionManager
    {
        private XmlDocument doc = null;

        public AnimationDefinitionManager()
        {
            doc = ApplicationDefinition.Resources.LoadXMLDocument("Resources.Resources.AnimationDefinitions.AnimationList.xml");
        }

        /// <summary>
        /// Returns the FriendlyName attribute of every child under the category element named by
        /// branch, in document order. The list root must have exactly four children, and a missing
        /// category or attribute yields null instead of a partial array.
        /// </summary>
        public string[] GetFriendlyNames(string branch)
        {
            try
            {
                if (doc != null)
                {
                    XmlElement root = doc.DocumentElement;
                    XmlNodeList nodes = root.ChildNodes;
                    if (nodes.Count == 4)
                    {
                        // which category
                        nodes = root[branch].ChildNodes;
                        List<string> l = new List<string>(nodes.Count);
                        foreach (XmlNode node in nodes)
                        {
                            l.Add(node.Attributes["FriendlyName"].Value);
                        }
                        return l.ToArray();
                    }
                }
            }
            catch
            {
                // do nothing
            }
            return null;
        }

        /// <summary>
        /// Searches the same category for the first node whose FriendlyName equals name under a
        /// culture-sensitive comparison, then loads the embedded resource named by its FileName
        /// attribute; no match returns null.
        /// </summary>
        public XmlDocument GetXmlFromFriendlyName(string name, string branch)
        {
            try
            {
                if (doc != null)
                {
                    XmlElement root = doc.DocumentElement;
                    XmlNodeList nodes = root.ChildNodes;
                    if (nodes.Count == 4)
                    {
                        // which category
                        nodes = root[branch].ChildNodes;
                        foreach (XmlNode node in nodes)
                        {
                            if (node.Attributes["FriendlyName"].Value.CompareTo(name) == 0)
                            {
                                // this is the bad boy
                                return ApplicationDefinition.Resources.LoadXMLDocument("Resources.Resources.AnimationDefinitions." + node.Attributes["FileName"].Value);
                            }
                        }
                    }
                }
            }
            catch
            {
                // do nothing
            }
            return null;
        }
    }
}
