/*
 * Tracks music as stopped, fading in, playing or fading out.
 */
namespace Sand.Components
{
    public enum MusicState { Stopped, FadingIn, Playing, FadingOut };
}
