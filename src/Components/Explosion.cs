/*
 * Plays a one-shot animated visual; once its frame sequence reaches the stopped state, the update
 * deletes it through RemoveElement and then raises Finished.
 */
using System.Windows.Controls;

namespace Sand.Components
{
    public class Explosion : GameVisual
    {
        public object Owner { get; set; }

        public Explosion(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
        }

        /// <summary>
        /// Left empty so explosions never receive a bitmap cache.
        /// </summary>
        protected override void SetCache()
        {
        }

        public override void Update()
        {
            base.Update();
            if (PlayState == PlayState.Stopped)
            {
                Delete();
                if (Finished != null)
                {
                    Finished(this, new GameVisualEventArgs());
                }
            }
        }
        public event GameVisualEventHandler Finished;
    }
}
