namespace PriroTia.Client.Slim.IO
{
    public interface IReader
    {
        /// <summary>
        /// Returns null at the end of the input.
        /// </summary>
        string? ReadLine();
    }
}
