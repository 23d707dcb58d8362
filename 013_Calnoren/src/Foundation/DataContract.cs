namespace Foundation.Common.Serialization
{
    using System;
    using System.Collections.Generic;
    using Castle.DynamicProxy;

    /// <summary>The values set on a data contract made by <see cref="DataContract.Create{T}"/>, by property name.</summary>
    public interface IDataContractValues
    {
        string ContractName { get; }

        IReadOnlyDictionary<string, object> Values { get; }
    }

    /// <summary>Makes an object of a data-contract interface: its properties hold what is set on them.</summary>
    public static class DataContract
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        public static T Create<T>() where T : class
        {
            return (T) Generator.CreateInterfaceProxyWithoutTarget(typeof(T), new[] {typeof(IDataContractValues)}, new PropertyBag(typeof(T)));
        }

        private sealed class PropertyBag : IInterceptor
        {
            private readonly Type _contract;
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);

            public PropertyBag(Type contract)
            {
                _contract = contract;
            }

            public void Intercept(IInvocation invocation)
            {
                var name = invocation.Method.Name;
                if (invocation.Method.DeclaringType == typeof(IDataContractValues))
                {
                    invocation.ReturnValue = name == "get_" + nameof(IDataContractValues.ContractName) ? (object) _contract.Name : new Dictionary<string, object>(_values);
                }
                else if (name.StartsWith("set_", StringComparison.Ordinal))
                {
                    _values[name.Substring(4)] = invocation.Arguments[0];
                }
                else if (name.StartsWith("get_", StringComparison.Ordinal))
                {
                    var type = invocation.Method.ReturnType;
                    invocation.ReturnValue = _values.TryGetValue(name.Substring(4), out var value) ? value : type.IsValueType ? Activator.CreateInstance(type) : null;
                }
                else
                {
                    throw new NotSupportedException($"{_contract.Name}.{name} is not a property.");
                }
            }
        }
    }
}
