/*
 * Driver record holding optional identity, contact and licence fields, plus a full name built from
 * the name parts on each read.
 */
using CYRIVIA.Domain.Entities.Maintenance;

namespace CYRIVIA.Domain.Entities.Logistics
{
    public class Driver : BaseEntity
    {
        public string? TcNo { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Phone { get; set; }
        public string? LicenseClass { get; set; }
        public string? Notes { get; set; }
        
        /// <summary>
        /// If both names are null this yields a single space.
        /// </summary>
        public string FullName => $"{FirstName} {LastName}";
    }
}
