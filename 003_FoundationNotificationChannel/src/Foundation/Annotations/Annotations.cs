/*
 * Declares marker attributes that have no behaviour of their own. One records a type at assembly
 * level; the others tag methods, types or parameters.
 */
using System;
using System.Diagnostics;

namespace Foundation.Annotations {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  internal sealed class ForceAssemblyReferenceAttribute : Attribute {
    public ForceAssemblyReferenceAttribute(Type forcedType) {
      ForcedType = forcedType;
      new Action<Type>(_ => { }).Invoke(ForcedType);
    }

    public Type ForcedType { get; }
  }

  /// <summary>
  /// Because of Conditional("DEBUG"), uses of this attribute stay in compiled metadata only when
  /// the calling code defines DEBUG. The same holds for KeepNamespaceImportAttribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method), Conditional("DEBUG")]
  internal sealed class InstanceInitializerAttribute : Attribute {
    public InstanceInitializerAttribute() {
    }
  }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true), Conditional("DEBUG")]
  internal sealed class KeepNamespaceImportAttribute : Attribute {
    public KeepNamespaceImportAttribute(Type namespaceType) {
      NamespaceType = namespaceType;
    }

    public Type NamespaceType { get; }
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  internal sealed class ValidatedNotNullAttribute : Attribute {
    public ValidatedNotNullAttribute() {
    }
  }
}
