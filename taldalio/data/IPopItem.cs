/*
 * Describes one POP3 message entry: its UIDL, its size and a deletion mark.
 */
namespace taldalio.data;

public interface IPopItem {
	bool Deleted { get; set; }
	int Size { get; set; }
	string UIDL { get; set; }
}
