using System.IO;
using System.Xml.Serialization;

namespace Utilities
{
    public static class XMLParser<T>
    {
        public static bool SerializeFromClass(T value, string path)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(path))
                    new XmlSerializer(typeof(T)).Serialize(writer, value);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads T back from the XML file at path; default(T) when the file is missing or unreadable.
        /// </summary>
        public static T DeserializeToClass(string path)
        {
            try
            {
                using (StreamReader reader = new StreamReader(path))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (System.Exception)
            {
                return default(T);
            }
        }
    }
}
