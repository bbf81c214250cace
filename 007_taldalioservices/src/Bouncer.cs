// SKELETON: placeholder so the build compiles; replaced by the real class in its issue.
using taldalio.data;
namespace taldalio.services;
public class Bouncer : IBouncer
{
    public Task BounceMessageAsync(IDeliveryItem item, DeliveryStatus deliveryStatus) => throw new NotImplementedException();
}
