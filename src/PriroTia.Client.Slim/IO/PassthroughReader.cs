using System.IO;

namespace PriroTia.Client.Slim.IO
{
    /// <summary>
    /// Reads lines straight from the wrapped reader (the console input).
    /// </summary>
    public class PassthroughReader : IReader
    {
        private readonly TextReader _reader;

        public PassthroughReader(TextReader reader)
        {
            _reader = reader;
        }

        public string? ReadLine() => _reader.ReadLine();

        public static explicit operator PassthroughReader(TextReader reader) => new PassthroughReader(reader);
    }
}
