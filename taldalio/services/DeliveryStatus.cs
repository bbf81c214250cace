/*
 * Names the outcome of a delivery attempt, from none through permanent error.
 */
using taldalio.data;

namespace taldalio.services
{
    public enum DeliveryStatus
    {
        None,
        Success,
        TempError,
        PermError
    }
}
