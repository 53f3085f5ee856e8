#region Using Directives


#endregion

namespace Sand.Components
{
    /// <summary>
    /// Event notification delegate
    /// </summary>
    /// <param name="sender">Source of the event</param>
    /// <param name="e">A GameVisualEventArgs that contains the event data</param>
    public delegate void GameVisualEventHandler(object sender, GameVisualEventArgs e);
}
