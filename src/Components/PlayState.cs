/*
 * Tracks whether playback is stopped, running forward or running backward.
 */
namespace Sand.Components
{
    public enum PlayState { Stopped, Forward, Backward };
}
