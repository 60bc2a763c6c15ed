using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Services;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Helpers;
using Microsoft.Extensions.DependencyInjection;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Desktop.Views.Finance;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Tahsilat / Ödeme makbuzu – modern MDI tasarım.
/// </summary>
public partial class PaymentReceiptsViewModel : ModernListPageViewModel<PaymentReceipt>
{
    #region KREDI_KARTI Gorunurluk Ozellikleri

    /// <summary>Kredi karti banka bilgileri gorunurlugu.</summary>
    public System.Windows.Visibility KrediKartiBankaVisibility =>
        KrediKartiAktif ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    #endregion
}
