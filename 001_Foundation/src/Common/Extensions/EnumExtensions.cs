/*
 * Tests whether two enum values share any flag bit, converting each value to long through a
 * delegate built once per enum type.
 */
using System;
using System.Reflection.Emit;
using JetBrains.Annotations;

namespace Foundation.Common.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns true if any bit overlaps, not only if all bits do. Read|Write against Write is
        /// true, Read against Write is false, and a right value of zero always gives false.
        /// </summary>
        public static bool HasFlags<[NotNull] TEnum>(this TEnum left, TEnum right) where TEnum : struct, Enum
        {
            var convert = EnumConverter<TEnum>.ToLong;

            return (convert(left) & convert(right)) != 0;
        }

        [NotNull]
        private static class EnumConverter<TEnum> where TEnum : struct, Enum
        {
            [NotNull]
            private static Func<T, long> ToLongFactory<T>() where T : struct, Enum
            {
                var method = new DynamicMethod("ConvertToLong", typeof(long), new [] { typeof(T) }, typeof(EnumConverter<T>).Module, true);

                var generator = method.GetILGenerator();

                generator.Emit(OpCodes.Ldarg_0);
                // conv.i8 widens the underlying value to long. Both operands are widened the same
                // way, so a bit they share stays shared.
                generator.Emit(OpCodes.Conv_I8);
                generator.Emit(OpCodes.Ret);

                return (Func<T, long>)method.CreateDelegate(typeof(Func<T, long>));
            }

            [NotNull]
            public static readonly Func<TEnum, long> ToLong = ToLongFactory<TEnum>();
        }
    }
}
