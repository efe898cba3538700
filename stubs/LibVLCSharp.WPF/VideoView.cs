// Stand-in for the LibVLCSharp.WPF package, which no registry here serves: a plain WPF control
// with the one member PlayerControl uses. It draws nothing; the real VideoView renders the video.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public MediaPlayer? MediaPlayer { get; set; }
}
