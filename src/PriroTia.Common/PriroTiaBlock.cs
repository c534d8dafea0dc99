using System;
using Newtonsoft.Json.Linq;

namespace PriroTia.Common
{
    public enum BlockType
    {
        EffectRequest,
        EffectResponse,
        EffectReport,
        DataRequest,
        DataResponse,
        PackCommand,
        GenericEvent,
        ConnectorStatus,
        Rpc
    }

    /// <summary>
    /// A block an effect pack can be asked to process.
    /// </summary>
    public interface IEffectPackProcessable
    {
        Guid ID { get; }
    }

    /// <summary>
    /// A message between the host and an effect pack; in JSON it carries its <see cref="Type"/> as "type".
    /// </summary>
    public abstract class PriroTiaBlock
    {
        /// <summary>
        /// Makes the ID of every new block (a random GUID unless the program sets another source).
        /// </summary>
        public static Func<Guid> IDSource { get; set; } = Guid.NewGuid;

        public Guid ID { get; set; } = IDSource();

        public abstract BlockType Type { get; }

        /// <summary>
        /// Reads a block of the given type; a missing "id" gets a new one.
        /// </summary>
        public static PriroTiaBlock Deserialize(JToken token, BlockType type)
        {
            Type blockType = type switch
            {
                BlockType.EffectRequest => typeof(EffectRequest),
                BlockType.EffectResponse => typeof(EffectResponse),
                BlockType.EffectReport => typeof(EffectReport),
                BlockType.DataRequest => typeof(DataRequest),
                BlockType.DataResponse => typeof(DataResponse),
                BlockType.PackCommand => typeof(PackCommand),
                BlockType.GenericEvent => typeof(GenericEventBlock),
                BlockType.ConnectorStatus => typeof(ConnectorStatusBlock),
                BlockType.Rpc => typeof(RpcBlock),
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown block type.")
            };
            return (PriroTiaBlock)token.ToObject(blockType);
        }
    }

    public class EffectRequest : PriroTiaBlock, IEffectPackProcessable
    {
        public override BlockType Type => BlockType.EffectRequest;

        /// <summary>The ID of the requested effect.</summary>
        public string Code { get; set; }
        public UserRecord Viewer { get; set; }
        public uint Quantity { get; set; } = 1;
        public SITimeSpan? Duration { get; set; }
        public JToken Parameters { get; set; }
        public bool IgnoreStateChecks { get; set; }
        public bool Admin { get; set; }
        public bool Anonymous { get; set; }
        public bool Free { get; set; }
        /// <summary>Overrides the pack's retry attempt limit for this request when set.</summary>
        public uint? RetryMaxAttempts { get; set; }

        public EffectRequest() { }

        public EffectRequest(string effectID) => Code = effectID;
    }

    public class EffectResponse : PriroTiaBlock
    {
        public override BlockType Type => BlockType.EffectResponse;

        public EffectStatus Status { get; set; }
        public string Message { get; set; }
        /// <summary>Milliseconds left of a timed effect.</summary>
        public long? TimeRemaining { get; set; }

        public EffectResponse() { }

        public EffectResponse(Guid requestID, EffectStatus status, string message = null, SITimeSpan? timeRemaining = null)
        {
            ID = requestID;
            Status = status;
            Message = message;
            TimeRemaining = timeRemaining is { } t ? (long)(t.TotalSeconds * 1000) : null;
        }
    }

    /// <summary>
    /// Tells the host that effects became available or unavailable.
    /// </summary>
    public class EffectReport : PriroTiaBlock
    {
        public override BlockType Type => BlockType.EffectReport;

        public string[] IDs { get; set; }
        public bool Available { get; set; }
    }

    public class DataRequest : PriroTiaBlock, IEffectPackProcessable
    {
        public override BlockType Type => BlockType.DataRequest;

        public string Key { get; set; }
    }

    public class DataResponse : PriroTiaBlock
    {
        public override BlockType Type => BlockType.DataResponse;

        public string Key { get; set; }
        public JToken Value { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class PackCommand : PriroTiaBlock, IEffectPackProcessable
    {
        public override BlockType Type => BlockType.PackCommand;

        public string Command { get; set; }
        public JToken Args { get; set; }
    }

    public class GenericEventBlock : PriroTiaBlock, IEffectPackProcessable
    {
        public override BlockType Type => BlockType.GenericEvent;

        public string EventType { get; set; }
        public JToken Data { get; set; }
    }

    public class ConnectorStatusBlock : PriroTiaBlock
    {
        public override BlockType Type => BlockType.ConnectorStatus;

        public string Status { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Asks the host to run a remote function.
    /// </summary>
    public class RpcBlock : PriroTiaBlock
    {
        public override BlockType Type => BlockType.Rpc;

        public string Method { get; set; }
        public object[] Args { get; set; }
    }
}
