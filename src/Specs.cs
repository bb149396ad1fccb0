using System.Collections.Generic;

namespace JalvaLin
{
    /// <summary>What Detect read off this PC. An empty text means it could not be read.</summary>
    public sealed class Specs
    {
        public string Windows, Cpu, Drive, Ollama, LmStudio, Python;
        public int Threads;
        /// <summary>0 or less means it was not read.</summary>
        public int RamGB;
        /// <summary>-1 means it was not read, so 0 GB free stays a number.</summary>
        public long DiskFreeGB = -1;
        /// <summary>Every display adapter found.</summary>
        public List<Gpu> Gpus = new List<Gpu>();
        /// <summary>The dedicated card with the most memory, or null when there is none.</summary>
        public Gpu Best;
    }
}
