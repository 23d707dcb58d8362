/*
 * Lets a payload be passed to a builder fluently: after checking the builder is not null, it
 * returns builder.UpdateProperties for that payload, which may be null.
 */
using Foundation.Annotations;
using System.Collections.Generic;

namespace Foundation.Installer.Common.Tracking
{
    [PublicAPI]
    public static class EventBuilderExtensions
    {
        public static IReadOnlyDictionary<string, object> UpdateProperties(this IReadOnlyDictionary<string, object> payload, IEventBuilder builder)
        {
            Check.NotNull(builder, nameof(builder));
            return builder.UpdateProperties(payload);
        }
    }
}
