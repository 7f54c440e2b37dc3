/*
 * Static helpers that read, write and remove the text of XML elements addressed by XPath, working
 * either straight on a file or on an XmlDocument the caller holds. Every method catches all
 * exceptions and reports failure through its return value: getters give "", setters and removers
 * give false, and the creators give null or false. Setters that find no matching node build the
 * missing elements level by level from the path split on '/'. The indexed overloads address the
 * n-th match of a repeated element plus an optional path below it, and the service's LoadConfig
 * reads through these document-based getters.
 */
using System;
using System.Xml;
using Dalvatec.Util;

namespace OrionConnector
{
    public static class XML
    {
        /// <summary>
        /// A null or empty root name becomes "config"; a name that is not a valid XML name makes
        /// LoadXml throw, and the method returns null.
        /// </summary>
        public static XmlDocument CreateXMLDocument(string rootNode)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                if (string.IsNullOrEmpty(rootNode)) rootNode = "config";
                doc.LoadXml(string.Format("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<{0}>\n</{0}>\n", rootNode));
                return doc;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Writes a document holding only the root element and replaces any existing file at that
        /// path; returns false if the document cannot be built or saved.
        /// </summary>
        public static bool CreateXMLFile(string filename, string rootNode)
        {
            try
            {
                XmlDocument xmlDoc = XML.CreateXMLDocument(rootNode);
                if (xmlDoc != null)
                {
                    xmlDoc.Save(filename);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Loads the file on every call and returns only the first child's Value: for an element
        /// holding text that is its text, for an empty element or no match it is "", and when the
        /// first child is itself an element its Value is null, which is returned as is.
        /// </summary>
        public static string GetValue(string _filename, string _path)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(_filename);
                XmlNode xmlNode = xmlDoc.SelectSingleNode(_path);
                if (xmlNode != null) if (xmlNode.FirstChild != null) return xmlNode.FirstChild.Value;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// When the path does not match, the missing levels are created before writing, and the
        /// file is saved only after a value has been set.
        /// </summary>
        public static bool SetValue(string _filename, string _path, string _value)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(_filename);
                XmlNode xmlNode = xmlDoc.SelectSingleNode(_path);
                if (xmlNode == null)
                {
                    // If the leading '/' gives an empty field 0, "/config/ARM/Orion/IP" splits
                    // into "", config, ARM, Orion and IP. The loop starts at 2, so the root
                    // element must already exist; for i = 3 it checks /config/ARM/Orion and, if
                    // that is absent, appends an Orion element under /config/ARM. A missing root
                    // leaves the parent null, AppendChild throws, and false is returned.
                    SStr strs = SStr.GetFields(_path, '/');
                    for (int i = 2; i < strs.Length; i++)
                    {
                        xmlNode = xmlDoc.SelectSingleNode(strs.JoinFields(0, i+1, "/"));
                        if (xmlNode == null)
                        {
                            xmlNode = xmlDoc.SelectSingleNode(strs.JoinFields(0, i, "/"));
                            XmlNode xmlNode2 = xmlDoc.CreateNode(XmlNodeType.Element, strs[i], "");
                            xmlNode.AppendChild(xmlNode2);
                        }
                    }
                    xmlNode = xmlDoc.SelectSingleNode(_path);
                }
                if (xmlNode != null)
                {
                    // An existing first child gets its Value replaced, while an empty element gets
                    // a text child through InnerText.
                    if (xmlNode.FirstChild != null) xmlNode.FirstChild.Value = _value;
                    else xmlNode.InnerText = _value;
                    xmlDoc.Save(_filename);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Works like the file overload but reads the caller's document, so no file is loaded.
        /// </summary>
        public static string GetValue(XmlDocument xmlDoc, string _path)
        {
            try
            {
                XmlNode xmlNode = xmlDoc.SelectSingleNode(_path);
                if (xmlNode != null) if (xmlNode.FirstChild != null) return xmlNode.FirstChild.Value;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Builds missing levels the same way as the file overload but changes only the document in
        /// memory, so the caller must save it.
        /// </summary>
        public static bool SetValue(XmlDocument xmlDoc, string _path, string _value)
        {
            try
            {
                XmlNode xmlNode = xmlDoc.SelectSingleNode(_path);
                if (xmlNode == null)
                {
                    SStr strs = SStr.GetFields(_path, '/');
                    for (int i = 2; i < strs.Length; i++)
                    {
                        xmlNode = xmlDoc.SelectSingleNode(strs.JoinFields(0, i + 1, "/"));
                        if (xmlNode == null)
                        {
                            xmlNode = xmlDoc.SelectSingleNode(strs.JoinFields(0, i, "/"));
                            XmlNode xmlNode2 = xmlDoc.CreateNode(XmlNodeType.Element, strs[i], "");
                            xmlNode.AppendChild(xmlNode2);
                        }
                    }
                    xmlNode = xmlDoc.SelectSingleNode(_path);
                }
                if (xmlNode != null)
                {
                    if (xmlNode.FirstChild != null) xmlNode.FirstChild.Value = _value;
                    else xmlNode.InnerText = _value;
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Removes only the first node that matches the path, together with all its children;
        /// returns false when nothing matches.
        /// </summary>
        public static bool RemoveValue(XmlDocument xmlDoc, string _path)
        {
            try
            {
                XmlNode xmlNode = xmlDoc.SelectSingleNode(_path);
                if ((xmlNode != null) && (xmlNode.ParentNode != null))
                {
                    xmlNode.ParentNode.RemoveChild(xmlNode);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// _index is zero-based over all matches of _path in document order. _path2 is made
        /// relative by joining from its field 1, so "/config/C2000PRN/PORT", 1 and "/ComPort" give
        /// the text of ComPort inside the second PORT element. An index past the last match, or a
        /// missing subnode, gives "".
        /// </summary>
        public static string GetValue(XmlDocument xmlDoc, string _path, int _index, string _path2)
        {
            try
            {
                XmlNodeList xmlNodes = xmlDoc.SelectNodes(_path);
                if (xmlNodes != null) if (xmlNodes.Count > _index)
                    {
                        XmlNode xmlNode = xmlNodes[_index];
                        if (_path2 != "")
                        {
                            SStr path2 = SStr.GetFields(_path2, '/');
                            XmlNode xmlNode2 = xmlNode.SelectSingleNode(path2.JoinFields(1, 255, "/"));
                            if (xmlNode2 != null) if (xmlNode2.FirstChild != null) return xmlNode2.FirstChild.Value;
                        }
                        else
                        {
                            if (xmlNode != null) if (xmlNode.FirstChild != null) return xmlNode.FirstChild.Value;
                        }
                    }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Creates whatever is missing so the value can be written: the ancestor elements from
        /// field 2 down to the parent of the repeated element, then extra repeated elements, then
        /// the elements of _path2 below the indexed one. Returns false when _path splits into fewer
        /// than two fields, or on any exception.
        /// </summary>
        public static bool SetValue(XmlDocument xmlDoc, string _path, int _index, string _path2, string _value)
        {
            try
            {
                SStr path = SStr.GetFields(_path, '/');
                if (path.Length > 1)
                {
                    // The parent path is every field but the last, for example /config/C2000PRN
                    // for /config/C2000PRN/PORT.
                    XmlNode xmlNode = xmlDoc.SelectSingleNode(path.JoinFields(0, path.Length-1, "/"));
                    if (xmlNode == null)
                    {
                        for (int i = 2; i < path.Length-1; i++)
                        {
                            xmlNode = xmlDoc.SelectSingleNode(path.JoinFields(0, i + 1, "/"));
                            if (xmlNode == null)
                            {
                                xmlNode = xmlDoc.SelectSingleNode(path.JoinFields(0, i, "/"));
                                XmlNode xmlNode2 = xmlDoc.CreateNode(XmlNodeType.Element, path[i], "");
                                xmlNode.AppendChild(xmlNode2);
                            }
                        }
                        xmlNode = xmlDoc.SelectSingleNode(path.JoinFields(0, path.Length - 1, "/"));
                    }
                    if (xmlNode != null)
                    {
                        XmlNodeList xmlNodes = xmlDoc.SelectNodes(_path);
                        // When fewer than _index + 1 matches exist, new elements named after the
                        // last field are appended under the parent found above, and the list is
                        // selected again before it is indexed.
                        if (xmlNodes.Count < _index + 1)
                        {
                            for (int i = 0; i < _index + 1 - xmlNodes.Count; i++)
                            {
                                XmlNode xmlNode2 = xmlDoc.CreateNode(XmlNodeType.Element, path[path.Length-1], "");
                                xmlNode.AppendChild(xmlNode2);
                            }
                            xmlNodes = xmlDoc.SelectNodes(_path);
                        }
                        xmlNode = xmlNodes[_index];
                        if (_path2 != "")
                        {
                            SStr path2 = SStr.GetFields(_path2, '/');
                            XmlNode xmlNode2 = xmlNode.SelectSingleNode(path2.JoinFields(1, 255, "/"));
                            if (xmlNode2 == null)
                            {
                                // Fields are joined from field 1, so each lookup is relative
                                // to the indexed node.
                                for (int i = 1; i < path2.Length; i++)
                                {
                                    xmlNode2 = xmlNode.SelectSingleNode(path2.JoinFields(1, i + 1, "/"));
                                    if (xmlNode2 == null)
                                    {
                                        // At the first level, the indexed node itself is the
                                        // parent that receives the new element.
                                        if (i == 1) xmlNode2 = xmlNode;
                                        else xmlNode2 = xmlNode.SelectSingleNode(path2.JoinFields(1, i, "/"));
                                        XmlNode xmlNode3 = xmlDoc.CreateNode(XmlNodeType.Element, path2[i], "");
                                        xmlNode2.AppendChild(xmlNode3);
                                    }
                                }
                                // The last loop pass always creates the leaf, because the full
                                // subpath was missing, and leaves xmlNode2 on that leaf's parent,
                                // so the leaf is found by name from there.
                                xmlNode2 = xmlNode2.SelectSingleNode(path2[path2.Length - 1]);
                            }
                            if (xmlNode2 != null)
                            {
                                if (xmlNode2.FirstChild != null) xmlNode2.FirstChild.Value = _value;
                                else xmlNode2.InnerText = _value;
                                return true;
                            }
                        }
                        else
                        {
                            if (xmlNode != null) 
                            {
                                if (xmlNode.FirstChild != null) xmlNode.FirstChild.Value = _value;
                                else xmlNode.InnerText = _value;
                                return true;
                            }
                        }                        
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Removes either the node at _path2 below the _index-th match or, when _path2 is empty,
        /// that match itself; returns false when the index is out of range or the subnode is
        /// missing.
        /// </summary>
        public static bool RemoveValue(XmlDocument xmlDoc, string _path, int _index, string _path2)
        {
            try
            {
                XmlNodeList xmlNodes = xmlDoc.SelectNodes(_path);
                if (xmlNodes != null) if (xmlNodes.Count > _index)
                {
                    XmlNode xmlNode = xmlNodes[_index];
                    if (_path2 != "")
                    {
                        SStr path2 = SStr.GetFields(_path2, '/');
                        XmlNode xmlNode2 = xmlNode.SelectSingleNode(path2.JoinFields(1, 255, "/"));
                        if ((xmlNode2 != null) && (xmlNode2.ParentNode != null))
                        {
                            xmlNode2.ParentNode.RemoveChild(xmlNode2);
                            return true;
                        }
                    }
                    else
                    {
                        if ((xmlNode != null) && (xmlNode.ParentNode != null))
                        {
                            xmlNode.ParentNode.RemoveChild(xmlNode);
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
