namespace Foundation.Tracking
{
    /// <summary>Records events about the product's own working (reports, errors) for analytics.</summary>
    public interface IMetaEventTracker
    {
        void Track(object metaEvent);
    }
}
