/*
 * Declares IP lockout operations. They record an incident against an address and check whether it
 * is locked and until when. They also list locked-out entries, delete them by record number and
 * clean them up.
 */
using taldalio.utils;

namespace taldalio.services
{
    public interface IAutoLockout
    {
        Task CleanUpAsync();

        bool HandleAutoLockout(string ipAddress, string category = LockReason.Attempts, string comment = "Attempts to hack a password", bool report = true);

        bool IsLocked(string ipAddress, out DateTime lockExpires);

        Task<List<LockedOutIpAddress>> GetLockedOutIpAddressesAsync(string? filter = null);

        Task DeleteLockedOutIpAddressAsync(int recNo);

        Task DeleteLockedOutIpAddressesAsync(List<int> recNos);
    }
}
