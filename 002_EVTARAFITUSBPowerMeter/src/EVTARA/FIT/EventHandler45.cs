namespace System
{
    /// <summary>
    /// Event handler whose argument need not derive from EventArgs; used by streams and discoveries.
    /// </summary>
    public delegate void EventHandler45<T>(object sender, T e);
}
