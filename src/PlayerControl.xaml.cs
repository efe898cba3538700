/*
 * Plays catalog entries in a WPF control through LibVLC, creating the engine on a worker thread
 * the first time it is needed. Each play or stop request raises a generation counter, and a
 * semaphore lets one request run at a time, so older requests and their event handlers return
 * without acting once a newer one begins. Player events are sent back to the dispatcher. A
 * one-second timer applies the resume position, updates the seek bar and status, hands the
 * position to the caller's persist callback and refreshes the track lists.
 */
using System.Windows;using System.Windows.Controls;using System.Windows.Threading;using LibVLCSharp.Shared;
namespace Peldera.Windows;
public partial class PlayerControl:System.Windows.Controls.UserControl
{
/// <summary>
/// generation is captured by every request and by its handlers, which compare it to drop stale
/// work; ticks counts timer ticks since the last play; changingTracks mutes the selection handlers
/// while track lists are rebuilt.
/// </summary>
LibVLC? vlc;MediaPlayer? player;Entry? entry;Action<long>? save;long resume,lastPosition;int generation,ticks;bool dragging,disposed,changingTracks,ended,buffering;EventHandler<MediaPlayerBufferingEventArgs>? onBuffering;EventHandler<System.EventArgs>? onError;EventHandler<System.EventArgs>? onEnd;readonly SemaphoreSlim serial=new(1,1);readonly DispatcherTimer timer=new(){Interval=System.TimeSpan.FromSeconds(1)};
bool surfaceAllowed=true;
public Func<bool> CanPlay{get;set;}=()=>true;
public int BufferSeconds{get;private set;}=20;
/// <summary>
/// A value not in BufferChoices falls back to 20, so ConfigureBuffer(7) gives 20 unless 7 is one of
/// the choices.
/// </summary>
public void ConfigureBuffer(int seconds){BufferSeconds=UserPreferences.BufferChoices.Contains(seconds)?seconds:20;BufferLabel.Text= "Buffer alvo · "+BufferSeconds+" s";}
public PlayerControl(){
InitializeComponent();
ConfigureBuffer(20);
timer.Tick+=Tick;
}
public void ShowSurface(bool visible){surfaceAllowed=visible;RefreshSurface();}
/// <summary>
/// The video surface shows only when the host allows it and an entry is loaded.
/// </summary>
void RefreshSurface()=>Video.Visibility=surfaceAllowed&&entry is not null?Visibility.Visible:Visibility.Hidden;
/// <summary>
/// Returns at once after the first call, so the engine options apply once; if the MediaPlayer
/// constructor throws, the LibVLC instance is disposed before the exception is rethrown.
/// </summary>
async System.Threading.Tasks.Task EnsureEngine(){if(player is not null)return;var engine=await System.Threading.Tasks.Task.Run(()=>{Core.Initialize();var l=new LibVLC("--no-video-title-show","--quiet","--network-caching="+20000,"--live-caching="+20000);try{return(l,new MediaPlayer(l));}catch{l.Dispose();throw;}});vlc=engine.Item1;player=engine.Item2;player.Volume=(int)Volume.Value;Video.MediaPlayer=player;}
/// <summary>
/// Detaches the previous request's handlers so events from the old media no longer reach them.
/// </summary>
void Unsubscribe(){if(player is null)return;if(onBuffering is not null)player.Buffering-=onBuffering;if(onError is not null)player.EncounteredError-=onError;if(onEnd is not null)player.EndReached-=onEnd;}
/// <summary>
/// The request number is taken before waiting on the semaphore and checked again after the
/// worker-thread Stop, because StopPlaybackAsync or a newer PlayAsync may raise generation
/// meanwhile. The old entry's position is saved before Stop, live entries always start at 0, and
/// the track lists are cleared under changingTracks so no track gets selected.
/// </summary>
public async System.Threading.Tasks.Task PlayAsync(Entry next,long position,Action<long> persist){var request=++generation;await serial.WaitAsync();try{if(disposed||request!=generation||!CanPlay())return;PlaybackStatus.Text="Preparando vídeo · buffer alvo de "+BufferSeconds+" segundos…";await EnsureEngine();timer.Stop();Persist();Unsubscribe();await System.Threading.Tasks.Task.Run(()=>player!.Stop());if(disposed||request!=generation||!CanPlay())return;entry=next;save=persist;resume=next.Kind=="live"?0:position;lastPosition=resume;CurrentChanged?.Invoke();ended=false;buffering=true;ticks=0;dragging=false;NowPlaying.Text=next.Title;PlaybackStatus.Text="Preparando vídeo · buffer alvo de "+BufferSeconds+" segundos…";EmptyPlayer.Visibility=Visibility.Collapsed;RefreshSurface();Seek.Value=0;Seek.IsEnabled=false;changingTracks=true;Audio.ItemsSource=null;Subtitles.ItemsSource=null;changingTracks=false;
// While the cache is below 100 percent, buffering stays true and Tick leaves this status text in
// place.
onBuffering=(_,e)=>Dispatcher.BeginInvoke(()=>{if(disposed||request!=generation)return;buffering=e.Cache<100;if(buffering)PlaybackStatus.Text="Carregando buffer · "+e.Cache.ToString("0")+"% (alvo: "+BufferSeconds+" s)";});
onError=(_,_)=>Dispatcher.BeginInvoke(()=>{if(!disposed&&request==generation){buffering=false;PlaybackStatus.Text="Falha na reprodução. Use Reconectar ou escolha outro canal.";}});
// At the end, the resume point is reset and 0 is saved for non-live entries, so the next play
// starts from the beginning.
onEnd=(_,_)=>Dispatcher.BeginInvoke(()=>{if(!disposed&&request==generation){ended=true;buffering=false;lastPosition=resume=0;if(entry?.Kind!="live")save?.Invoke(0);PlaybackStatus.Text="Transmissão encerrada. Use Reconectar ou escolha outro canal.";}});
// If Play returns false, a SourceException is thrown; the finally block still releases the
// semaphore. The timer starts only if this request is still current.
player!.Buffering+=onBuffering;player.EncounteredError+=onError;player.EndReached+=onEnd;using var media=new Media(vlc!,CatalogClient.HttpUri(next.Url));foreach(var option in PlaybackPolicy.Options(BufferSeconds))media.AddOption(option);var started=await System.Threading.Tasks.Task.Run(()=>player.Play(media));if(!started)throw new SourceException("Não foi possível iniciar este vídeo.");if(!disposed&&request==generation)timer.Start();}
finally
{serial.Release();}
}
/// <summary>
/// Nothing is saved for live entries, or after the end, when 0 was already saved.
/// </summary>
void Persist(){if(entry is not null&&entry.Kind!="live"&&!ended)save?.Invoke(lastPosition);}
public async System.Threading.Tasks.Task StopPlaybackAsync(){generation++;timer.Stop();Persist();entry=null;save=null;RefreshSurface();CurrentChanged?.Invoke();EmptyPlayer.Visibility=Visibility.Visible;NowPlaying.Text="Nenhum canal em reprodução";PlaybackStatus.Text="Escolha um canal para assistir.";Seek.IsEnabled=false;await serial.WaitAsync();try{Unsubscribe();if(player is not null)await System.Threading.Tasks.Task.Run(()=>player.Stop());}finally{serial.Release();}}
/// <summary>
/// The resume position is applied once the media becomes seekable, then cleared. The slider uses a
/// 0 to 1000 scale, so a Position of 0.25 gives 250. The position is saved every tenth tick and the
/// tracks are refreshed every third.
/// </summary>
void Tick(object? _, System.EventArgs __){if(disposed||player is null||entry is null||!player.IsPlaying||ended)return;if(resume>0&&player.IsSeekable){player.Time=resume;resume=0;}if(player.Time>0)lastPosition=player.Time;if(!dragging&&player.Length>0)Seek.Value=player.Position*1000f;Seek.IsEnabled=entry.Kind!="live"&&player.IsSeekable;if(!buffering)PlaybackStatus.Text=entry.Kind=="live"?"● TV AO VIVO":System.TimeSpan.FromMilliseconds(System.Math.Max(0,player.Time)).ToString(@"hh\:mm\:ss")+" / "+System.TimeSpan.FromMilliseconds(System.Math.Max(0,player.Length)).ToString(@"hh\:mm\:ss");if(++ticks%10==0)Persist();if(ticks%3==0)UpdateTracks();}
/// <summary>
/// Skipped while either drop-down is open, so the list does not change while the user is choosing.
/// </summary>
void UpdateTracks(){if(player is null||Audio.IsDropDownOpen||Subtitles.IsDropDownOpen)return;changingTracks=true;try{Audio.ItemsSource=player.AudioTrackDescription.Select(x=>new Track(x.Id,x.Name)).ToList();Audio.DisplayMemberPath="Name";Audio.SelectedValuePath="Id";Audio.SelectedValue=player.AudioTrack;Subtitles.ItemsSource=player.SpuDescription.Select(x=>new Track(x.Id,x.Name)).ToList();Subtitles.DisplayMemberPath="Name";Subtitles.SelectedValuePath="Id";Subtitles.SelectedValue=player.Spu;}finally{changingTracks=false;}}
public void TogglePause(){if(player is null||entry is null)return;player.Pause();Persist();PlaybackStatus.Text="Pausa / reprodução";}
void Pause_Click(object s,RoutedEventArgs e)=>TogglePause();
async void Stop_Click(object s,RoutedEventArgs e)=>await StopPlaybackAsync();
/// <summary>
/// Replays the same entry from its last known position with the same persist callback, and shows
/// failures as status text.
/// </summary>
async void Reconnect_Click(object s,RoutedEventArgs e){if(entry is null||save is null)return;try{await PlayAsync(entry,lastPosition,save);}catch{PlaybackStatus.Text="Não foi possível reconectar. Escolha outro canal ou tente novamente.";}}
void Previous_Click(object s,RoutedEventArgs e)=>ChannelRequested?.Invoke(-1);
void Next_Click(object s,RoutedEventArgs e)=>ChannelRequested?.Invoke(1);
void Fullscreen_Click(object s,RoutedEventArgs e)=>FullscreenRequested?.Invoke();
void Volume_Changed(object s,RoutedPropertyChangedEventArgs<double> e){if(player is not null)player.Volume=(int)e.NewValue;}
void Seek_Start(object s,System.Windows.Input.MouseButtonEventArgs e)=>dragging=true;
/// <summary>
/// This is the inverse of Tick's scale: a slider value of 500 seeks to Position 0.5.
/// </summary>
void Seek_End(object s,System.Windows.Input.MouseButtonEventArgs e){if(player?.IsSeekable==true)player.Position=(float)(Seek.Value/1000);dragging=false;}
void Seek_LostCapture(object s,System.Windows.Input.MouseEventArgs e)=>dragging=false;
void Audio_Changed(object s,SelectionChangedEventArgs e){if(!changingTracks&&Audio.SelectedItem is Track t)player?.SetAudioTrack(t.Id);}
void Subtitles_Changed(object s,SelectionChangedEventArgs e){if(!changingTracks&&Subtitles.SelectedItem is Track t)player?.SetSpu(t.Id);}
public event System.Action? CurrentChanged;
public event System.Action<int>? ChannelRequested;
public event System.Action? FullscreenRequested;
public string? CurrentId=>entry?.Id;
public bool IsActive=>entry is not null;
/// <summary>
/// Stops playback, then detaches the view before disposing the player and LibVLC on a worker
/// thread; repeated calls return at once.
/// </summary>
public async System.Threading.Tasks.Task DisposeAsync(){if(disposed)return;disposed=true;await StopPlaybackAsync();Video.MediaPlayer=null;await System.Threading.Tasks.Task.Run(()=>{player?.Dispose();vlc?.Dispose();});player=null;vlc=null;}
sealed record Track(int Id,string Name);
}
