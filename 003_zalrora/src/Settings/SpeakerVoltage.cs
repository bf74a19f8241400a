/*
 * Speaker voltage setting, V25 or V70, or Ask at zero; the values are indexes, not volts.
 */
namespace zalrora.Settings;

public enum SpeakerVoltage
{
    Ask = 0,
    V25 = 1,
    V70 = 2,
}
