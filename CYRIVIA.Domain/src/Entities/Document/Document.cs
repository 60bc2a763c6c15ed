/*
 * Holds the enums for document status, document access level and approval status. Each starts at
 * 0, so unassigned fields read as Draft, Public and Pending.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Domain.Entities.Document
{
    /// <summary>
    /// Evrak Durumu
    /// </summary>
    public enum DocumentStatus
    {
        Draft = 0,
        Pending = 1,
        Approved = 2,
        Rejected = 3,
        Archived = 4,
        Obsolete = 5,
    }

    /// <summary>
    /// Evrak Erişim Seviyesi
    /// </summary>
    public enum AccessLevel
    {
        /// <summary>
        /// The levels rise from Public (0) to Restricted (3), so comparing the numbers ranks them.
        /// </summary>
        Public = 0,
        Internal = 1,
        Confidential = 2,
        Restricted = 3,
    }

    /// <summary>
    /// Onay Durumu
    /// </summary>
    public enum ApprovalStatus
    {
        Pending = 0,
        Approved = 1,
        Rejected = 2,
        Delegated = 3,
    }
}
