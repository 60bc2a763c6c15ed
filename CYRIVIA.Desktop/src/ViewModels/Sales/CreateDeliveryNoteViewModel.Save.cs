/*
 * Handles saving, leaving and resetting for the delivery note creation page. SaveInternalAsync
 * checks the form and turns grid lines into detail DTOs, writing one per lot allocation. It picks
 * a service call by edit mode and order count, can confirm the note, links a source quotation and
 * clears the grid. RequestLeave stores a pending navigation action; the three leave commands run
 * it after a draft save, run it after discarding, or drop it. ClearForm resets the wizard,
 * LoadDispatchListsAsync fills the dispatch list choices and CikisKalemiKoliIci works out units
 * per case for a dispatch list item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
	/// <summary>
	/// asDraft skips the lot requirement and the confirm call. navigateAfter is false when
	/// LeaveWithSaveAsync calls this, so its pending leave action does the navigation instead.
	/// </summary>
	private async Task SaveInternalAsync(bool asDraft, bool navigateAfter = true)
	{
		// Dispatch list mode hands off fully to SaveFromDispatchListAsync, so none of the checks
		// or IsLoading handling below apply to it.
		if (IsDispatchListMode && SelectedDispatchList != null)
		{
			await SaveFromDispatchListAsync();
			return;
		}
		try
		{
			base.IsLoading = true;
			ClearError();
			// Lines without a product are ignored in every check below.
			List<DeliveryLineItem> gercek = DeliveryLines.Where((DeliveryLineItem l) => l.ProductId > 0).ToList();
			// Ekle records a label only when its condition is true and returns the same collector.
			// Every missing field is gathered, so the user sees one message listing all of them.
			// In order mode an order counts as present if SalesOrderId is set or at least one
			// order is checked.
			EksikAlanlar eksik = new EksikAlanlar().Ekle(SelectedCustomer == null, "Müşteri").Ekle(SelectedShippingAddress == null, "Sevkiyat Adresi")
				.Ekle(string.IsNullOrEmpty(ShippingMethod), "Taşıma Şekli")
				.Ekle(IsOrderMode && !SalesOrderId.HasValue && CheckedOrderCount == 0, "Satış Siparişi")
				.Ekle(gercek.Count == 0, "İrsaliye Kalemi (en az bir ürün)")
				.Ekle(gercek.Count > 0 && !gercek.Any((DeliveryLineItem l) => l.QuantityShipped > 0m), "Kalem Miktarı (koli/adet girilmemiş)");
			if (IsVehicleMode)
			{
				eksik.Ekle(SelectedVehicle == null, "Araç").Ekle(SelectedDriver == null, "Şoför");
			}
			else if (IsCargoMode)
			{
				eksik.Ekle(string.IsNullOrEmpty(Carrier), "Kargo Firması");
			}
			List<int> lotsuzSatirlar = gercek.Where((DeliveryLineItem l) => l.QuantityShipped > 0m && l.LotAllocations.Count == 0 && !l.InventoryLotId.HasValue).Select((DeliveryLineItem l) => l.LineNumber).OrderBy((int n) => n)
				.ToList();
			if (!asDraft)
			{
				eksik.Ekle(lotsuzSatirlar.Count > 0, "Lot (" + string.Join(", ", lotsuzSatirlar) + ". satırda seçilmedi — Lot Seç ya da Tümünü Otomatik Lotla)");
			}
			if (eksik.VarMi)
			{
				SetError(eksik.Mesaj);
				return;
			}
			// Detail numbering restarts at 1 and ignores the grid's LineNumber. A grid line split
			// across two lots becomes two details.
			List<CreateDeliveryNoteDetailDto> items = new List<CreateDeliveryNoteDetailDto>();
			int satirNo = 1;
			foreach (DeliveryLineItem line in DeliveryLines.Where((DeliveryLineItem l) => l.ProductId > 0 && l.QuantityShipped > 0m))
			{
				int? pkgId = line.PackageDefinitionId ?? line.SelectedPackageOption?.Id;
				int? packQty = ((line.PackQuantity > 0) ? new int?(line.PackQuantity) : null);
				if (line.LotAllocations.Count > 0)
				{
					foreach (LotAllocationDto a in line.LotAllocations)
					{
						// Case count for each allocation is floor(allocated / pack size). For
						// example, 25 units with 12 per case gives 2, and 5 units gives 0, which
						// is stored as null. A pack size of 1 or less gives no case count.
						decimal? caseQty = ((line.PackQuantity > 1) ? new decimal?(Math.Floor(a.QuantityToAllocate / (decimal)line.PackQuantity)) : null);
						items.Add(new CreateDeliveryNoteDetailDto
						{
							LineNumber = satirNo++,
							SalesOrderDetailId = line.SalesOrderDetailId,
							ProductId = line.ProductId,
							QuantityShipped = a.QuantityToAllocate,
							CaseQuantity = ((!caseQty.HasValue || caseQty.Value <= 0m) ? null : caseQty),
							UnitsPerCase = packQty,
							PackageDefinitionId = pkgId,
							UnitId = line.UnitId,
							InventoryLotId = a.InventoryLotId,
							LotNumber = a.LotNumber
						});
					}
				}
				else
				{
					// Without allocations the line becomes one detail with its full quantity, and
					// KoliCount is used as the case count only when it is positive.
					items.Add(new CreateDeliveryNoteDetailDto
					{
						LineNumber = satirNo++,
						SalesOrderDetailId = line.SalesOrderDetailId,
						ProductId = line.ProductId,
						QuantityShipped = line.QuantityShipped,
						CaseQuantity = ((!(line.KoliCount > 0m)) ? null : new decimal?(line.KoliCount)),
						UnitsPerCase = packQty,
						PackageDefinitionId = pkgId,
						UnitId = line.UnitId,
						InventoryLotId = line.InventoryLotId
					});
				}
			}
			if (items.Count == 0)
			{
				SetError("En az bir ürün ve miktar (koli/adet) giriniz!");
				return;
			}
			List<SalesOrderDto> siparisler = SalesOrders.Where((SalesOrderDto o) => o.IsSelectedForDelivery).ToList();
			// Source orders come from _sourceOrderIds first, then orders checked in the grid, then
			// SalesOrderId, and otherwise an empty list.
			List<int> orderIds = ((_sourceOrderIds.Count > 0) ? _sourceOrderIds : ((siparisler.Count <= 0) ? (SalesOrderId.HasValue ? new List<int> { SalesOrderId.Value } : new List<int>()) : siparisler.Select((SalesOrderDto o) => o.Id).ToList()));
			// With no orders, SalesOrderId becomes 0 through FirstOrDefault. SalesOrderIds is
			// filled only when there are two or more orders.
			CreateDeliveryNoteDto dto = new CreateDeliveryNoteDto
			{
				DeliveryDate = DeliveryDate,
				SalesOrderId = orderIds.FirstOrDefault(),
				SalesOrderIds = ((orderIds.Count > 1) ? orderIds : null),
				CustomerId = SelectedCustomer.Id,
				CustomerBranchId = SelectedBranch?.Id,
				WarehouseId = SelectedWarehouse?.Id,
				ShippingAddressId = SelectedShippingAddress.Id,
				VehicleId = SelectedVehicle?.Id,
				DriverId = SelectedDriver?.Id,
				VehiclePlate = VehiclePlate,
				TrailerPlate = TrailerPlate,
				DriverName = DriverName,
				DriverPhone = DriverPhone,
				DriverTcNo = DriverTcNo,
				ShippingMethod = ShippingMethod,
				Carrier = Carrier,
				TrackingNumber = TrackingNumber,
				Notes = Notes,
				Details = items
			};
			// Edit mode always updates. Otherwise, more than one order creates from orders,
			// exactly one creates from that order, and none creates a standalone note.
			Result<DeliveryNoteDto> result = (IsEditMode ? (await _deliveryNoteService.UpdateDeliveryNoteAsync(_editingDeliveryNoteId.Value, dto)) : ((orderIds.Count > 1) ? (await _deliveryNoteService.CreateDeliveryNoteFromOrdersAsync(orderIds, dto)) : ((orderIds.Count != 1) ? (await _deliveryNoteService.CreateDeliveryNoteAsync(dto)) : (await _deliveryNoteService.CreateDeliveryNoteFromOrderAsync(orderIds[0], dto)))));
			if (result.IsSuccess)
			{
				if (!asDraft && result.Data != null)
				{
					// If confirmation fails, the saved note stays a draft and the error is shown,
					// but the grid is still cleared and navigation still happens.
					Result confirm = await _deliveryNoteService.ConfirmDeliveryAsync(result.Data.Id);
					if (!confirm.IsSuccess)
					{
						SetError(confirm.ErrorMessage ?? "İrsaliye kaydedildi ancak onaylanamadı (taslak kaldı).");
					}
				}
				// Marks the source quotation as converted through its own context, and only if it
				// has no link yet. Any exception here is swallowed, so the saved note is still
				// treated as a success.
				if (_sourceQuotationId.HasValue)
				{
					int qid = _sourceQuotationId.GetValueOrDefault();
					if (result.Data != null)
					{
						try
						{
							CyriviaDbContext qctx = await _contextFactory.CreateDbContextAsync();
							try
							{
								SalesQuotation sq = await qctx.Set<SalesQuotation>().FirstOrDefaultAsync((SalesQuotation x) => x.Id == qid);
								if (sq != null && !sq.ConvertedToDeliveryNoteId.HasValue)
								{
									sq.ConvertedToDeliveryNoteId = result.Data.Id;
									await qctx.SaveChangesAsync();
								}
							}
							finally
							{
								if (qctx != null)
								{
									await qctx.DisposeAsync();
								}
							}
						}
						catch
						{
						}
					}
				}
				// Resets the grid to a fresh entry row once saving has finished.
				DeliveryLines.Clear();
				EnsureLineEntryRow();
				if (navigateAfter)
				{
					_mainViewModel.GoBackToOrNavigate(typeof(DeliveryNotesViewModel));
				}
			}
			else
			{
				SetError(result.ErrorMessage ?? "İrsaliye kaydedilemedi!");
			}
		}
		catch (Exception ex)
		{
			// Any exception, including one from the service calls, is shown as a message;
			// IsLoading is reset in finally.
			SetError("İrsaliye kaydedilirken hata oluştu: " + ex.Message);
		}
		finally
		{
			base.IsLoading = false;
		}
	}

	[RelayCommand]
	private void GoBack()
	{
		_mainViewModel.GoBack();
	}

	[RelayCommand]
	private void Cancel()
	{
		_mainViewModel.GoBackToOrNavigate(typeof(DeliveryNotesViewModel));
	}

	/// <summary>
	/// Only a new note outside dispatch list mode can report unsaved work, so edit mode never asks
	/// before leaving.
	/// </summary>
	public bool HasUnsavedWork
	{
		get
		{
			if (!IsEditMode && !IsDispatchListMode)
			{
				return DeliveryLines.Any((DeliveryLineItem l) => l.IsRealLine);
			}
			return false;
		}
	}

	/// <summary>
	/// Stores the navigation and opens the dialog; one of the three commands below then runs or
	/// drops the action.
	/// </summary>
	public void RequestLeave(Action onConfirmLeave)
	{
		_pendingLeaveAction = onConfirmLeave;
		IsLeaveConfirmOpen = true;
	}

	[RelayCommand]
	private async Task LeaveWithSaveAsync()
	{
		// The dialog closes and the action is cleared whatever the outcome. The action runs only
		// when there is no error, so a failed save, or a failed confirm, keeps the user on the
		// page. If navigation lands on the list page, the list is reloaded so the new draft
		// appears.
		await SaveInternalAsync(asDraft: true, navigateAfter: false);
		IsLeaveConfirmOpen = false;
		Action act = _pendingLeaveAction;
		_pendingLeaveAction = null;
		if (!HasError)
		{
			act?.Invoke();
			if (_mainViewModel.CurrentViewModel is DeliveryNotesViewModel vm)
			{
				vm.LoadDataCommand.Execute(null);
			}
		}
	}

	[RelayCommand]
	private void LeaveWithoutSave()
	{
		// Discards the grid before running the stored action.
		DeliveryLines.Clear();
		EnsureLineEntryRow();
		IsLeaveConfirmOpen = false;
		Action action = _pendingLeaveAction;
		_pendingLeaveAction = null;
		action?.Invoke();
	}

	[RelayCommand]
	private void CancelLeave()
	{
		IsLeaveConfirmOpen = false;
		_pendingLeaveAction = null;
	}

	/// <summary>
	/// Resets the wizard to step 1 in manual mode. Because the source dispatch list fields are set
	/// directly, the three properties that depend on them are raised by hand. A new note number is
	/// generated.
	/// </summary>
	private void ClearForm()
	{
		CurrentStep = 1;
		CreationMode = "MANUEL";
		_sourceOrderIds = new List<int>();
		SelectedOrder = null;
		SelectedCustomer = null;
		SelectedWarehouseItem = null;
		SelectedShippingAddress = null;
		SelectedDispatchList = null;
		DispatchLists.Clear();
		_kaynakCikisListesiId = null;
		_kaynakCikisListesiNo = null;
		OnPropertyChanged("CikisListesineBagli");
		OnPropertyChanged("MiktarKilitli");
		OnPropertyChanged("MiktarKilitAciklamasi");
		DeliveryLines.Clear();
		SelectedVehicle = null;
		SelectedDriver = null;
		VehiclePlate = null;
		TrailerPlate = null;
		DriverName = null;
		DriverPhone = null;
		DriverTcNo = null;
		ShippingMethod = null;
		Carrier = null;
		TrackingNumber = null;
		Notes = null;
		PreviewNotes.Clear();
		IsPreviewReady = false;
		PreviewSummary = "";
		DeliveryNoteNumber = GenerateDeliveryNoteNumber();
		ValidateCurrentStep();
	}

	private async Task LoadDispatchListsAsync()
	{
		try
		{
			// await using disposes the context even when the query fails.
			await using CyriviaDbContext context = await _contextFactory.CreateDbContextAsync();
			// Only active lists whose preparation is complete (PrepareComplete or Loading) can be
			// turned into delivery notes; newest first.
			List<DispatchList> lists = await context.DispatchLists.Include((DispatchList d) => d.Items).AsNoTracking()
				.Where((DispatchList d) => d.IsActive && (d.Status == DispatchListStatus.PrepareComplete || d.Status == DispatchListStatus.Loading))
				.OrderByDescending((DispatchList d) => d.DispatchDate)
				.ToListAsync();
			// CustomerCount counts distinct customers across a list's items, and a missing plate
			// or driver name becomes an empty string.
			DispatchLists = new ObservableCollection<DispatchListSelectionItem>(lists.Select((DispatchList d) => new DispatchListSelectionItem
			{
				Id = d.Id,
				DispatchNumber = d.DispatchNumber,
				DispatchDate = d.DispatchDate,
				WarehouseId = d.WarehouseId,
				VehiclePlate = d.VehiclePlate ?? "",
				DriverName = d.DriverName ?? "",
				CustomerCount = d.Items.Select((DispatchListItem i) => i.CustomerId).Distinct().Count(),
				ItemCount = d.Items.Count,
				VehicleId = d.VehicleId,
				DriverId = d.DriverId,
				DriverTcNo = d.DriverTcNo,
				DriverPhone = d.DriverPhone
			}));
		}
		catch (Exception ex)
		{
			SetError("Çıkış listeleri yüklenemedi: " + ex.Message);
		}
	}

	/// <summary>
	/// Order of precedence: the item's pack snapshot if above 1, then the row's units per case if
	/// above 1, then the product's pack quantity if above 1, and otherwise 1. For example, snapshot
	/// null with row 6 gives 6, while snapshot 1, no row value and product 24 gives 24.
	/// </summary>
	private static int CikisKalemiKoliIci(DispatchListItem item, int? satirUnitsPerCase)
	{
		int? koliIci = (int?)item.PackQuantitySnapshot;
		if (koliIci.HasValue && koliIci.GetValueOrDefault() > 1)
		{
			return (int)item.PackQuantitySnapshot.Value;
		}
		if (!satirUnitsPerCase.HasValue || satirUnitsPerCase.GetValueOrDefault() <= 1)
		{
			koliIci = item.Product?.PackQuantity;
			if (!koliIci.HasValue || koliIci.GetValueOrDefault() <= 1)
			{
				return 1;
			}
			return item.Product.PackQuantity.Value;
		}
		return satirUnitsPerCase.Value;
	}
}
