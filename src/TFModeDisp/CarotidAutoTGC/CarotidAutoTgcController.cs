/*
 * Drives carotid-based automatic gray TGC and vessel-angle tracking through AutoGrayTGC.dll, using
 * results from a registered ICarotidDetectService. Detect crops the tissue region of a frame into
 * a vessel bitmap, records the crop rectangle and pushes the bitmap to the service, while
 * OnDetectInfoUpdate stores a detection result under _sync. AdjustTgc and GetAngleOfVessel read
 * that result under the same lock and pass its contour, timestamps and the crop offsets, together
 * with the current image, to native code. GetAngleOfVessel then raises the returned angle and four
 * corners as a VesselTrackResult on a render record. Reset restores a result flagged unchanged so
 * both return early, and Dispose resets and frees the native handle.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Render;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Interfaces;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.CarotidAutoTGC
{
    public class CarotidAutoTgcController
    {
        /// <summary>
        /// Latest detection result, replaced as a whole by OnDetectInfoUpdate and Reset and read by
        /// AdjustTgc and GetAngleOfVessel; all four touch it only while holding _sync.
        /// </summary>
        public CarotidDetectInfo CarotidDetectInfo { get; private set; }
        
        /// <summary>
        /// Bound to the detect service's PushOneImage; Detect hands each cropped vessel bitmap to
        /// it.
        /// </summary>
        private readonly Action<BitmapInfo> _detectAction;
        private readonly IntPtr _handler;
        /// <summary>
        /// Result with Changed false and an error frame time; Reset puts it back so AdjustTgc and
        /// GetAngleOfVessel return early until a changed result is stored.
        /// </summary>
        private readonly CarotidDetectInfo _defaultDetectInfo;
        private object _sync;
        /// <summary>
        /// Crop rectangle from the most recent Detect call, written outside the lock; its Left and
        /// Top go to native code as XOffset and YOffset alongside the contour.
        /// </summary>
        private IntRect _imageBoundary;

        /// <summary>
        /// Only when an ICarotidDetectService is registered are the detect action, the native
        /// handle and the default result set; otherwise they keep their default values and the
        /// handle stays IntPtr.Zero.
        /// </summary>
        public CarotidAutoTgcController(ImagePP imagePP)
        {
            _detectAction = null;
            _sync = new object();
            var Service = ServiceManager.Instance.GetService<ICarotidDetectService>();
            if (Service != null)
            {
                _detectAction = Service.PushOneImage;
                _handler = CarotidAutoTgcProxy.PIA_CarotidAutoGrayTGC1(imagePP.Handle);
                _defaultDetectInfo = new CarotidDetectInfo()
                {
                    Changed = false,
                    FrameTime = TimeStamp.ErrorTime
                };
            }
        }

        public void OnDetectInfoUpdate(CarotidDetectInfo carotidDetectInfo)
        {
            lock (_sync)
            {
                CarotidDetectInfo = carotidDetectInfo;
            }
        }

        /// <summary>
        /// Crops imageBoundary out of the full bitmap into vesselBitMapInfo's buffer, using
        /// bitsPerPixel / 8 bytes per pixel (32 bits gives 4, 8 bits gives 1), then pushes the
        /// cropped bitmap to the service. The boundary is kept so later native calls can send its
        /// offsets.
        /// </summary>
        public void Detect(BitmapInfo bitmapInfo, IntRect imageBoundary, IntSize tissueSize, int bitsPerPixel, BitmapInfo vesselBitMapInfo)
        {
            var imageTransformer = ServiceManager.Instance.GetService<IImageTransformer>();
            var boundary = imageBoundary;
            _imageBoundary = imageBoundary;
            imageTransformer.Crop(bitmapInfo.BackBuffer, vesselBitMapInfo.BackBuffer, tissueSize, boundary, bitsPerPixel / 8);
            _detectAction(vesselBitMapInfo);
        }

        public unsafe void AdjustTgc(double motionFactor, double aiMotionFactor, Frame frame, BitmapInfo bitmapInfo)
        {
            lock (_sync)
            {
                // Nothing is sent to native code unless the stored result is flagged Changed.
                if (CarotidDetectInfo.Changed == false)
                    return;
                // Length is the contour's element count, and both times are converted to double:
                // when the detection was made and when the current frame was taken.
                AiDetInfo aiDetInfo = new AiDetInfo
                {
                    viewType = (int) CarotidDetectInfo.SectionType,
                    TimeofDetection = (double)CarotidDetectInfo.FrameTime,
                    CurrentTime = (double) frame.FrameTime,
                    IsDetected = CarotidDetectInfo.IsDetect,
                    Width = bitmapInfo.PixelWidth,
                    Height = bitmapInfo.PixelHeight,
                    Length = CarotidDetectInfo.Contour.Length,
                    XOffset = _imageBoundary.Left,
                    YOffset = _imageBoundary.Top
                };

                // Pins the contour array so its address stays fixed during the native call; the
                // pointer is only valid inside this block.
                fixed (void* ptr = CarotidDetectInfo.Contour)
                {
                    aiDetInfo.LocofPoints = new IntPtr(ptr);
                    CarotidAutoTgcProxy.PIA_CarotidAutoGrayTGC(_handler, motionFactor, aiMotionFactor,
                        bitmapInfo.BackBuffer.Start, bitmapInfo.PixelWidth, bitmapInfo.PixelHeight, ref aiDetInfo);
                }
            }
        }
        
        public unsafe void GetAngleOfVessel(TimeStamp currentTime, BitmapInfo bitmapInfo, RenderRecord renderRecord)
        {
            lock (_sync)
            {
                // Requires both a changed result and a detected vessel; otherwise no angle is
                // computed and nothing is raised.
                if (!(CarotidDetectInfo.Changed && CarotidDetectInfo.IsDetect))
                {
                    return;
                }

                AiDetInfo aiDetInfo = new AiDetInfo
                {
                    viewType = (int)CarotidDetectInfo.SectionType,
                    TimeofDetection = (double)CarotidDetectInfo.FrameTime,
                    CurrentTime = (double)currentTime,
                    IsDetected = true,
                    Width = bitmapInfo.PixelWidth,
                    Height = bitmapInfo.PixelHeight,
                    Length = CarotidDetectInfo.Contour.Length,
                    XOffset = _imageBoundary.Left,
                    YOffset = _imageBoundary.Top
                };
                //预处理aiDetInfo.LocofPoints
                int ptSize = Marshal.SizeOf(typeof(DPoint));
                // All contour points are marshalled back to back into one unmanaged block, ptSize
                // bytes apart; if DPoint marshals to 16 bytes, 50 points take 800 bytes.
                int totalSize = ptSize * CarotidDetectInfo.Contour.Length;
                IntPtr pointsPtr = Marshal.AllocHGlobal(totalSize);
                byte* curPtr = (byte*)pointsPtr.ToPointer();
                // Writes each point into its slot and advances curPtr by one point size per
                // iteration.
                for (int i = 0; i < CarotidDetectInfo.Contour.Length; i++, curPtr += ptSize)
                {
                    IntPtr curPtrIntPtr = new IntPtr(curPtr);
                    Marshal.StructureToPtr(CarotidDetectInfo.Contour[i], curPtrIntPtr, false);
                }
                aiDetInfo.LocofPoints = pointsPtr;

                //获取角度的output参数
                float angle = 0;
                // Unlike AdjustTgc, which passes the struct by ref, this import takes the
                // detection info as an IntPtr, so the struct is copied into its own unmanaged
                // block.
                IntPtr detectInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AiDetInfo)));
                Marshal.StructureToPtr(aiDetInfo, detectInfoPtr, false);
                // Room for exactly four points, the four corners ParseVesselTrackingResult reads
                // back.
                IntPtr rectPointAddress = Marshal.AllocHGlobal(ptSize*4);
                // The angle and corners are published only when the call returns true. An
                // exception here would skip the three FreeHGlobal calls
                // below.
                if (CarotidAutoTgcProxy.PIA_GetAngleOfVessel(_handler, bitmapInfo.BackBuffer.Start, bitmapInfo.PixelWidth, bitmapInfo.PixelHeight, detectInfoPtr, out angle, rectPointAddress))
                    ParseVesselTrackingResult(renderRecord, angle, rectPointAddress, bitmapInfo);
                Marshal.FreeHGlobal(detectInfoPtr);
                Marshal.FreeHGlobal(pointsPtr);
                Marshal.FreeHGlobal(rectPointAddress);
            }
        }

        /// <summary>
        /// Reads four consecutive DPoint values starting at rectPointAddress and raises them, with
        /// the angle and image size, as a VesselTrackResult on the render record. Only the local
        /// copy of the pointer is advanced, so the caller's address stays intact for FreeHGlobal.
        /// </summary>
        private void ParseVesselTrackingResult(RenderRecord renderRecord, float angle, IntPtr rectPointAddress, BitmapInfo bitmapInfo)
        {
            VesselTrackResult result = new VesselTrackResult();
            result.Angle = angle;
            result.Vertexs = new DPoint[4];
            result.PixelHeight = bitmapInfo.PixelHeight;
            result.PixelWidth = bitmapInfo.PixelWidth;

            int ptSize = Marshal.SizeOf(typeof(DPoint));
            for (int i = 0; i < 4; i++)
            {
                DPoint pNew = Marshal.PtrToStructure<DPoint>(rectPointAddress);
                result.Vertexs[i] = pNew;
                rectPointAddress += ptSize;
            }
            renderRecord.Raise(UpdateIdEnum.VesselTrackResult, result);
        }

        /// <summary>
        /// Restores the default unchanged result under the lock; the current crop boundary is left
        /// as it was.
        /// </summary>
        public void Reset()
        {
            lock (_sync)
            {
                CarotidDetectInfo = _defaultDetectInfo;
            }
        }

        /// <summary>
        /// Clears the detection result first, then releases the native handle only if the
        /// constructor created one.
        /// </summary>
        public void Dispose()
        {
            Reset();
            if (_handler != IntPtr.Zero)
            {
                CarotidAutoTgcProxy.PIA_ReleaseCarotidAutoGrayTGC1(_handler);
            }
        }
    }

    /// <summary>
    /// P/Invoke bindings for AutoGrayTGC.dll; the handle returned by PIA_CarotidAutoGrayTGC1 is the
    /// first argument of the TGC, angle and release calls.
    /// </summary>
    class CarotidAutoTgcProxy
    {
        [DllImport("AutoGrayTGC.dll")]
        public static extern IntPtr PIA_CarotidAutoGrayTGC1(IntPtr pRes);

        [DllImport("AutoGrayTGC.dll")]
        public static extern void PIA_CarotidAutoGrayTGC(IntPtr handler, double motionFactor_sys, double motionFactor_new,
            IntPtr scImage8, int width, int height, [In]ref AiDetInfo detInfo);

        [DllImport("AutoGrayTGC.dll")]
        public static extern bool PIA_GetAngleOfVessel(IntPtr handler, IntPtr scimage8, int width, int height,
            IntPtr aidetinfo, out float angle, IntPtr rectPoints);


        [DllImport("AutoGrayTGC.dll")]
        public static extern void PIA_ReleaseCarotidAutoGrayTGC1(IntPtr handle);
    }

    /// <summary>
    /// Marshalled to native code field by field in declaration order, so reordering or retyping a
    /// field changes what the native side receives.
    /// </summary>
    internal struct AiDetInfo
    {
        internal int viewType;
        internal double TimeofDetection;
        internal double CurrentTime;
        /// <summary>
        /// Holds the detection flag as an int, 1 or 0, set only through the write-only IsDetected
        /// property.
        /// </summary>
        private int _isDetected;
        internal int Width;
        internal int Height;
        internal int Length;
        /// <summary>
        /// Address of the contour points, valid only while the caller keeps that memory pinned or
        /// allocated.
        /// </summary>
        internal IntPtr LocofPoints;
        internal int XOffset;
        internal int YOffset;

        internal bool IsDetected
        {
            set { _isDetected = value ? 1 : 0; }
        }
    }
}
