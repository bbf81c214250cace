/*
 * Editable settings for an OpenAI-based spam check, with a chosen SpamAction and UpdateAsync.
 */
namespace taldalio.data;

public interface IOpenAISettings {
	string ApiKey { get; set; }
	bool Enable { get; set; }
	string EndPoint { get; set; }
	int MaxSize { get; set; }
	string Model { get; set; }
	SpamAction SpamAction { get; set; }
	
	Task UpdateAsync();
}
