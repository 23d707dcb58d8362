/*
 * Offers a plain ConditionsChanged event, with no event data beyond the sender, for condition
 * changes.
 */
using System;

namespace Foundation.Sdk.Features.Toggling
{
    public interface INotifyFeatureConditionsChanged
    {
        event EventHandler ConditionsChanged;
    }
}
