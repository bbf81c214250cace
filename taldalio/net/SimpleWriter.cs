using System.Text;

namespace taldalio.net;

/// <summary>
/// Line writer over a connection's stream.
/// </summary>
public class SimpleWriter : StreamWriter
{
    public SimpleWriter(Stream stream) : base(stream, new UTF8Encoding(false))
    {
    }
}
