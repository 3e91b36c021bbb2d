/*
 * Reads the installed program's and resources' versions and their Files nodes from Version.xml in
 * the application's base directory. This happens once, in the static constructor, and the results
 * are kept in static fields for later comparison. If the file or a node is missing, the
 * constructor throws, and every later use of the class throws TypeInitializationException.
 */
using System;
using System.IO;
using System.Xml;

namespace Com.Zenvalor.Phoebe.Update
{
    //已安装程序的版本，首次使用时从程序目录下的Version.xml读取
    public class GetVersionfromFile
    {
        public static Version m_clVersionLocalProgram;

        public static Version m_clVersionLocalResource;

        //Files节点，子节点File有Path和Version
        public static XmlNode m_clXmlDocLocalProgramNode;

        public static XmlNode m_clXmlDocLocalResourceNode;

        static GetVersionfromFile()
        {
            XmlDocument clXmlDoc = new XmlDocument();

            clXmlDoc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Version.xml"));

            XmlNode xmlNodeProgram = clXmlDoc.GetElementsByTagName("Program")[0];

            m_clVersionLocalProgram = new Version(xmlNodeProgram["Version"].InnerText);

            m_clXmlDocLocalProgramNode = xmlNodeProgram["Files"];

            XmlNode xmlNodeResource = clXmlDoc.GetElementsByTagName("Resource")[0];

            m_clVersionLocalResource = new Version(xmlNodeResource["Version"].InnerText);

            m_clXmlDocLocalResourceNode = xmlNodeResource["Files"];
        }
    }
}
