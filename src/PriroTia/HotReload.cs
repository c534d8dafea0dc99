/*
 * Logs a hot-reload message whenever UpdateApplication is called; the type array it receives goes
 * unused.
 */
using System;
using PriroTia.Events;
using PriroTia.Items;
using PriroTia.Menus;

namespace PriroTia;

[Serializable()]
internal class HotReload
{
    public static void UpdateApplication(System.Type[]? _)
    {
        Logger.InfoLog("Hot reload!");
    }
}
