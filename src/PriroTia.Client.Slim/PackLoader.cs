using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using PriroTia.Common;
using PriroTia.Games;

namespace PriroTia.Client.Slim
{
    /// <summary>
    /// Finds a pack assembly on disk and builds its pack.
    /// </summary>
    public static class PackLoader
    {
        /// <summary>
        /// The pack file is "&lt;safename&gt;.dll" in the folder given by <paramref name="url"/>, or beside the
        /// client when it is null.
        /// </summary>
        public static bool TryGetPackURL(string? url, string safename, out string packURL, out string error)
        {
            packURL = Path.Combine(url ?? AppContext.BaseDirectory, safename + ".dll");
            bool found = File.Exists(packURL);
            error = found ? string.Empty : $"Pack '{safename}' could not be found at {packURL}.";
            return found;
        }

        /// <summary>
        /// Loads the assembly at <paramref name="url"/> and builds its EffectPack type named
        /// <paramref name="safename"/> for the given player.
        /// </summary>
        public static bool TryLoadPack(string url, string safename, UserRecord player, out PackContainer pack, out string error)
        {
            pack = null;
            try
            {
                Assembly assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(url));
                Type? type = assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(EffectPack).IsAssignableFrom(t) && string.Equals(t.Name, safename, StringComparison.OrdinalIgnoreCase));
                if (type == null)
                {
                    error = $"Pack '{safename}' was not found in {url}.";
                    return false;
                }

                pack = new PackContainer(type, player);
                error = string.Empty;
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, false);
                error = $"Pack '{safename}' could not be loaded: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}";
                return false;
            }
        }
    }
}
