/*
 * Firmware choice for a guest, BIOS or EFI, used by VirtualMachineInfo.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    public enum GuestOsFirmwareType
    {
        Bios, Efi
    }
}
