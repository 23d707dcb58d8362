using System;
using System.Runtime.Serialization;
using Foundation.Annotations;
using Foundation.Sdk.Features.Toggling;

namespace Foundation.Common
{
    /// <summary>
    /// The name of a feature; two keys with the same name are the same feature.
    /// </summary>
    [DataContract]
    public sealed class FeatureKey : IEquatable<FeatureKey>
    {
        private FeatureKey(string name)
        {
            Name = Check.NotEmpty(name, nameof(name));
        }

        [DataMember]
        public string Name { get; private set; }

        public static explicit operator FeatureKey(string name) => new FeatureKey(name);

        public bool Equals(FeatureKey other) => other != null && string.Equals(Name, other.Name, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as FeatureKey);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Name);

        public override string ToString() => Name;
    }
}

namespace Foundation.Sdk.Features
{
    public sealed class FeatureChangedEventArgs : EventArgs
    {
    }
}

namespace Foundation.Sdk.Features.Toggling
{
    /// <summary>
    /// A condition under which a feature is enabled; resolvers decide whether it holds.
    /// </summary>
    public interface IFeatureCondition
    {
    }

    /// <summary>
    /// The condition a fluent toggle is finished with.
    /// </summary>
    public sealed class FeatureAvailability
    {
        public FeatureAvailability([NotNull] IFeatureCondition condition)
        {
            Condition = Check.NotNull(condition, nameof(condition));
        }

        public IFeatureCondition Condition { get; }

        public static FeatureAvailability operator !(FeatureAvailability availability) => new FeatureAvailability(new NotCondition(availability.Condition));

        public static FeatureAvailability operator &(FeatureAvailability left, FeatureAvailability right) => new FeatureAvailability(new AndCondition(left.Condition, right.Condition));
    }

    /// <summary>Holds when its operand does not.</summary>
    public sealed class NotCondition : IFeatureCondition
    {
        public NotCondition([NotNull] IFeatureCondition operand)
        {
            Operand = Check.NotNull(operand, nameof(operand));
        }

        public IFeatureCondition Operand { get; }
    }

    /// <summary>Holds when both operands do.</summary>
    public sealed class AndCondition : IFeatureCondition
    {
        public AndCondition([NotNull] IFeatureCondition left, [NotNull] IFeatureCondition right)
        {
            Left = Check.NotNull(left, nameof(left));
            Right = Check.NotNull(right, nameof(right));
        }

        public IFeatureCondition Left { get; }

        public IFeatureCondition Right { get; }
    }
}
