namespace Atlas.VideoEditor;

static class Program
{
    /// <summary>
    /// WinForms and the COM-based WebView2 control both need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        // Satu proses saja: buka dua kali tidak menumpuk jendela, melainkan
        // menampilkan pesan lalu keluar.
        using var mutex = new System.Threading.Mutex(
            true, @"Local\ATLAS_VIDEO_EDITOR", out var createdNew);
        // The Local\ prefix scopes the mutex to the current session, so another logged-on user can
        // still run their own copy.
        if (!createdNew)
        {
            System.Windows.Forms.MessageBox.Show(
                "ATLAS VIDEO EDITOR sudah terbuka.",
                "ATLAS VIDEO EDITOR",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        ApplicationConfiguration.Initialize();
        try { System.Windows.Forms.Application.Run(new MainForm()); }
        finally
        {
            // Lepas mutex SEBELUM using-nya membuangnya — urutan manual supaya
            // tidak memanggil ReleaseMutex pada mutex yang sudah di-Dispose.
            try { mutex.ReleaseMutex(); } catch { /* sudah dilepaskan */ }
        }
    }
}
