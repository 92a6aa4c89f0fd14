using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace BralaNor.ODBCConnector
{
    /// <summary>
    /// allows to handle the meta datas of a table.
    /// </summary>
    public class ColumnMetaDataService
    {

        /// <summary>
        /// adds meta data to a xml schema. This is necessary for the communication to BralaNor which needs the existance or the absesens of attributes in the xml schema definition.
        /// </summary>
        /// <param name="schema">the xml schema description which should be changed.</param>
        /// <param name="metaDatas">the meta datas that should be added to the schema.</param>
        /// <returns>The changed schema, including meta data.</returns>
        public static string UpdateSchemaWithMetaData(string schema, List<ColumnMetaData> metaDatas)
        {
            XDocument xmlDoc = XDocument.Parse(schema);


            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");


            // Retrieving the namespace of the extended column properties in the schema.
            var msPropNamespace = xmlDoc.Root.GetNamespaceOfPrefix("msprop");

            // Selects the column elements inside the element named Schema. Requiring both name and
            // type leaves out the table element itself, so every table passed in must be named
            // Schema.
            var columnElements = xmlDoc.XPathSelectElements("//*[@name='Schema']//xs:element[@name and @type]", ns);
            foreach (var element in columnElements)
            {
                // the column name is stored xml encoded in the schema; it is written back decoded.
                string name = element.Attribute("name").Value;
                // Every selected column must carry msprop:columnOrdinal. A column without it makes
                // this line throw.
                string columnOrdinal = element.Attribute(msPropNamespace + "columnOrdinal").Value;
                // DecodeName turns escapes back into characters, e.g. Order_x0020_Date becomes
                // Order Date.
                string decodedName = XmlConvert.DecodeName(name);

                // Columns are matched by ordinal, not by name, so duplicate or renamed column
                // names still find their metadata.
                var currentMetaContainer = metaDatas.FirstOrDefault(t => t.ColumnOrdinal == columnOrdinal);
                if (currentMetaContainer != null)
                {
                    foreach (var metaData in currentMetaContainer.MetaDatas)
                    {
                        // Each entry becomes an unqualified attribute. An existing attribute with
                        // the same name is overwritten.
                        element.SetAttributeValue(metaData.Key, metaData.Value);
                    }

                    // The name is decoded only for columns that have metadata.
                    element.SetAttributeValue("name", decodedName);
                }
            }

            return xmlDoc.ToString();
        }
    }
}
