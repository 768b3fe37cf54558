/*
 * Wraps Newtonsoft.Json, turning a JSON string into an object of a given type.
 */
using Newtonsoft.Json;

namespace UnityJsonInterface
{
    public class JsonInterface
    {
        public T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
