using System;

namespace taldalio.data
{
    /// <summary>
    /// A mail object
    /// </summary>
    public class ImapItem : IImapItem
    {
        /// <summary>
        /// IMAP UIDs are nonzero, so 0 marks an item with no UID yet.
        /// </summary>
        public int Uid { get; set; } = 0;
        public int RecNo { get; set; }  // Record id in the database that contains the metadata
        public string Uidl { get; set; } = default!;
        public DateTime Received { get; set; }
        public string Headers { get; set; } = default!;
        public int Size { get; set; }
        /// <summary>
        /// -1 marks an item with no position in the current listing; valid positions are 0 or
        /// higher.
        /// </summary>
        public int Index { get; set; } = -1;
        public bool Answered { get; set; }
        public bool Flagged { get; set; }
        public bool Deleted { get; set; }
        public bool Draft { get; set; }
        public bool Recent { get; set; }
        public bool Seen { get; set; }
    }
}
