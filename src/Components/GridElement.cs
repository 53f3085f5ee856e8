/*
 * Marks a grid cell as either empty or holding an object.
 */
using System;

namespace Sand.Components
{
    public enum GridElement { Empty, Object };
}
