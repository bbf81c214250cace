/*
 * Holds per-message IMAP state: sequence index, UID, the Answered, Deleted, Draft, Flagged and
 * Seen flags as booleans, Recent, size, headers, received time and record number.
 */
namespace taldalio.data;

public interface IImapItem {
	int Index { get; set; }
	int Uid { get; set; }
	bool Answered { get; set; }
	bool Deleted { get; set; }
	bool Draft { get; set; }
	bool Flagged { get; set; }
	string Headers { get; set; }
	DateTime Received { get; set; }
	bool Recent { get; set; }
	int RecNo { get; set; }
	bool Seen { get; set; }
	int Size { get; set; }
	string Uidl { get; set; }
}
