// SKELETON: placeholder so the build compiles; replaced by the real class in its issue.
namespace taldalio.services;
public class Bindings : IBindings
{
    public Task AddBindingAsync(Binding binding) => throw new NotImplementedException();
    public Task DeleteBindingAsync(int recNo) => throw new NotImplementedException();
    public List<Binding> GetBindingsByProtocol(ServerProtocols protocol) => throw new NotImplementedException();
    public List<Binding> LoadBindings(string serviceType) => throw new NotImplementedException();
    public Task UpdateBindingAsync(Binding binding) => throw new NotImplementedException();
}
