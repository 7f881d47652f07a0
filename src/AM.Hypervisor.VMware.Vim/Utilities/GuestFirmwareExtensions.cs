using AutomationMachine.Hypervisor.Entities;
using global::VMware.Vim;

namespace AM.Hypervisor.VMware.Vim.Utilities
{
    public static class GuestFirmwareExtensions
    {
        /// <summary>
        /// Converts a GuestOsFirmwareType to VMware.Vim.GuestOsDescriptorFirmwareType enum
        /// </summary>
        /// <param name="guestOsFirmwareType">Type of the guest os firmware.</param>
        public static GuestOsDescriptorFirmwareType ToGuestOsDescriptorFirmwareType(this GuestOsFirmwareType guestOsFirmwareType)
        {
            // A plain numeric cast, so both enums must declare matching values; a value with no
            // matching member passes through unchecked.
            return (GuestOsDescriptorFirmwareType) guestOsFirmwareType;
        }
    }
}
