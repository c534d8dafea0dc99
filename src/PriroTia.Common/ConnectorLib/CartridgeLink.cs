/*
 * Turns each cartridge operation into one JSON request, hands it to the subclass's Exchange and
 * reads the JSON reply. Request builds the message, holds a lock around the exchange so concurrent
 * callers never interleave request and reply, and reports success from the reply's "ok" flag. The
 * public methods only choose the op name, arguments and outgoing bytes, then pick their result out
 * of the reply. List, GetFile and ReadBytes set their out value to null on failure.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriroTia.Common;

namespace ConnectorLib
{
    /// <summary>
    /// Requests to a flash cartridge: one JSON message {"op","args","data"} each way, with binary data
    /// in base64 and the reply {"ok","error",...}. Subclasses carry the messages.
    /// </summary>
    public abstract class CartridgeLink
    {
        private readonly object _lock = new object();

        public abstract bool Open(out string message);

        public abstract void Close();

        public abstract string Exchange(string request);

        private bool Request(string op, byte[] data, out JObject reply, params object[] args)
        {
            // Arguments keep the order given, so ReadBytes(16, 4) sends "args":[16,4]; "data" is
            // added only when bytes go out.
            JObject request = new JObject { ["op"] = op, ["args"] = new JArray(args) };
            if (data != null) request["data"] = Convert.ToBase64String(data);

            try
            {
                // One lock covers the whole request and reply pair, so a reply always belongs to
                // the request just sent; a failing exchange or unparsable reply is logged and
                // gives false with a null reply.
                lock (_lock) reply = JObject.Parse(Exchange(request.ToString(Formatting.None)));
            }
            catch (Exception e)
            {
                Log.Error(e);
                reply = null;
                return false;
            }

            // A refusal is logged with the cartridge's own "error" text before false is returned.
            if (!(bool)reply["ok"]) Log.Error($"The cartridge refused {op}: {reply["error"]}");
            return (bool)reply["ok"];
        }

        public bool Info(out object info)
        {
            bool success = Request("Info", null, out JObject reply);
            info = reply?["info"];
            return success;
        }

        public bool List(string path, out (IROMFileSystem.FileType, string)[] items)
        {
            bool success = Request("List", null, out JObject reply, path);
            // Each item is a two-element array [type, name] whose type is parsed ignoring case, so
            // ["directory","saves"] becomes (Directory, "saves").
            items = success ? reply["items"].Select(i => (Enum.Parse<IROMFileSystem.FileType>((string)i[0], true), (string)i[1])).ToArray() : null;
            return success;
        }

        public bool Remove(string path) => Request("Remove", null, out _, path);

        public bool BootROM(string path) => Request("Boot", null, out _, path);

        public bool GetFile(string path, out byte[] data)
        {
            bool success = Request("GetFile", null, out JObject reply, path);
            data = success ? Convert.FromBase64String((string)reply["data"]) : null;
            return success;
        }

        public bool PutFile(string path, byte[] data) => Request("PutFile", data, out _, path);

        public bool ReadBytes(ulong address, int count, out byte[] value)
        {
            bool success = Request("Read", null, out JObject reply, address, count);
            value = success ? Convert.FromBase64String((string)reply["data"]) : null;
            return success;
        }

        public bool WriteBytes(ulong address, byte[] value) => Request("Write", value, out _, address);
    }
}
