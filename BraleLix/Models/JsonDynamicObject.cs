using System.Collections.Generic;
using System.Dynamic;

namespace BraleLix.Models
{
    /// <summary>
    /// A JSON object read through dynamic: a member that is missing reads as null, and a nested
    /// object is wrapped in turn.
    /// </summary>
    sealed class JsonDynamicObject : DynamicObject
    {
        private readonly IDictionary<string, object> _dictionary;

        public JsonDynamicObject(IDictionary<string, object> dictionary)
        {
            _dictionary = dictionary;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            _dictionary.TryGetValue(binder.Name, out result);
            if (result is IDictionary<string, object> nested)
            {
                result = new JsonDynamicObject(nested);
            }
            return true;
        }
    }
}
