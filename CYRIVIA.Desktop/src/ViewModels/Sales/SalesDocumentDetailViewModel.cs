/*
 * Defines two positional records holding summary rows for delivery notes and invoices, each with
 * an Id, a number, a date and a status text, plus nullable optional details.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Invoices;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Record equality compares all seven fields, so two instances with equal Id but different
/// StatusText are unequal.
/// </summary>
public record RelatedDeliveryNote(
    int Id,
    string DeliveryNoteNumber,
    DateTime DeliveryDate,
    string StatusText,
    int LineCount,
    string? VehiclePlate,
    string? DriverName);

/// <summary>
/// EInvoiceStatus is nullable and may be absent while StatusText is still set.
/// </summary>
public record RelatedInvoice(
    int Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    decimal TotalAmount,
    string StatusText,
    string? EInvoiceStatus);
