/*
 * Holds one stored message's metadata for fetching: record and sequence numbers, UID, UIDL, file
 * name, arrival time, size, the flag set and raw headers. FileName, Uidl and Headers stay null
 * unless set.
 */
namespace taldalio.data
{
    public class FetchItem
    {
        public int RecNo { get; set; }
        public int Number { get; set; }
        public int Uid { get; set; }
        public string? FileName { get; set; }
        public string? Uidl { get; set; }
        public DateTime Received { get; set; }
        public int Size { get; set; }
        public bool Answered { get; set; }
        public bool Flagged { get; set; }
        public bool Deleted { get; set; }
        public bool Draft { get; set; }
        public bool Recent { get; set; }
        public bool Seen { get; set; }
        public string? Headers { get; set; }
    }
}
