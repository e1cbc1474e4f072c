/*
 * Parses XSD texts into XmlSchema objects and adds them to one set, which is then compiled and
 * returned.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace Quanotra.Xml.Schema
{
    public static class XmlSchemas
    {
        public static XmlSchemaSet CreateSchemaSet(params string[] xsdContents)
        {
            return CreateSchemaSet(xsdContents.AsEnumerable());
        }


        public static XmlSchemaSet CreateSchemaSet(IEnumerable<string> xsdContents)
        {
            // A null XmlResolver stops the set from resolving external includes and imports.
            var schemaSet = new XmlSchemaSet() { XmlResolver = null };
            xsdContents
             .ForEach(
                 x => schemaSet.Add(CreateSchema(x)));
            // Compile checks the added schemas together and throws on errors.
            schemaSet.Compile();
            return schemaSet;
        }


        public static XmlSchema CreateSchema(string xsdContent)
        {
            using (var reader = new StringReader(xsdContent))
            {
                // With a null validation handler, XmlSchema.Read throws on schema errors instead
                // of reporting them.
                return XmlSchema.Read(reader, null);
            }
        }
    }
}
