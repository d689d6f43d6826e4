namespace Dataglot
{
    /// <summary>
    /// Supports Identification with a mutable "Id" property
    /// </summary>
    public interface ISupportId
    {
        /// <summary>
        /// Mutable so the identifier can be assigned after the record exists.
        /// </summary>
        long Id { get; set; }

        /// <summary>
        /// Checks the record's required fields.
        /// </summary>
        void ValidateRequirements();
    }
}
