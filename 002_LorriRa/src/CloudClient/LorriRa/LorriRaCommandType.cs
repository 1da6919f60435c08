namespace CloudClient.LorriRa
{
    /// <summary>
    /// The type byte that starts every frame exchanged with the content server.
    /// </summary>
    public enum LorriRaCommandType : byte
    {
        Mesh = 1,
        PointCloud = 2,
        Voxel = 3,
        Density = 4,
        BlockTree = 5,
        Vector = 6,
        Composite = 7,
        Texture = 8,
        PrintMessage = 9,
        PrintMessageWithLock = 10,
        ErrorMessage = 11,
        EchoRequest = 12,
        EchoResponse = 13,
        RequestScene = 14,
        Authorization = 15
    }
}
