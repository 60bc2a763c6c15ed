/*
 * Edits the shipping details of a delivery note and returns them through Result when the dialog
 * closes with true. The constructor prefills the text boxes from the note and configures the
 * primary button by status: Confirmed and Shipped each get their own label and icon, and any other
 * status hides the button. Save and Primary both build the same DTO from trimmed text. Primary
 * also sets MarkShipped or MarkDelivered according to the status captured at construction. Cancel
 * closes with false and leaves Result unassigned.
 */
using System.Windows;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    public partial class ShippingInfoDialog : Window
    {
        /// <summary>
        /// The status is captured once, so Primary_Click sets the flag that matches the label
        /// chosen in the constructor.
        /// </summary>
        private readonly DeliveryNoteStatus _status;

        /// <summary>
        /// This is assigned only by Save_Click and Primary_Click, just before DialogResult becomes
        /// true.
        /// </summary>
        public DeliveryNoteShippingDto Result { get; private set; }

        public ShippingInfoDialog(DeliveryNoteDto note)
        {
            InitializeComponent();
            _status = note.Status;

            SubtitleText.Text = $"{note.DeliveryNoteNumber} — {note.CustomerName}";

            CarrierBox.Text = note.Carrier;
            TrackingBox.Text = note.TrackingNumber;
            PlateBox.Text = note.VehiclePlate;
            TrailerPlateBox.Text = note.TrailerPlate;
            ShippingMethodBox.Text = note.ShippingMethod;
            DriverNameBox.Text = note.DriverName;
            DriverPhoneBox.Text = note.DriverPhone;
            ReceiverBox.Text = note.ReceiverName;

            if (_status == DeliveryNoteStatus.Confirmed)
            {
                PrimaryText.Text = "Sevke Çıkar";
                PrimaryIcon.Kind = (MahApps.Metro.IconPacks.PackIconMaterialKind)6939;
            }
            else if (_status == DeliveryNoteStatus.Shipped)
            {
                PrimaryText.Text = "Teslim Edildi";
                PrimaryIcon.Kind = (MahApps.Metro.IconPacks.PackIconMaterialKind)5056;
            }
            else
            {
                PrimaryButton.Visibility = Visibility.Collapsed;
            }
        }

        private DeliveryNoteShippingDto BuildDto() => new DeliveryNoteShippingDto
        {
            Carrier = Trim(CarrierBox.Text),
            TrackingNumber = Trim(TrackingBox.Text),
            VehiclePlate = Trim(PlateBox.Text),
            TrailerPlate = Trim(TrailerPlateBox.Text),
            ShippingMethod = Trim(ShippingMethodBox.Text),
            DriverName = Trim(DriverNameBox.Text),
            DriverPhone = Trim(DriverPhoneBox.Text),
            ReceiverName = Trim(ReceiverBox.Text)
        };

        /// <summary>
        /// Blank entries become null rather than empty strings. For example, "  34 AB 12 " becomes
        /// "34 AB 12", and "   " becomes null.
        /// </summary>
        private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Result = BuildDto();
            // Setting DialogResult closes a window shown with ShowDialog and returns this value to
            // the caller.
            DialogResult = true;
        }

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            var dto = BuildDto();
            // At most one flag is set, and neither is set for any other status.
            if (_status == DeliveryNoteStatus.Confirmed) dto.MarkShipped = true;
            else if (_status == DeliveryNoteStatus.Shipped) dto.MarkDelivered = true;
            Result = dto;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
