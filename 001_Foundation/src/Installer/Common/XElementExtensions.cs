using Foundation.Annotations;
using System.Xml.Linq;

namespace Foundation.Installer.Common
{
    /// <summary>
    /// Provides helper methods for <see cref="XElement"/>.
    /// </summary>
    public static class XElementExtensions
    {
        /// <summary>
        /// Sets the namespace to the specified element and all it's descendants.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="namespace">The namespace.</param>
        /// <returns>Returns the element.</returns>
        [NotNull]
        public static XElement WithNamespace([NotNull] this XElement element, [NotNull] XNamespace @namespace)
        {
            Check.NotNull(element, nameof(element));
            // Only the local name is kept, so any earlier namespace is replaced.
            element.Name = @namespace + element.Name.LocalName;
            // Attributes are not renamed; only element names receive the namespace.
            foreach (var child in element.Descendants())
            {
                // Each descendant is renamed with the same namespace, and renaming an element
                // twice gives the same result.
                child.WithNamespace(@namespace);
            }
            return element;
        }
    }
}
