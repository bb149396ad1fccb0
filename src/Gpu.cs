namespace JalvaLin
{
    /// <summary>One display adapter, as Windows lists it.</summary>
    public sealed class Gpu
    {
        public string Name;
        /// <summary>GB of the card's own graphics memory.</summary>
        public double MemoryGB;
    }
}
