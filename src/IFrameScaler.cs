/*
 * Disposable contract for rendering a video frame, passed by reference, into an exposed current
 * frame buffer.
 */
using System;

internal interface IFrameScaler : IDisposable
{
    FrameBuffer Current { get; }
    string Description { get; }
    void Render(ref Ndi.Video frame);
}
