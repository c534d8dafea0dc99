/*
 * Declares a contract for anything that exposes the currently loaded pack container.
 */
namespace PriroTia.Client.Slim
{
    public interface IPackProvider
    {
        PackContainer LoadedPack { get; }
    }
}
