/*
 * Extension method that turns any object into an XML string with XmlSerializer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SyroRex
{
    public static class Utils
    {
        public static string SerializeObject<T>(this T toSerialize)
        {
            // Uses the runtime type, so a derived object keeps its own members; a null argument
            // throws here.
            XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());
            using (StringWriter textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, toSerialize);
                return textWriter.ToString();
            }
        }
    }
}
