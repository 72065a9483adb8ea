using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVTARA.FIT.SST
{
    /// <summary>
    /// Reads and writes property maps as JSON text.
    /// </summary>
    public static class SSTUtils
    {
        #region read

        /// <summary>
        /// Reads the JSON object in the file into the target, which must be a PropertyMap. Integers
        /// become longs, other numbers doubles; dates stay text.
        /// </summary>
        public static void ReadJSON(string file, IPropertyMap target)
        {
            using (var reader = File.OpenText(file))
            {
                ReadJSON(reader, target);
            }
        }

        /// <summary>
        /// Reads one JSON object from the reader into the target (a PropertyMap). Anything but an
        /// object at the top throws JsonException.
        /// </summary>
        internal static void ReadJSON(TextReader reader, IPropertyMap target)
        {
            var map = (PropertyMap)target;
            using (var jsonReader = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None, CloseInput = false })
            {
                var root = JToken.ReadFrom(jsonReader) as JObject;
                if (root == null)
                    throw new JsonReaderException("The JSON text does not hold an object.");
                Fill(map, root);
            }
        }

        static void Fill(PropertyMap map, JObject obj)
        {
            foreach (var property in obj.Properties())
                map.SetValue(property.Name, FromToken(property.Value));
        }

        static object FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var map = new PropertyMap();
                    Fill(map, (JObject)token);
                    return map;
                case JTokenType.Array:
                    var list = new PropertyList();
                    foreach (var item in (JArray)token)
                        list.Items.Add(FromToken(item));
                    return list;
                case JTokenType.Integer:
                    var integer = ((JValue)token).Value;
                    return integer is long ? integer : (object)(double)token;
                case JTokenType.Float:
                    return (double)token;
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return (string)token;
            }
        }

        #endregion

        #region write

        /// <summary>
        /// Writes the map (a PropertyMap) to the file as indented UTF-8 JSON, replacing the file.
        /// </summary>
        public static void WriteJSON(IPropertyMap source, string file)
        {
            File.WriteAllText(file, ToToken((PropertyMap)source).ToString(Formatting.Indented), new UTF8Encoding(false));
        }

        static JToken ToToken(object value)
        {
            var map = value as PropertyMap;
            if (map != null)
            {
                var obj = new JObject();
                foreach (var name in map.PropertyNames)
                    obj.Add(name, ToToken(map.GetValue(name)));
                return obj;
            }
            var list = value as PropertyList;
            if (list != null)
            {
                var array = new JArray();
                foreach (var item in list.Items)
                    array.Add(ToToken(item));
                return array;
            }
            return new JValue(value);
        }

        #endregion
    }
}
