/*
 * Supplier address row with a derived purpose label and a missing-city flag.
 */
namespace CYRIVIA.Desktop.ViewModels.Supplier
{
    public class SupplierAddressItem
    {
        public string SupplierCode { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        /// <summary>
        /// Set this before reading PurposeText or IlTanimsiz, because both read from it.
        /// </summary>
        public CYRIVIA.Domain.Entities.MDM.Address Address { get; set; } = null!;
        public string PurposeText => SupplierAddressesViewModel.GetAddressPurposeText(Address);
        /// <summary>
        /// A CityId of 0 counts as unset, the same as null.
        /// </summary>
        public bool IlTanimsiz => Address.CityId == null || Address.CityId == 0;
    }
}
