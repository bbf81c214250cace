// SKELETON: placeholder so the build compiles; replaced by the real class in its issue.
namespace taldalio.services;
public class AutoLockout : IAutoLockout
{
    public Task CleanUpAsync() => throw new NotImplementedException();
    public bool HandleAutoLockout(string ipAddress, string category = "18", string comment = "Attempts to hack a password", bool report = true) => throw new NotImplementedException();
    public bool IsLocked(string ipAddress, out DateTime lockExpires) => throw new NotImplementedException();
    public Task<List<LockedOutIpAddress>> GetLockedOutIpAddressesAsync(string? filer = null) => throw new NotImplementedException();
    public Task DeleteLockedOutIpAddressAsync(int recNo) => throw new NotImplementedException();
    public Task DeleteLockedOutIpAddressesAsync(List<int> recNos) => throw new NotImplementedException();
}
