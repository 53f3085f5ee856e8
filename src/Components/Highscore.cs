/*
 * Records one high score entry; FormatScore left-pads the score with zeros, so 1234 becomes
 * "00001234" at the default width of 8.
 */
using System;

namespace Sand.Components
{
    public class Highscore
    {
        public string Username { get; set; }
        public int Score { get; set; }
        public DateTime Date { get; set; }
        public int Level { get; set; }

        public Highscore()
        {
            this.Username = "";
            this.Date = DateTime.Now;
            this.Score = 0;
            this.Level = 1;
        }

        public string FormatScore()
        {
            return FormatScore(8);
        }

        public string FormatScore(int width)
        {
            // PadLeft never truncates, so a score longer than width is returned whole.
            return this.Score.ToString().PadLeft(width, '0');
        }
    }
}
