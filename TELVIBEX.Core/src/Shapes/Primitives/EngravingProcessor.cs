/*
 * Reports progress 0, 10, …, 100 (eleven reports), waiting 100 ms before each, and skips reporting
 * when progress is null.
 */
using System;
using System.Threading.Tasks;

namespace TELVIBEX.Core.Shapes.Primitives
{
    public class EngravingProcessor
    {
        public async Task ProcessAsync(EngravingConfig config, IProgress<int> progress)
        {
            for (int i = 0; i <= 100; i += 10)
            {
                await Task.Delay(100);
                progress?.Report(i);
            }
        }
    }
}
