namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// An object that listens to other objects (streams, discoveries) and can let go of them
    /// without disposing them, so that they can be used on by others.
    /// </summary>
    public interface IDetachable
    {
        /// <summary>
        /// Stops listening to the objects this one listens to; nothing is disposed.
        /// </summary>
        /// <param name="recursive">When true, the objects let go of are detached in turn, down
        /// the chain.</param>
        void Detach(bool recursive = true);
    }
}
