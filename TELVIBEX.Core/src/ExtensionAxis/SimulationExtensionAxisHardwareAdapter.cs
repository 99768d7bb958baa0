/*
 * Adds nothing to ExtensionAxisHardwareAdapterBase, so every command runs the base class's own
 * behaviour.
 */
namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// 默认全虚拟驱动
    /// </summary>
    public class SimulationExtensionAxisHardwareAdapter : ExtensionAxisHardwareAdapterBase
    {
        public SimulationExtensionAxisHardwareAdapter() : base() { }
    }
}
