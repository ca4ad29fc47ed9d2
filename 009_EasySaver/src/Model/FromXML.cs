using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace EasySaver
{
    /// <summary>
    /// Reads the host's item XML. Every element with a name child is one item, so a list of items
    /// and the single item of the recommendations page read alike. Names come XML-name encoded
    /// ("Paper_x0020_Towels") and are decoded; id and description are optional.
    /// </summary>
    public class FromXML
    {
        public List<QBItem> GetQBItems(string strXML_QBItems)
        {
            if (string.IsNullOrEmpty(strXML_QBItems))
            {
                return new List<QBItem>();
            }
            return XElement.Parse(strXML_QBItems).DescendantsAndSelf()
                .Where(e => e.Element("name") != null)
                .Select(e => new QBItem
                {
                    ID = (string)e.Element("id"),
                    Name = XmlConvert.DecodeName(e.Element("name").Value),
                    Description = (string)e.Element("description")
                })
                .ToList();
        }
    }
}
