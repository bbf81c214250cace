using taldalio.data;

namespace taldalio.models
{
    /// <summary>
    /// SpamAssassin settings as the SpamAssassin page edits them.
    /// </summary>
    public class SpamAssassinDto
    {
        public bool Enable { get; set; }
        public SpamAction SpamAction { get; set; }
        public string Server { get; set; } = string.Empty;
        public int Port { get; set; }
        public int MaxSize { get; set; }
    }
}
