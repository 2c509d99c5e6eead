/*
 * Looks up a menu link for a function block by loading that block's XML file from a configured
 * folder and querying it with XPath. SetXMLPath must be called before either getter, and both
 * getters reload the one shared XmlDocument, so each call replaces what the previous call loaded.
 * A FileNotFoundException gives an empty string, while other load errors propagate to the caller.
 */
using System.Xml;
using System.Windows.Forms;
using System.IO;

namespace ParameterDispatcher
{
    public class ParameterXMLParser
    {
        private XmlDocument m_XMLDoc;
        private string m_XMLFilePath;

        private XmlNamespaceManager m_namespaceManager;

        public ParameterXMLParser()
        {
            m_XMLDoc = new XmlDocument();
            // With no resolver, Load does not fetch external resources such as DTDs referenced by
            // the file.
            m_XMLDoc.XmlResolver = null;
            
            m_namespaceManager = new XmlNamespaceManager(m_XMLDoc.NameTable);
            // The queries below use the commonSA prefix, so its URI must match the namespace used
            // in the files exactly, or nothing is found.
            m_namespaceManager.AddNamespace("df", "http://www.iec.ch/61850/2003/SCL");
            m_namespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            m_namespaceManager.AddNamespace("commonSA", "commonSA.dravevio.com");
            
        }

        public void SetXMLPath(string xmlPath)
        {
            m_XMLFilePath = xmlPath;
        }

        public string GetSettingGroupParameter(string fbName)
        {
            try
            {
                // The file name is the folder, a backslash, the block name and ".xml": folder
                // "cfg" and block "FB1" give "cfg\FB1.xml". If SetXMLPath was never called, the
                // path becomes "\FB1.xml".
                m_XMLDoc.Load(m_XMLFilePath + "\\" + fbName + ".xml");
            }
            catch (FileNotFoundException)
            {
                return "";
            }

            // Takes the first Menu anywhere in the document whose name is exactly 'Group
            // selection'. node.Value is the text of its link attribute, and the result stays "" if
            // no such menu or attribute exists.
            string xpath = "//commonSA:Menu[@name='Group selection']/@link";
            XmlNode node = null;
            string xmlValue = "";
            try
            {
                node = m_XMLDoc.SelectSingleNode(xpath, m_namespaceManager);
                if (node != null)
                    xmlValue = node.Value;
            }
            catch (System.Xml.XPath.XPathException err)
            {
                // An XPath error is shown to the user and the method still returns "".
                MessageBox.Show(err.Message);
            }
            return xmlValue;
        }

        public string GetActiveSettingGroupParameter(string fbName)
        {
            try
            {
                m_XMLDoc.Load(m_XMLFilePath + "\\" + fbName + ".xml");
            }
            catch (FileNotFoundException)
            {
                return "";
            }

            // Same lookup as GetSettingGroupParameter, but keyed on the 'Active group' menu.
            string xpath = "//commonSA:Menu[@name='Active group']/@link";
            XmlNode node = null;
            string xmlValue = "";
            try
            {
                node = m_XMLDoc.SelectSingleNode(xpath, m_namespaceManager);
                if (node != null)
                    xmlValue = node.Value;
            }
            catch (System.Xml.XPath.XPathException err)
            {
                MessageBox.Show(err.Message);
            }
            return xmlValue;
        }
    }
}
