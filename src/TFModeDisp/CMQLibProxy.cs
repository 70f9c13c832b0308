/*
 * Wraps a native cardiac motion quantification library behind one handle. The constructor creates
 * the handle from an image-processing object, every other public method except Dispose forwards
 * its arguments plus that handle to a matching native export, and Dispose releases the handle.
 * Segment data moves two ways. Arrays marked In/Out are copied back after each call. Raw pointers
 * let native code read and write the caller's memory in place. Nested helper classes allocate
 * zeroed unmanaged blocks and bind their addresses into SegmentInfo and SimpsonVolumeInfo values,
 * so native code can write through them. Each helper owns its blocks and frees them in Dispose.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using Alsaren.DataManager.Utilities;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataTypes;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    /// <summary>
    /// Must not be used after Dispose, because the forwarding methods pass the stored handle
    /// without checking it.
    /// </summary>
    internal class CMQLibProxy : ICMQLibProxy, IDisposable
    {
        /// <summary>
        /// Created in the constructor and set back to IntPtr.Zero before release, so the native
        /// release runs at most once.
        /// </summary>
        private IntPtr _CMQHandle = IntPtr.Zero;

        #region P/Invoke

        /// <summary>
        /// Every import binds to the same native library. An import without an EntryPoint name is
        /// looked up by its C# method name.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll")]
        private static extern IntPtr CMQ_CreatHandle(IntPtr imagePP);

        [DllImport("CardiacMotionQuantificationLib.dll")]
        private static extern void CMQ_ReleaseHandle(IntPtr ppHandle);

        /// <summary>
        /// A plain int[] is marshalled as a bare pointer with no length, so the segment id count
        /// travels in its own argument.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_initialize")]
        private static extern void CMQ_Initialize(IntPtr ppHandle, int viewType, int[] segId0, int segIds);

        [DllImport("CardiacMotionQuantificationLib.dll")]
        private static extern void CMQ_SetParameter(IntPtr ppHandle, RecordParams paramName, object value);

        /// <summary>
        /// Because dst is marked In/Out, native writes are copied back into the managed SegmentInfo
        /// array. segCount is passed by reference, so native code can update the caller's count.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll")]
        private static extern void CMQ_CardiacSegmentation(IntPtr ppHandle, IntPtr pImage,
                                                                            IntSize imgSize,
                                                                            VecPoint[] refPoints,
                                                                            int noRefPts,
                                                                            [In, Out] SegmentInfo[] dst,
                                                                            int capability,
                                                                            ref int segCount,
                                                                            int speciesType);
        /// <summary>
        /// The endo and epi point arrays and innerArray are all copied back after the call, so any
        /// of them may come back changed.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll")]
        private static extern void CMQ_RatCardiacSegmentation(IntPtr ppHandle, IntPtr pImage, IntSize imgSize, [In, Out]VecPoint[] endoPoints, int i, [In, Out] VecPoint[] epiPoints, [In, Out] SegmentInfo[] innerArray, ref int srSegCount, bool smoothBound, int length, int mwt);

        /// <summary>
        /// This import and the next share one C# name and differ only in their parameter lists.
        /// EntryPoint maps each to its own export.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_ai_roi_post_process")]
        private static extern void CMQ_AiRoiPostProcess(IntPtr handle, IntSize imageSize, int[] points0, int points, [In, Out] SegmentInfo[] segmentInfo0, int segmentInfos, ref int srSegCount);

        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_ai_roi_post_process_mouse")]
        private static extern bool CMQ_AiRoiPostProcess(IntPtr handle, int[] endo, int[] epi, int endoLength, int epiLength, int numOfPtsPerLayer, int numOfItvPts, [In, Out] SegmentInfo[] segmentInfo0, ref int srSegCount, float thetaInput, float thetaRotate);

        /// <summary>
        /// Pointer arguments such as weights0 and mask are passed straight through. The memory
        /// behind them must stay fixed or unmanaged until the call returns.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll")]
        private static extern unsafe bool CMQ_CardiacMotionTracking(IntPtr ppHandle,
                                                          IntPtr prevImage,
                                                          IntSize prevSize,
                                                          SegmentInfo[] src,
                                                          IntPtr currImage,
                                                          IntSize currSize,
                                                          [In, Out] SegmentInfo[] dst,
                                                          int capability,
                                                          int segCount,
                                                          IntPtr mask,
                                                          float* weights0,
                                                          InterestRegion region);

        /// <summary>
        /// srcdst is a raw pointer, so native code works on the caller's segment buffer in place
        /// with no copy-back step. param is passed by reference, so native changes to it reach the
        /// caller.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll")]
        private static extern unsafe bool CMQ_MotionParamsCalculation(IntPtr ppHandle,
                                     SegmentInfo* srcdst, SegmentInfo[] endTruthSegs, ref CalcParams param,
                                     float* weights0, SimpsonVolumeInfo* volumeInfos, float* output_strain_glb, float* output_strain_fw);

        [DllImport("CardiacMotionQuantificationLib.dll")]
        private static extern unsafe bool CMQ_CalcStrainLARV(IntPtr ppHandle,
                                     SegmentInfo* srcdst, SegmentInfo[] endTruthSegs, ref CalcParams param,
                                     int maxKey, int* edFrms, int edCount,
                                     float* weights0, float* output_strain_glb, float* output_strain_fw);

        /// <summary>
        /// Returns nothing, so the only result is what native code writes through the volume
        /// pointer and the other float pointers.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll")]
        private static extern unsafe void CMQ_Simpson_VolumeCalculation(IntPtr pHandle, int* yx0, int yxs, int layers, float* l,
                                                                                float* bisector, float* apical, float* layer_xs, float* layer_ys, float cmPerPixel, float* volume);

        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_resize_roi")]
        private static extern void CMQ_ResizeRoi(IntPtr handle, VecPoint[] midPoints, [In, Out] VecPoint[] vecPoints, int noRefPts);

        /// <summary>
        /// The two frame indexes come back through the ref arguments. volumesLength gives the
        /// number of entries in volumes.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_find_edv_esv_frame_index")]
        private static extern unsafe void CMQ_FindEdvEsvFrameIndex(IntPtr handle, float* volumes, int* frameNumbers, int volumesLength, float frameRate, int maxHeartRate, int sampleRate, ref int edvFrameIndex, ref int esvFrameIndex);

        /// <summary>
        /// There is no return value. Any change is made through srcdst.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_drifts_compensation")]
        private static extern unsafe void CMQ_DriftsCompensation(IntPtr handle, SegmentInfo* srcdst, int noFrames, int noFrSegs, SegmentInfo[] endTruthSegs);

        /// <summary>
        /// CalcParams goes by value here, so native changes to it are not seen by the caller. The
        /// edFrameIndex array's count travels separately in numOfEd.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_calc_velocity_vet")]
        private static extern unsafe bool CMQ_CalcVelocityVet(IntPtr handle, SegmentInfo* srcdst, CalcParams param, int[] edFrameIndex, int numOfEd, float fps);

        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_calc_velocity_human")]
        private static extern unsafe bool CMQ_CalcVelocityHuman(IntPtr handle, SegmentInfo* srcdst, CalcParams param, float fps, float* ptrDispGlobal, float* ptrVelGlobal);

        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_calc_velocity_vet_LARV")]
        private static extern unsafe bool CMQ_CalcVelocityLARV(IntPtr handle, SegmentInfo* srcdst, CalcParams param, float* ptrDispGlobal);

        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_validate_strain_data")]
        private static extern unsafe bool CMQ_ValidateStrainData(IntPtr handle, SegmentInfo* srcdst, CalcParams param);

        /// <summary>
        /// Exported as calc_vvi. Its results go through the vviPoints pointer.
        /// </summary>
        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "calc_vvi")]
        private static extern unsafe void CMQ_CalcVVI(IntPtr handle, SegmentInfo* srcdst, VecPoint* vviPoints, CalcParams param);

        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "calc_volumeinfos")]
        private static extern unsafe bool CMQ_CalcVolumeInfos(IntPtr handle, SegmentInfo* srcdst, SegmentInfo[] endTruthSegs, ref CalcParams calcParams, SimpsonVolumeInfo* volumeInfos);

        [DllImport("CardiacMotionQuantificationLib.dll", EntryPoint = "cmq_temporal_regulation")]
        private static extern unsafe void CMQ_TemporalRegulation(IntPtr handle, SegmentInfo* srcdst, CalcParams calcParams, float* weights0);

        #endregion

        /// <summary>
        /// A zero handle throws InvalidOperationException, so no instance exists without a live
        /// native handle.
        /// </summary>
        public CMQLibProxy(ImagePP imagePP) {
            _CMQHandle = CMQ_CreatHandle(imagePP.Handle);
            if (_CMQHandle == IntPtr.Zero) {
                throw new InvalidOperationException("Create CardiacMotionQuantification failed.");
            }
        }

        /// <summary>
        /// The view type is passed as its integer value. A null pinnedSegmentIds throws
        /// NullReferenceException on reading Length, before the native call runs.
        /// </summary>
        public void CardiacInitialize(SrViewType viewType, int[] pinnedSegmentIds) {
            CMQ_Initialize(_CMQHandle, (int)viewType, pinnedSegmentIds, pinnedSegmentIds.Length);
        }

        public void CardiacSetParameter(RecordParams paramName, object value) {
            CMQ_SetParameter(_CMQHandle, paramName, value);
        }

        /// <summary>
        /// Arguments pass through unchanged, except that speciesType is cast to int for the native
        /// signature.
        /// </summary>
        public void CardiacSegmentation(IntPtr pImage, IntSize imgSize, VecPoint[] refPoints, int noRefPts, [In, Out] SegmentInfo[] dst, int capability, ref int segCount, SrSpeciesType speciesType) {
            CMQ_CardiacSegmentation(_CMQHandle, pImage, imgSize, refPoints, noRefPts, dst, capability, ref segCount, (int)speciesType);
        }

        public void RatCardiacSegmentation(IntPtr pImage, IntSize imgSize, [In, Out] VecPoint[] endoPoints, int i, [In, Out] VecPoint[] epiPoints, [In, Out] SegmentInfo[] innerArray, ref int srSegCount, bool smoothBound, int length, int mwt) {
            CMQ_RatCardiacSegmentation(_CMQHandle, pImage, imgSize, endoPoints, i, epiPoints, innerArray, ref srSegCount, smoothBound, length, mwt);
        }

        /// <summary>
        /// yx0 and its count yxs fill the native points arguments. Results land in segmentInfo0,
        /// which is copied back, and in srSegCount.
        /// </summary>
        public void AiRoiPostProcess(IntSize imageSize, int[] yx0, int yxs, SegmentInfo[] segmentInfo0, int segmentInfos, ref int srSegCount) {
            CMQ_AiRoiPostProcess(_CMQHandle, imageSize, yx0, yxs, segmentInfo0, segmentInfos, ref srSegCount);
        }

        /// <summary>
        /// This overload calls the mouse post-processing export and returns its flag unchanged.
        /// </summary>
        public bool AiRoiPostProcess(int[] endo, int[] epi, int endoLength, int epiLength, int numOfPtsPerLayer, int numOfItvPts, SegmentInfo[] segmentInfo0, ref int srSegCount, float thetaInput, float thetaRotate) {
            return CMQ_AiRoiPostProcess(_CMQHandle, endo, epi, endoLength, epiLength, numOfPtsPerLayer, numOfItvPts, segmentInfo0, ref srSegCount, thetaInput, thetaRotate);
        }

        /// <summary>
        /// Returns the native success flag, so callers can see a tracking failure.
        /// </summary>
        public unsafe bool CardiacMotionTracking(IntPtr prevImage, IntSize prevSize, SegmentInfo[] src, IntPtr currImage, IntSize currSize, [In, Out] SegmentInfo[] dst, int capability, int segCount, IntPtr mask, float* weights0, InterestRegion region) {
            return CMQ_CardiacMotionTracking(_CMQHandle, prevImage, prevSize, src, currImage, currSize, dst, capability, segCount, mask, weights0, region);
        }

        /// <summary>
        /// Returns the native success flag. Outputs are written only through the caller's
        /// pointers, which must stay valid for the call.
        /// </summary>
        public unsafe bool CardiacMotionParamsCalculation(SegmentInfo* srcdst, SegmentInfo[] endTruthSegs, ref CalcParams param,
                                                      float* weights0, SimpsonVolumeInfo* volumeInfos, float* output_strain_glb, float* output_strain_fw) {
            return CMQ_MotionParamsCalculation(_CMQHandle, srcdst, endTruthSegs, ref param, weights0, volumeInfos, output_strain_glb, output_strain_fw);
        }

        /// <summary>
        /// edFrms must point at edCount ints. Strain outputs go through the two output pointers,
        /// and the native flag is returned unchanged.
        /// </summary>
        public unsafe bool CalcStrainLARV(SegmentInfo* srcdst, SegmentInfo[] endTruthSegs, ref CalcParams param,
                                          int maxKey, int* edFrms, int edCount,
                                          float* weights0, float* output_strain_glb, float* output_strain_fw) {

            return CMQ_CalcStrainLARV(_CMQHandle, srcdst, endTruthSegs, ref param, maxKey, edFrms, edCount, weights0, output_strain_glb, output_strain_fw);
        }


        /// <summary>
        /// Takes several raw pointers. The caller must keep every buffer valid and large enough for
        /// yxs and layers for the whole call.
        /// </summary>
        public unsafe void Simpson_VolumeCalculation(int* yx0, int yxs, int layers,
                                                                  float* l, float* bisector, float* apical,
                                                                  float* layer_xs, float* layer_ys,
                                                                  float cmPerPixel, float* volume) {
            CMQ_Simpson_VolumeCalculation(_CMQHandle, yx0, yxs, layers, l, bisector, apical, layer_xs, layer_ys, cmPerPixel, volume);
        }

        public void ResizeRoi(VecPoint[] midPoints, [In, Out] VecPoint[] vecPoints, int noRefPts) {
            CMQ_ResizeRoi(_CMQHandle, midPoints, vecPoints, noRefPts);
        }

        public unsafe void FindEdvEsvFrameIndex(float* volumes, int* frameNumbers, int volumesLength, float frameRate, int maxHeartRate, int sampleRate, ref int edvFrameIndex, ref int esvFrameIndex) {
            CMQ_FindEdvEsvFrameIndex(_CMQHandle, volumes, frameNumbers, volumesLength, frameRate, maxHeartRate, sampleRate, ref edvFrameIndex, ref esvFrameIndex);
        }

        /// <summary>
        /// noFrames and noFrSegs are forwarded so native code can step through the srcdst buffer.
        /// The caller must size that buffer to match.
        /// </summary>
        public unsafe void DriftsCompensation(SegmentInfo* srcdst, int noFrames, int noFrSegs, SegmentInfo[] endTruthSegs) {
            CMQ_DriftsCompensation(_CMQHandle, srcdst, noFrames, noFrSegs, endTruthSegs);
        }

        public unsafe bool CalcVelocityVet(SegmentInfo* srcdst, CalcParams param, int[] edFrameIndex, int numOfEd, float fps) {
            return CMQ_CalcVelocityVet(_CMQHandle, srcdst, param, edFrameIndex, numOfEd, fps);
        }

        /// <summary>
        /// Global displacement and velocity results are written through ptrDispGlobal and
        /// ptrVelGlobal. The flag is returned unchanged.
        /// </summary>
        public unsafe bool CalcVelocityHuman(SegmentInfo* srcdst, CalcParams param, float fps, float* ptrDispGlobal, float* ptrVelGlobal) {
            return CMQ_CalcVelocityHuman(_CMQHandle, srcdst, param, fps, ptrDispGlobal, ptrVelGlobal);
        }

        public unsafe bool CalcVelocityLARV(SegmentInfo* srcdst, CalcParams param, float* ptrDispGlobal) {
            return CMQ_CalcVelocityLARV(_CMQHandle, srcdst, param, ptrDispGlobal);
        }

        public unsafe bool ValidateStrainData(SegmentInfo* srcdst, ref CalcParams param) {
            return CMQ_ValidateStrainData(_CMQHandle, srcdst, param);
        }

        /// <summary>
        /// Results are written only through vviPoints. There is no success flag.
        /// </summary>
        public unsafe void CalcVvi(SegmentInfo* srcdst, VecPoint* vviPoints, CalcParams param) {
            CMQ_CalcVVI(_CMQHandle, srcdst, vviPoints, param);
        }

        public unsafe bool CalcVolumeInfos(SegmentInfo* srcdst, SegmentInfo[] endTruthSegs,
            ref CalcParams param, SimpsonVolumeInfo* volumeInfos) {
            return CMQ_CalcVolumeInfos(_CMQHandle, srcdst, endTruthSegs, ref param, volumeInfos);
        }

        public unsafe void TemporalRegulation(SegmentInfo* srcdst, CalcParams param, float* weights0) {
            CMQ_TemporalRegulation(_CMQHandle, srcdst, param, weights0);
        }

        /// <summary>
        /// The handle is copied and cleared before the native release. A second Dispose call then
        /// sees IntPtr.Zero and skips the release, so the handle is never freed twice.
        /// </summary>
        public void Dispose() {
            if (_CMQHandle != IntPtr.Zero) {
                var ptr = _CMQHandle;
                _CMQHandle = IntPtr.Zero;
                CMQ_ReleaseHandle(ptr);
            }
        }

        /// <summary>
        /// Owns one zeroed unmanaged block for count KeyNodeInfo entries. SegmentInfo.Init stores
        /// the block's start address, so the block must outlive any SegmentInfo that uses it.
        /// </summary>
        internal class KeyNodeInfos : IDisposable
        {
            private readonly NativeArray _nativeArray;

            public IntPtr StartIntPtr {
                get { return _nativeArray.Start; }
            }

            public KeyNodeInfos(int count = 6)
            {
                // The size is the marshalled struct size times count. For example, with the
                // default count of 6 and a 24-byte KeyNodeInfo, the block is 144 bytes.
                var length = Marshal.SizeOf(typeof(KeyNodeInfo)) * count;
                _nativeArray = new NativeArray(length);
                // Zeroing the new allocation means native code never reads leftover memory from
                // it.
                NativeMemory.MemZero(_nativeArray.Start, _nativeArray.Length);
            }

            public void Dispose()
            {
                _nativeArray.Dispose();
            }
        }

        /// <summary>
        /// Builds count SegmentInfo values, each bound to its own zeroed KeyNodeInfos block.
        /// InnerArray hands the values to native calls while this object keeps their blocks alive.
        /// </summary>
        internal class SegmentInfos : IDisposable
        {
            private readonly SegmentInfo[] _segmengInfos;
            private readonly NativeArray[] _nativeArrays;
            private readonly KeyNodeInfos[] _keyNodeInfos;

            public SegmentInfo this[int index] {
                get { return _segmengInfos[index]; }
            }
            public SegmentInfo[] InnerArray {
                get { return _segmengInfos; }
            }

            public SegmentInfos(int count = 7)
            {
                // Math.Max clamps a negative count to zero. A count of -3 yields empty arrays and
                // no allocations instead of the OverflowException a negative array size would
                // throw.
                _segmengInfos = new SegmentInfo[Math.Max(0, count)];
                _nativeArrays = new NativeArray[_segmengInfos.Length];
                _keyNodeInfos = new KeyNodeInfos[_segmengInfos.Length];

                // Each element also gets a zeroed buffer of the marshalled SegmentInfo size. The
                // buffers are kept in _nativeArrays and freed in Dispose.
                var length = Marshal.SizeOf(typeof(SegmentInfo));
                for (var i = 0; i < _segmengInfos.Length; i++) {
                    var array = new NativeArray(length);
                    NativeMemory.MemZero(array.Start, array.Length);
                    _nativeArrays[i] = array;

                    // KeyNodeInfos takes its default count here. Init receives the block's start
                    // address, which ties element i to that block.
                    var keyNodeInfos = new KeyNodeInfos();
                    _keyNodeInfos[i] = keyNodeInfos;
                    _segmengInfos[i].Init(keyNodeInfos.StartIntPtr);
                }
            }

            /// <summary>
            /// Frees the key-node blocks and then the per-element buffers. SegmentInfo values still
            /// holding those addresses must not reach native code afterwards.
            /// </summary>
            public void Dispose()
            {
                foreach (var info in _keyNodeInfos) {
                    info.Dispose();
                }

                foreach (var array in _nativeArrays) {
                    array.Dispose();
                }
            }
        }

        /// <summary>
        /// Structs default to sequential layout, so the field order here is the layout native code
        /// reads through SimpsonVolumeInfo pointers. Reordering the fields changes that layout.
        /// </summary>
        public struct SimpsonVolumeInfo
        {
            /// <summary>
            /// Address of an unmanaged float block holding LayerDiametersCount entries. The struct
            /// does not own it.
            /// </summary>
            public IntPtr LayerDiametersStart;
            public int LayerDiametersCount;
            public float Length;
            public float Volume;
            public float VolumeDifferential;
            public float area;

            /// <summary>
            /// Sets the diameter pointer and count and zeroes Length and Volume. VolumeDifferential
            /// and area keep whatever values they already held.
            /// </summary>
            public void Init(IntPtr startPtr, int layerDiametersCount = 20)
            {
                LayerDiametersStart = startPtr;
                LayerDiametersCount = layerDiametersCount;
                Length = 0;
                Volume = 0;
            }
        }

        /// <summary>
        /// Built like SegmentInfos, except that each value is bound to a zeroed diameter block.
        /// </summary>
        internal class SimpsonVolumeInfos : IDisposable
        {
            private readonly SimpsonVolumeInfo[] _volumeInfos;
            private readonly NativeArray[] _nativeArrays;
            private readonly NativeArray[] _diameterArrays;
            private FloatAccessor _diameterAccessor;

            public SimpsonVolumeInfo this[int index] {
                get { return _volumeInfos[index]; }
            }
            public SimpsonVolumeInfo[] InnerArray {
                get { return _volumeInfos; }
            }

            public SimpsonVolumeInfos(int count)
            {
                _volumeInfos = new SimpsonVolumeInfo[Math.Max(0, count)];
                _nativeArrays = new NativeArray[_volumeInfos.Length];

                var length = Marshal.SizeOf(typeof(SrSimpsonVolumeInfo));
                // Holds 20 floats, which is 80 bytes. This matches the default LayerDiametersCount
                // of 20 that Init records.
                var diameterSize = Marshal.SizeOf(typeof(Single)) * 20;
                _diameterArrays = new NativeArray[_volumeInfos.Length];
                for (var i = 0; i < _volumeInfos.Length; i++) {
                    var array = new NativeArray(length);
                    NativeMemory.MemZero(array.Start, array.Length);
                    _nativeArrays[i] = array;

                    var diameter = new NativeArray(diameterSize);
                    NativeMemory.MemZero(diameter.Start, diameter.Length);
                    _diameterArrays[i] = diameter;
                    _volumeInfos[i].Init(diameter.Start);
                }
            }

            /// <summary>
            /// Frees the diameter blocks first and then the per-element buffers. Any
            /// SimpsonVolumeInfo still holding a diameter address must not be used after this.
            /// </summary>
            public void Dispose()
            {
                foreach (var array in _diameterArrays) {
                    array.Dispose();
                }

                foreach (var array in _nativeArrays) {
                    array.Dispose();
                }
            }
        }
    }
}
