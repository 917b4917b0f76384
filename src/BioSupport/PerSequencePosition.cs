namespace BioSupport
{
    /// <summary>
    /// A splice junction's Start and End as 0-based offsets inside the predicted interval.
    /// </summary>
    public class PerSequencePosition
    {
        public long Start { get; set; }
        public long End { get; set; }
    }
}
