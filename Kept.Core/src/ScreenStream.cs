namespace Kept.Core;

/// <summary>
/// A phone's screen share as this computer sees it. Events come on the session's reading thread.
/// </summary>
public sealed class ScreenStream
{
    private readonly LinkSession session;
    private int stopped;

    internal ScreenStream(string name, int width, int height, LinkSession session)
    {
        Name = name;
        Width = width;
        Height = height;
        this.session = session;
    }

    public string Name { get; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsStopped => stopped != 0;

    public event Action<int, int>? SizeChanged;
    public event Action<byte[], bool, ulong>? FrameReady;
    public event Action? Ended;

    /// <summary>Asks the phone for a keyframe, after a decode failure or a dropped backlog.</summary>
    public void RequestKeyframe()
    {
        if (!IsStopped) _ = Send("screen-keyframe");
    }

    /// <summary>Asks the phone to stop sharing and ends the stream here.</summary>
    public void Stop()
    {
        if (IsStopped) return;
        _ = Send("screen-stop");
        End();
    }

    internal void Resize(int width, int height)
    {
        Width = width;
        Height = height;
        if (!IsStopped) SizeChanged?.Invoke(width, height);
    }

    internal void Deliver(ScreenFrame frame)
    {
        if (!IsStopped) FrameReady?.Invoke(frame.Data, frame.IsKeyframe, frame.Pts);
    }

    /// <summary>Ends the stream once, whether the phone stopped or the session closed.</summary>
    internal void End()
    {
        if (Interlocked.Exchange(ref stopped, 1) == 0) Ended?.Invoke();
    }

    private async Task Send(string type)
    {
        // The session may already be gone; then there is no phone left to tell.
        try { await session.Write(new LinkPacket(type, session.Version, null, null, null, null, null), CancellationToken.None); }
        catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException or NotSupportedException) { }
    }
}
