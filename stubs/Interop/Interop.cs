// Stand-in for the host program's interop types, which can't be had here: the interfaces that
// LnrInput implements and hands back to the host, with only the members that the project uses.
namespace Lnl.Video.Api.Interop
{
    /// <summary>
    /// ILvInputClient. The input manager as the host program creates it.
    /// </summary>
    public interface ILvInputClient
    {
    }

    /// <summary>
    /// ILvInputEvents. The events that the input manager raises to the host program.
    /// </summary>
    public interface ILvInputEvents
    {
    }

    /// <summary>
    /// ILvEnumerator. Walks a list handed to the host program.
    /// </summary>
    public interface ILvEnumerator
    {
        object Current { get; }

        bool MoveNext();

        void Reset();
    }
}

namespace Lnl.Video.Api.Interop.Ex
{
    /// <summary>
    /// IInputDevice. An input device as the host program sees it.
    /// </summary>
    public interface IInputDevice
    {
    }
}
