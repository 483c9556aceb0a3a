using System;

namespace DraraRa.Service.Helpers.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Runs `do` which isn't mean to do "smth" but:
        /// 1. perform side effect operation (IO/logging/..)
        /// 2. mutate original object
        /// </summary>
        public static T With<T>(this T obj, Action<T> @do)
        {
            // Returns the same instance, so for value types changes made inside @do do not reach
            // the returned copy.
            @do(obj);
            return obj;
        }

        /// <summary>
        /// Converts an object of one type into another by given function.
        /// Useful in cases of functional.
        /// </summary>
        public static U Map<T, U>(
            this T obj,
            Func<T, U> map
        ) =>
            map(obj);
    }
}
