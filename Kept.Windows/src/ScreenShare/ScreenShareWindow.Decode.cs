namespace Kept.Windows.ScreenShare;

internal sealed partial class ScreenShareWindow
{
    /// <summary>
    /// Runs on its own thread until the window closes: decodes queued units in order and presents
    /// each picture with its unit's revision.
    /// </summary>
    private void Decode()
    {
        H264Decoder? decoder = null;
        int decoderWidth = 0, decoderHeight = 0;
        try
        {
            while (true)
            {
                AccessUnit unit;
                lock (gate)
                {
                    while (!closed && pending.Count == 0) System.Threading.Monitor.Wait(gate);
                    if (closed) return;
                    unit = pending.Dequeue();
                }
                // The decoder is set up for one frame size; a resized stream needs a new one.
                if (decoder is null || unit.Width != decoderWidth || unit.Height != decoderHeight)
                {
                    decoder?.Dispose();
                    decoder = null;
                    try { decoder = new H264Decoder(unit.Width, unit.Height); }
                    catch (Exception)
                    {
                        _ = Dispatcher.BeginInvoke(ShowDecoderError);
                        return;
                    }
                    decoderWidth = unit.Width;
                    decoderHeight = unit.Height;
                }
                byte[]? frame;
                try { frame = decoder.Decode(unit.Data, unit.Pts); }
                catch (Exception)
                {
                    // Later units depend on the lost one; a keyframe starts a clean picture again.
                    stream.RequestKeyframe();
                    continue;
                }
                if (frame is not null) Present(new Picture(frame, unit.Width, unit.Height, unit.Revision));
            }
        }
        finally { decoder?.Dispose(); }
    }
}
