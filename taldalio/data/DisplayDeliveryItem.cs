/*
 * A plain data holder for one queued delivery as shown in a listing: record number, timestamps,
 * addresses, subject and attempt count.
 */
namespace taldalio.data
{
    public class DisplayDeliveryItem
    {
        public int RecNo { get; set; }
        public DateTime Created { get; set; }
        public DateTime NextAttemptTime { get; set; }
        public string FromAddress { get; set; } = default!;
        public string ToAddress { get; set; } = default!;
        public string Subject { get; set; } = default!;
        public int Attempts { get; set; }
    }
}
