/*
 * Captures one display on each pacing cycle and turns what changed into desktop updates for a
 * viewer. Capture uses GPU duplication when it can be created and falls back to GDI
 * CopyFromScreen. Output is H.264 or HEVC video, JPEG or PNG patches on a 64-pixel cell grid, or
 * lossless PNG tile transactions for the text profile. StreamFrames runs the loop on one thread:
 * it refreshes the layout, waits for window room and calls TryWriteUpdate, which leaves flags and
 * buffers that choose the send routine. Errors step down from HEVC to H.264, from GPU to CPU and
 * from hardware to software encoding.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using RemoteAccessTool;

/// <summary>
/// Owns the capture bitmaps, their Graphics, the GPU capture, the video encoder and the JPEG
/// quality parameter. Dispose releases them all. The previous and current pixel arrays are compared
/// each frame and then exchanged, so previous always ends up holding the newest pixels, which the
/// patch and tile senders read.
/// </summary>
internal sealed class ScreenCapture:IDisposable{
    /// <summary>
    /// Per-cell flags, columns*rows long, reallocated by EnsurePixelBuffers whenever the grid size
    /// changes. dirty marks cells that differ from the last frame. lossy marks cells whose last
    /// image was JPEG and still awaits exact refinement. taken is scratch space for Merge.
    /// </summary>
    private bool[] dirty=new bool[0],lossy=new bool[0],taken=new bool[0];
    /// <summary>
    /// Pixel and byte thresholds used by PreferLosslessPatch and SendPatches to decide whether a
    /// mid-sized patch is sent as PNG. The byte value also sizes each worker stream in
    /// SendLosslessFrame.
    /// </summary>
    private const int MaxUiPatchPixels = 393216, MaxUiPatchBytes = 65536;
    /// <summary>
    /// Rectangles for the pending patch frame or lossless transaction. Merge, GroupDirtyCells,
    /// LimitImagePatches or BuildLosslessPatches rebuild it, and SendPatches or SendLosslessFrame
    /// consumes it in the same loop pass.
    /// </summary>
    private readonly System.Collections.Generic.List<Rectangle> patches=new System.Collections.Generic.List<Rectangle>();
    /// <summary>
    /// Reused buffer that TryGetDirtyRects fills, so dirty-region readback does not allocate on
    /// every frame.
    /// </summary>
    private readonly System.Collections.Generic.List<Rectangle> dxgiDirty=new System.Collections.Generic.List<Rectangle>(64);
    private readonly PngEncoder png=new PngEncoder();
    private int columns,rows;
    private Size grid;
    /// <summary>
    /// Set by WriteUpdate and cleared at the start of every TryWriteUpdate. patchFrame routes
    /// sending to SendPatches, and patchRefinement forces every patch to exact PNG.
    /// </summary>
    private bool patchFrame,patchRefinement;
    /// <summary>
    /// CaptureMilliseconds leaves out the time spent waiting for a GPU frame. EncodeMilliseconds
    /// keeps growing during sending, because lossless tiles and patches are encoded while they are
    /// written.
    /// </summary>
    internal double CaptureMilliseconds,EncodeMilliseconds;
    private double captureWaitMilliseconds;
    private byte[] sendBuffer=new byte[DesktopUpdate.HeaderSize+65536];
    /// <summary>
    /// Grows the reusable send buffer by doubling, or to the exact size if doubling is not enough,
    /// but never beyond header plus Transport.FrameLimit. With the initial header+65536 buffer, a
    /// 100000-byte payload gives twice the old length, since that exceeds header+100000.
    /// </summary>
    private byte[] EnsureSendBuffer(int payloadLength){if(sendBuffer.Length<DesktopUpdate.HeaderSize+payloadLength)sendBuffer=new byte[Math.Min(DesktopUpdate.HeaderSize+Transport.FrameLimit,Math.Max(DesktopUpdate.HeaderSize+payloadLength,sendBuffer.Length*2))];return sendBuffer;}
    /// <summary>
    /// The pixel grid is Cell pixels square. MaxPatches limits JPEG patches per frame, and
    /// RefinementTiles limits lossless refinement patches per idle step. Above MaxTransactionTiles
    /// merged patches, a lossless frame uses fixed tiles over the bounding area instead.
    /// </summary>
    private const int Cell=64,MaxPatches=48,RefinementTiles=12,MaxTransactionTiles=510;
    /// <summary>
    /// After each new video frame, up to six refinement encodes of an unchanged screen are allowed.
    /// Once those are spent and the screen has stayed idle for 600 ms, one lossless PNG follows.
    /// </summary>
    private const int VideoRefinementFrames=6,VideoLosslessIdleMs=600;
    /// <summary>
    /// HResult that the VideoException handler treats as loss of desktop duplication; it triggers
    /// the timed reopen in TryWriteUpdate.
    /// </summary>
    private const int AccessLost=unchecked((int)0x887A0026);
    private Bitmap full,scaled;
    private Graphics capture,resize;
    private int[] previous,current;
    /// <summary>
    /// first forces the next update to cover the whole frame and every cell. needsRefinement
    /// records that some cells were last sent lossily.
    /// </summary>
    private bool first,needsRefinement;
    private readonly ImageCodecInfo jpeg=Array.Find(
        ImageCodecInfo.GetImageEncoders(),
        delegate(ImageCodecInfo codec){return codec.MimeType=="image/jpeg";});
    private readonly EncoderParameters quality=new EncoderParameters(1);
    private int jpegQuality;
    /// <summary>
    /// Restarted by WriteUpdate whenever pixels change. Patch refinement waits until 750 ms have
    /// passed on it.
    /// </summary>
    private readonly Stopwatch unchanged=new Stopwatch();
    private GpuCapture gpuCapture;
    private VideoEncoder videoEncoder;
    /// <summary>
    /// While GPU capture is active, StreamFrames times its wait from FrameAcquiredAt rather than
    /// from the start of the loop pass.
    /// </summary>
    internal bool Paced{get{return gpuCapture!=null;}}
    private string capturedDevice;
    /// <summary>
    /// hardwareFailed and hevcFailed are set but never cleared here, so they hold for the life of
    /// this object. videoAttempted stops repeated encoder creation for the current settings.
    /// textureEncoder means the encoder reads GPU textures directly. losslessFrame routes sending
    /// to SendLosslessFrame.
    /// </summary>
    private bool videoAttempted,videoFailed,hardwareFailed,hevcFailed,textureEncoder,losslessFrame;
    /// <summary>
    /// videoClock measures time since the last video write. gpuLostClock measures time since
    /// duplication was lost. gpuRetry spaces out reopen attempts.
    /// </summary>
    private readonly Stopwatch videoClock=new Stopwatch(),gpuRetry=new Stopwatch(),gpuLostClock=new Stopwatch();
    private int videoRefinements;
    private bool gpuLost,videoLosslessRefinement,videoLosslessPending;
    // Text frames read the GPU into the pixel buffers, not into full, which then holds an older
    // screen or none at all.
    private bool fullStale;
    /// <summary>
    /// sourceSize is the display size in pixels. outputSize is the encoded size chosen by
    /// AdaptiveTransmission. When the two differ, frames are scaled through the scaled bitmap.
    /// </summary>
    private Size outputSize,sourceSize;
    /// <summary>
    /// Stopwatch timestamp of the most recent GPU frame that carried new content.
    /// </summary>
    internal long FrameAcquiredAt;
    /// <summary>
    /// jpegQuality starts at zero, so this call always creates the first quality parameter.
    /// </summary>
    internal ScreenCapture(){SetQuality(95);}                            
    /// <summary>
    /// True only while refinement budget remains and at least one frame interval has passed since
    /// the last video write.
    /// </summary>
    private bool CanRefineVideo(bool allowVideo,bool text,int interval){
        return allowVideo&&!text&&videoEncoder!=null&&videoRefinements>0&&videoClock.ElapsedMilliseconds>=interval;
    }
    /// <summary>
    /// Sends a lossless idle frame only once the refinement budget is spent, a lossless frame is
    /// pending from a new video frame, and 600 ms have passed since the last video write.
    /// </summary>
    private bool CanSendIdleVideoPng(bool allowVideo,bool text,bool allowLosslessRefinement){
        return allowVideo&&!text&&allowLosslessRefinement&&videoEncoder!=null&&videoRefinements==0&&videoLosslessPending&&
            videoClock.ElapsedMilliseconds>=VideoLosslessIdleMs;
    }
    /// <summary>
    /// A new frame restores the budget to six and arms the pending lossless frame; each refinement
    /// uses one. After a change, six idle intervals yield refinements, and 600 ms after the last
    /// one a PNG becomes eligible.
    /// </summary>
    private void VideoWritten(bool refined){
        videoClock.Restart();
        if(refined)videoRefinements--;else{videoRefinements=VideoRefinementFrames;videoLosslessPending=true;}
    }
    /// <summary>
    /// Forces the next update to be whole and drops the video encoder so it is rebuilt. The bitmaps
    /// and GPU capture stay in place.
    /// </summary>
    private void ResetReference(){
        first=true;
        if(videoEncoder!=null){videoEncoder.Dispose();videoEncoder=null;}
        videoAttempted=false;textureEncoder=false;videoLosslessPending=false;
    }
    /// <summary>
    /// Does nothing when the value is unchanged. Otherwise the old EncoderParameter is disposed
    /// before it is replaced.
    /// </summary>
    private void SetQuality(int value){
        if(jpegQuality==value)return;
        if(quality.Param[0]!=null)quality.Param[0].Dispose();
        quality.Param[0]=new EncoderParameter(Encoder.Quality,value);
        jpegQuality=value;
    }
    /// <summary>
    /// Re-encodes into a cleared stream, lowering quality by 5 each time down to a floor of 60.
    /// From 95, the attempts are 95, 90 and so on down to 60, then it gives up. The lowered quality
    /// persists until WriteUpdate sets it again from the adaptive quality.
    /// </summary>
    private bool TryEncodeJpeg(Bitmap frame,MemoryStream output){
        while(true){
            output.SetLength(0);frame.Save(output,jpeg,quality);
            if(output.Length<=Transport.FrameLimit)return true;
            if(jpegQuality<=60)return false;
            SetQuality(Math.Max(60,jpegQuality-5));
        }
    }
    /// <summary>
    /// Returns false only when CPU capture throws. A true result with an empty area means nothing
    /// is to be sent this pass. Otherwise the flags left set, together with the outputs, tell
    /// StreamFrames which send path to use.
    /// </summary>
    private bool TryWriteUpdate(Display display,MemoryStream output,AdaptiveTransmission adaptive,bool allowVideo,out Size desktop,out Rectangle area,out bool refinement,out bool video,StreamProfile profile=StreamProfile.Balanced,int acquireTimeout=0,bool allowHevc=false,bool allowLosslessRefinement=false){
        // Clearing every per-call flag keeps a path chosen on an earlier call from being reused on
        // this one.
        refinement=video=false;losslessFrame=patchFrame=patchRefinement=videoLosslessRefinement=false;
        captureWaitMilliseconds=0;
        var stage=Stopwatch.StartNew();
        Rectangle bounds=display.Bounds;
        Size target=adaptive.OutputSize(bounds.Size,profile);
        // After duplication is lost, a reopen is tried every 100 ms for the first two seconds and
        // every second after that. The trial capture is disposed at once; on success DisposeImages
        // clears sourceSize so the rebuild below opens the real one.
        if(gpuLost){
            if(gpuRetry.ElapsedMilliseconds>=(gpuLostClock.ElapsedMilliseconds<2000?100:1000)){
                gpuRetry.Restart();
                using(var candidate=GpuCapture.TryCreate(display))if(candidate!=null){gpuLost=false;DisposeImages();}
            }
            // For the first two seconds nothing is sent. After that, the rebuild below leaves
            // gpuCapture null, so the CPU path takes over.
            if(gpuLost&&gpuLostClock.ElapsedMilliseconds<2000){desktop=target;area=Rectangle.Empty;return true;}
        }
        // A change of display size, device or output size rebuilds the bitmaps, GPU capture and
        // pixel buffers, and forces a whole frame.
        if(sourceSize!=bounds.Size||capturedDevice!=display.Device||outputSize!=target){
            DisposeImages();
            capturedDevice=display.Device;
            sourceSize=bounds.Size;
            outputSize=target;
            gpuCapture=gpuLost?null:GpuCapture.TryCreate(display);
            videoAttempted=false;
            textureEncoder=false;
            previous=current=null;
            first=true;
            needsRefinement=false;
            videoLosslessPending=false;
        }
        desktop=target;
        area=Rectangle.Empty;
        bool changed=false;
        bool text=profile==StreamProfile.Text;
        // Leaving video for text or still images drops the encoder and sets first, so the next
        // image update is whole.
        if(!allowVideo||text){
            if(videoEncoder!=null){videoEncoder.Dispose();videoEncoder=null;first=true;}
            textureEncoder=false;
            videoLosslessPending=false;
        }else if(videoEncoder!=null&&videoEncoder.Codec==VideoCodec.Hevc&&!allowHevc){
            videoEncoder.Dispose();videoEncoder=null;
            textureEncoder=false;
            videoAttempted=false;
            hevcFailed=true;
            first=true;
        }
        if(gpuCapture!=null){
            try{
                var frame=gpuCapture.Acquire(acquireTimeout,out captureWaitMilliseconds);
                // A bounded GPU wait elapsed without a complete frame. Nothing is sent, and the
                // caller may attend to control work before retrying.
                if(frame==CaptureResult.Unavailable)return true;
                if(frame==CaptureResult.Captured)FrameAcquiredAt=Stopwatch.GetTimestamp();
                // A refinement only applies to an unchanged frame after a full frame has been
                // sent.
                bool videoRefine=frame==CaptureResult.Unchanged&&!first&&CanRefineVideo(allowVideo,text,adaptive.IntervalMilliseconds);
                bool videoIdle=frame==CaptureResult.Unchanged&&!first&&!videoRefine&&
                    CanSendIdleVideoPng(allowVideo,text,allowLosslessRefinement);
                if(frame==CaptureResult.Unchanged&&!first&&!videoRefine&&!videoIdle){
                    // Unchanged frames return nothing, unless CPU patch refinement is due: no text
                    // profile, no encoder, lossy cells left and 750 ms without change. In that
                    // case the code falls through to readback and WriteUpdate.
                    if(text||videoEncoder!=null||!needsRefinement||unchanged.ElapsedMilliseconds<750)return true;
                }
                if(videoIdle&&textureEncoder){
                    // Lossless PNG tile compression is materially slower than
                    // the seven-byte "unchanged" message. Keep it outside the
                    // GPU frame wait so ordinary idle polling is not charged
                    // for the lossless refinement.
                    CaptureMilliseconds=Math.Max(0,stage.Elapsed.TotalMilliseconds-captureWaitMilliseconds);
                    stage.Restart();
                    if(TryEncodeIdleGpuPng(target,output)){
                        EncodeMilliseconds=stage.Elapsed.TotalMilliseconds;
                        area=new Rectangle(Point.Empty,target);
                        refinement=videoLosslessRefinement=true;
                    }
                    // Cleared even when the PNG was too large or empty, so the idle PNG is not
                    // rebuilt on every later poll.
                    videoLosslessPending=false;
                    return true;
                }
                if(allowVideo&&!text&&!videoAttempted&&!hardwareFailed&&!videoFailed){
                    if(allowHevc&&!hevcFailed){
                        videoEncoder=gpuCapture.TryCreateEncoder(
                        target,adaptive.VideoBitrate(target),VideoCodec.Hevc);
                        if(videoEncoder==null)hevcFailed=true;
                    }
                    if(videoEncoder==null)videoEncoder=gpuCapture.TryCreateEncoder(
                        target,adaptive.VideoBitrate(target),VideoCodec.H264);
                    textureEncoder=videoEncoder!=null;
                    // videoAttempted is set only when an encoder was created. If both codecs fail,
                    // WriteUpdate below makes its own attempt and sets the flag.
                    videoAttempted=textureEncoder;
                }
                if(textureEncoder){
                    // Frame rate is an explicit bandwidth control. A reliable
                    // control feedback update can lower it; ordinary congestion
                    // must not dump all video onto a few readback bitmaps.
                    CaptureMilliseconds=Math.Max(0,stage.Elapsed.TotalMilliseconds-captureWaitMilliseconds);
                    stage.Restart();
                    // Encodes straight from the GPU texture; neither full nor the pixel buffers
                    // are touched.
                    videoEncoder.Encode(gpuCapture,adaptive.VideoBitrate(target),adaptive.IntervalMilliseconds);
                    EncodeMilliseconds=stage.Elapsed.TotalMilliseconds;
                    area=new Rectangle(Point.Empty,target);changed=video=true;first=false;needsRefinement=false;
                    VideoWritten(videoRefine);
                    refinement=videoRefine;
                    return true;
                }
                // Native-size text reads GPU pixels straight into the comparison buffers and skips
                // the bitmaps, so fullStale forces a full readback the next time a bitmap is
                // needed.
                if(text&&sourceSize==outputSize){
                    WriteTextFromGpu(target,stage,out area);
                    fullStale=true;
                    return true;
                }
                EnsureImages();
                if(frame==CaptureResult.Captured||first||fullStale){
                    // Reads back only the dirty rectangles when full already holds the previous
                    // frame, there is no scaling, and they cover less than half the screen. For
                    // 1920x1080, that means under 1036800 pixels.
                    if(!first&&!fullStale&&sourceSize==outputSize&&gpuCapture.TryGetDirtyRects(dxgiDirty)&&
                       TotalArea(dxgiDirty)<(long)sourceSize.Width*sourceSize.Height/2){
                        for(int i=0;i<dxgiDirty.Count;i++)gpuCapture.ReadbackRect(dxgiDirty[i],full);
                    }else gpuCapture.Readback(full);
                    fullStale=false;
                }
                // Set even for an unchanged frame reaching here for refinement, so the CPU capture
                // below is skipped and full is reused.
                changed=true;
            }catch(VideoException exception){
                if(exception.HResult==AccessLost){
                    Trace.TraceInformation("Windows reset desktop duplication; reopening GPU capture.");
                    // DisposeImages clears the device and size, so the frame after recovery goes
                    // through the rebuild branch.
                    DisposeImages();first=true;gpuLost=true;gpuLostClock.Restart();gpuRetry.Restart();
                    area=Rectangle.Empty;
                    return true;
                }
                if(videoEncoder!=null&&videoEncoder.Codec==VideoCodec.Hevc){
                    Trace.TraceWarning("HEVC hardware encoding stopped; switching to H.264: "+
                        exception.Message);
                    // hevcFailed keeps the recreation on the next call to H.264. first makes its
                    // first frame whole.
                    videoEncoder.Dispose();videoEncoder=null;textureEncoder=false;hevcFailed=true;
                    videoAttempted=false;first=true;
                    area=Rectangle.Empty;
                    return true;
                }
                Trace.TraceWarning("GPU desktop path stopped; using CPU capture/encoding: "+exception.Message);
                // hardwareFailed keeps encoders out of the GPU path and rules out hardware
                // encoders in WriteUpdate. changed stays false, so this same call captures with
                // CopyFromScreen.
                if(videoEncoder!=null)videoEncoder.Dispose();videoEncoder=null;textureEncoder=false;hardwareFailed=true;videoAttempted=false;
                // gpuCapture stays null until a size or device change runs the rebuild, which
                // calls TryCreate again.
                gpuCapture.Dispose();gpuCapture=null;first=true;
            }
        }
        try{
            if(!changed){
                EnsureImages();
                capture.CopyFromScreen(bounds.Location,Point.Empty,bounds.Size,CopyPixelOperation.SourceCopy);
            }
        }catch(Win32Exception exception){
            Trace.TraceWarning("Windows screen capture is temporarily unavailable: "+exception.Message);
            // desktop is reported as empty, and StreamFrames then pauses the shared desktop and
            // resets the reference.
            desktop=Size.Empty;area=Rectangle.Empty;return false;
        }
        // Scaling always redraws from full, so full must hold the current frame before this line.
        if(scaled!=null)resize.DrawImage(full,new Rectangle(Point.Empty,scaled.Size));
        Bitmap frameImage=scaled??full;
        desktop=frameImage.Size;
        CaptureMilliseconds=Math.Max(0,stage.Elapsed.TotalMilliseconds-captureWaitMilliseconds);
        stage.Restart();
        if(text)WriteText(frameImage,out area);
        else WriteUpdate(frameImage,output,adaptive,allowVideo,out area,out refinement,out video,allowHevc,allowLosslessRefinement);
        EncodeMilliseconds=stage.Elapsed.TotalMilliseconds;
        return true;
    }
    /// <summary>
    /// Builds an exact PNG of the whole output frame for idle video refinement. Native size reads
    /// directly into current; scaled output goes through full and scaled first. It returns false
    /// when the PNG is empty or over the frame limit.
    /// </summary>
    private bool TryEncodeIdleGpuPng(Size target,MemoryStream output){
        EnsurePixelBuffers(target);
        if(sourceSize==outputSize)gpuCapture.ReadbackRect(new Rectangle(Point.Empty,target),current);
        else{
            EnsureImages();gpuCapture.Readback(full);
            resize.DrawImage(full,new Rectangle(Point.Empty,scaled.Size));
            ReadPixels(scaled);
        }
        png.Write(current,target.Width,new Rectangle(Point.Empty,target),output);
        return output.Length>0&&output.Length<=Transport.FrameLimit;
    }
    /// <summary>
    /// Reallocating discards the previous pixels, so callers must treat the next frame as whole;
    /// size changes already set first. For 1920x1080, the grid is 30 columns by 17 rows, because
    /// 1080/64 rounds up.
    /// </summary>
    private void EnsurePixelBuffers(Size size){
        int pixels=size.Width*size.Height;
        if(current==null||current.Length!=pixels){current=new int[pixels];previous=new int[pixels];}
        if(grid!=size){
            grid=size;columns=(grid.Width+Cell-1)/Cell;rows=(grid.Height+Cell-1)/Cell;
            dirty=new bool[columns*rows];lossy=new bool[dirty.Length];taken=new bool[dirty.Length];
        }
    }
    /// <summary>
    /// Follows one of three readback paths, and in each one previous ends with the newest pixels. A
    /// whole frame reads straight into previous. Dirty rectangles read into current and are copied
    /// across by MarkChangedRegions. A full compare reads into current and then exchanges the
    /// buffers.
    /// </summary>
    private void WriteTextFromGpu(Size desktop,Stopwatch stage,out Rectangle area){
        EnsurePixelBuffers(desktop);
        area=Rectangle.Empty;
        bool whole=first;
        int changed;
        if(whole){
            gpuCapture.ReadbackRect(new Rectangle(Point.Empty,desktop),previous);
            CaptureMilliseconds=Math.Max(0,stage.Elapsed.TotalMilliseconds-captureWaitMilliseconds);
            stage.Restart();
            first=false;changed=MarkChanged(desktop,true);
        }else if(gpuCapture.TryGetDirtyRects(dxgiDirty)&&TotalArea(dxgiDirty)<(long)desktop.Width*desktop.Height/2){
            for(int i=0;i<dxgiDirty.Count;i++)gpuCapture.ReadbackRect(dxgiDirty[i],current);
            CaptureMilliseconds=Math.Max(0,stage.Elapsed.TotalMilliseconds-captureWaitMilliseconds);
            stage.Restart();
            changed=MarkChangedRegions(desktop,dxgiDirty);
        }else{
            gpuCapture.ReadbackRect(new Rectangle(Point.Empty,desktop),current);
            CaptureMilliseconds=Math.Max(0,stage.Elapsed.TotalMilliseconds-captureWaitMilliseconds);
            stage.Restart();
            changed=MarkChanged(desktop,false);
            int[] swap=previous;previous=current;current=swap;
        }
        if(changed>0)BuildLosslessPatches(desktop,whole,out area);
        EncodeMilliseconds=stage.Elapsed.TotalMilliseconds;
    }
    /// <summary>
    /// Sums in long so that many large rectangles cannot overflow int.
    /// </summary>
    private static long TotalArea(System.Collections.Generic.List<Rectangle> rects){
        long total=0;
        for(int i=0;i<rects.Count;i++)total+=(long)rects[i].Width*rects[i].Height;
        return total;
    }
    /// <summary>
    /// Only cells under the given regions can become dirty. Each region row is compared, ignoring
    /// the top byte, and then copied into previous. Once a cell is found dirty, its later rows skip
    /// the comparison but are still copied. The local first here is a column index, not the field.
    /// </summary>
    private int MarkChangedRegions(Size desktop,System.Collections.Generic.List<Rectangle> regions){
        Array.Clear(dirty,0,dirty.Length);int changed=0;int width=desktop.Width;
        for(int r=0;r<regions.Count;r++){
            Rectangle region=regions[r];
            int first=region.Left/Cell,last=(region.Right-1)/Cell;
            for(int py=region.Top;py<region.Bottom;py++){
                int row=py*width;
                int tileRow=(py/Cell)*columns;
                for(int c=first;c<=last;c++){
                    int xStart=Math.Max(region.Left,c*Cell),xEnd=Math.Min(region.Right,(c+1)*Cell);
                    int cell=tileRow+c;
                    if(!dirty[cell]){
                        for(int i=row+xStart;i<row+xEnd;i++)
                            if(((previous[i]^current[i])&0x00ffffff)!=0){dirty[cell]=true;changed++;break;}
                    }
                }
                Array.Copy(current,row+region.Left,previous,row+region.Left,region.Width);
            }
        }
        return changed;
    }
    /// <summary>
    /// CPU text path. It reads the bitmap, compares it with the last frame, and exchanges the
    /// buffers so previous holds the new pixels for tile encoding.
    /// </summary>
    private void WriteText(Bitmap frame,out Rectangle area){
        Size desktop=frame.Size;area=Rectangle.Empty;ReadPixels(frame);
        bool whole=first;
        int changed=MarkChanged(desktop,whole);
        int[] swap=previous;previous=current;current=swap;first=false;
        if(changed==0)return;
        BuildLosslessPatches(desktop,whole,out area);
    }
    private void BuildLosslessPatches(Size desktop,bool whole,out Rectangle area){
        // The area is the whole desktop for a first frame, otherwise the pixel bounds of the dirty
        // cells. Merging with edge 4 caps each patch at 4x4 cells, which is 256 pixels square.
        area=whole?new Rectangle(Point.Empty,desktop):Bounds(dirty,desktop);
        Merge(dirty,4,desktop,int.MaxValue);
        // With too many patches, fixed tiles over the bounding area replace them; these also cover
        // unchanged cells inside that area.
        if(patches.Count>MaxTransactionTiles){
            patches.Clear();
            foreach(Rectangle tile in LosslessTiles(area))patches.Add(tile);
        }
        losslessFrame=true;
    }
    /// <summary>
    /// Yields tiles row by row. Tiles on the right and bottom edges are clipped to the area, so an
    /// area that is not a multiple of the tile size ends with narrower or shorter tiles.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Rectangle> LosslessTiles(Rectangle area){
        for(int iy=area.Top;iy<area.Bottom;iy+=Transport.TextTileSize)for(int ix=area.Left;ix<area.Right;ix+=Transport.TextTileSize)
            yield return new Rectangle(ix,iy,Math.Min(Transport.TextTileSize,area.Right-ix),Math.Min(Transport.TextTileSize,area.Bottom-iy));
    }
    /// <summary>
    /// Locks the frame as 32-bit RGB. When rows are tightly packed, it copies in one call;
    /// otherwise it copies row by row, skipping stride padding.
    /// </summary>
    private void ReadPixels(Bitmap frame){
        EnsurePixelBuffers(frame.Size);
        BitmapData data=frame.LockBits(new Rectangle(Point.Empty,frame.Size),ImageLockMode.ReadOnly,PixelFormat.Format32bppRgb);
        try{if(data.Stride==frame.Width*4)System.Runtime.InteropServices.Marshal.Copy(data.Scan0,current,0,current.Length);
        else for(int y=0;y<frame.Height;y++)System.Runtime.InteropServices.Marshal.Copy(data.Scan0+y*data.Stride,current,y*frame.Width,frame.Width);}
        finally{frame.UnlockBits(data);}
    }
    /// <summary>
    /// Does nothing while full exists, so a size change needs DisposeImages first, as the rebuild
    /// in TryWriteUpdate does. scaled and resize exist only when output and source sizes differ.
    /// </summary>
    private void EnsureImages(){
        if(full!=null)return;
        full=new Bitmap(sourceSize.Width,sourceSize.Height,PixelFormat.Format32bppRgb);capture=Graphics.FromImage(full);
        if(sourceSize!=outputSize){scaled=new Bitmap(outputSize.Width,outputSize.Height,PixelFormat.Format32bppRgb);
            resize=Graphics.FromImage(scaled);resize.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;}
    }
    private void SendLosslessFrame(Stream stream,FrameWindow window,Size size,MemoryStream encoded,CancellationToken stopped){
        // The lossless frame is bracketed by ImageBegin (width, height, tile count) and a closing
        // ImageCommit byte, so the viewer can present all tiles together.
        byte[] header=new byte[9];header[0]=Transport.ImageBegin;
        // Width and height are cast to ushort and written with BitConverter in machine byte order.
        Buffer.BlockCopy(BitConverter.GetBytes((ushort)size.Width),0,header,1,2);
        Buffer.BlockCopy(BitConverter.GetBytes((ushort)size.Height),0,header,3,2);
        Buffer.BlockCopy(BitConverter.GetBytes(patches.Count),0,header,5,4);
        stream.Write(header,0,header.Length);
        // With four or more patches and more than one processor, every tile is encoded in parallel
        // before any is sent. This works only because previous stays unchanged until sending ends.
        if(patches.Count>=4&&Environment.ProcessorCount>1){
            Stopwatch parallel=Stopwatch.StartNew();
            var packets=new byte[patches.Count][];var lengths=new int[patches.Count];
            int[] pixels=previous;
            var workerEncoder=new ThreadLocal<PngEncoder>(()=>new PngEncoder());
            // trackAllValues is true, so every per-thread stream can be disposed in the finally
            // block.
            var workerStream=new ThreadLocal<MemoryStream>(()=>new MemoryStream(MaxUiPatchBytes),true);
            try{
                System.Threading.Tasks.Parallel.For(0,patches.Count,i=>{
                    Rectangle area=patches[i];MemoryStream local=workerStream.Value;
                    workerEncoder.Value.Write(pixels,size.Width,area,local);
                    int bytes=checked((int)local.Length);var packet=new byte[DesktopUpdate.HeaderSize+bytes];
                    DesktopUpdate.WriteHeader(packet,size,area,bytes,false);
                    Buffer.BlockCopy(local.GetBuffer(),0,packet,DesktopUpdate.HeaderSize,bytes);
                    packets[i]=packet;lengths[i]=bytes;
                });
            }finally{
                workerEncoder.Dispose();
                foreach(MemoryStream workerOutput in workerStream.Values)workerOutput.Dispose();
                workerStream.Dispose();
            }
            EncodeMilliseconds+=parallel.Elapsed.TotalMilliseconds;
            for(int i=0;i<patches.Count;i++){
                // Packets are reserved and written in patch order. Only the last one passes true
                // as the third argument, marking the end of the transaction.
                window.Reserve(lengths[i],stopped,i==patches.Count-1,true);
                stream.Write(packets[i],0,DesktopUpdate.HeaderSize+lengths[i]);
            }                                   
        }else for(int i=0;i<patches.Count;i++)
            SendLosslessTile(stream,window,size,patches[i],encoded,stopped,i==patches.Count-1);
        // Written after every tile, including when the tile list is empty.
        stream.WriteByte(Transport.ImageCommit);
    }
    /// <summary>
    /// Encodes the tile from previous with the shared encoder and stream, then reserves window room
    /// before writing. complete marks the transaction's final tile.
    /// </summary>
    private void SendLosslessTile(Stream stream,FrameWindow window,Size size,Rectangle tile,MemoryStream encoded,CancellationToken stopped,bool complete){
        Stopwatch stage=Stopwatch.StartNew();
        png.Write(previous,size.Width,tile,encoded);
        EncodeMilliseconds+=stage.Elapsed.TotalMilliseconds;
        int bytes=checked((int)encoded.Length);
        window.Reserve(bytes,stopped,complete,true);
        DesktopUpdate.Send(stream,size,tile,encoded,false,EnsureSendBuffer(bytes));
    }
    // A lossless surface or text edit is often a thin stripe. Sample the
    // patch on a coarser grid and require mostly flat neighbours before
    // spending another PNG pass on it; large noisy photography stays on JPEG.
    private static bool PreferLosslessPatch(int[] pixels,Size desktop,Rectangle area){
        // Only patches larger than eight cells and no larger than the smaller of the pixel cap and
        // a quarter of the desktop qualify. Smaller patches are already PNG in SendPatches.
        int pixelsInArea=area.Width*area.Height;
        if(pixelsInArea<=Cell*Cell*8||pixelsInArea>Math.Min(MaxUiPatchPixels,desktop.Width*desktop.Height/4))return false;
        int smooth=0,samples=0;
        // Samples every fourth row and column from Left+1 and compares each sample with its left
        // neighbour, ignoring the top byte. A 200x200 patch gives 2500 samples and needs at least
        // 1250 equal pairs.
        for(int y=area.Top;y<area.Bottom;y+=4)for(int x=area.Left+1;x<area.Right;x+=4){
            int index=y*desktop.Width+x;
            if(((pixels[index]^pixels[index-1])&0x00ffffff)==0)smooth++;
            samples++;
        }
        return samples!=0&&smooth*2>=samples;
    }
    /// <summary>
    /// Encodes each patch as PNG from previous or as JPEG cropped from the bitmap. Both hold the
    /// same frame. Cells sent as JPEG are marked lossy so idle refinement can replace them later.
    /// </summary>
    private void SendPatches(Stream stream,FrameWindow window,Size size,MemoryStream encoded,CancellationToken stopped){
        Bitmap image=scaled??full;
        for(int i=0;i<patches.Count;i++){
            Rectangle area=patches[i];
            Stopwatch stage=Stopwatch.StartNew();
            // Small patches and refinement patches always go as exact PNG; a refinement must
            // remove the JPEG loss.
            bool useImage=patchRefinement||area.Width*area.Height<=Cell*Cell*8;
            if(useImage)png.Write(previous,size.Width,area,encoded);
            else if(PreferLosslessPatch(previous,size,area)){
                // Desktop UI strokes and text are usually a thin stripe while
                // photographic noise is a large fill. Exact PNG preserves the
                // UI frame; reject only an implausibly large noisy PNG and
                // send it through the compatible JPEG.
                png.Write(previous,size.Width,area,encoded);useImage=encoded.Length<=MaxUiPatchBytes;
            }
            if(!useImage){
                using(Bitmap crop=image.Clone(area,PixelFormat.Format32bppRgb)){
                    // Uses the quality WriteUpdate set from the adaptive controller, lowering it
                    // as needed down to 60.
                    bool fits=TryEncodeJpeg(crop,encoded);
                    if(!fits){
                        // A patch can never force a bounded transaction into
                        // sending one enormous compatibility JPEG. Send it
                        // as exact PNG tiles instead.
                        EncodeMilliseconds+=stage.Elapsed.TotalMilliseconds;
                        foreach(Rectangle tile in LosslessTiles(area))
                            SendLosslessTile(stream,window,size,tile,encoded,stopped,
                                i==patches.Count-1&&tile.Right==area.Right&&tile.Bottom==area.Bottom);
                        // The tiles are exact, so their cells no longer need refinement.
                        SetCells(lossy,area,false);
                        continue;
                    }
                }
            }
            SetCells(lossy,area,!useImage);
            EncodeMilliseconds+=stage.Elapsed.TotalMilliseconds;
            // Only the last patch marks the end of the frame for the window.
            int bytes=checked((int)encoded.Length);window.Reserve(bytes,stopped,i==patches.Count-1,true);
            DesktopUpdate.Send(stream,size,area,encoded,false,EnsureSendBuffer(bytes));
        }
        // Any lossy cell keeps idle refinement armed for WriteUpdate.
        needsRefinement=Array.IndexOf(lossy,true)>=0;
    }
    /// <summary>
    /// With all set, marks every cell and returns the cell count without comparing. Otherwise it
    /// scans each pixel row by cell and stops a cell at its first difference in the low 24 bits. At
    /// width 1920, column 29 spans pixels 1856 to 1919.
    /// </summary>
    private int MarkChanged(Size desktop,bool all){
        if(all){for(int i=0;i<dirty.Length;i++)dirty[i]=true;return dirty.Length;}
        Array.Clear(dirty,0,dirty.Length);int changed=0,width=desktop.Width;
        for(int y=0;y<desktop.Height;y++){
            int row=y*width,line=(y/Cell)*columns;
            for(int c=0;c<columns;c++){
                if(dirty[line+c])continue;
                int end=row+Math.Min(width,(c+1)*Cell);
                for(int i=row+c*Cell;i<end;i++)if(((previous[i]^current[i])&0x00ffffff)!=0){dirty[line+c]=true;changed++;break;}
            }
        }
        return changed;
    }
    /// <summary>
    /// Returns the pixel bounds of marked cells clipped to the desktop, or Empty when no cell is
    /// marked; bottom stays 0 in that case.
    /// </summary>
    private Rectangle Bounds(bool[] cells,Size desktop){
        int left=columns,top=rows,right=0,bottom=0;
        for(int y=0;y<rows;y++)for(int x=0;x<columns;x++)if(cells[y*columns+x]){
            left=Math.Min(left,x);top=Math.Min(top,y);right=Math.Max(right,x+1);bottom=Math.Max(bottom,y+1);
        }
        return bottom==0?Rectangle.Empty:Rectangle.FromLTRB(left*Cell,top*Cell,Math.Min(desktop.Width,right*Cell),Math.Min(desktop.Height,bottom*Cell));
    }
    /// <summary>
    /// Greedy row-major packing. From each free marked cell, the run grows right up to edge cells,
    /// then downward while the whole run width stays free and marked. With edge 4, a 6x2 block
    /// becomes a 4x2 rectangle and a 2x2 rectangle. It stops once limit patches exist.
    /// </summary>
    private void Merge(bool[] cells,int edge,Size desktop,int limit){
        patches.Clear();Array.Clear(taken,0,taken.Length);
        for(int y=0;y<rows;y++)for(int x=0;x<columns;x++){
            int start=y*columns+x;if(!cells[start]||taken[start])continue;
            if(patches.Count==limit)return;
            int width=1,height=1;
            while(width<edge&&x+width<columns&&cells[start+width]&&!taken[start+width])width++;
            while(height<edge&&y+height<rows){
                int line=start+height*columns,index=0;
                while(index<width&&cells[line+index]&&!taken[line+index])index++;
                if(index<width)break;height++;
            }
            for(int yy=0;yy<height;yy++)for(int xx=0;xx<width;xx++)taken[start+yy*columns+xx]=true;
            patches.Add(Rectangle.FromLTRB(x*Cell,y*Cell,Math.Min(desktop.Width,(x+width)*Cell),Math.Min(desktop.Height,(y+height)*Cell)));
        }
    }
    /// <summary>
    /// Sets every cell the area overlaps, rounding the right and bottom edges up to whole cells.
    /// </summary>
    private void SetCells(bool[] cells,Rectangle area,bool value){
        for(int y=area.Top/Cell;y<(area.Bottom+Cell-1)/Cell;y++)for(int x=area.Left/Cell;x<(area.Right+Cell-1)/Cell;x++)cells[y*columns+x]=value;
    }
    /// <summary>
    /// Doubles the group span until there are at most twice MaxPatches groups, then unions the
    /// dirty cells in each group. On a 30x17 grid, span 2 gives 135 groups and span 4 gives 40.
    /// </summary>
    private void GroupDirtyCells(){
        int span=1,groupColumns,groupRows;
        do{span*=2;groupColumns=(columns+span-1)/span;groupRows=(rows+span-1)/span;}
        while(groupColumns*groupRows>MaxPatches*2);
        Rectangle[] groups=new Rectangle[groupColumns*groupRows];
        for(int y=0;y<rows;y++)for(int x=0;x<columns;x++)if(dirty[y*columns+x]){
            Rectangle cell=Rectangle.FromLTRB(x*Cell,y*Cell,Math.Min(grid.Width,(x+1)*Cell),Math.Min(grid.Height,(y+1)*Cell));
            int group=(y/span)*groupColumns+x/span;
            groups[group]=groups[group].IsEmpty?cell:Rectangle.Union(groups[group],cell);
        }
        patches.Clear();
        foreach(Rectangle group in groups)if(!group.IsEmpty)patches.Add(group);
    }
    private void LimitImagePatches(Rectangle bounds){
        if(patches.Count<=MaxPatches)return;
        // Pre-grouping bounds the number of pairs the quadratic search below must scan.
        if(patches.Count>MaxPatches*2)GroupDirtyCells();
        // Merge by the smallest extra area, not edge-adjacency order, so a
        // large scattered change does not leave ragged damage behind.
        while(patches.Count>MaxPatches){
            int best=int.MaxValue,bi=0,bj=1;
            for(int i=0;i<patches.Count;i++)for(int j=i+1;j<patches.Count;j++){
                Rectangle a=patches[i],b=patches[j],joined=Rectangle.Union(a,b);
                // Overlapping rectangles can give negative waste, so such pairs merge first.
                int waste=joined.Width*joined.Height-a.Width*a.Height-b.Width*b.Height;
                if(waste<best){best=waste;bi=i;bj=j;}
            }
            patches[bi]=Rectangle.Union(patches[bi],patches[bj]);
            patches.RemoveAt(bj);
        }
        int total=0;foreach(Rectangle patch in patches)
            total+=patch.Width*patch.Height;
        // When the patches together cover at least the dirty bounds, one rectangle over those
        // bounds replaces them.
        if(total>=bounds.Width*bounds.Height){patches.Clear();patches.Add(bounds);}
    }
    /// <summary>
    /// CPU update path. It may create a video encoder, compares the frame with the last one, and
    /// then chooses among video, idle refinement, whole JPEG, lossless tiles or JPEG/PNG patches.
    /// </summary>
    private void WriteUpdate(Bitmap frame,MemoryStream output,AdaptiveTransmission adaptive,bool allowVideo,out Rectangle area,out bool refinement,out bool video,bool allowHevc=false,bool allowLosslessRefinement=false){
        Size desktop=frame.Size;refinement=video=false;
        if(!allowVideo&&videoEncoder!=null){videoEncoder.Dispose();videoEncoder=null;first=true;}
        if(allowVideo&&!videoFailed&&!videoAttempted){
            videoAttempted=true;
            // HEVC is tried only when hardware has not failed. H.264 requests hardware only under
            // the same condition.
            if(allowHevc&&!hevcFailed&&!hardwareFailed){
                videoEncoder=VideoEncoder.TryCreate(
                    desktop,adaptive.VideoBitrate(desktop),true,VideoCodec.Hevc);
                if(videoEncoder==null)hevcFailed=true;
            }
            if(videoEncoder==null)videoEncoder=VideoEncoder.TryCreate(
                desktop,adaptive.VideoBitrate(desktop),!hardwareFailed,VideoCodec.H264);
        }
        Rectangle bounds=new Rectangle(Point.Empty,desktop);
        ReadPixels(frame);
        bool whole=first;
        int changed=MarkChanged(desktop,whole);first=false;
        int[] swap=previous;previous=current;current=swap;
        // The area must be non-empty for StreamFrames to send anything.
        area=whole?bounds:Bounds(dirty,desktop);
        if(changed==0){
            if(videoEncoder!=null){
                // An unchanged screen under video gets either a refinement encode or the single
                // idle PNG, never patch refinement.
                if(CanRefineVideo(allowVideo,false,adaptive.IntervalMilliseconds)){
                    try{videoEncoder.Encode(frame,adaptive.VideoBitrate(desktop),adaptive.IntervalMilliseconds);}
                    catch(VideoException exception){
                        Trace.TraceWarning("Video refinement skipped: "+exception.Message);
                        videoRefinements=0;return;
                    }
                    VideoWritten(true);
                    area=bounds;video=refinement=true;
                }
                else if(CanSendIdleVideoPng(allowVideo,false,allowLosslessRefinement)){
                    png.Write(previous,desktop.Width,bounds,output);
                    videoLosslessPending=false;
                    if(output.Length>0&&output.Length<=Transport.FrameLimit){
                        area=bounds;refinement=videoLosslessRefinement=true;
                    }
                }
                return;
            }
            if(!needsRefinement||unchanged.ElapsedMilliseconds<750)return;
            // Picks up to twelve lossy regions of at most 4x4 cells. area only needs to be
            // non-empty here, because SendPatches sends every patch.
            Merge(lossy,4,desktop,RefinementTiles);
            if(patches.Count==0){needsRefinement=false;return;}
            area=patches[0];refinement=patchFrame=patchRefinement=true;return;
        }
        unchanged.Restart();
        if(videoEncoder!=null){
            area=bounds;
            try{
                videoEncoder.Encode(frame,adaptive.VideoBitrate(desktop),adaptive.IntervalMilliseconds);
                needsRefinement=false;video=true;VideoWritten(false);
                return;
            }catch(VideoException exception){
                Trace.TraceWarning("Video encoding stopped: "+exception.Message);
                bool hardware=videoEncoder.Hardware;hardwareFailed|=hardware;
                videoEncoder.Dispose();videoEncoder=null;
                // A failed hardware encoder is replaced with software H.264. If that also fails,
                // videoFailed ends video for this object, and whole sends this frame as a full
                // JPEG.
                if(hardware)videoEncoder=VideoEncoder.TryCreate(desktop,
                    adaptive.VideoBitrate(desktop),false,VideoCodec.H264);
                videoFailed=videoEncoder==null;
                whole=true;
            }
        }
        SetQuality(adaptive.Quality);
        if(whole){
            if(!TryEncodeJpeg(frame,output)){
                // A whole frame that cannot fit even at minimum JPEG quality
                // is sent as exact 256px tiles, but only in modern mode;
                // legacy first frames keep their whole-frame JPEG contract.
                if(!adaptive.Modern)throw new InvalidDataException("Desktop image exceeds the protocol limit at minimum quality.");
                // Lossless tiles replace the whole-frame JPEG, so no cell is left lossy.
                patches.Clear();foreach(Rectangle tile in LosslessTiles(bounds))patches.Add(tile);
                Array.Clear(lossy,0,lossy.Length);area=bounds;needsRefinement=false;
                losslessFrame=true;return;
            }
            // A whole JPEG leaves every cell lossy, so refinement starts once the screen is idle.
            for(int i=0;i<lossy.Length;i++)lossy[i]=true;needsRefinement=true;
        }else{
            // Unbounded edge turns each horizontal run of dirty cells into one patch, extended
            // downward. LimitImagePatches then cuts the list to MaxPatches.
            Merge(dirty,int.MaxValue,desktop,int.MaxValue);
            LimitImagePatches(area);
            patchFrame=true;
        }
    }
    // Capture and control run on this same sender pump thread. The control
    // stream is an optional latency-critical companion; ordinary messages
    // remain on the primary stream so the historical one-socket protocol is
    // unchanged. Cursor forms travel on cursorStream as an independent window
    // so a ready cached image is not queued behind desktop video.
    internal static void StreamFrames(Stream stream,FrameWindow window,SharedDesktop desktop,bool withDisplays,bool withVideo,CancellationToken stopped,bool withStatistics=false,bool followInputDesktop=false,bool withLocalControl=false,bool modern=false,Action reportSendPressure=null,Stream controlStream=null,Stream cursorStream=null){
        var control=controlStream??stream;
        var inputDesktop=new InputDesktop();
        try{
        using(new StreamTimerResolution())using(var capture=new ScreenCapture())using(var encoded=new MemoryStream())using(var cursor=new CursorCapture()){
            Stopwatch interval=new Stopwatch(),keepAlive=Stopwatch.StartNew(),probe=Stopwatch.StartNew(),desktopChange=new Stopwatch(),work=new Stopwatch(),statisticsInterval=new Stopwatch();
            bool attempted=false,transportPending=false;
            var transmission=new AdaptiveTransmission(false);DisplayLayout sent=null;byte flags=0;
            while(!stopped.IsCancellationRequested){
                interval.Restart();
                bool shouldObserveTransmission=modern&&window.Modern;
                // Switching between modern and legacy measurement rebuilds the adaptive controller
                // and forces a whole frame.
                if(shouldObserveTransmission!=attempted){
                    attempted=shouldObserveTransmission;
                    transmission=new AdaptiveTransmission(shouldObserveTransmission);
                    transmission.StartMeasurement(probe.Elapsed.TotalMilliseconds,window.AcknowledgedBytes);
                    capture.ResetReference();
                }
                bool onInputDesktop=true;
                if(followInputDesktop){
                    onInputDesktop=inputDesktop.Activate(delegate{desktop.Pause();capture.DisposeImages();capture.ResetReference();},out bool changed);
                    if(changed)desktopChange.Reset();
                }
                // Displays are enumerated at most once a second. After an input desktop change,
                // the stopwatch reset makes this run immediately.
                if(!desktopChange.IsRunning||desktopChange.ElapsedMilliseconds>=1000){desktop.Refresh(Display.Enumerate());desktopChange.Restart();}
                DisplayLayout layout=desktop.Layout;
                // The viewer receives the new layout this pass, so the next image must be whole.
                if(!ReferenceEquals(layout,sent))capture.ResetReference();
                // Before the first capture, the protocol's default desktop size stands in for
                // sizing the bitrate.
                window.SetInterval(transmission.IntervalMilliseconds,transmission.VideoBitrate(capture.outputSize.IsEmpty?new Size(Transport.DesktopWidth,Transport.DesktopHeight):capture.outputSize));
                work.Restart();window.WaitForRoom(stopped);
                // Time spent waiting for window room counts as separation, not work, in the
                // adaptive measurement.
                double separation=work.Elapsed.TotalMilliseconds;
                work.Restart();
                Size desktopSize=Size.Empty;Rectangle area=Rectangle.Empty;
                bool refinement=false,video=false;
                // Read before capture; an update that re-establishes the reference is left out of
                // adaptive measurement.
                bool pendingChange=capture.first||capture.capturedDevice==null;
                bool writable=onInputDesktop&&layout!=null&&inputDesktop.IsAvailable()&&
                    capture.TryWriteUpdate(layout.Displays[layout.Selected],encoded,transmission,
                        withVideo&&!window.VideoDisabled,out desktopSize,out area,out refinement,out video,
                        window.Profile,Math.Min(20,transmission.IntervalMilliseconds),
                        shouldObserveTransmission&&window.HevcAllowed,shouldObserveTransmission&&window.VideoRefinementAllowed);
                double captureElapsed=work.Elapsed.TotalMilliseconds;
                if(!writable){desktop.Pause();capture.ResetReference();layout=desktop.Layout;}
                else if(!desktop.Show(layout,inputDesktop.Name))continue;
                if(layout!=null&&!ReferenceEquals(layout,sent)){
                    if(withDisplays)layout.Write(stream);
                    sent=layout;
                }
                if(shouldObserveTransmission&&writable&&layout!=null){
                    // StreamReady is written once per stream to announce the modern transport.
                    if(!transportPending){control.WriteByte(Transport.StreamReady);transportPending=true;}
                    cursor.Write(control,layout,false,
                        capture.gpuCapture!=null&&capture.gpuCapture.CursorEmbedded,
                        window.CursorCacheAllowed,cursorStream);
                }
                // Flag bits: DesktopPaused when not writable, InputBlocked and LocalControl.
                byte next=(byte)((writable?0:Transport.DesktopPaused)|(desktop.InputBlocked?Transport.InputBlocked:0)|
                    (withLocalControl&&desktop.LocalControl?Transport.LocalControl:0));
                // Status is sent only when the flag byte changes. The local flags copy starts at
                // zero, so a zero byte is never sent first.
                if(withDisplays&&next!=flags){control.Write(new byte[]{Transport.DesktopStatus,next},0,2);flags=next;}
                if(!area.IsEmpty){
                    work.Restart();
                    double encode=capture.EncodeMilliseconds;
                    // Checked in this order, because several flags could otherwise appear to
                    // apply. Lossless transactions and patch frames handle their own reservations.
                    if(capture.losslessFrame)capture.SendLosslessFrame(stream,window,desktopSize,encoded,stopped);
                    else if(capture.patchFrame)capture.SendPatches(stream,window,desktopSize,encoded,stopped);
                    else if(capture.videoLosslessRefinement){
                        int bytes=checked((int)encoded.Length);window.Reserve(bytes,stopped,true,false);
                        DesktopUpdate.SendKind(stream,desktopSize,area,encoded,Transport.VideoRefinement,
                            capture.EnsureSendBuffer(bytes));
                    }else if(video){
                        int bytes=capture.videoEncoder.EncodedLength;
                        byte kind=capture.videoEncoder.Codec==VideoCodec.Hevc?Transport.HevcFrame:Transport.VideoFrame;
                        window.Reserve(bytes,stopped,true,true);
                        DesktopUpdate.SendPacketKind(stream,desktopSize,area,
                            capture.videoEncoder.PacketBuffer,bytes,kind);
                    }else{
                        int bytes=checked((int)encoded.Length);window.Reserve(bytes,stopped,true,true);
                        DesktopUpdate.Send(stream,desktopSize,area,encoded,false,capture.EnsureSendBuffer(bytes));
                    }
                    // Encoding done while sending counts as capture work, not as time spent
                    // waiting on the link.
                    double encoding=capture.EncodeMilliseconds-encode;
                    captureElapsed+=encoding;
                    separation+=Math.Max(0,work.Elapsed.TotalMilliseconds-encoding);
                    // Refinements and reference-reset frames are not typical frames, so they do
                    // not feed the adaptive controller.
                    if(!refinement&&!pendingChange){
                        if(!video)transmission.LimitQuality(capture.jpegQuality);
                        bool transmissionPressure=transmission.Observe(
                            probe.Elapsed.TotalMilliseconds,captureElapsed,separation,window.QueueDelayMilliseconds,
                            window.AcknowledgedBytes,window.Feedback,capture.captureWaitMilliseconds);
                        if(transmissionPressure&&reportSendPressure!=null)
                            reportSendPressure();
                    }
                    keepAlive.Restart();
                }else if(keepAlive.ElapsedMilliseconds>=2000){
                    // When nothing was sent for two seconds, a KeepAlive byte goes on each stream.
                    control.WriteByte(Transport.KeepAlive);if(!ReferenceEquals(control,stream))stream.WriteByte(Transport.KeepAlive);keepAlive.Restart();
                }
                if(withStatistics&&writable&&(!statisticsInterval.IsRunning||statisticsInterval.ElapsedMilliseconds>=1000)){
                    new StreamStatistics{Encoder=(byte)(capture.videoEncoder==null?0:
                        capture.videoEncoder.Hardware?1:2),Quality=(byte)transmission.Quality,
                        FramesPerSecond=(byte)transmission.FramesPerSecond,
                        Bitrate=capture.videoEncoder==null?0:transmission.VideoBitrate(desktopSize),
                        Work=transmission.WorkMilliseconds,Blocked=transmission.BlockedMilliseconds,
                        Queue=transmission.QueueMilliseconds}.Write(control);
                    // Append the capture and encode split after the core
                    // statistics for modern receivers.
                    if(shouldObserveTransmission){
                        byte[] payload=new byte[5];payload[0]=Transport.StreamTimings;
                        // Times are sent in tenths of a millisecond and capped at 65535; 12.34 ms
                        // is sent as 123.
                        Buffer.BlockCopy(BitConverter.GetBytes((ushort)Math.Min(65535,capture.CaptureMilliseconds*10)),0,payload,1,2);
                        Buffer.BlockCopy(BitConverter.GetBytes((ushort)Math.Min(65535,capture.EncodeMilliseconds*10)),0,payload,3,2);
                        control.Write(payload,0,payload.Length);
                    }
                    statisticsInterval.Restart();
                }
                int elapsed=(int)interval.ElapsedMilliseconds;
                // When not writable, the loop polls every 200 ms. With GPU pacing, the wait aims
                // at two ms before one interval after the last acquired frame, with a floor of 2
                // minus elapsed and a cap of 1000. With interval 16, a frame acquired 5 ms ago and
                // 6 ms elapsed, the wait is 9.
                int wait=!writable?200-elapsed:(capture.Paced?
                    Math.Max(2-elapsed,(int)Math.Min(1000,transmission.IntervalMilliseconds-2-
                        (Stopwatch.GetTimestamp()-capture.FrameAcquiredAt)*1000.0/Stopwatch.Frequency)):
                    transmission.IntervalMilliseconds-elapsed);
                // WaitOne returns true once cancellation is signalled, which ends streaming.
                if(wait>0&&stopped.WaitHandle.WaitOne(wait))return;
            }
        }
        }finally{if(inputDesktop!=null)inputDesktop.Dispose();}
    }
    /// <summary>
    /// Clearing capturedDevice and sourceSize makes the next TryWriteUpdate run its rebuild branch,
    /// including a new GPU capture.
    /// </summary>
    private void DisposeImages(){
        if(videoEncoder!=null)videoEncoder.Dispose();
        if(gpuCapture!=null)gpuCapture.Dispose();
        videoEncoder=null;gpuCapture=null;
        if(resize!=null)resize.Dispose();
        if(scaled!=null)scaled.Dispose();
        if(capture!=null)capture.Dispose();
        if(full!=null)full.Dispose();
        resize=null;scaled=null;capture=null;full=null;
        capturedDevice=null;sourceSize=Size.Empty;textureEncoder=false;
    }
    /// <summary>
    /// The quality parameter is disposed here and never recreated, so this object cannot be reused
    /// afterwards.
    /// </summary>
    public void Dispose(){DisposeImages();quality.Dispose();}
}
