namespace Foundation
{
    /// <summary>
    /// The result type of a task that returns nothing; System.Void cannot be a type argument.
    /// </summary>
    public struct Void
    {
    }
}
