namespace TELVIBEX.Core.Shapes
{
    public partial class EngravingConfig
    {
        /// <summary>
        /// Brings a program stage's values into the per-slot fill form. A stage that fills but
        /// names no slot (written before the slot flags existed) takes the slots this configuration
        /// fills with: the first slot when it is switched on or stands in implicitly, the second
        /// and third when they are switched on. Stages that already name a slot, or do not fill,
        /// are left as they are.
        /// </summary>
        internal void _EnsureFillSlotParadigm(ref ObjectEngravingValues values)
        {
            if (!values.Fill || values.Slot1Fill || values.Slot2Fill || values.Slot3Fill) return;
            values.Slot1Fill = _IsFillEnabled || UsesImplicitPrimaryFillSlot;
            values.Slot2Fill = _Slot2Enabled;
            values.Slot3Fill = _Slot3Enabled;
        }
    }
}
