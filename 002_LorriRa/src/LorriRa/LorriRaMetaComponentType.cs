namespace LorriRa
{
    /// <summary>
    /// The component type bytes that carry an extra kind byte on the wire.
    /// </summary>
    public enum LorriRaMetaComponentType : byte
    {
        Surface = LorriRaMetaID.META_TYPE_SURFACE,
        Voxels = LorriRaMetaID.META_TYPE_VOXELS
    }
}
