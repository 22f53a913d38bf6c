/*
 * Parses JSON text into a T through Newtonsoft.Json's JsonConvert.
 */
using Newtonsoft.Json;

namespace _PKI
{
    public class _Json
    {
        public static T JsonDeserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
