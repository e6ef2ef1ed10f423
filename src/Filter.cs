namespace DuplicateFinder.Filters
{
    /// <summary>
    /// One rule that FilesGrabber applies to each file, such as FileSize "&gt;" "1024".
    /// </summary>
    public class Filter
    {
        public string PropertyName { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
    }
}
