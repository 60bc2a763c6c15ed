/*
 * Drives the note and communication edit forms, paging, and jumps to other customer pages. New and
 * Edit commands each build a separate working copy in EditingNote or EditingCommunication, set
 * IsNewRecord and the matching editing flag, and then take the snapshot that the dirty check
 * compares against. Save and Delete each open a fresh context from _contextFactory, write the
 * change, and reload through LoadDataAsync. IsNewRecord is one flag shared by both forms, so its
 * value comes from whichever New or Edit ran last. The navigation commands put the selected
 * customer into _navigationContext first, then ask MainViewModel to switch pages.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Customer;
using System.Threading.Tasks;
using CYRIVIA.Shared.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Customer
{
    public partial class CustomerNotesViewModel
    {
        #region Notes CRUD
        /// <summary>
        /// Refuses to open the form when no customer is selected, because every note needs a
        /// CustomerId taken from that selection.
        /// </summary>
        [RelayCommand]
        private void NewNote()
        {
            if (SelectedCustomer == null)
            {
                SetError("Lutfen once musteri secin!");
                return;
            }

            // Id is left at its default, so the Add call at save time inserts the note as a new
            // row under the selected customer.
            EditingNote = new CustomerNote
            {
                CustomerId = SelectedCustomer.Id,
                NoteType = CustomerNoteType.General,
                Priority = CustomerNotePriority.Normal,
                Subject = string.Empty,
                Content = string.Empty,
                IsPrivate = false,
                IsReminded = false,
                IsActive = true
            };
            IsNewRecord = true;
            IsEditingNote = true;
            // The snapshot must be taken after EditingNote is replaced; taken earlier, the dirty
            // check would compare against the previous note.
            CaptureNoteSnapshot();
        }

        [RelayCommand]
        private void EditNote()
        {
            if (SelectedNote == null) return;

            // A copy is edited instead of SelectedNote, so typing in the form leaves the listed
            // item unchanged until save, and cancel can just discard the copy. Id is carried over
            // so that Update at save time targets the existing row.
            EditingNote = new CustomerNote
            {
                Id = SelectedNote.Id,
                CustomerId = SelectedNote.CustomerId,
                NoteType = SelectedNote.NoteType,
                Subject = SelectedNote.Subject,
                Content = SelectedNote.Content,
                Priority = SelectedNote.Priority,
                IsPrivate = SelectedNote.IsPrivate,
                ReminderDate = SelectedNote.ReminderDate,
                IsReminded = SelectedNote.IsReminded,
                IsActive = SelectedNote.IsActive
            };
            IsNewRecord = false;
            IsEditingNote = true;
            CaptureNoteSnapshot();
        }

        /// <summary>
        /// Validation returns before IsLoading is set, but the finally block still runs and leaves
        /// IsLoading false.
        /// </summary>
        [RelayCommand]
        private async Task SaveNoteAsync()
        {
            try
            {
                // Subject and Content must both contain text other than whitespace; the first
                // failing check sets the error and stops the save.
                if (string.IsNullOrWhiteSpace(EditingNote.Subject))
                {
                    SetError("Konu bos olamaz!");
                    return;
                }

                if (string.IsNullOrWhiteSpace(EditingNote.Content))
                {
                    SetError("Icerik bos olamaz!");
                    return;
                }

                IsLoading = true;
                ClearError();

                // The context is new for each save, so EditingNote is not tracked by it. Update
                // attaches it and marks it modified; Add marks it for insert.
                await using var context = await _contextFactory.CreateDbContextAsync();

                if (IsNewRecord)
                {
                    context.CustomerNotes.Add(EditingNote);
                    SuccessMessage = "Not basariyla olusturuldu.";
                }
                else
                {
                    context.CustomerNotes.Update(EditingNote);
                    SuccessMessage = "Not basariyla guncellendi.";
                }

                // If SaveChangesAsync throws, the catch shows the message and the form stays open
                // with the user's input intact, because IsEditingNote is only cleared after a
                // successful save.
                await context.SaveChangesAsync();
                IsEditingNote = false;
                // Reloading after the save makes the list show the stored version, including any
                // values the database assigned.
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Kayit sirasinda hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Closes the form and swaps in a blank note. The listed note is untouched because edits
        /// were only ever made on the copy.
        /// </summary>
        [RelayCommand]
        private void CancelNoteEdit()
        {
            IsEditingNote = false;
            EditingNote = new CustomerNote();
            ClearError();
        }

        /// <summary>
        /// A confirmation dialog is shown; any answer other than Yes leaves the note in place.
        /// </summary>
        [RelayCommand]
        private async Task DeleteNoteAsync()
        {
            if (SelectedNote == null) return;

            var result = MessageBox.Show(
                "Bu notu silmek istediginizden emin misiniz?",
                "Silme Onayi",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                IsLoading = true;
                await using var context = await _contextFactory.CreateDbContextAsync();
                // The note is fetched again by Id in this context because Remove needs an entity
                // that this context tracks. If it no longer exists, the removal and success
                // message are skipped, but the reload still runs and refreshes the list.
                var note = await context.CustomerNotes.FindAsync(SelectedNote.Id);
                if (note != null)
                {
                    context.CustomerNotes.Remove(note);
                    await context.SaveChangesAsync();
                    SuccessMessage = "Not basariyla silindi.";
                }
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Silme sirasinda hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }
        #endregion

        #region Communications CRUD
        /// <summary>
        /// Works like NewNote. The defaults are a phone call, an outgoing direction and the current
        /// local time as CommunicationDate.
        /// </summary>
        [RelayCommand]
        private void NewCommunication()
        {
            if (SelectedCustomer == null)
            {
                SetError("Lutfen once musteri secin!");
                return;
            }

            EditingCommunication = new CustomerCommunication
            {
                CustomerId = SelectedCustomer.Id,
                CommunicationType = CommunicationType.Phone,
                Direction = CommunicationDirection.Outgoing,
                CommunicationDate = DateTime.Now,
                Subject = string.Empty,
                IsActive = true
            };
            IsNewRecord = true;
            IsEditingCommunication = true;
            CaptureCommunicationSnapshot();
        }

        [RelayCommand]
        private void EditCommunication()
        {
            if (SelectedCommunication == null) return;

            // Copies the selected communication, including Id, so the form edits a separate object
            // and Update at save targets the existing row.
            EditingCommunication = new CustomerCommunication
            {
                Id = SelectedCommunication.Id,
                CustomerId = SelectedCommunication.CustomerId,
                ContactId = SelectedCommunication.ContactId,
                CommunicationType = SelectedCommunication.CommunicationType,
                Direction = SelectedCommunication.Direction,
                CommunicationDate = SelectedCommunication.CommunicationDate,
                Subject = SelectedCommunication.Subject,
                Summary = SelectedCommunication.Summary,
                Details = SelectedCommunication.Details,
                DurationMinutes = SelectedCommunication.DurationMinutes,
                Outcome = SelectedCommunication.Outcome,
                FollowUpDate = SelectedCommunication.FollowUpDate,
                AssignedTo = SelectedCommunication.AssignedTo,
                IsActive = SelectedCommunication.IsActive
            };
            IsNewRecord = false;
            IsEditingCommunication = true;
            CaptureCommunicationSnapshot();
        }

        /// <summary>
        /// Only Subject is required here; every other field may be empty.
        /// </summary>
        [RelayCommand]
        private async Task SaveCommunicationAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(EditingCommunication.Subject))
                {
                    SetError("Konu bos olamaz!");
                    return;
                }

                IsLoading = true;
                ClearError();

                // A new context is used for each save, with the same Add-or-Update choice based on
                // IsNewRecord as in note saving.
                await using var context = await _contextFactory.CreateDbContextAsync();

                if (IsNewRecord)
                {
                    context.CustomerCommunications.Add(EditingCommunication);
                    SuccessMessage = "Iletisim kaydi basariyla olusturuldu.";
                }
                else
                {
                    context.CustomerCommunications.Update(EditingCommunication);
                    SuccessMessage = "Iletisim kaydi basariyla guncellendi.";
                }

                // The form closes only after a successful save; on failure the catch sets the
                // error and the form stays open.
                await context.SaveChangesAsync();
                IsEditingCommunication = false;
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Kayit sirasinda hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Discards the working copy by replacing it with a blank communication and clears any
        /// validation error.
        /// </summary>
        [RelayCommand]
        private void CancelCommunicationEdit()
        {
            IsEditingCommunication = false;
            EditingCommunication = new CustomerCommunication();
            ClearError();
        }

        /// <summary>
        /// Uses the same confirm, re-fetch by Id, remove, then reload sequence as note deletion.
        /// </summary>
        [RelayCommand]
        private async Task DeleteCommunicationAsync()
        {
            if (SelectedCommunication == null) return;

            var result = MessageBox.Show(
                "Bu iletisim kaydini silmek istediginizden emin misiniz?",
                "Silme Onayi",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                IsLoading = true;
                await using var context = await _contextFactory.CreateDbContextAsync();
                var comm = await context.CustomerCommunications.FindAsync(SelectedCommunication.Id);
                if (comm != null)
                {
                    context.CustomerCommunications.Remove(comm);
                    await context.SaveChangesAsync();
                    SuccessMessage = "Iletisim kaydi basariyla silindi.";
                }
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Silme sirasinda hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }
        #endregion

        #region Navigation / Filtering
        /// <summary>
        /// Reloads the current page without changing any filter or page number.
        /// </summary>
        [RelayCommand]
        private async Task RefreshAsync()
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// Each paging command changes CurrentPage only when a move is possible, and reloads only
        /// after it changes. For example, with 250 filtered rows and 100 per page, TotalPages is 3,
        /// so NextPage stops at page 3.
        /// </summary>
        [RelayCommand]
        private async Task FirstPageAsync()
        {
            if (CurrentPage != 1) { CurrentPage = 1; await LoadDataAsync(); }
        }

        [RelayCommand]
        private async Task PreviousPageAsync()
        {
            if (CurrentPage > 1) { CurrentPage--; await LoadDataAsync(); }
        }

        [RelayCommand]
        private async Task NextPageAsync()
        {
            if (CurrentPage < TotalPages) { CurrentPage++; await LoadDataAsync(); }
        }

        /// <summary>
        /// TotalPages is never below 1, so this sets at least page 1.
        /// </summary>
        [RelayCommand]
        private async Task LastPageAsync()
        {
            if (CurrentPage != TotalPages) { CurrentPage = TotalPages; await LoadDataAsync(); }
        }

        /// <summary>
        /// Both helpers return null when no customer is selected; the navigation commands check
        /// only the Id.
        /// </summary>
        private int? GetSelectedCustomerId() => SelectedCustomer?.Id;

        private string? GetSelectedCustomerName() => SelectedCustomer?.CompanyName;
        #endregion

        #region Cross-Module Navigation
        /// <summary>
        /// SetCustomerFilter must run before NavigateToPage, because NavigateToPage reads
        /// CustomerName from the context to build the breadcrumb text.
        /// </summary>
        [RelayCommand]
        private void NavigateToContacts()
        {
            var customerId = GetSelectedCustomerId();
            var customerName = GetSelectedCustomerName();
            if (customerId == null) { SetError("Lutfen bir musteri secin!"); return; }
            _navigationContext.SetCustomerFilter(customerId.Value, customerName);
            NavigateToPage<CustomerContactsViewModel>();
        }

        [RelayCommand]
        private void NavigateToAddresses()
        {
            var customerId = GetSelectedCustomerId();
            var customerName = GetSelectedCustomerName();
            if (customerId == null) { SetError("Lutfen bir musteri secin!"); return; }
            _navigationContext.SetCustomerFilter(customerId.Value, customerName);
            NavigateToPage<CustomerAddressesViewModel>();
        }

        [RelayCommand]
        private void NavigateToEInvoice()
        {
            var customerId = GetSelectedCustomerId();
            var customerName = GetSelectedCustomerName();
            if (customerId == null) { SetError("Lutfen bir musteri secin!"); return; }
            _navigationContext.SetCustomerFilter(customerId.Value, customerName);
            NavigateToPage<CustomerEInvoiceViewModel>();
        }

        [RelayCommand]
        private void NavigateToCredit()
        {
            var customerId = GetSelectedCustomerId();
            var customerName = GetSelectedCustomerName();
            if (customerId == null) { SetError("Lutfen bir musteri secin!"); return; }
            _navigationContext.SetCustomerFilter(customerId.Value, customerName);
            NavigateToPage<CustomerCreditViewModel>();
        }

        /// <summary>
        /// Records this page's type and title in the shared context so the target page can return
        /// here. If MainViewModel can't be resolved from the service provider, the null-conditional
        /// call does nothing. A missing customer name gives an empty last breadcrumb segment.
        /// </summary>
        private void NavigateToPage<T>() where T : BaseViewModel
        {
            _navigationContext.SourcePageType = GetType();
            _navigationContext.SourcePageTitle = PageTitle;
            var customerName = _navigationContext.CustomerName ?? "";
            var mainVm = _serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel;
            mainVm?.NavigateTo(typeof(T), $"Ana Sayfa / Musteriler / {customerName}", true);
        }
        #endregion

        #region Display Helpers
        /// <summary>
        /// Maps each listed enum value to its display label; any value not listed falls back to its
        /// enum name.
        /// </summary>
        public static string GetNoteTypeText(CustomerNoteType type) => type switch
        {
            CustomerNoteType.General => "Genel",
            CustomerNoteType.Meeting => "Toplanti",
            CustomerNoteType.PhoneCall => "Telefon",
            CustomerNoteType.Complaint => "Sikayet",
            CustomerNoteType.Feedback => "Geri Bildirim",
            CustomerNoteType.Reminder => "Hatirlatma",
            CustomerNoteType.Warning => "Uyari",
            _ => type.ToString()
        };

        public static string GetPriorityText(CustomerNotePriority priority) => priority switch
        {
            CustomerNotePriority.Low => "Dusuk",
            CustomerNotePriority.Normal => "Normal",
            CustomerNotePriority.High => "Yuksek",
            CustomerNotePriority.Urgent => "Acil",
            _ => priority.ToString()
        };

        public static string GetCommunicationTypeText(CommunicationType type) => type switch
        {
            CommunicationType.Phone => "Telefon",
            CommunicationType.Email => "E-posta",
            CommunicationType.Meeting => "Toplanti",
            CommunicationType.VideoCall => "Video Gorusme",
            CommunicationType.Visit => "Ziyaret",
            CommunicationType.Letter => "Mektup",
            CommunicationType.Fax => "Faks",
            CommunicationType.Other => "Diger",
            _ => type.ToString()
        };
        #endregion
    }
}
