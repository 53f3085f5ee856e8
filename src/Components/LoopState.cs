/*
 * Says whether something plays a single time or repeats.
 */
namespace Sand.Components
{
    public enum LoopState { PlayOnce, Loop };
}
