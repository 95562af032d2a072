/*
 * Serializes any object to JSON text with Newtonsoft.Json default settings.
 */
using Newtonsoft.Json;

namespace PELDEBEX.Utils.Json
{
    public static class JsonUtils
    {
        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
