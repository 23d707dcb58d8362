using System;
using Foundation.Annotations;

namespace Foundation.Common.Extensions
{
    public static class ProgressExtensions
    {
        /// <summary>
        /// A progress that converts each value it is given and reports the result to the target at
        /// once, on the reporting thread.
        /// </summary>
        public static IProgress<TSource> Transform<TSource, TResult>([ValidatedNotNull] this IProgress<TResult> target, [NotNull] Func<TSource, TResult> convert)
        {
            Check.NotNull(target, nameof(target));
            Check.NotNull(convert, nameof(convert));

            return new TransformingProgress<TSource, TResult>(target, convert);
        }

        private sealed class TransformingProgress<TSource, TResult> : IProgress<TSource>
        {
            private readonly IProgress<TResult> _target;
            private readonly Func<TSource, TResult> _convert;

            public TransformingProgress(IProgress<TResult> target, Func<TSource, TResult> convert)
            {
                _target = target;
                _convert = convert;
            }

            public void Report(TSource value) => _target.Report(_convert(value));
        }
    }
}
