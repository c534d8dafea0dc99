using System.IO;

namespace PriroTia.Client.Slim.IO
{
    /// <summary>
    /// Writes each line with one call on the wrapped writer, so the console's synchronized writer
    /// keeps lines from concurrent tasks whole.
    /// </summary>
    public class PassthroughWriter : IWriter
    {
        private readonly TextWriter _writer;

        public PassthroughWriter(TextWriter writer)
        {
            _writer = writer;
        }

        public void WriteLine(string value) => _writer.WriteLine(value);

        public static explicit operator PassthroughWriter(TextWriter writer) => new PassthroughWriter(writer);
    }
}
