/*
 * Groups a rule's code, name, a count and an audit severity into one immutable value.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services.Accounting.Audit;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// As a record, two summaries with identical values in all four fields compare as equal.
/// </summary>
public sealed record RuleSummary(
    string RuleCode,
    string RuleName,
    int    Count,
    AuditSeverity Severity);
