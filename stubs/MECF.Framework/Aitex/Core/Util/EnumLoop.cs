// Stands in for the vendor framework's EnumLoop<T> (Aitex.Core.Util): runs an action for each member of an enum.
using System;

namespace Aitex.Core.Util
{
    public static class EnumLoop<T> where T : struct, Enum
    {
        public static void ForEach(Action<T> action)
        {
            foreach (T item in Enum.GetValues(typeof(T)))
                action(item);
        }
    }
}
