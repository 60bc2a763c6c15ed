/*
 * Three e-invoice enums for status, type and direction, each numbered from 1 with Turkish labels,
 * so a zero value matches none of them.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>
/// E-Fatura Durumu
/// </summary>
public enum EInvoiceStatus
{
    [Description("Taslak")]
    Draft = 1,
    [Description("Beklemede")]
    Pending = 2,
    [Description("Gönderildi")]
    Sent = 3,
    [Description("Onaylandı")]
    Approved = 4,
    [Description("Reddedildi")]
    Rejected = 5,
    [Description("İptal")]
    Cancelled = 6
}

/// <summary>
/// E-Fatura Tipi
/// </summary>
public enum EInvoiceType
{
    [Description("Satış")]
    Sales = 1,
    [Description("Alış")]
    Purchase = 2,
    [Description("İade")]
    Return = 3,
    /// <summary>
    /// Cancel (4) is an invoice type here, separate from EInvoiceStatus.Cancelled (6); the two
    /// numbers differ and must not be cast into each other.
    /// </summary>
    [Description("İptal")]
    Cancel = 4,
    [Description("Fatura")]
    Invoice = 5,
    /// <summary>
    /// SalesInvoice (6) has its own number and is not an alias of Sales (1); Invoice (5) and
    /// Proforma (7) are likewise distinct.
    /// </summary>
    [Description("Satış Faturası")]
    SalesInvoice = 6,
    [Description("Proforma")]
    Proforma = 7
}

/// <summary>
/// E-Fatura Yön
/// </summary>
public enum EInvoiceDirection
{
    [Description("Giden")]
    Outgoing = 1,
    [Description("Gelen")]
    Incoming = 2
}
