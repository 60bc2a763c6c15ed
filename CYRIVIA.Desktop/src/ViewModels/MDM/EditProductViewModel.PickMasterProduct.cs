/*
 * Links the product being edited to a master product chosen in a single-select picker dialog. It
 * refuses before the dialog opens if other products already use this one as their master. After
 * the pick it rejects self-links and resolves the choice to the head of its group, so links stay
 * one level deep. On success it sets MasterProductId and MasterProductDisplay and passes the
 * master id to LoadAlternativeSiblingsAsync; any exception is reported through SetError.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Shared.Constants;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.Views.Shared;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared;

namespace CYRIVIA.Desktop.ViewModels.MDM
{
    /// <summary>
    /// Edit Product - View Model (MDM module)
    /// </summary>
    public partial class EditProductViewModel : PageViewModel
    {
        [RelayCommand]
        private async Task PickMasterProductAsync()
        {
            try
            {
                // A new record has no id yet, so no row can reference it and the dependents check
                // is skipped.
                if (!IsNewRecord)
                {
                    await using var checkCtx = await _contextFactory.CreateDbContextAsync();
                    // If any product points at this one as master, linking it elsewhere would make
                    // it both master and dependent, so the command stops.
                    var hasDependents = await checkCtx.Products
                        .AnyAsync(p => p.MasterProductId == EditingProductId);
                    if (hasDependents)
                    {
                        SetError("Bu ürünün yerine kullanılabilen ürünler var — bu kart başka bir ürüne bağlanamaz.");
                        return;
                    }
                }

                var viewModel = new ProductPickerDialogViewModel(_contextFactory, null);
                await viewModel.InitializeAsync(null, allowMultiSelect: false);

                var dlg = new ProductPickerDialog
                {
                    DataContext = viewModel,
                    Owner = System.Windows.Application.Current?.MainWindow
                };
                // A cancelled dialog, an unsuccessful result or an empty selection leaves the
                // current master unchanged.
                if (dlg.ShowDialog() == true && viewModel.WasSuccessful && viewModel.PickedProducts.Count > 0)
                {
                    var picked = viewModel.PickedProducts[0];
                    if (!IsNewRecord && picked.ProductId == EditingProductId)
                    {
                        SetError("Ürün kendisine bağlanamaz.");
                        return;
                    }

                    await using var ctx = await _contextFactory.CreateDbContextAsync();
                    var pickedProduct = await ctx.Products
                        .AsNoTracking()
                        .Where(p => p.Id == picked.ProductId)
                        .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.MasterProductId })
                        .FirstOrDefaultAsync();
                    // The picked row may no longer exist; the command then returns without a
                    // message.
                    if (pickedProduct == null)
                        return;

                    // A picked dependent is replaced by its own master: picking B whose
                    // MasterProductId is A links to A, and picking A, which has none, links to A
                    // itself.
                    var masterId = pickedProduct.MasterProductId ?? pickedProduct.Id;
                    // Catches picking a product that is itself a dependent of the product being
                    // edited.
                    if (!IsNewRecord && masterId == EditingProductId)
                    {
                        SetError("Ürün kendi grubunun ana kaydı — kendisine bağlanamaz.");
                        return;
                    }

                    // The second query runs only when the picked product is not itself the master.
                    var master = masterId == pickedProduct.Id
                        ? pickedProduct
                        : await ctx.Products
                            .AsNoTracking()
                            .Where(p => p.Id == masterId)
                            .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.MasterProductId })
                            .FirstOrDefaultAsync();
                    if (master == null)
                        return;

                    MasterProductId = master.Id;
                    MasterProductDisplay = $"{master.ProductCode} - {master.ProductName}";
                    await LoadAlternativeSiblingsAsync(master.Id);
                }
            }
            catch (Exception ex)
            {
                SetError($"Master ürün seçilirken hata: {ex.Message}");
            }
        }
    }
}
