using System;
using System.Linq.Expressions;
using System.Reflection;
using Foundation.Annotations;

namespace Foundation.Common.Reflection
{
    public static class TypeServices
    {
        /// <summary>
        /// A compiled factory that calls the parameterless constructor (public or not) of
        /// <paramref name="type"/>, which must be a T.
        /// </summary>
        public static Func<T> CreateFactory<T>([NotNull] Type type)
        {
            Check.NotNull(type, nameof(type));
            if (!typeof(T).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters)
            {
                throw new ArgumentException($"{type} is not a concrete {typeof(T)}.", nameof(type));
            }

            NewExpression create;
            if (type.IsValueType)
            {
                create = Expression.New(type);
            }
            else
            {
                var constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) ??
                                  throw new MissingMethodException($"{type} has no parameterless constructor.");
                create = Expression.New(constructor);
            }

            return Expression.Lambda<Func<T>>(Expression.Convert(create, typeof(T))).Compile();
        }
    }
}
