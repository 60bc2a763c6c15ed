/*
 * Fills CustomerNotesViewModel's lists: the customer selector once, then one page of notes and one
 * page of communications filtered by customer and search text, the item count for the active tab,
 * and counters over the whole tables. The customer comes from the navigation id when set,
 * otherwise from SelectedCustomer. CurrentPage, PageSize and ActiveTab are read here, so they must
 * be set before a call.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Customer
{
    public partial class CustomerNotesViewModel
    {
        /// <summary>
        /// Loads the customer selector, then the notes and communications of the selected (or
        /// handed over) customer matching the search text, one page at a time, and the counts.
        /// </summary>
        [RelayCommand]
        public async Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();
                await using var context = await _contextFactory.CreateDbContextAsync();
                // The selector is filled only while it is empty, so later calls reuse it and
                // customers added in the meantime do not appear in it.
                if (Customers.Count == 0)
                {
                    Customers = new ObservableCollection<BusinessPartner>(await context.BusinessPartners.AsNoTracking()
                        .Where(b => b.IsActive && !b.IsDeleted && (b.PartnerType == BusinessPartnerType.Customer || b.PartnerType == BusinessPartnerType.Both))
                        .OrderBy(b => b.CompanyName).ToListAsync());
                    UpdateFilteredCustomers();
                }

                // The handed-over navigation id takes priority over the selector's choice.
                var customerId = _navigationCustomerId ?? SelectedCustomer?.Id;
                // Null means no text filter. The text is lowered so Contains ignores case on both
                // sides.
                var text = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim().ToLower();

                var notes = context.CustomerNotes.AsNoTracking().Include(n => n.Customer).Where(n => !n.IsDeleted);
                var communications = context.CustomerCommunications.AsNoTracking().Include(c => c.Customer).Where(c => !c.IsDeleted);
                if (customerId.HasValue)
                {
                    notes = notes.Where(n => n.CustomerId == customerId.Value);
                    communications = communications.Where(c => c.CustomerId == customerId.Value);
                    // Contacts are reloaded only when a customer is chosen. With no customer, the
                    // previous contact list stays.
                    Contacts = new ObservableCollection<CYRIVIA.Domain.Entities.Customer.CustomerContact>(await context.CustomerContacts.AsNoTracking()
                        .Where(c => c.CustomerId == customerId.Value && !c.IsDeleted).OrderBy(c => c.FirstName).ToListAsync());
                }
                if (text != null)
                {
                    notes = notes.Where(n => n.Subject.ToLower().Contains(text) || (n.Content != null && n.Content.ToLower().Contains(text)));
                    communications = communications.Where(c => c.Subject.ToLower().Contains(text) || (c.Summary != null && c.Summary.ToLower().Contains(text)));
                }

                // Both lists are loaded, so switching tabs shows data at once; the pager counts the active one.
                var skip = (CurrentPage - 1) * PageSize;
                // Both counts are taken on the filtered queries before paging, so they count every
                // match and not just one page.
                var communicationCount = await communications.CountAsync();
                var noteCount = await notes.CountAsync();
                // Paging skips (CurrentPage - 1) * PageSize rows: page 3 with PageSize 25 skips 50
                // and takes rows 51 to 75.
                Communications = new ObservableCollection<CustomerCommunication>(await communications
                    .OrderByDescending(c => c.CommunicationDate).Skip(skip).Take(PageSize).ToListAsync());
                // Notes not yet reminded come first, because false sorts before true. Within each
                // group the latest reminder date comes first, then the newest creation date.
                Notes = new ObservableCollection<CustomerNote>(await notes
                    .OrderBy(n => n.IsReminded).ThenByDescending(n => n.ReminderDate).ThenByDescending(n => n.CreatedDate)
                    .Skip(skip).Take(PageSize).ToListAsync());
                // Only the active tab's count drives the pager. Any ActiveTab value other than
                // "Communications" uses the note count.
                FilteredCount = ActiveTab == "Communications" ? communicationCount : noteCount;

                // Midnight on day 1 of the current month, in local time.
                var startOfMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                // These counters ignore the customer and search filters and cover all rows that
                // are not deleted.
                TotalNotes = await context.CustomerNotes.CountAsync(n => !n.IsDeleted);
                // A pending reminder has a reminder date and has not been reminded yet.
                PendingReminders = await context.CustomerNotes.CountAsync(n => !n.IsDeleted && !n.IsReminded && n.ReminderDate != null);
                TotalCommunications = await context.CustomerCommunications.CountAsync(c => !c.IsDeleted);
                ThisMonthCount = await context.CustomerCommunications.CountAsync(c => !c.IsDeleted && c.CommunicationDate >= startOfMonth);
                IsDataInitialized = true;
            }
            catch (Exception ex)
            {
                SetError($"Notlar yüklenirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
