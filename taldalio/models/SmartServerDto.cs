namespace taldalio.models
{
    /// <summary>
    /// Smart host settings as the SmartServer page edits them; Domains is a comma separated list.
    /// </summary>
    public class SmartServerDto
    {
        public bool Enable { get; set; }
        public string Domains { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
