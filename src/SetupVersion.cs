/*
 * Reads the FileName, Size and LastModify attributes of the Setup element in the version record
 * written by Common.UpdateVersionXML. Download compares Size and LastModify with the server's
 * values. A malformed file is ignored, and a missing element leaves all three values null, so the
 * comparison fails and the download restarts from byte 0.
 */
using System.Xml;

namespace SelbeRex
{
    public class SetupVersion
    {
        private string m_Size;

        public string Size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }
        private string m_Filename;

        public string Filename
        {
            get { return m_Filename; }
            set { m_Filename = value; }
        }
        private string m_LastModify;

        public string LastModify
        {
            get { return m_LastModify; }
            set { m_LastModify = value; }
        }

        public SetupVersion(string xmlfile)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(xmlfile);
            }
            catch (XmlException)
            {
            }
            // On a failed load the document is empty, so this finds nothing and the properties
            // stay null.
            XmlNode xmlnode = xmlDoc.SelectSingleNode("//LocalVersionInfos//VersionInfo//Setup");
            if (xmlnode != null)
            {
                this.Filename = xmlnode.Attributes["FileName"].Value;
                this.Size = xmlnode.Attributes["Size"].Value;
                this.LastModify = xmlnode.Attributes["LastModify"].Value;
            }
        }
    }
}
