// SKELETON: placeholder so the build compiles; replaced by the real class in its issue.
namespace taldalio.openai;
public class OpenAIProcessor : IOpenAIProcessor
{
    public Task<bool> IsSpam(string msgData) => throw new NotImplementedException();
}
