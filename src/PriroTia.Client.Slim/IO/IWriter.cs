/*
 * Declares a one-method contract for writing a single line of text, which PassthroughWriter
 * implements.
 */
namespace PriroTia.Client.Slim.IO
{
    public interface IWriter
    {
        void WriteLine(string value);
    }
}
