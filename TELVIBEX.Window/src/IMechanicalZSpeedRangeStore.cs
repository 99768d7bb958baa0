/*
 * Loads a speed-range profile by board key and saves profiles back.
 */
namespace TELVIBEX.Window
{
    internal interface IMechanicalZSpeedRangeStore
    {
        MechanicalZSpeedRangeProfile Load(string boardKey);
        void Save(MechanicalZSpeedRangeProfile profile);
    }
}
