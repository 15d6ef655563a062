/*
 * Carries the process id of a hook that was added or removed.
 */
namespace HookLib
{
    public class HookEventArgs
    {
        public uint ProcessId { get; private set; }
        public HookEventArgs(uint processId) { ProcessId = processId; }
    }

}
