/*
 * Internal to the assembly; names pulse, reset and set event operations.
 */
namespace QuateDex.Serial.MsComm
{
    enum EventFlags
    {
        EVENT_PULSE = 0x1,
        EVENT_RESET = 0x2,
        EVENT_SET = 0x3
    }
}
