using System;

namespace SailPlayPlugin.App.Models
{
    /// <summary>
    /// The order that a storno order reverses.
    /// </summary>
    public class StornedOrder
    {
        public Guid Id { get; set; }

        public int Number { get; set; }
    }
}
