/*
 * Row types for dashboard panels that show expiry alerts, recent transactions and upcoming tasks.
 * Each row holds plain settable values and works out its display text and status from them on
 * every read. Task rows compare against the current date on each access, so their day counts
 * change as days pass without any reload.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Desktop.Models;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels;

/// <summary>
/// SKT uyarı satırı için view model (Dashboard panel'i için).
/// </summary>
public class ExpiryAlertItem
{
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string LotNumber { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int RemainingDays { get; set; }

    public string DisplayName => $"{ProductCode} {ProductName}";
    public string DisplayInfo => $"Lot: {LotNumber} | {Quantity:N0} Adet";
    /// <summary>
    /// A count of zero or below shows the expired text, so 0 days is already "Suresi Doldu" and 5
    /// shows "5 gun".
    /// </summary>
    public string DisplayDays => RemainingDays switch
    {
        > 0 => $"{RemainingDays} gun",
        _ => "Suresi Doldu"
    };

    /// <summary>
    /// The cases are checked from the top and are inclusive: 0 or below is Expired, 1 to 7 is
    /// Critical, 8 to 14 is Warning, and 15 or more is Normal. These limits differ from the
    /// 30/60-day levels of ExpiryAlertDto.
    /// </summary>
    public ExpiryStatus Level => RemainingDays switch
    {
        <= 0 => ExpiryStatus.Expired,
        <= 7 => ExpiryStatus.Critical,
        <= 14 => ExpiryStatus.Warning,
        _ => ExpiryStatus.Normal
    };
}

/// <summary>
/// Son işlem satırı için view model (Dashboard panel'i için).
/// </summary>
public class RecentTransactionItem
{
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string TransactionType { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public DateTime TransactionDate { get; set; }

    public string DisplayDate => TransactionDate.ToString("dd.MM.yyyy HH:mm");
    public string DisplayQuantity => $"{Quantity:N0} {UnitCode}";
}

/// <summary>
/// Yaklaşan görev satırı için view model (Dashboard panel'i için).
/// </summary>
public class UpcomingTaskItem
{
    public string TaskType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime DueDate { get; set; }
    public string Priority { get; set; } = "Normal";
    public string Icon { get; set; } = "ClipboardText";

    public string DisplayDate => DueDate.ToString("dd.MM.yyyy");
    /// <summary>
    /// The cast truncates toward zero, so a task due tomorrow at 18:00 gives 1.75, which becomes 1.
    /// A task due yesterday at 18:00 gives -0.25, which becomes 0, so it shows "Bugun" and is not
    /// overdue.
    /// </summary>
    public int RemainingDays => (int)(DueDate - DateTime.Today).TotalDays;
    public string RemainingDaysText => RemainingDays switch
    {
        0 => "Bugun",
        1 => "Yarin",
        > 0 => $"{RemainingDays} gun kaldi",
        _ => $"{Math.Abs(RemainingDays)} gun gecti"
    };
    public bool IsOverdue => RemainingDays < 0;
    /// <summary>
    /// Any negative count also satisfies this, so every overdue task is also urgent.
    /// </summary>
    public bool IsUrgent => RemainingDays <= 2;
}
