/*
 * Declaring this type lets init-only setters compile on frameworks lacking it.
 */
namespace System.Runtime.CompilerServices
{
    internal class IsExternalInit { }
}
