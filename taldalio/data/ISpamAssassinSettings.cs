/*
 * Editable SpamAssassin server, port, size limit and spam action settings, with UpdateAsync.
 */
namespace taldalio.data;

public interface ISpamAssassinSettings {
	bool Enable { get; set; }
	int MaxSize { get; set; }
	int Port { get; set; } 
	string Server { get; set; }
	SpamAction SpamAction { get; set; }

	Task UpdateAsync();
}
