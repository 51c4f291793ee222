namespace SytaRen.Cache {

    /// <summary>
    /// Hands out instances of prefabs and takes them back for reuse.
    /// </summary>
    public interface IMonoInstantiator {
    }
}
