/*
 * Turns an XML string into an object of type T with XmlSerializer and then checks that every
 * property marked as a non-nullable XML element received a value. DeSerialize is meant to run
 * first, with ValidateDeserialize applied to its result.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;

namespace TaltaRen 
{
    public static class GenericSerializer
    {
        /// <summary>
        /// A null or empty string yields a new T from its parameterless constructor instead of
        /// parsing; XML that does not parse lets the serializer's exception through.
        /// </summary>
        public static T DeSerialize<T>(string xmlString)
        {
            if (string.IsNullOrEmpty(xmlString))
            {
                return Activator.CreateInstance<T>();
            }

            StringReader stringReader = new StringReader(xmlString);
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            // DTD processing is prohibited and no resolver is set, so a document with a DTD is
            // rejected and no external resources are fetched.
            XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

            return (T)serializer.Deserialize(XmlReader.Create(stringReader, readerSettings));
        }

        /// <summary>
        /// Checks only public properties carrying XmlElementAttribute whose IsNullable is false,
        /// which is that attribute's default. The first such property left null throws, with the
        /// property's name in the message; otherwise the method returns true, so it never returns
        /// false.
        /// </summary>
        public static bool ValidateDeserialize<T>(T objectifiedXml)
        {
            foreach (PropertyInfo prop in typeof(T).GetProperties())
            {
                Attribute customAttribute = prop.GetCustomAttribute(
                  typeof(XmlElementAttribute));

                if ((customAttribute != null)
                    && (((XmlElementAttribute)customAttribute).IsNullable == false))
                {
                    if (prop.GetValue(objectifiedXml) == null)
                    {
                        throw new Exception($"{prop.Name} is not in the xml config file");
                    }
                        
                }
            }
            return true;
        }
    }
}
