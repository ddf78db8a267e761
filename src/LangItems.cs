using System.Collections.Generic;
using System.Xml;

namespace PRIDALIN.JalviRel
{
    public class LangItem
    {
        public string Value;

        public LangItem(string value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// Texts of one language by id, read from ../data/lang/lang_&lt;langid&gt;.xml, the file in
    /// which the workbook export and compare look up their description ids too.
    /// </summary>
    public class LangItems : Dictionary<uint, LangItem>
    {
        public string langid;

        public LangItems(string langid)
        {
            this.langid = langid;
            XmlDocument doc = new XmlDocument();
            doc.Load("../data/lang/lang_" + langid + ".xml");
            foreach (XmlNode node in doc.SelectNodes("//*[@id]"))
                this[uint.Parse(node.Attributes["id"].Value)] = new LangItem(node.Attributes["text"].Value);
        }
    }
}
