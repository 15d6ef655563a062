/*
 * A JavaScriptSerializer converter that turns each JSON object being deserialized into a
 * JsonDynamicObject when the requested target type is exactly object. It works in one direction
 * only, because Serialize always throws.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace BraleLix.Models
{
    sealed class JsonScriptConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                // The only supported type is object, which is the same single type Deserialize
                // accepts.
                return new System.Collections.ObjectModel.ReadOnlyCollection<Type>(new List<Type> { typeof(object) });
            }
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            // A request for any other target type returns null rather than a wrapper.
            if (type != typeof(object))
                return null;

            return new JsonDynamicObject(dictionary);
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            throw new NotSupportedException();
        }

    }
}
