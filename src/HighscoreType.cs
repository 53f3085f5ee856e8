/*
 * Distinguishes best-of-total, per-level best and per-user best high scores.
 */
namespace Sand
{
    public enum HighscoreType { BestOfTotal, LevelBest, UserBest };
}
