// Stand-in for CommonAPI's extra entity properties: values kept per entity id and key.
using System.Collections.Generic;

namespace CommonAPI
{
    public static class EntityDataExtensions
    {
        private static readonly Dictionary<(int, string), object> Properties = new Dictionary<(int, string), object>();

        public static T GetProperty<T>(this EntityData entity, string key)
        {
            return Properties.TryGetValue((entity.id, key), out object v) ? (T)v : default(T);
        }
    }
}
