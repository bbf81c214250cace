using System.Text;

namespace taldalio.net;

/// <summary>
/// Line reader over a connection's stream.
/// </summary>
public class SimpleReader : StreamReader
{
    public SimpleReader(Stream stream) : base(stream, Encoding.UTF8, false)
    {
    }
}
