/*
 * Serializes an object to JSON and, when a callback name is given, wraps it as a JSONP call.
 */
using System;
using System.Web.Script.Serialization;

namespace SELVARIX.Weld.Base
{
    public static class JavaScriptSerializerExtensions
    {
        public static string SerializeAsJsonp(this JavaScriptSerializer me, object toSerialize, string callbackName = null)
        {
            if (me == null)
            {
                throw new ArgumentNullException("me");
            }

            if (toSerialize == null)
            {
                throw new ArgumentNullException("toSerialize");
            }

            string serialized = me.Serialize(toSerialize);

            string jsonpData = serialized;

            // A null or whitespace callback returns plain JSON; callback "cb" with {"a":1} gives
            // cb( {"a":1} );.
            if (!(callbackName == null || string.IsNullOrWhiteSpace(callbackName)))
            {
                jsonpData = string.Format("{0}( {1} );", callbackName, serialized);
            }

            return jsonpData;
        }
    }
}
