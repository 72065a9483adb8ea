namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// The value type of a member that sends or receives no value (FITDeviceAction,
    /// FITDeviceEvent): it has no fields, so every SVoid is the same and needs no assignment.
    /// </summary>
    public struct SVoid
    {
    }
}
