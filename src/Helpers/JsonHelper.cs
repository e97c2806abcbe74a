/*
 * Serializes any object to a JSON string, using a new JavaScriptSerializer on each call.
 */
using System.Web.Script.Serialization;

namespace MelraVik.Helpers
{
    public static class JsonHelper
    {
        public static string ToJson(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }
    }
}
