using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Soltetor.Core;
using Soltetor.Core.Calls;
namespace Soltetor.App.Calls;
// The camera through Windows' MediaCapture frame reader: the first color
// source, preferring a record stream, opened with exclusive control - or
// shared read-only when exclusive control can't be had. Frames are handed
// on as Bgra8.
public sealed class MediaCaptureCamera : ICallCamera, IDisposable
{
readonly SemaphoreSlim _gate = new(1, 1);
MediaCapture? _capture;
MediaFrameReader? _reader;
bool _wanted, _disposed;
public string? Problem { get; private set; }
public event Action? ProblemChanged;
public void Start()
{
_wanted = true;
Apply();
}
public void Stop()
{
_wanted = false;
Apply();
}
// Every transition under one gate: start and stop coming while the
// previous one is still waiting to finish must see each other's answer
async Task Apply()
{
// One transition at a time. Whichever request runs last reads the latest _wanted and _disposed.
await _gate.WaitAsync();
try
{
try
{
// Open only runs when the camera is wanted and no reader exists, so a repeated Start while the
// camera is open does nothing.
if (_wanted && !_disposed && _reader == null)
await Open();
else if (!_wanted || _disposed)
{
if (_reader != null) await Close();
}
}
catch (Exception ex)
{
Log.Error("Calls", "Camera", ex);
// Denied access gets its own message. Close then clears any half-opened reader or capture.
SetProblem(ex is UnauthorizedAccessException ? "Camera access is off" : "The camera couldn't start");
await Close();
}
}
finally
{
_gate.Release();
}
}
async Task Open()
{
// Each source is paired with its group. Record streams sort first. When there is no color source,
// FirstOrDefault gives a tuple whose g is null.
var group = (await MediaFrameSourceGroup.FindAllAsync())
.SelectMany(g => g.SourceInfos.Select(info => (g, info)))
.Where(x => x.info.SourceKind == MediaFrameSourceKind.Color)
.OrderBy(x => x.info.MediaStreamType == MediaStreamType.VideoRecord ? 0 : 1)
.FirstOrDefault();
if (group.g == null)
{
SetProblem("No camera found");
return;
}
var capture = new MediaCapture();
_capture = capture;
bool ivcam = false;
try
{
// Exclusive control is tried first. Any failure other than denied access falls through to the
// shared read-only attempt below. Denied access goes up to Apply.
await capture.InitializeAsync(new MediaCaptureInitializationSettings
{
SourceGroup = group.g,
SharingMode = MediaCaptureSharingMode.ExclusiveControl,
StreamingCaptureMode = StreamingCaptureMode.Video,
MemoryPreference = MediaCaptureMemoryPreference.Cpu
});
}
catch (Exception ex) when (ex is not UnauthorizedAccessException)
{
ivcam = true;
}
if (ivcam)
{
capture.Dispose();
capture = new MediaCapture();
_capture = capture;
await capture.InitializeAsync(new MediaCaptureInitializationSettings
{
SourceGroup = group.g,
SharingMode = MediaCaptureSharingMode.SharedReadOnly,
StreamingCaptureMode = StreamingCaptureMode.Video,
MemoryPreference = MediaCaptureMemoryPreference.Cpu
});
}
var source = capture.FrameSources[group.info.Id];
// A size between 320 and 1280 wide at 14 frames a second or more,
// nearest 640 wide, fastest first. The frames still reach us as Bgra8
// through the reader's own subtype, so a source that won't take the
// format just keeps its own
var format = source.SupportedFormats
.Where(f => f.VideoFormat.Width is >= 320 and <= 1280
&& f.FrameRate.Denominator > 0 && (double)f.FrameRate.Numerator / f.FrameRate.Denominator >= 14)
.OrderBy(f => Math.Abs((int)f.VideoFormat.Width - 640))
.ThenByDescending(f => (double)f.FrameRate.Numerator / f.FrameRate.Denominator)
.FirstOrDefault();
if (format != null)
try { await source.SetFormatAsync(format); }
catch (Exception ex) { Log.Info("Calls", "Camera keeps its own format: " + ex.Message); }
var reader = await capture.CreateFrameReaderAsync(source, Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8);
_reader = reader;
// Realtime mode with TryAcquireLatestFrame drops any backlog and keeps only the newest frame.
reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
reader.FrameArrived += FrameArrived;
await reader.StartAsync();
SetProblem(null);
}
void FrameArrived(MediaFrameReader reader, MediaFrameArrivedEventArgs args)
{
// A failure on one frame is logged and the reader keeps running.
try
{
using var frame = reader.TryAcquireLatestFrame();
var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
if (bitmap == null) return;
using var bgra = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8
? SoftwareBitmap.Copy(bitmap) : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8);
int w = bgra.PixelWidth, h = bgra.PixelHeight;
// The stride is w*4 with no padding. For example, 640x480 gives 1,228,800 bytes.
var buffer = new Windows.Storage.Streams.Buffer((uint)(w * h * 4));
bgra.CopyToBuffer(buffer);
var data = new byte[buffer.Length];
using (var dataReader = Windows.Storage.Streams.DataReader.FromBuffer(buffer))
dataReader.ReadBytes(data);
Captured?.Invoke(data, w, h, w * 4);
}
catch (Exception ex) { Log.Error("Calls", "Camera frame", ex); }
}
public event Action<byte[], int, int, int>? Captured;
async Task Close()
{
// The fields are cleared before any await, so the state already reads as closed. Errors from
// StopAsync are ignored so that disposal still happens.
var reader = _reader;
var capture = _capture;
_reader = null;
_capture = null;
if (reader != null) reader.FrameArrived -= FrameArrived;
try { if (reader != null) await reader.StopAsync(); } catch { }
reader?.Dispose();
capture?.Dispose();
}
void SetProblem(string? problem)
{
// The event is raised only on a real change.
if (Problem == problem) return;
Problem = problem;
ProblemChanged?.Invoke();
}
public void Dispose()
{
// Dispose goes through the gate like any stop, so closing is serialized with an Open that is still
// in progress.
_disposed = true;
_wanted = false;
Apply();
}
}
