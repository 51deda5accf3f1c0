namespace Atlas.VideoEditor;

/// <summary>
/// Pengaturan awal aplikasi yang di .NET 6+ ditulis oleh generator; net48 tidak
/// punya generator itu: gaya visual aktif, rendering teks kompatibel mati.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
