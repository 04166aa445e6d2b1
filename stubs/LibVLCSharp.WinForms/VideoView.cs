// Stand-in for LibVLCSharp.WinForms' VideoView, which no package registry here serves.
// A plain control that hands its native window to the player once its handle exists:
// the Win32 handle on Windows, the X11 window under Mono on Linux.
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms;

public class VideoView : Control
{
    private MediaPlayer? mediaPlayer;

    public MediaPlayer? MediaPlayer
    {
        get => mediaPlayer;
        set { mediaPlayer = value; Attach(); }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Attach();
    }

    private void Attach()
    {
        if (mediaPlayer == null || !IsHandleCreated) return;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) mediaPlayer.Hwnd = Handle;
        else mediaPlayer.XWindow = (uint)Handle.ToInt64();
    }
}
