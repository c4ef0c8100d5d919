namespace SeldeVio
{
    // The result of a check of a project file outside the ETS domain.
    internal sealed class ProjectInspection
    {
        /// <summary>
        /// Problem is meant to explain why IsValid is false.
        /// </summary>
        public bool IsValid { get; set; }

        public string Problem { get; set; }

        public bool IsProtected { get; set; }

        public string ProjectId { get; set; }

        public long Length { get; set; }
    }
}
