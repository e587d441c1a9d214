using System;

namespace Dravora.Core.Reflection.Extensions.Core
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Creates an instance through the type's public parameterless constructor.
        /// </summary>
        public static object CreateInstance(this Type type)
        {
            return Activator.CreateInstance(type);
        }
    }
}
