using System;
using System.Windows;
using System.Windows.Controls;

namespace Sand.Components
{
    /// <summary>
    /// Holds only an index; its meaning is set by whoever creates it.
    /// </summary>
    public class Particle
    {
        /// <summary>
        /// Gets or sets the index.
        /// </summary>
        /// <value>The index.</value>
        public int Index { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Particle"/> class.
        /// </summary>
        /// <param name="index">The index.</param>
        public Particle(int index)
        {
            Index = index;
        }
    }
}
