/*
 * Callback signatures for chamber and inlet temperatures (int) and Baratron pressure (float).
 */
namespace TaldaFen
{
    public delegate void MKSEXT_ChamberTempChange(int value);
    public delegate void MKSEXT_InletTempChange(int value);
    public delegate void MKSEXT_BaratronPressureChange(float value);

}
