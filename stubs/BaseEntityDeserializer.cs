// Stand-in for Fenlalio.CommonLibrary's entity deserializer: reads an entity that DataContractSerializer
// wrote as binary XML, knowing only the entity types registered with it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using Fenlalio.CommonLibrary.Entities;

namespace Fenlalio.CommonLibrary.EntitiesBase.Helpers
{
    public static class BaseEntityDeserializer
    {
        private static readonly HashSet<Type> _types = new HashSet<Type>();

        /// <summary>
        /// Registers every entity type of the assembly. Registering an assembly again changes nothing.
        /// </summary>
        public static void AddAssemblyTypes(Assembly assembly)
        {
            lock (_types)
            {
                _types.UnionWith(assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseEntity).IsAssignableFrom(t)));
            }
        }

        /// <summary>
        /// Reads one entity of a registered type from binary XML.
        /// </summary>
        public static BaseEntity DeserializeFromBinary(Stream stream)
        {
            Type[] types;
            lock (_types)
            {
                types = _types.ToArray();
            }
            using (var reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
            {
                reader.MoveToContent();
                foreach (var type in types)
                {
                    var serializer = new DataContractSerializer(type);
                    if (serializer.IsStartObject(reader))
                    {
                        return (BaseEntity)serializer.ReadObject(reader);
                    }
                }
                throw new SerializationException(string.Format("No registered entity type reads the element '{0}' of namespace '{1}'.", reader.LocalName, reader.NamespaceURI));
            }
        }
    }
}
