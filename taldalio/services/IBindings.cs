/*
 * Declares binding storage: add, update and delete by record number, and look up bindings by
 * protocol or service-type string.
 */
namespace taldalio.services
{
    public interface IBindings
    {
        Task AddBindingAsync(Binding binding);
        Task DeleteBindingAsync(int recNo);
        List<Binding> GetBindingsByProtocol(ServerProtocols protocol);
        List<Binding> LoadBindings(string serviceType);
        Task UpdateBindingAsync(Binding binding);
    }
}
