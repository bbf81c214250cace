namespace taldalio.data
{
    /// <summary>
    /// One client command, split into the rest of its line and any literal that followed it.
    /// </summary>
    public class ImapCmd
    {
        /// <summary>
        /// Contains the remainder of the command line for the command.
        /// </summary>
        public string? CommandData { get; set; }

        /// <summary>
        /// If the command has a literal section, this contains its content.
        /// </summary>
        public string? Literal { get; set; }
    }
}
