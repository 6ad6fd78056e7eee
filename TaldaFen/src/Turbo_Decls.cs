/*
 * Declares the callback signatures that turbo pump subscribers implement. Bool delegates report
 * on/off states; int delegates report modes, addresses and setpoints; float delegates report
 * measured or accumulated values. No events or raising code appear here, so each delegate only
 * fixes the argument type a handler receives.
 */
namespace TaldaFen
{
    public delegate void Turbo_PumpStation(bool Enabled);
    public delegate void Turbo_VentingEnabled(bool Enabled);
    public delegate void Turbo_Standby(bool Enabled);
	public delegate void Turbo_RunUpTimeMonitoring(bool Enabled);
    /// <summary>
    /// Modes arrive as raw ints, and no enumeration here maps them to meanings.
    /// </summary>
    public delegate void Turbo_VentMode(int Mode);
    public delegate void Turbo_RemoteOpMode(int Mode);
    public delegate void Turbo_ConfIO1(int Mode);
    public delegate void Turbo_ConfIO2(int Mode);

    public delegate void Turbo_Address_Change(int Address);
    public delegate void Turbo_FinalRotationSpeed_Change(int RotSpeed);
    public delegate void Turbo_MotorCurrent_Change(float Current);
    public delegate void Turbo_MotorPower_Change(float Power);
    public delegate void Turbo_VentFrequency_Change(int Percentage);
    public delegate void Turbo_VentTime_Change(int Seconds);
    public delegate void Turbo_OperationalHours_Change(float OpHours);
    public delegate void Turbo_RotationSpeed_Change(float RotSpeed);
    public delegate void Turbo_RotSpeedSP_Change(int SwitchPoint);
    public delegate void Turbo_MotorVoltage_Change(float Voltage);
    public delegate void Turbo_MaxRunupTime_Change(int Minutes);

    public delegate void Turbo_StandbyRotSpeedSet(int Setpoint);

    /// <summary>
    /// Both overtemperature signatures carry a flag, not a temperature reading.
    /// </summary>
    public delegate void Turbo_OverTemperature(bool OverTemp);
    public delegate void Turbo_EDUOverTemperature(bool OverTemp);

    /// <summary>
    /// Carries the parameter number and value as unparsed strings, so any conversion is left to the
    /// handler.
    /// </summary>
    public delegate void TurboParameterChanged(string Number, string Value);
	
	public delegate void TurboCommsError(string ErrorDescription);
}
