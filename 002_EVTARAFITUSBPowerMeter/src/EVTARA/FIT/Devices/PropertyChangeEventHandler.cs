namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// Handles the change of a device property's value.
    /// </summary>
    public delegate void PropertyChangeEventHandler<T>(object sender, PropertyChangedEventArgs<T> e);
}
