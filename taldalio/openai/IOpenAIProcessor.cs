namespace taldalio.openai
{
    public interface IOpenAIProcessor
    {
        /// <summary>
        /// Asks the OpenAI endpoint whether the message is spam.
        /// </summary>
        Task<bool> IsSpam(string msgData);
    }
}
