/*
 * Both messages share the RefitBody payload and differ only in the MsgType they report.
 */
namespace SailwindCoop.Net
{
    public sealed class RefitRequestMsg : RefitBody
    {
        public override MsgType Type { get { return MsgType.RefitRequest; } }
    }

    public sealed class RefitStateMsg : RefitBody
    {
        public override MsgType Type { get { return MsgType.RefitState; } }
    }
}
